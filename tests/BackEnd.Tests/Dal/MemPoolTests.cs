using System.Collections;
using System.Linq;
using Dradetix.DataAccessLayer;
using Xunit;

namespace BackEnd.Tests.Dal
{
    // A sealed class that cannot carry a token itself: it hands out a ChangeLogableProxy.
    public sealed class MemSealed : ISupportsChangeLogable
    {
        [FieldMap("v")] public int V;
        ChangeLogableProxy mProxy;
        public IChangeLogable ProxyObject { get { return mProxy ?? (mProxy = new ChangeLogableProxy(this)); } }
    }

    public class MemNamed : KeyedObject { [Key] public string Name; }

    [Collection("MemIndexCache")] // ObjectPool.Find shares UniqueIndex.Cache
    public class MemPoolTests
    {
        [Fact]
        public void PoolTracksAcceptsAndUndoesChanges()
        {
            var pool = new ObjectPool(false, typeof(MemRow));
            object[] rows = MemRow.Three();
            MemRow ann = (MemRow)rows[0], bob = (MemRow)rows[1], dan = new MemRow(4, "Dan", 40);
            pool.AddRange(rows);
            pool.AcceptChanges();

            ann.Age = 99;
            pool.Remove(bob);
            pool.Add(dan);
            ListChangedResults changes = pool.GetChanges();
            Assert.Equal(new object[] { dan }, changes.NewItems);
            Assert.Equal(new object[] { ann }, changes.ModifiedItems);
            Assert.Equal(20, ((MemRow)changes.UnmodifiedItem[0]).Age);
            Assert.Equal("Bob", ((MemRow)changes.DeletedItems[0]).Name);
            Assert.Equal(new[] { "Age" }, pool.GetChangedFields(ann));
            Assert.True(pool.WasModified(ann) && pool.IsNew(dan));

            pool.UndoChanges();
            Assert.Equal(new[] { "Ann", "Bob", "Cid" }, MemRow.Names(pool).OrderBy(s => s));
            Assert.Equal(20, ((MemRow)pool.Find("Name", "Ann")).Age);
            Assert.False(pool.GetChanges().HasChanges);
            ((MemRow)pool.Find("Name", "Bob")).Age = 21; // the re-added row is live, not the snapshot
            Assert.Equal(new[] { "Age" }, pool.GetChangedFields((MemRow)pool.Find("Name", "Bob")));
            pool.UndoChanges();

            ann = (MemRow)pool.Find("Name", "Ann");
            ann.Name = "Anna";
            pool.AcceptChanges(ann);
            Assert.False(pool.GetChanges().HasChanges);
            Assert.Equal(new[] { "Anna", "Cid" }, MemRow.Names(pool.Select(new FilterExpression("Age", FilterOperator.LessThan, 25))));
        }

        [Fact]
        public void ManagerGathersChangesPerTypeAndUndoes()
        {
            var m = new ObjectPoolManager();
            m.AddRange(MemRow.Three());
            m.Add("homes", new ObjectPool(false, typeof(MemHome)), true); // read-only: never reported
            m.AcceptChanges();
            var bob = (MemRow)m[typeof(MemRow)].Find("Name", "Bob");
            bob.Age = 31;
            m.Add(new MemRow(4, "Dan", 40));

            ObjectDataSet ds = m.GetChanges();
            Assert.True(ds.HasChanges());
            Assert.False(ds.HasType(typeof(MemHome)));
            Assert.Equal(2, ds.GetAllChanges(typeof(MemRow)).Length);
            m.UndoChanges(ds);
            Assert.Equal(30, ((MemRow)m[typeof(MemRow)].Find("Name", "Bob")).Age);
            Assert.Equal(3, m[typeof(MemRow)].Count);

            var eve = new MemRow(5, "Eve", 50);
            m.Add(eve);
            m.AcceptChanges(m.GetChanges());
            Assert.False(m.GetChanges().HasChanges());
            m.Delete(eve);
            Assert.Equal(new[] { "Eve" }, m.GetChanges().GetChangedItems(typeof(MemRow)).DeletedItems.Cast<MemRow>().Select(r => r.Name));
        }

