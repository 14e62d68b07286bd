/*
 * Holds arbitrary objects as rows of a data-bindable list and exposes their members as columns
 * through property descriptors. The column set is built from properties and public fields by
 * reflection, either when a type or sample object is given explicitly or from the first row added;
 * nested objects can be flattened into extra columns under a dotted prefix. A hashtable from each
 * row object to its index runs alongside the inner list and is rebuilt after removals, sorts and
 * merges, so IndexOf and change notifications can locate rows without scanning. Sorting uses a
 * stored comparer that remembers the active property and direction, and most mutations raise
 * ListChanged either per row or as a single Reset.
 */
namespace Dradetix.DataAccessLayer
{
    using System;
    using System.ComponentModel;
    using System.Collections;
    using System.Reflection;
    using System.Diagnostics;
    using System.Linq;

    [Serializable]
    public class ObjectDataTable : CollectionBase, ITypedList, IBindingList, IObjectDataTable
    {
        /// <summary>
        /// Column descriptors for the table; null until the first Add or a DefineType/DefineObject
        /// call, and GetPropertyNames, both indexers and AddPassthroughPD dereference it, so
        /// columns must be defined before they are used.
        /// </summary>
        private PropertyDescriptorCollection mPDs = null;
        /// <summary>
        /// Full names of the types on the current recursion path; InternalCreate shares this one
        /// table with every child table, so a type that contains itself stops the recursion instead
        /// of looping. Entries are removed once a type is finished, so the same type can still
        /// appear in sibling branches.
        /// </summary>
        private Hashtable mReviewedObjects= null;
        /// <summary>
        /// The chain of descriptors leading from a root row to the object this child table
        /// describes; set only through InternalCreate.
        /// </summary>
        private PropertyDescriptor[] mPredecessors= null;
        private object mTag = null;

        /// <summary>
        /// Row callbacks; besides doing the work, their presence is what AllowNew and AllowRemove
        /// report.
        /// </summary>
        private RowActionEventHandler mDeleteAction = null;
        private RowActionEventHandler mAddAction = null;

        private bool mAllowEdit = true;
        /// <summary>
        /// Null means unsorted; otherwise the last sort applied, reused by ReSort and reported
        /// through IsSorted, SortProperty and SortDirection.
        /// </summary>
        private SortHolder mSortHolder = null;
        /// <summary>
        /// True from AddNew until the next DoListChangeNotify; while it is true the last row is
        /// treated as uncommitted and a second AddNew discards it.
        /// </summary>
        private bool mAddPending = false;

        private bool mExploreSubObjects = false;

        /// <summary>
        /// Maps each row object to its index in InnerList, so lookups follow the rows' Equals and
        /// GetHashCode.
        /// </summary>
        private Hashtable mObjectToRow = new Hashtable();

        /// <summary>
        /// Stays typeof(void) until DefineType or DefineObject sets it; ToArray and passthrough
        /// columns use it as their element and component type.
        /// </summary>
        private Type mTableType = typeof(void);

        /// <summary>
        /// Set only by ObjectPool's keyed constructor, to the non-public field carrying
        /// KeyAttribute.
        /// </summary>
        protected FieldInfo mKeyField = null;

        /// <summary>
        /// Builds a child table for one nested member: exploration is always on, and it shares the
        /// parent's reviewed-type set so cycle detection covers the whole recursion.
        /// </summary>
        protected static ObjectDataTable InternalCreate(Hashtable reviewedObjects, PropertyDescriptor[] predecessors)
        {
            ObjectDataTable table = new ObjectDataTable(true);
            table.mReviewedObjects = reviewedObjects;
            table.mPredecessors = predecessors;
            return table;
        }
        public ObjectDataTable(bool exploreSubObjects): this(exploreSubObjects, null, null) { }
        public ObjectDataTable(bool exploreSubObjects, RowActionEventHandler addAction, RowActionEventHandler deleteAction)
        {
            mDeleteAction = deleteAction;
            mAddAction = addAction;
            mExploreSubObjects = exploreSubObjects;
        }

        /// <summary>
        /// ArrayList.ToArray(Type) throws InvalidCastException when a row cannot be stored in an
        /// array of mTableType.
        /// </summary>
        public Array ToArray()
        {
            return InnerList.ToArray(mTableType);
        }

        /// <summary>
        /// Appends one extra column after the reflected ones; mPDs must already exist.
        /// </summary>
        public void AddPassthroughPD(string aName, Type aPropertyType)
        {
            mPDs.Add(new PassthroughPD(aName, mTableType, aPropertyType));
        }

