/*
 * Registers ObjectPools under lowercased names, with a second lookup from pool type to the first
 * pool registered for that type and an alias map that sends one type to another type's pool.
 * Indexing by type creates and registers a pool on demand, so adding, merging or deleting objects
 * by their runtime type always finds a pool. Change tracking fans out: GetChanges gathers one
 * ListChangedResults per non-read-only pool into an ObjectDataSet, and Merge, AcceptChanges and
 * UndoChanges route a dataset's items back to the pools for their types.
 */
namespace Dradetix.DataAccessLayer
{
    using System;
    using System.Collections;
    [Serializable]
    public class ObjectPoolManager : DictionaryBase
    {
        /// <summary>
        /// The first pool registered for a type wins; later pools of the same type can be reached
        /// only by name.
        /// </summary>
        private Hashtable mPoolTypeLookup = new Hashtable();
        private Hashtable mAliasLookup = new Hashtable();
        private ITypePersistanceDefinitionCollection mTypeMappings;

        public void Add(string name, ObjectPool pool)
        {
            Add(name, pool, false);
        }

        /// <summary>
        /// foreach here binds to the public GetEnumerator below, so it visits the pools themselves.
        /// </summary>
        public void Clear(bool supressNotify)
        {
            foreach (ObjectPool pool in this) pool.Clear(supressNotify);
        }

        /// <summary>
        /// Only lookups by type see the alias; a second call for the same type overwrites the
        /// first.
        /// </summary>
        public void Alias(Type typeToAlias, Type typeToReturn)
        {
            mAliasLookup[typeToAlias] = typeToReturn;
        }
        /// <summary>
        /// Lowercasing makes pool names case-insensitive; Dictionary.Add throws on a name already
        /// in use. Type mappings are not applied on this path.
        /// </summary>
        public void Add(string name, ObjectPool pool, bool isReadOnly)
        {
            Dictionary.Add(name.ToLower(), pool);
            if (!mPoolTypeLookup.ContainsKey(pool.PoolType)) mPoolTypeLookup.Add(pool.PoolType, pool);
            pool.IsReadOnly = isReadOnly;
        }
        public void Add(string name, Type poolType)
        {
            Add(name, new ObjectPool(false, poolType));
        }
        public void Add(object data)
        {
            this[data.GetType()].Add(data);
        }
        public void AddRange(object[] data)
        {
            for (int i = 0; i < data.Length; i++) Add(data[i]);
        }
        /// <summary>
        /// The type entry is removed only if it points to this pool; afterwards no pool is
        /// registered for that type, so the next lookup by type creates a fresh one.
        /// </summary>
        public void Remove(string name)
        {
            ObjectPool pool = (ObjectPool)Dictionary[name.ToLower()];
            Dictionary.Remove(name.ToLower());
            if (pool != null && mPoolTypeLookup[pool.PoolType] == pool) mPoolTypeLookup.Remove(pool.PoolType);
        }
        public ITypePersistanceDefinitionCollection TypeMappings
        {
            get { return mTypeMappings; }
            set 
            {
                // Setting the same collection again is a no-op; otherwise only pools whose type
                // the collection defines get mappings.
                if (mTypeMappings == value) return;
                mTypeMappings = value;
                foreach (ObjectPool pool in this)
                {
                    if (mTypeMappings.IsDefined(pool.PoolType)) pool.FieldMappings = mTypeMappings[pool.PoolType];
                }
            }
        }
        
