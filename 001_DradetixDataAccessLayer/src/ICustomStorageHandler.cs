/*
 * Defines callbacks before and after a data store operation for entities of EntityType.
 */
using System;

namespace Dradetix.DataAccessLayer
{
    public interface ICustomStorageHandler
    {
        Type EntityType { get; }
        bool BeforeAction (DataStoreOperationType action, object entity);
        void AfterAction (DataStoreOperationType action, object entity);
    }
}
