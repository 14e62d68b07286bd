using System;

namespace Dradetix.DataAccessLayer
{
    public interface ICustomStorageHandler
    {
        Type EntityType { get; }
        bool BeforeAction (StorageActionTypes action, object entity);
        void AfterAction (StorageActionTypes action, object entity);
    }
}