        [Obsolete("This is not the recommend way of accessing a pool, you should pass it the type of object the pool represents")]
        public ObjectPool this[string name]
        {
            get
            {

                return (ObjectPool)Dictionary[name.ToLower()];
            }
        }
        /// <summary>
        /// An alias is resolved once, not chained. A pool created here gets any mappings defined
        /// for its type and is registered under the type's full name.
        /// </summary>
        public ObjectPool this[Type poolType]
        {
            get
            {
                Type translatedType = (Type)mAliasLookup[poolType];
                if (translatedType != null) poolType = translatedType;
                ObjectPool pool = (ObjectPool)mPoolTypeLookup[poolType];
                if (pool == null)
                {
                    pool = new ObjectPool(false, poolType);
                    if (mTypeMappings != null && mTypeMappings.IsDefined(poolType)) 
                        pool.FieldMappings = mTypeMappings[poolType];
                    Add(poolType.FullName, pool);
                }
                return pool;
            }
        }
        public string[] GetPoolNames()
        {
            string[] names = new string[Dictionary.Count];
            Dictionary.Keys.CopyTo(names, 0);
            return names;
        }
        /// <summary>
        /// The order follows enumeration of Dictionary.Values.
        /// </summary>
        public Type[] GetPoolTypes()
        {
            Type[] types = new Type[Dictionary.Count];
            ObjectPool[] pools = new ObjectPool[Dictionary.Count];

            Dictionary.Values.CopyTo(pools, 0);
            for (int i = 0; i < types.Length; i++) types[i] = pools[i].PoolType;
            return types;
        }
        /// <summary>
        /// Expects Items[0] of each dataset entry to be a ListChangedResults, as GetChanges
        /// produces; pools with no changes are skipped.
        /// </summary>
        public void UndoChanges(ObjectDataSet dataset)
        {
            try
            {
                foreach (IObjectDataItem item in dataset)
                {
                    ObjectPool pool = this[item.Type];
                    if (pool == null) continue;
                    if (!((ListChangedResults)item.Items[0]).HasChanges) continue;
                    pool.UndoChanges();
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        private void AcceptChangesForMergedItems(ObjectDataSet dataset)
        {
            foreach (IObjectDataItem item in dataset)
            {
                ObjectPool pool = this[item.Type];
                if (pool == null) continue;
                for(int i = 0; i < item.Items.Length; i++) pool.AcceptChanges((IChangeLogable)item.Items[i]);
            }
        }
        public void Merge(ObjectDataSet dataset)
        {
            Merge(dataset, false);
        }
        public void Merge(ObjectDataSet dataset, bool acceptChanges)
        {
            Merge(dataset, false, acceptChanges);
        }
        /// <summary>
        /// Merges every entry first and accepts changes only afterwards; entry types with no pool
        /// get a new pool through the type indexer.
        /// </summary>
        public void Merge(ObjectDataSet dataset, bool replaceExisting, bool acceptChanges)
        {
            try
            {
                foreach (IObjectDataItem item in dataset)
                {
                    ObjectPool pool = this[item.Type];
                    if (pool == null) continue;
                    this[item.Type].Merge(item.Items, replaceExisting);
                }
                if (acceptChanges) AcceptChangesForMergedItems(dataset);
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        public void Merge(object target)
        {
            Merge(target, false);
        }
        public void Merge(object target, bool replaceExisting)
        {
            this[target.GetType()].Merge(new object[] { target }, replaceExisting);
        }

        /// <summary>
        /// Hides DictionaryBase's enumerator, so enumerating the manager yields the pools rather
        /// than dictionary entries.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return Dictionary.Values.GetEnumerator();

        }
        /// <summary>
        /// Read-only pools are left out; each entry wraps its results in a one-element array under
        /// the pool's lowercased name.
        /// </summary>
        public ObjectDataSet GetChanges()
        {
            ObjectDataSet dataSet = new ObjectDataSet();
            string[] poolNames = GetPoolNames();
            for (int i = 0; i < poolNames.Length; i++)
            {
                ObjectPool thisPool = this[poolNames[i]];
                if (thisPool.IsReadOnly) continue;
                ListChangedResults results = thisPool.GetChanges();
                dataSet.Add(poolNames[i], thisPool.PoolType, new object[] { results });
            }
            return dataSet;
        }
        public void AcceptChanges()
        {
            foreach (ObjectPool p in this) p.AcceptChanges();
        }
        /// <summary>
        /// New and modified items are accepted and deleted ones are forgotten, each routed to a
        /// pool by its own runtime type.
        /// </summary>
        public void AcceptChanges(ObjectDataSet modifiedItems)
        {
            foreach (ObjectPool p in this)
            {
                ListChangedResults results = modifiedItems.GetChangedItems(p.PoolType);
                if (results == null) continue;

                AcceptChanges(results.NewItems);
                AcceptChanges(results.ModifiedItems);
                RemoveDeletedChanges(results.DeletedItems);
            }
        }
        private void AcceptChanges(object[] items)
        {
            for (int i = 0; i < items.Length; i++) this[items[i].GetType()].AcceptChanges((IChangeLogable)items[i]);
        }
        private void RemoveDeletedChanges(object[] items)
        {
            for (int i = 0; i < items.Length; i++) this[items[i].GetType()].RemoveDeletedChanges((IChangeLogable)items[i]);
        }

        public void Delete(object entity)
        {
            ObjectPool pool = this[entity.GetType()];
            if (pool == null) throw new Exception("Pool manager does not contain a definition for type " + entity.GetType().FullName);
            pool.Remove(entity);
        }

        /// <summary>
        /// The same expression is rebound to each pool in turn, and the matches from all pools are
        /// concatenated.
        /// </summary>
        public object[] Select(IFilterExpression expression)
        {
            ArrayList list = new ArrayList();
            foreach (ObjectPool pool in this) list.AddRange(pool.Select(expression));
            return list.ToArray();
        }
    }
}
