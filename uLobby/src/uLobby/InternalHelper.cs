using UnityEngine;

namespace uLobby
{
    /// <summary>MonoBehavior that keeps the lobby alive across scenes and calls Lobby.UpdateNetwork.</summary>
    public class InternalHelper : MonoBehaviour
    {
        private static InternalHelper instance;

        internal static InternalHelper GetInstance()
        {
            return instance;
        }

        private static void SetInstance(InternalHelper helper)
        {
            instance = helper;
        }

        /// <summary>This is where Unity creates this MonoBehavior.</summary>
        protected void Awake()
        {
            // Lets Update keep running while the window is unfocused, so lobby networking does not
            // stall.
            Application.runInBackground = true;
            // Keeps the helper across scene loads so Update keeps driving the lobby network after
            // the scene changes.
            DontDestroyOnLoad(this);
        }

        /// <summary>Calls Lobby.UpdateNetwork once per frame.</summary>
        protected void Update()
        {
            Lobby.UpdateNetwork();
        }

        /// <summary>Cleanly disconnects the client before terminating the application.</summary>
        protected void OnApplicationQuit()
        {
            // Tries a graceful disconnect first, then forces it before the process exits.
            Lobby.Disconnect(200);
            Lobby.DisconnectImmediate();
        }

        internal static void EnsureInstance()
        {
            // FindObjectOfType only finds active objects, so a helper on an inactive object would
            // not stop a second one being created.
            if (FindObjectOfType(typeof(InternalHelper)) == null)
            {
                var go = new GameObject();
                SetInstance(go.AddComponent<InternalHelper>());
                go.hideFlags = HideFlags.HideInHierarchy | HideFlags.HideInInspector | HideFlags.NotEditable;
            }
        }
    }
}