        public void AddPassthroughPD(string aName)
        {
            AddPassthroughPD(aName, typeof(string));
        }

        /// <summary>
        /// Root entry for type-based definition: a fresh reviewed set, an empty prefix and no
        /// predecessors, so the guard in the overload below never fires at the root.
        /// </summary>
        private void DefinePropertyDescriptorCollection(Type item)
        {
            mReviewedObjects = new Hashtable();
            DefinePropertyDescriptorCollection(item, "", null);
        }
        /// <summary>
        /// Returns without touching mPDs when the type is already on the path. Example: type Node
        /// with a property Parent of type Node; the child table for Parent finds Node recorded,
        /// returns, keeps mPDs null, and UnravelType then splices in nothing.
        /// </summary>
        private void DefinePropertyDescriptorCollection(Type item, string prefix, PropertyDescriptor[] predecessors)
        {
            string fullName = item.FullName;
            if (mReviewedObjects.ContainsKey(fullName)) return;
            mReviewedObjects.Add(fullName, null);
            UnravelType(item, prefix, predecessors, null);
            mReviewedObjects.Remove(fullName);
        }

        /// <summary>
        /// Wraps each field returned by GetFields() in a FieldPropertyDescriptor, so fields can sit
        /// beside properties as columns.
        /// </summary>
        private PropertyDescriptorCollection CreateDescriptorsForPublicFields(Type itemType)
        {
            ArrayList list = new ArrayList();

            FieldInfo[] fields = itemType.GetFields();
            foreach (FieldInfo field in fields) list.Add(new FieldPropertyDescriptor(field));

            return new PropertyDescriptorCollection((PropertyDescriptor[])list.ToArray(typeof(PropertyDescriptor)));
        }

        /// <summary>
        /// Concatenates the collections in argument order, so property columns come before field
        /// columns.
        /// </summary>
        private PropertyDescriptorCollection CombineDescriptorCollections(params PropertyDescriptorCollection[] descriptors)
        {
            ArrayList list = new ArrayList();
            for (int i = 0; i < descriptors.Length; i++) foreach (PropertyDescriptor descriptor in descriptors[i])list.Add(descriptor);
            return new PropertyDescriptorCollection((PropertyDescriptor[])list.ToArray(typeof(PropertyDescriptor)));
        }

