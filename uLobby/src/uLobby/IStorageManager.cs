/*
 * A storage back end that is initialized and reports when it is ready.
 */
namespace uLobby
{
    public interface IStorageManager
    {
        bool isReadyToUse { get; }
        void Initialize();
    }
}
