/// <summary>
/// Start and stop hooks, implemented explicitly by AccountManager and ServerRegistry.
/// </summary>
internal interface ILifecycle
{
    void Start();
    void Stop();
}