        /// <summary>
        /// Rebuilds mPDs from scratch on every call, so any columns added earlier are lost. Scalar
        /// members become columns directly; any other member is either expanded through a child
        /// table whose columns are spliced in, or kept as a single column when exploration is off.
        /// </summary>
        private void UnravelType(Type item, string prefix, PropertyDescriptor[] predecessors, object instance)
        {
            string fullName = item.FullName;

            PropertyDescriptorCollection descriptors = TypeDescriptor.GetProperties(item);

            descriptors = CombineDescriptorCollections(
                descriptors, 
                CreateDescriptorsForPublicFields(item)
                );

            mPDs = new PropertyDescriptorCollection(null);
            for (int i = 0; i < descriptors.Count; i++)
            {
                // Only these exact types count as scalars; any other type, including bool, enums
                // and nullable types, takes the else branch.
                Type propertyType = descriptors[i].PropertyType;
                if (
                    (propertyType == typeof(string)) ||
                    (propertyType == typeof(int)) ||
                    (propertyType == typeof(long)) ||
                    (propertyType == typeof(short)) ||
                    (propertyType == typeof(byte)) ||
                    (propertyType == typeof(char)) ||
                    (propertyType == typeof(double)) ||
                    (propertyType == typeof(float)) ||
                    (propertyType == typeof(decimal)) ||
                    (propertyType == typeof(DateTime))
                    )
                    mPDs.Add(new ObjectDataTablePD(descriptors[i], prefix, predecessors, this));
                else
                {
                    if (mExploreSubObjects)
                    {
                        PropertyDescriptor[] currentPredecessors = null;
                        // The chain is copied rather than extended in place, so sibling branches
                        // never share one array. Example: null plus Address gives [Address];
                        // inside it, Geo gives [Address, Geo].
                        if (predecessors == null) currentPredecessors = new PropertyDescriptor[] { descriptors[i] };
                        else
                        {
                            currentPredecessors = new PropertyDescriptor[predecessors.Length + 1];
                            predecessors.CopyTo(currentPredecessors, 0);
                            currentPredecessors[currentPredecessors.Length - 1] = descriptors[i];
                        }
                        ObjectDataTable subSummarizer = InternalCreate(mReviewedObjects, currentPredecessors);
                        // With an instance, the member's runtime value drives the expansion, so
                        // derived types and ICustomizableProperties contribute their members; a
                        // member whose value is null produces no columns at all.
                        if (instance != null)
                        {
                            object value = descriptors[i].GetValue(instance);
                            if (value == null) continue;
                            subSummarizer.DefinePropertyDescriptorCollection(
                                value,
                                prefix + descriptors[i].Name + ".",
                                currentPredecessors
                                );
                        }
                        else
                        {
                            subSummarizer.DefinePropertyDescriptorCollection(
                                descriptors[i].PropertyType,
                                prefix + descriptors[i].Name + ".",
                                currentPredecessors
                                );
                        }
                        // The child's mPDs is still null when its type was already on the path, so
                        // there is nothing to splice.
                        if (subSummarizer.mPDs == null) continue;
                        foreach (PropertyDescriptor propertyDescriptor in subSummarizer.mPDs) mPDs.Add(propertyDescriptor);
                    }
                    else
                    {
                        // Without exploration the whole nested object becomes one column.
                        mPDs.Add(new ObjectDataTablePD(descriptors[i], prefix, predecessors, this));
                    }
                }
            }
        }
        private void DefinePropertyDescriptorCollection(object item)
        {
            mReviewedObjects = new Hashtable();
            DefinePropertyDescriptorCollection(item, "", null);
        }
        /// <summary>
        /// Same as the type overload but starts from an instance; after the reflected members, an
        /// ICustomizableProperties item is asked for extra properties, and each one is appended as
        /// a column. A type already on the path returns early and contributes no custom properties
        /// either.
        /// </summary>
        private void DefinePropertyDescriptorCollection(object item, string prefix, PropertyDescriptor[] predecessors)
        {
            string fullName = item.GetType().FullName;
            if (mReviewedObjects.ContainsKey(fullName)) return;
            mReviewedObjects.Add(fullName, null);
            UnravelType(item.GetType(), prefix, predecessors, item);
            mReviewedObjects.Remove(fullName);
            if (item is ICustomizableProperties)
            {
                CustomPropertyCollection aCollection = new CustomPropertyCollection();
                ((ICustomizableProperties)item).DefineCustomProperties(aCollection);
                foreach (CustomProperty aProperty in aCollection)
                {
                    mPDs.Add(new ObjectDataTablePD(aProperty, prefix, predecessors, this));
                }
            }
        }

        public int Add(object item)
        {
            return Add(item, false);
        }
        /// <summary>
        /// Rejects an item already present, judged by the lookup table's equality, before
        /// appending. The first item added defines the columns from its runtime type, but this path
        /// leaves mTableType unchanged.
        /// </summary>
        private int Add(object item, bool supressNotify)
        {
            if (mObjectToRow.ContainsKey(item)) throw new Exception("Already added this item to the ObjectDataTable " + item.GetType().FullName + " id " + item.GetHashCode().ToString());
            int index = InnerList.Add(item);
            mObjectToRow[item] = InnerList.Count - 1;
            if (mPDs == null) DefinePropertyDescriptorCollection(item);
            if (!supressNotify && ListChanged != null) ListChanged(this, new ListChangedEventArgs(ListChangedType.ItemAdded, InnerList.Count - 1));
            return index;
        }

        /// <summary>
        /// Per-item notifications are suppressed and one Reset is raised at the end; a duplicate
        /// throws partway through, leaving the earlier items added with no notification raised.
        /// </summary>
        public void AddRange(object[] items)
        {
            for (int i = 0; i < items.Length; i++) Add(items[i],true);
            if (ListChanged != null) ListChanged(this, new ListChangedEventArgs(ListChangedType.Reset, 0));
        }

        /// <summary>
        /// Clears first, unlike ResetObjectLookup, so entries for rows no longer in the list
        /// disappear as well.
        /// </summary>
        public void ReindexObjectToRow()
        {
            mObjectToRow.Clear();
            for (int i = 0; i < InnerList.Count; i++) mObjectToRow[InnerList[i]] = i;
        }

