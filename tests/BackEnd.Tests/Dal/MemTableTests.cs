using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Dradetix.DataAccessLayer;
using Xunit;

namespace BackEnd.Tests.Dal
{
    public class MemHome { public string City { get; set; } }
    public class MemPair { public MemHome Home { get; set; } = new MemHome(); public MemHome Work { get; set; } = new MemHome(); }

    // A caller's entity: keyed, change-logged, with a sub-object, a self reference,
    // passthrough values and one custom property.
    public class MemRow : ReportableBase, ISupportsPassthroughPD, ICustomizableProperties
    {
        [Key, FieldMap("id")] public int Id;
        [FieldMap("name")] public string Name;
        [FieldMap("age")] public int Age;
        public MemHome Home { get; set; } = new MemHome();
        public MemRow Boss;
        readonly Hashtable mExtra = new Hashtable();

        public MemRow(int id, string name, int age) { Id = id; Name = name; Age = age; Home.City = "c" + id; }
        public object GetValue(string name) { return mExtra[name]; }
        public void SetValue(string name, object value) { mExtra[name] = value; }
        public void DefineCustomProperties(CustomPropertyCollection bag) { bag.Add(typeof(MemRow), "Home.City", "City", null); }

        public static object[] Three() { return new object[] { new MemRow(1, "Ann", 20), new MemRow(2, "Bob", 30), new MemRow(3, "Cid", 10) }; }
        public static ObjectDataTable Table()
        {
            var t = new ObjectDataTable(false);
            t.DefineType(typeof(MemRow));
            t.AddRange(Three());
            return t;
        }
        public static string[] Names(IList list) { return list.Cast<MemRow>().Select(r => r.Name).ToArray(); }
    }

    [Collection("MemIndexCache")]
    public class MemTableTests
    {
        [Fact]
        public void TableFlattensSortsMergesAndCarriesExtraProperties()
        {
            var t = new ObjectDataTable(true);
            t.DefineType(typeof(MemRow)); // MemRow.Boss refers back to MemRow
            t.AddRange(MemRow.Three());
            Assert.Contains("Home.City", t.GetPropertyNames());
            Assert.Equal("c1", t[0, "Home.City"]);
            t[0, "Home.City"] = "Oslo";
            Assert.Equal("Oslo", ((MemRow)t.Row(0)).Home.City);

            t.Sort("Name desc");
            Assert.Equal(new[] { "Cid", "Bob", "Ann" }, MemRow.Names(t));
            Assert.Equal(ListSortDirection.Descending, t.SortDirection);
            t.Sort("Age");
            Assert.Equal(new[] { "Cid", "Ann", "Bob" }, MemRow.Names(t));
            Assert.Equal(2, t.IndexOf(t.Row(2)));

            var bob2 = new MemRow(2, "Bobby", 31);
            t.Merge(new object[] { bob2, new MemRow(4, "Dan", 40) }, true);
            t.Merge(new object[] { new MemRow(2, "Ignored", 1) }, false);
            Assert.Equal(new[] { "Cid", "Ann", "Bobby", "Dan" }, MemRow.Names(t));
            Assert.Equal(2, t.IndexOf(bob2));

            t.AddPassthroughPD("Nick");
            t[1, "Nick"] = "Annie";
            Assert.Equal("Annie", ((MemRow)t.Row(1)).GetValue("Nick"));

            var eve = new MemRow(5, "Eve", 50);
            var c = new ObjectDataTable(false);
            c.DefineObject(eve);
            c.Add(eve);
            Assert.Equal("c5", c[0, "City"]);
            c[0, "City"] = "Rome";
            Assert.Equal("Rome", eve.Home.City);
        }

