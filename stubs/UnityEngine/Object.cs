// Object: stand-in for the game engine's (UnityEngine) base object; the real engine can't be had here.
using System;

namespace UnityEngine {
    public class Object {
        /// <summary>There are no scenes here, so every object already outlives scene loads.</summary>
        public static void DontDestroyOnLoad(Object target) {
        }

        /// <summary>A live behaviour of that type (or a subtype), or null.</summary>
        public static Object FindObjectOfType(Type type) {
            return Engine.FindBehaviour(type);
        }
    }
}
