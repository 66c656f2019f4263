// HideFlags: stand-in for the game engine's (UnityEngine) editor visibility flags; the real engine can't
// be had here. Kept on objects, used by nothing.
using System;

namespace UnityEngine {
    [Flags]
    public enum HideFlags {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        NotEditable = 8
    }
}
