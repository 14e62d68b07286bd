using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using DatabaseStreamCollections;
using Dradetix.DataAccessLayer;
using Xunit;

namespace BackEnd.Tests.Dal
{
    public class MemTagged : ICustomizableProperties
    {
        public string[] Tags { get; set; } = { "x", "y" };
        readonly Hashtable mBag = new Hashtable();
        public object this[string key] { get { return mBag[key]; } set { mBag[key] = value; } }
        public void DefineCustomProperties(CustomPropertyCollection bag)
        {
            bag.DefaultType = typeof(MemTagged);
            bag.Add("Tags", "Second", 1);
            bag.Add("Item", "Colour", "colour");
        }
    }

    public class MemByName : HashCollectionBase
    {
        public void Add(MemRow row) { List.Add(row); InnerLookup[row.Name] = row; }
        public MemRow this[string name] { get { return (MemRow)InnerLookup[name]; } }
        protected override void RemoveFromLookup(object target) { InnerLookup.Remove(((MemRow)target).Name); }
    }

    public class MemById : SimpleCollectionHash<int, MemRow>
    {
        protected override int GetKeyForValue(MemRow value) { return value.Id; }
        public MemRow Get(int id) { return GetByKey(id); }
    }

    public class MemUtilTests
    {
        [Fact]
        public void ListsAndHashesKeepTheirLookups()
        {
            var hl = new HashList();
            hl.Add("k", 1);
            hl.Add("k", 2);
            Assert.Equal(new object[] { 1, 2 }, hl["k"].ToArray());
            Assert.Empty(hl["none"]);
            Assert.True(hl.ContainsKey("k"));

            var ms = new MultiSortedList();
            ms.Add("b", 1);
            ms.Add("a", 2);
            ms.Add("b", 3);
            Assert.Equal(new object[] { "a", "b" }, ms.Keys.Cast<object>());
            Assert.Equal(2, ms["b"].Count);

            var two = new TwoWayHashtable();
            two.Set("one", 1);
            var other = new TwoWayHashtable();
            other.Set("two", 2);
            two.Combine(other);
            Assert.Equal(new object[] { "one", 2 }, new[] { two.GetKey(1), two.GetValue("two") });
            two.RemoveValue(1);
            Assert.False(two.ContainsKey("one") || two.ContainsValue(1));

            object[] rows = MemRow.Three();
            var byName = new MemByName();
            foreach (MemRow r in rows) byName.Add(r);
            byName.RemoveAt(0);
            Assert.Null(byName["Ann"]);
            Assert.Same(rows[1], byName["Bob"]);
            byName.Clear();
            Assert.Null(byName["Bob"]);

            var byId = new MemById();
            foreach (MemRow r in rows) byId.Add(r);
            byId.RemoveAt(1);
            Assert.Null(byId.Get(2));
            Assert.Same(rows[2], byId.Get(3));

            var byAge = new SimpleCollectionHashLoaderEx<int, MemRow>(r => r.Age / 10 * 10);
            byAge.Load(rows.Cast<MemRow>());
            byAge.Load(new MemRow(4, "Dan", 25));
            Assert.Equal(new[] { "Ann", "Dan" }, MemRow.Names(byAge.GetItemsByKey(20)));
            Assert.Empty(byAge.GetItemsByKey(90));
            Assert.Equal(3, byAge.Count);

            var dict = new DatabaseStreamDictionary<MemRow, int>(r => r.Id);
            foreach (MemRow r in rows) dict.Add(r);
            dict[0] = new MemRow(9, "Ivy", 9);
            Assert.Null(dict.Get(1));
            Assert.Equal("Ivy", dict.Get(9).Name);

            var byType = new ListByTypeManager(new object[] { 1, "a", null, 2 }).GetLists().ToArray();
            Assert.Equal(new object[] { 1, 2 }, byType.Single(l => l[0] is int));
            Assert.Equal(2, byType.Length);

            INameValueCollection names = NameValueProvider.Create();
            names.Add("Alpha", 1);
            Assert.Equal(-1, names.Add("ALPHA", 2));
            Assert.Equal(2, names["alpha"].Value);
            Assert.Equal(1, names.Count);
        }

