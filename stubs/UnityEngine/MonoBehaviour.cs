// MonoBehaviour: stand-in for the game engine's (UnityEngine) behaviour; the real engine can't be had
// here. Engine calls its Awake, Update and OnApplicationQuit, and steps its coroutines.
using System.Collections;

namespace UnityEngine {
    public class MonoBehaviour : Object {
        public GameObject gameObject { get; internal set; }

        /// <summary>Runs the routine to its first yield at once; Engine.RunFrame steps it from then on.</summary>
        public void StartCoroutine(IEnumerator routine) {
            Engine.StartCoroutine(this, routine);
        }
    }
}
