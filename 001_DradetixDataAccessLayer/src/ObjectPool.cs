/*
 * Extends the object table with change tracking against an accepted snapshot. A ListStateManager
 * records state when changes are accepted; GetChanges compares the current rows with that snapshot
 * using optional field mappings, and UndoChanges applies the comparison in reverse. A key-based
 * hashtable remembers the instance last accepted for each row, so accepting one row can first
 * clear the snapshot left by an earlier instance with the same key. The pool also supports
 * filtered selection, lookup through a shared unique-index cache, and an optional key field found
 * through KeyAttribute.
 */
namespace Dradetix.DataAccessLayer
{
    using System;
    using System.Collections;
    using System.Reflection;
    [Serializable]
    public class ObjectPool : ObjectDataTable, IChangeRetrievable
    {
        /// <summary>
        /// Created in the (bool, add, delete) constructor, which every other constructor chains to,
        /// so it is never null after construction.
        /// </summary>
        private ListStateManager mStateManager;
        private ITypePersistanceDefinition mFieldMappings;

        /// <summary>
        /// typeof(void) unless the defining-type constructor set it; PoolType then falls back to
        /// TableType.
        /// </summary>
        private Type mPoolType = typeof (void);
        private bool mIsReadOnly = false;

        private Hashtable mKeyedStateObjects = KeyedObject.CreateKeyedObjectHashtable();
        
        public ObjectPool(
            bool exploreSubObjects, 
            Type definingType
            ): this(exploreSubObjects, definingType, false)
        {
            
        }

        /// <summary>
        /// Columns are defined from the type before anything else. With aUseKey, only non-public
        /// instance fields are searched for KeyAttribute; a second field carrying the attribute
        /// throws.
        /// </summary>
        public ObjectPool(
            bool exploreSubObjects,
            Type definingType, 
            bool aUseKey
            ): this(exploreSubObjects, null, null)
        {
            DefineType(definingType);
            mPoolType = definingType;

            if (!aUseKey) return;
            FieldInfo[] aFieldInfo = mPoolType.GetFields(BindingFlags.NonPublic | BindingFlags.Instance);
            bool keyFound = false;
            foreach(FieldInfo aField in aFieldInfo)
            {
                object[] key = aField.GetCustomAttributes(typeof(KeyAttribute), true);
                if(keyFound && key.Length != 0)
                {
                    throw new Exception("More than one key is found");
                }
                if(key.Length == 1)
                {
                    mKeyField = aField;
                    keyFound = true;
                }
            }
        }
        public ObjectPool(bool exploreSubObjects): this(exploreSubObjects, null, null) { }
        public ObjectPool(bool exploreSubObjects, RowActionEventHandler addAction, RowActionEventHandler deleteAction) : base( exploreSubObjects, addAction, deleteAction)
        {
            mStateManager = new ListStateManager();
            mFieldMappings = null;
        }
        /// <summary>
        /// Snapshots the whole list, then records every row as its own accepted instance.
        /// </summary>
        public void AcceptChanges()
        {
            mStateManager.Set(this);
            for (int i = 0; i < Count; i++) mKeyedStateObjects[InnerList[i]] = InnerList[i];
        }
        /// <summary>
        /// The snapshot of an earlier instance with an equal key is cleared before this row is
        /// recorded, so the refreshed instance replaces it.
        /// </summary>
        public void AcceptChanges(IChangeLogable row)
        {
            if(mKeyedStateObjects.ContainsKey(row)) mStateManager.Clear((IChangeLogable)mKeyedStateObjects[row]);
            mStateManager.AcceptChanges(row);
            mKeyedStateObjects[row] = row;
        }
        /// <summary>
        /// Clones of the difference's UnmodifiedItem entries replace rows with matching keys, rows
        /// reported as new are removed, and clones of rows reported as deleted are added back.
        /// </summary>
        public void UndoChanges()
        {
            ListChangedResults results = GetChanges();

            object[] deletedToReAdd = new object[results.UnmodifiedItem.Length];
            for (int i = 0; i < results.UnmodifiedItem.Length; i++) deletedToReAdd[i] = ((IChangeLogable)results.UnmodifiedItem[i]).Clone();
            Merge(deletedToReAdd, true);

            for (int i = 0; i < results.NewItems.Length; i++) Remove(results.NewItems[i]);
            for (int i = 0; i < results.DeletedItems.Length; i++) Add(((IChangeLogable)results.DeletedItems[i]).Clone());
        }
        /// <summary>
        /// Drops only the snapshot entry; the list itself is left untouched.
        /// </summary>
        public void RemoveDeletedChanges(IChangeLogable row)
        {
            if(mKeyedStateObjects.ContainsKey(row)) mStateManager.Clear((IChangeLogable)mKeyedStateObjects[row]);
        }
        public ITypePersistanceDefinition FieldMappings
        {
            get { return mFieldMappings; }
            set { mFieldMappings = value; }
        }
        public ListChangedResults GetChanges()
        {
			return mStateManager.GetDifference(this, mFieldMappings);
		}
        public string[] GetChangedFields(IChangeLogable target)
        {
            return mStateManager.GetChangedFields(target);
        }
        public object GetOriginal(IChangeLogable item)
        {
            return mStateManager.GetOriginal(item);
        }
        /// <summary>
        /// A row with no recorded original counts as not modified.
        /// </summary>
        public bool WasModified(IChangeLogable item)
        {
            object original = GetOriginal(item);
            if (original == null) return false;
            return item.WasModified(original);
        }
        /// <summary>
        /// With no original recorded, the row counts as new, which includes every row before the
        /// first AcceptChanges.
        /// </summary>
        public bool IsNew(IChangeLogable item)
        {
            if (GetOriginal(item) == null) return true;
            return false;
        }
        public Type PoolType 
        {
            get 
            {
                if (mPoolType != typeof(void)) return mPoolType;
                else return TableType;
            }
        }
        public bool IsReadOnly
        {
            get { return mIsReadOnly; }
            set { mIsReadOnly = value; }
        }
        /// <summary>
        /// The expression is bound to this pool's descriptors before any row is tested; the matches
        /// are returned as an array of PoolType.
        /// </summary>
        public Array Select(IFilterExpression expression)
        {
            ArrayList list = new ArrayList();
            expression.SetDescriptor(this);
            int count = Count;
            for (int i = 0; i < count; i++)
            {
                if (expression.Compare(Row(i))) list.Add(Row(i));
            }
            return list.ToArray(PoolType);
        }
        public object Find(string fieldName, object val)
        {
            return UniqueIndex.Cache.Find(this, fieldName, val);
        }
        /// <summary>
        /// Clear(bool) calls this too, so clearing the rows always discards the snapshots as well.
        /// </summary>
        protected override void OnClearComplete()
        {
            base.OnClearComplete();
            mStateManager.ClearAll();
            mKeyedStateObjects.Clear();
        }
    }
}