        [Fact]
        public void SortsBySeveralFieldsNullsAndTheLatestColumn()
        {
            var t = MemRow.Table();
            t.Add(new MemRow(4, "Abe", 30));
            t.Add(new MemRow(5, null, 20));
            var v = new ObjectDataView { DataSource = t };
            v.DefineSort = "Age desc, Name";
            Assert.Equal(new[] { "Abe", "Bob", null, "Ann", "Cid" }, MemRow.Names(v));
            v.ApplySort(((ITypedList)v).GetItemProperties(null)["Name"], ListSortDirection.Ascending); // a grid's column click
            Assert.Equal(new[] { null, "Abe", "Ann", "Bob", "Cid" }, MemRow.Names(v));

            var events = new List<ListChangedType>();
            t.ListChanged += (s, e) => events.Add(e.ListChangedType);
            t.Sort("Age desc, Name");
            Assert.Equal(new[] { "Abe", "Bob", null, "Ann", "Cid" }, MemRow.Names(t));
            Assert.Equal("Age", t.SortProperty.Name);
            Assert.Equal(ListChangedType.Reset, events.Last()); // bound lists redraw
        }

        [Fact]
        public void SubObjectsOfOneClassAllShow()
        {
            var t = new ObjectDataTable(true);
            t.DefineType(typeof(MemPair));
            Assert.Equal(new[] { "Home.City", "Work.City" }, t.GetPropertyNames());
        }

        [Fact]
        public void ManagerKeepsEveryViewInStep()
        {
            var m = new ObjectDataTableManager(typeof(MemRow));
            int removed = 0;
            m.RemoveHandler = (s, e) => removed++;
            var list = new ArrayList(MemRow.Three());
            ObjectDataTable v1 = m.CreateView(list), v2 = m.CreateView(list);
            var dan = new MemRow(4, "Dan", 40);

            m.AddItem(dan);
            Assert.Equal(3, v2.IndexOf(dan));
            m.RemoveItem(dan);
            Assert.Equal(new[] { -1, -1 }, new[] { v1.IndexOf(dan), v2.IndexOf(dan) });
            Assert.Equal(3, v1.Count);
            Assert.Equal(0, removed); // the manager's own removal does not call back
            v1.Remove(v1.Row(0));
            Assert.Equal(1, removed);
        }

        [Fact]
        public void CancelledAddNewLeavesTheTable()
        {
            int n = 10;
            var t = new ObjectDataTable(false, (s, e) => e.Row = new MemRow(n++, "New", 1), null);
            t.DefineType(typeof(MemRow));
            t.AddRange(MemRow.Three());
            var v = new ObjectDataView { DataSource = t };
            object first = t.AddNew();
            object second = t.AddNew(); // the first was never edited: it is dropped
            Assert.Equal(4, t.Count);
            Assert.Equal(-1, t.IndexOf(first));
            Assert.Same(second, t.Row(3));
            Assert.Equal(new[] { "Ann", "Bob", "Cid", "New" }, MemRow.Names(v));
            var bare = new ObjectDataTable(false, (s, e) => e.Row = new MemRow(n++, "New", 1), null);
            bare.AddNew();
            bare.AddNew(); // with no listener bound
            Assert.Single(bare);
        }

