/*
 * Accepts custom storage handlers for registration and takes them away again.
 */
namespace Dradetix.DataAccessLayer
{
    public interface IStorageHandlerManager
    {
        void RegisterHandler (ICustomStorageHandler handler);
        void UnregisterHandler (ICustomStorageHandler handler);
    }
}
