// SendMessageOptions: stand-in for the game engine's (UnityEngine) message options; the real engine
// can't be had here. RequireReceiver writes an error to stderr when no behaviour has the method.
namespace UnityEngine {
    public enum SendMessageOptions {
        RequireReceiver = 0,
        DontRequireReceiver = 1
    }
}