        /// <summary>
        /// Takes a comma-separated field list with an optional " desc" per field. Example: "Name,
        /// Age desc" is trimmed to ["Name", "Age desc"]; Age is sorted descending first, then Name
        /// ascending, giving Name as the primary key and Age as the secondary key.
        /// </summary>
        public virtual void Sort(string fieldName)
        {
            RemoveSort();
            string[] fields = fieldName.Split(new char[] { ',' }, StringSplitOptions.TrimEntries);
            // the last field is sorted first: each sort is stable, so the fields sorted before order the equal rows
            for (int i = fields.Length - 1; i >= 0; i--)
            {
                ListSortDirection direction = ListSortDirection.Ascending;
                // The check ignores case, and the last five characters are cut off, so "Age DESC"
                // becomes "Age".
                if (fields[i].ToLower().LastIndexOf(" desc") >= 0)
                {
                    direction = ListSortDirection.Descending;
                    fields[i] = fields[i].Substring(0, fields[i].Length - 5);
                }
                // The lookup is case-sensitive, unlike the name indexer.
                PropertyDescriptor property = ((ITypedList)this).GetItemProperties(null).Find(fields[i], false);
                if (property == null) throw new Exception("Could not sort by field " + fields[i] + " b/c it is not a property of this collection");
                foreach (object x in this)
                {
                    try
                    {
                        object getPropertyValue = property.GetValue(x);
                    }
                    catch
                    {
                        Trace.WriteLine("Property descriptor blows up on object " + x.ToString());
                    }
                }
                // Each pass replaces mSortHolder, so after the loop it holds only the first field
                // in the list, and ReSort reapplies only that field.
                ApplySort(property, direction);
            }
        }

        /// <summary>
        /// Matches incoming items to existing rows through the hashtable from
        /// KeyedObject.CreateKeyedObjectHashtable, so its equality decides what counts as a
        /// duplicate. Duplicates are replaced in place when replaceDuplicates is true and ignored
        /// otherwise; new items are appended, and a single Reset follows.
        /// </summary>
        public void Merge(object[] items, bool replaceDuplicates)
        {
            Hashtable keyToOriginalIndex = KeyedObject.CreateKeyedObjectHashtable();
            // Hashtable.Add throws if two existing rows share a key.
            for (int i = 0; i < InnerList.Count; i++) keyToOriginalIndex.Add(InnerList[i], i);
            for (int i = 0; i < items.Length; i++)
            {
                if (keyToOriginalIndex.ContainsKey(items[i]))
                {
                    if (replaceDuplicates)
                    {
                        int index = (int)keyToOriginalIndex[items[i]];
                        // The replacement object is not yet in mObjectToRow; the reindex at the
                        // end is what records its index.
                        InnerList[index] = items[i];
                    }
                }
                else
                {
                    Add(items[i], true);
                    // Records the new item so that a later item in the same batch with an equal
                    // key is treated as a duplicate.
                    keyToOriginalIndex.Add(items[i], InnerList.Count - 1);
                }
            }
            ReindexObjectToRow();
            if (ListChanged != null) ListChanged(this, new ListChangedEventArgs(ListChangedType.Reset, 0));
        }

        /// <summary>
        /// Clears the list directly, bypassing CollectionBase's clear hooks, then calls
        /// OnClearComplete by hand so that overrides such as ObjectPool's still reset their state.
        /// </summary>
        public void Clear(bool supressNotify)
        {
            InnerList.Clear();
            mObjectToRow.Clear();
            if (!supressNotify && ListChanged != null) ListChanged(this, new ListChangedEventArgs(ListChangedType.Reset, 0));
            OnClearComplete();
        }

        public void DefineType(Type t)
        {
            // Nulling mPDs first means a later Add will not redefine the columns from a row.
            mPDs = null;
            DefinePropertyDescriptorCollection(t);
            mTableType = t;
        }

        public void DefineObject(object o)
        {
            // Like DefineType, but the runtime types of member values and any custom properties
            // shape the columns.
            mPDs = null;
            DefinePropertyDescriptorCollection(o);
            mTableType = o.GetType();
        }