        [Fact]
        public void CollectionsKeepLookupsOnReplaceRemoveAndClear()
        {
            var byId = new MemById();
            foreach (MemRow r in MemRow.Three()) byId.Add(r);
            byId[0] = new MemRow(9, "Ivy", 9);
            Assert.Null(byId.Get(1));
            Assert.Equal("Ivy", byId.Get(9).Name);

            var ms = new MultiSortedList();
            ms.Add("a", 1);
            ms.Add("b", 2);
            IDictionary asDictionary = ms;
            Assert.True(asDictionary.Contains("a"));
            asDictionary.Remove("a");
            Assert.Equal(new object[] { "b" }, ms.Keys.Cast<object>());
            ms.Clear();
            Assert.Equal(0, ms.Count);

            var two = new TwoWayHashtable();
            two.RemoveKey("none");
            two.RemoveValue("none");
            two.Set("one", 1);
            two.Set("one", 2);
            two.Set("uno", 2);
            Assert.False(two.ContainsValue(1) || two.ContainsKey("one"));
            Assert.Equal("uno", two.GetKey(2));
        }

        [Fact]
        public void DefinitionsAndIndexesTakeMissingInput()
        {
            var defs = new TypePersistanceDefinitionCollection();
            Assert.False(defs.IsDefined("No.Such.Type"));
            ITypePersistanceDefinition def = defs[typeof(MemRow)];
            def.LoadDefaultValues(false);
            Assert.False(def.Field(typeof(MemRow))["Name"].Ignored);

            var index = new UniqueIndex("Name", MemRow.Table());
            index.DataSource = null;
            Assert.Null(index.DataSource);
        }

        [Fact]
        public void CustomPropertiesReachArraysAndIndexers()
        {
            var tagged = new MemTagged();
            var t = new ObjectDataTable(false);
            t.DefineObject(tagged);
            t.Add(tagged);
            Assert.Equal("y", t[0, "Second"]);
            t[0, "Second"] = "z";
            t[0, "Colour"] = "red";
            Assert.Equal(new object[] { "z", "red" }, new[] { tagged.Tags[1], tagged["colour"] });
            Assert.Equal("red", t[0, "Colour"]);
        }

        [Fact]
        public void FieldValuesRoundTripThroughXml()
        {
            const string xml = "<values><field name='n' isNumeric='true' count='2'><data index='0' value='1.5'/><data index='1' value='NaN'/></field>" +
                "<field name='s' isNumeric='False' count='1'><data index='0' value='hi'/></field></values>";
            var values = new FieldValueCollection();
            values.Load(new MemoryStream(Encoding.UTF8.GetBytes(xml)));
            values["s"].SetValue(0, 42);
            values["n"].SetValue(0, "2.5");
            var saved = new MemoryStream();
            values.Save(saved);

            var again = new FieldValueCollection();
            again.Load(new MemoryStream(saved.ToArray()));
            Assert.Equal(new[] { "n", "s" }, again.GetFieldNames().OrderBy(n => n));
            Assert.True(again["n"].IsNumeric && !again["s"].IsNumeric);
            Assert.Equal(2.5, again["n"].GetNumericValue(0));
            Assert.True(double.IsNaN(again["n"].GetNumericValue(1)));
            Assert.Equal("42", again["s"].GetStringValue(0));
        }

        [Fact]
        public void CountersRoundingAndQuoting()
        {
            var mon = new PrefMon();
            using (mon["Load"].CreateHook()) { }
            mon["load"].Stop(); // not started: not counted
            Assert.Equal(1, mon["LOAD"].Count);
            Assert.True(mon["LOAD"].Last < System.TimeSpan.FromSeconds(1)); // and the last timing stays the hook's
            Assert.Single(mon.GetAllCounters());

            Assert.Equal(new[] { 3.0, -2.0, 0.13 }, new[] { MathFunctions.Round(2.5), MathFunctions.Round(-2.5), MathFunctions.Round(0.125, 2) });
            Assert.Equal("O''Neil", Util.DequoteEx("O'Neil"));
        }
    }
}
