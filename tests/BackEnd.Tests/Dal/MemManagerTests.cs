using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using Dradetix.DataAccessLayer;
using Xunit;

namespace BackEnd.Tests.Dal
{
    public class MemManager : ManagerBase
    {
        public ArrayList Removed = new ArrayList();
        public MemManager() { }
        public MemManager(ICollection source, IFilterExpression filter) : base(source, filter) { }
        public bool Listening { get { return IsAnybodyListening; } }
        protected override object InternalAdd() { return new MemRow(7, "Gus", 70); }
        protected override void InternalRemove(object target) { Removed.Add(target); }
    }

    public class MemAgeValidator : IValidater
    {
        public Type ValidatorType { get { return typeof(MemRow); } }
        public void Validate(IValidatable target, object entity)
        {
            if (((MemRow)entity).Age < 0) target.LogError("age below zero", "Age", ErrorSeverity.High);
        }
    }

    public class MemManagerTests
    {
        [Fact]
        public void ManagerProxiesAFilteredViewOfItsSource()
        {
            var t = MemRow.Table();
            MemRow bob = (MemRow)t.Row(1), cid = (MemRow)t.Row(2);
            var m = new MemManager(t, new FilterExpression("Age", FilterOperator.GreaterThan, 15));
            IList list = m;
            var events = new List<ListChangedType>();
            m.ListChanged += (s, e) => events.Add(e.ListChangedType);
            Assert.Equal(2, m.Count);

            object gus = m.Add();
            Assert.Same(gus, t.Row(3));
            Assert.Equal(new[] { ListChangedType.ItemAdded }, events);
            m.Sort("Name desc");
            Assert.Equal(new[] { "Gus", "Bob", "Ann" }, MemRow.Names(list));
            Assert.Equal("Bob", ((IObjectDataTable)m)[1, "Name"]);

            list.Remove(bob);
            Assert.Equal(new object[] { bob }, m.Removed.ToArray());
            Assert.Equal(-1, t.IndexOf(bob));
            m.Expression = null;
            Assert.Equal(3, m.Count);
            m.CanRemove = false;
            list.Remove(cid);
            Assert.Single(m.Removed);
            Assert.Equal(2, t.Count);

            var late = new MemManager { Source = t };
            Assert.Equal(2, late.Count);
            t.Add(new MemRow(8, "Hal", 80));
            Assert.Equal("Hal", ((MemRow)((IList)late)[2]).Name);
            ((IList)late).Remove(cid); // a manager given its Source later calls InternalRemove too
            Assert.Equal(new object[] { cid }, late.Removed.ToArray());
            var filtered = new MemManager(t, new FilterExpression("Age", FilterOperator.GreaterThan, 50));
            filtered.Source = t; // and keeps its filter
            Assert.Equal(new[] { "Gus", "Hal" }, MemRow.Names(filtered));
        }

        [Fact]
        public void ManagerSortsBySeveralFieldsAndAddsOnce()
        {
            var t = MemRow.Table();
            t.Add(new MemRow(4, "Abe", 30));
            var m = new MemManager(t, null);
            m.ListChanged += (s, e) => { };
            Assert.True(m.Listening);
            m.Sort("Age desc, Name");
            Assert.Equal(new[] { "Abe", "Bob", "Ann", "Cid" }, MemRow.Names(m));
            m.CanAdd = true; // already true
            m.AddNew();
            Assert.Equal(5, t.Count);
        }

        [Fact]
        public void KeyedObjectsHashAndMatchByKey()
        {
            MemRow a = new MemRow(1, "Ann", 20), sameKey = new MemRow(1, "Other", 5), b = new MemRow(2, "Bob", 30);
            Assert.Equal(a.KeyGetHashCode(), sameKey.KeyGetHashCode());
            Assert.True(a.KeyEquals(sameKey));
            Assert.False(a.KeyEquals(b));
            Hashtable table = KeyedObject.CreateKeyedObjectHashtable();
            table[a] = "first";
            table["plain"] = 1;
            Assert.Equal("first", table[sameKey]);
            Assert.False(table.ContainsKey(b));
            Assert.Equal(1, table["plain"]);
        }

        [Fact]
        public void ReportableLogsChangesErrorsAndEdits()
        {
            var r = new MemRow(1, "Ann", 20);
            var copy = r.Clone();
            Assert.False(r.WasModified(copy));
            r.Age = 21;
            Assert.True(r.WasModified(copy));

            r.LogError("too old", "Age", ErrorSeverity.Medium);
            r.LogError("bad name", "Name");
            r.LogError("", "Id");
            IDataErrorInfo info = r;
            Assert.True(r.HasErrros);
            Assert.Equal("too old", info.Error);
            Assert.Equal(new[] { "bad name", "" }, new[] { info["Name"], info["Id"] });
            Assert.True(r.HasErrors(ErrorSeverity.Medium) && r.HasErrors(ErrorSeverity.High));
            Assert.False(r.HasErrors(ErrorSeverity.Low));
            Assert.Equal(new[] { "too old" }, r.GetErrors(ErrorSeverity.Medium));
            Assert.Equal(new[] { "bad name" }, r.GetErrors(ErrorSeverity.High));
            Assert.Equal(new[] { "Name" }, r.GetErrorColumns(ErrorSeverity.High));
            ((IValidatable)r).Clear();
            Assert.False(r.HasErrros);

            var states = new List<ObjectEditState>();
            ((IEditStateInformable)r).EditStateChanged += (s, state) => states.Add(state);
            IEditableObject edit = r;
            edit.BeginEdit();
            edit.EndEdit();
            edit.CancelEdit();
            Assert.Equal(new[] { ObjectEditState.BeginEdit, ObjectEditState.EndEdit, ObjectEditState.CancelEdit }, states);
        }

        [Fact]
        public void ValidationManagerRunsTheCallersValidators()
        {
            var vm = new ValidationManager();
            vm.AddValidater(new MemAgeValidator());
            MemRow ok = new MemRow(1, "A", 1), bad = new MemRow(2, "B", -1);
            Assert.False(vm.Validate(ok));
            Assert.True(vm.Validate(bad));
            Assert.Equal(new[] { "age below zero" }, bad.GetErrors());

            var changes = new ListChangedResults(new object[] { ok }, null, new object[] { bad }, null);
            var ds = new ObjectDataSet();
            ds.Add("rows", typeof(MemRow), changes);
            Assert.True(vm.Validate(ds));
            Assert.Equal(new IValidatable[] { bad }, vm.GetErrors(ds));
            bad.Age = 3;
            Assert.False(vm.Validate(changes)); // old errors are cleared first
            Assert.Empty(vm.GetErrors(changes));
        }
    }
}