        public Type TableType
        {
            get { return mTableType; }
        }
        public object Tag
        {
            get { return mTag; }
            set { mTag = value; }
        }
        public RowActionEventHandler AddAction
        {
            get { return mAddAction; }
            set { mAddAction = value; }
        }
        public RowActionEventHandler DeleteAction
        {
            get { return mDeleteAction; }
            set { mDeleteAction = value; }
        }
        /// <summary>
        /// An item that is not in the lookup is reported as row 0. Clearing mAddPending commits any
        /// row started by AddNew.
        /// </summary>
        internal void DoListChangeNotify(object changedItem)
        {
            int index = 0;
            if (mObjectToRow[changedItem] != null) index = (int)mObjectToRow[changedItem];
            if (ListChanged != null) ListChanged(this, new ListChangedEventArgs(ListChangedType.ItemChanged, index));
            mAddPending = false;
        }
        public int IndexOf(object row)
        {
            if (mObjectToRow.Contains(row)) return (int)mObjectToRow[row];
            else return -1;
        }
        /// <summary>
        /// RemoveAt goes through CollectionBase and so runs OnRemove and OnRemoveComplete; the full
        /// reindex runs even when the row was not found.
        /// </summary>
        public void Remove(object row)
        {
            int index = IndexOf(row);
            if (index != -1) RemoveAt(index);
            ReindexObjectToRow();
        }
        public string[] GetPropertyNames()
        {
            string[] names = new string[mPDs.Count];
            for (int i = 0; i < names.Length; i++) names[i] = mPDs[i].Name;
            return names;
        }
        public object this[int index, string name]
        {
            get
            {
                // Find with ignoreCase true makes column names case-insensitive here.
                PropertyDescriptor property = mPDs.Find(name, true);
                return property.GetValue(InnerList[index]);
            }
            set 
            {
                PropertyDescriptor property = mPDs.Find(name, true);
                property.SetValue(InnerList[index], value);
                if (ListChanged != null) ListChanged(this, new ListChangedEventArgs(ListChangedType.ItemChanged, index));
            }
        }
        public object this[int index, int propertyIndex]
        {
            get
            {
                return mPDs[propertyIndex].GetValue(InnerList[index]);
            }
            set
            {
                mPDs[propertyIndex].SetValue(InnerList[index], value);
                if (ListChanged != null) ListChanged(this, new ListChangedEventArgs(ListChangedType.ItemChanged, index));
            }
        }

        public object Row(int index)
        {
            return InnerList[index];
        }

        /// <summary>
        /// CollectionBase calls this before the row leaves InnerList, so the delete action and the
        /// ItemDeleted notification see the row still in place at its old index.
        /// </summary>
        protected override void OnRemove(int index, object row)
        {
            mObjectToRow.Remove(row);
            if (mDeleteAction != null) mDeleteAction(this, new RowActionEventArgs(row));
            if (ListChanged != null) ListChanged(this, new ListChangedEventArgs(ListChangedType.ItemDeleted, index));

            base.OnRemove(index, row);
        }
        /// <summary>
        /// After removal, every later row has shifted down one place. Example: removing b from [a,
        /// b, c] moves c from index 2 to 1, and the lookup is rewritten to match.
        /// </summary>
        protected override void OnRemoveComplete(int index, object row)
        {
            ResetObjectLookup();
            base.OnRemoveComplete(index, row);
        }

        /// <summary>
        /// Overwrites entries without clearing, so it relies on rows that have gone being removed
        /// elsewhere, as OnRemove and AddNew do.
        /// </summary>
        private void ResetObjectLookup()
        {
            for (int i = 0; i < InnerList.Count; i++)mObjectToRow[InnerList[i]]=i;
        }

        public void ReSort()
        {
            if (mSortHolder == null) return;
            ApplySort(mSortHolder.Descriptor, mSortHolder.Direction);
        }

        string ITypedList.GetListName(PropertyDescriptor[] o)
        {
            return GetType().FullName;
        }
        /// <summary>
        /// listAccessors is ignored; the result is null until columns have been defined.
        /// </summary>
        PropertyDescriptorCollection ITypedList.GetItemProperties(PropertyDescriptor[] listAccessors)
        {
            return mPDs;
        }

        public event ListChangedEventHandler ListChanged;

        public bool AllowEdit
        {
            get { return mAllowEdit; }
            set { mAllowEdit = value; }
        }
        public bool AllowNew
        {
            get { return (mAddAction != null); }
        }
        public bool AllowRemove
        {
            get { return (mDeleteAction != null); }
        }
        public bool IsSorted
        {
            get { return (mSortHolder != null); }
        }
        public ListSortDirection SortDirection
        {
            get
            {
                if (mSortHolder == null) return ListSortDirection.Ascending;
                else return mSortHolder.Direction;
            }
        }
        public PropertyDescriptor SortProperty
        {
            get 
            {
                if (mSortHolder == null) return null;
                else return mSortHolder.Descriptor;
            }
        }
        public bool SupportsChangeNotification
        {
            get { return true; }
        }
        public bool SupportsSearching
        {
            get { return false; }
        }
        public bool SupportsSorting
        {
            get { return true; }
        }