        [Fact]
        public void ViewFiltersSortsFindsAndFollowsChanges()
        {
            var t = MemRow.Table();
            MemRow ann = (MemRow)t.Row(0), bob = (MemRow)t.Row(1);
            var v = new ObjectDataView { DataSource = t, Filter = new FilterExpression("Age", FilterOperator.GreaterThan, "15") };
            Assert.Equal(new[] { "Ann", "Bob" }, MemRow.Names(v));

            t[0, "Age"] = 5; // Ann leaves the filter
            Assert.Equal(new[] { "Bob" }, MemRow.Names(v));
            Assert.Equal(0, v.IndexOf(bob));
            t[0, "Age"] = 25; // and comes back
            Assert.Equal(1, v.IndexOf(ann));
            t.Add(new MemRow(4, "Abe", 30));
            t.Add(new MemRow(5, "Zoe", 1)); // filtered out

            v.DefineSort = "Age desc,Name";
            Assert.Equal(new[] { "Abe", "Bob", "Ann" }, MemRow.Names(v));
            Assert.Equal(1, v.IndexOf(bob));
            string sortedBy = null;
            v.SortView += (s, e) => { sortedBy = e.FieldName; e.CompareClass = Comparer<MemRow>.Create((a, b) => b.Id.CompareTo(a.Id)); };
            v.DefineSort = "Name";
            Assert.Equal("Name", sortedBy);
            Assert.Equal(new[] { "Abe", "Bob", "Ann" }, MemRow.Names(v));

            Assert.Same(bob, v.Find("Name", "Bob"));
            var either = new FilterExpressionCollection(FilterConjunctionType.Or) {
                new FilterExpression("Name", FilterOperator.Equal, "Ann"), new FilterExpression("Id", FilterOperator.Equal, 4) };
            Assert.Equal(new[] { "Abe", "Ann" }, MemRow.Names(v.Select(either)));

            int removes = 0;
            v.AddHandler = (s, e) => { e.Row = new MemRow(9, "New", 50); t.Add(e.Row); };
            v.RemoveHandler = (s, e) => removes++;
            var added = (IEditableObject)v.AddNew();
            Assert.Equal(3, v.IndexOf(added));
            added.CancelEdit();
            Assert.Equal(new[] { -1, -1 }, new[] { v.IndexOf(added), t.IndexOf(added) });
            Assert.Equal(1, removes);
            var kept = (IEditableObject)v.AddNew();
            kept.EndEdit();
            kept.CancelEdit(); // no longer watched after EndEdit
            Assert.Equal(3, v.IndexOf(kept));
        }

        [Fact]
        public void FilterOperatorsAndConjunctions()
        {
            var t = MemRow.Table();
            object ann = t.Row(0); // Ann, 20
            bool F(FilterOperator op, object value, string field = "Age")
            {
                IFilterExpression f = new FilterExpression(field, op, value);
                f.SetDescriptor(t);
                return f.Compare(ann);
            }
            Assert.Equal(new[] { true, false, true, false, true, false, true, false, true, false, true, false, true, false },
                new[] { F(FilterOperator.Equal, 20), F(FilterOperator.Equal, 21), F(FilterOperator.NotEqual, 21), F(FilterOperator.NotEqual, 20),
                    F(FilterOperator.LessThan, 21), F(FilterOperator.LessThan, 20), F(FilterOperator.EqualLessThan, 20), F(FilterOperator.EqualLessThan, 19),
                    F(FilterOperator.GreaterThan, 19), F(FilterOperator.GreaterThan, 20), F(FilterOperator.EqualGreaterThan, 20), F(FilterOperator.EqualGreaterThan, 21),
                    F(FilterOperator.ContainsTheWords, "n+$", "Name"), F(FilterOperator.ContainsTheWords, "bo", "Name") });

            var both = new FilterExpressionCollection { new FilterExpression("Age", FilterOperator.Equal, 20), new FilterExpression("Name", FilterOperator.Equal, "Bob") };
            IFilterExpression e = both;
            e.SetDescriptor(t);
            Assert.False(e.Compare(ann));
            both.ConjunctionType = FilterConjunctionType.Or;
            Assert.True(e.Compare(ann));
        }

        [Fact]
        public void IndexesLookUpAndFollowTheList()
        {
            var t = MemRow.Table();
            t.Add(new MemRow(4, "Dan", 20));
            var unique = new UniqueIndex("Name", t);
            Assert.Same(t.Row(1), unique["Bob"]);
            Assert.Null(unique["Zed"]);
            Assert.Same(t.Row(0), new UniqueIndex("Age", t)[20]); // first of duplicates wins

            var byAge = new NonUniqueIndex("Age", t);
            Assert.Equal(new[] { "Ann", "Dan" }, MemRow.Names(byAge[20]).OrderBy(s => s));
            Assert.Empty(byAge[99]);
            Assert.Empty(byAge[1]);
            var eve = new MemRow(5, "Eve", 20);
            t.Add(eve);
            Assert.Equal(3, byAge[20].Length);

            Assert.Same(eve, UniqueIndex.Cache.Find(t, "Name", "Eve"));
            t.Remove(eve);
            Assert.Null(UniqueIndex.Cache.Find(t, "Name", "Eve"));
            UniqueIndex.Cache.Clear();
        }
    }
}
