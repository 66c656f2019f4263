using System.Collections;

namespace uLobby
{
    /// <summary>
    /// Runs coroutines on the lobby's helper behaviour, so they advance with the engine's frames.
    /// </summary>
    internal static class CoroutineRunner
    {
        public static void Run(IEnumerator coroutine)
        {
            InternalHelper.GetInstance().StartCoroutine(coroutine);
        }
    }
}