        public void AddIndex(PropertyDescriptor property)
        {

        }
        /// <summary>
        /// Called by binding grids to start a new row. The add action must be set, which is what
        /// AllowNew reports, and must place the new object in e.Row; unlike Add, there is no
        /// duplicate check and no column definition here.
        /// </summary>
        public object AddNew()
        {
            if (mAddPending) 
            {
                // in this case, the user has cancelled adding a new row (via add new) 
                // so we have one row that is added but not really one of the 
                // committed rows for this table.  So we want to remove it
                // but notify that it was deleted so it won't display on the physical
                // grids
                 
                mObjectToRow.Remove(InnerList[Count - 1]);
                // As in OnRemove, the deletion is announced while the row is still in the list,
                // then the row is removed.
                if (ListChanged != null) ListChanged(this, new ListChangedEventArgs(ListChangedType.ItemDeleted, Count - 1));
                InnerList.RemoveAt(Count - 1);
            }

            mAddPending = true;

            RowActionEventArgs e = new RowActionEventArgs();
            mAddAction(this, e);

            InnerList.Add(e.Row);
            mObjectToRow[e.Row] = InnerList.Count - 1;
            if (ListChanged != null)
            {
                int index = InnerList.Count - 1;
                ListChanged(this, new ListChangedEventArgs(ListChangedType.ItemAdded, index));
            }
            return e.Row;
        }
        /// <summary>
        /// Sorts a copy of the rows and writes it back in place with SetRange, then rebuilds the
        /// lookup and raises Reset; the SortHolder serves both as the stored state and as the
        /// comparer.
        /// </summary>
        public void ApplySort(PropertyDescriptor property, ListSortDirection direction)
        {
            mSortHolder = new SortHolder(property, direction);
            // OrderBy is stable: rows with equal values keep their order
            InnerList.SetRange(0, InnerList.ToArray().OrderBy(row => row, mSortHolder).ToArray());
            ResetObjectLookup();
            if (ListChanged != null) ListChanged(this, new ListChangedEventArgs(ListChangedType.Reset, 0));
        }
        /// <summary>
        /// Matches on the descriptor's name rather than its identity; direction is written only
        /// when the method returns true.
        /// </summary>
        public bool IsSortedBy(PropertyDescriptor property, ref ListSortDirection direction)
        {
            if (mSortHolder == null) return false;
            if (property.Name != mSortHolder.Descriptor.Name) return false;
            
            direction = mSortHolder.Direction;
            return true;
        }   
        /// <summary>
        /// SupportsSearching reports false, so binding clients are not expected to call this.
        /// </summary>
        public int Find(PropertyDescriptor property, object key)
        {
            throw new NotSupportedException("Object does not support searches");
        }
        public void RemoveIndex(PropertyDescriptor property)
        {

        }
        /// <summary>
        /// Forgets only the sort state; the current row order stays as it is.
        /// </summary>
        public void RemoveSort() 
        {
            mSortHolder = null;
        }

        /// <summary>
        /// Reads and writes go straight to the field through reflection.
        /// </summary>
        private class FieldPropertyDescriptor : PropertyDescriptorBase
        {
            private FieldInfo mFieldInfo;
            public FieldPropertyDescriptor(FieldInfo field): base(field.Name, false, field.DeclaringType, field.FieldType)
            {
                mFieldInfo = field;
            }

            public override object GetValue(object component)
            {
                return mFieldInfo.GetValue(component);
            }

            public override void SetValue(object component, object newValue)
            {
                mFieldInfo.SetValue(component, newValue);
            }
        }

        private class SortHolder : IComparer, System.Collections.Generic.IComparer<object>
        {
            public PropertyDescriptor Descriptor;
            public ListSortDirection Direction;
            public SortHolder() { }
            public SortHolder(PropertyDescriptor descriptor, ListSortDirection direction)
            {
                Descriptor = descriptor;
                Direction = direction;
            }
            /// <summary>
            /// Descending negates the ascending result, so a pair that compares -1 ascending
            /// compares 1 descending.
            /// </summary>
            public int Compare(object o1, object o2)
            {
                int result = Util.CompareNullsFirst(Descriptor.GetValue(o1), Descriptor.GetValue(o2));
                return Direction == ListSortDirection.Descending ? -result : result;
            }
        }

    }
}