        [Fact]
        public void StateManagerDiffsThroughProxiesAndResultsAdd()
        {
            var a = new MemSealed { V = 1 };
            var b = new MemSealed { V = 2 };
            var list = new ArrayList { a, b };
            var state = new ListStateManager();
            state.Set(list);
            a.V = 5;
            list.Remove(b);
            ListChangedResults r1 = state.GetDifference(list);
            Assert.Equal(new object[] { a }, r1.ModifiedItems); // the items themselves, not their proxies
            Assert.Equal(typeof(MemSealed), r1.GetStoredType());
            Assert.Equal(1, ((MemSealed)r1.UnmodifiedItem[0]).V);
            Assert.Equal(2, ((MemSealed)r1.DeletedItems[0]).V);
            Assert.Same(r1, r1 + null);

            var r2 = new ListChangedResults(new object[] { "n" }, null, new object[] { "m" }, new object[] { "o" });
            ListChangedResults sum = r1 + r2;
            Assert.Equal(new object[] { "n" }, sum.NewItems);
            Assert.Equal(2, sum.ModifiedItems.Length);
            Assert.Equal(sum.ModifiedItems.Length, sum.UnmodifiedItem.Length);
            Assert.Equal("o", sum.UnmodifiedItem[1]);
        }

        [Fact]
        public void DataSetsLookUpAndMergeByName()
        {
            var ds1 = new ObjectDataSet();
            ds1.Add("Rows", typeof(MemRow), new ListChangedResults(new object[] { "a" }, null, null, null));
            ds1.Add("Homes", new MemHome(), new MemHome());
            var ds2 = new ObjectDataSet();
            ds2.Add("rows", typeof(MemRow), new ListChangedResults(new object[] { "b" }, new object[] { "c" }, null, null));

            Assert.True(ds1.HasTable("ROWS") && ds1.HasType(typeof(MemHome)));
            Assert.Equal(2, ds1["homes"].Items.Length);
            ObjectDataSet sum = ds1 + ds2;
            Assert.Equal(new object[] { "a", "b" }, sum.GetChangedItems(typeof(MemRow)).NewItems);
            Assert.Equal(new object[] { "a", "b", "c" }, sum.GetAllChanges());
            Assert.Equal(1, ds1.GetChangedItems(typeof(MemRow)).NewItems.Length); // the operands stay as they were
            Assert.Same(sum.GetChangedItems(typeof(MemRow)), sum.GetChangeInformation()[typeof(MemRow)]);
            Assert.Equal(4, (ds1 + ds1)["homes"].Items.Length);
            Assert.Throws<System.ArgumentException>(() => ds1.Add("ROWS", typeof(string), "x")); // a refused name leaves no item behind
            Assert.Equal(2, ds1.Count);
        }

        [Fact]
        public void ClonesAndRemovedPoolsKeepTheirOwnState()
        {
            var m = new ObjectPoolManager();
            m.Add("rows", typeof(MemRow));
            m.Remove("rows");
            var again = new ObjectPool(false, typeof(MemRow));
            m.Add("again", again);
            Assert.Same(again, m[typeof(MemRow)]);

            var ds = new ObjectDataSet();
            ds.Add("Homes", new MemHome());
            var copy = (ObjectDataSet)ds.Clone();
            copy.Remove("homes");
            copy.Add("Rows", typeof(MemRow), new ListChangedResults(null, null, null, null));
            Assert.True(ds.Count == 1 && ds.HasTable("homes") && !ds.HasType(typeof(MemRow)));

            var row = new MemRow(1, "Ann", 20);
            row.LogError("bad name", "Name");
            var twin = (MemRow)row.Clone();
            twin.LogError("too young", "Age", ErrorSeverity.Low);
            Assert.Equal(new[] { "Name" }, row.GetErrorColumns());
            ((IValidatable)row).Clear();
            Assert.Equal(2, twin.GetErrors().Length);
        }

        [Fact]
        public void KeyedObjectsWithANullKeyHashAndCompare()
        {
            MemNamed unnamed = new MemNamed(), named = new MemNamed { Name = "n" };
            Assert.True(unnamed.KeyEquals(new MemNamed()));
            Assert.False(unnamed.KeyEquals(named) || named.KeyEquals(unnamed));
            Assert.Equal(new MemNamed().KeyGetHashCode(), unnamed.KeyGetHashCode());
        }
    }
}
