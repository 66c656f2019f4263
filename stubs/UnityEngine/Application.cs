// Application: stand-in for the game engine's (UnityEngine) application settings; the real engine can't
// be had here. Frames run when the host calls Engine.RunFrame, focused or not.
namespace UnityEngine {
    public static class Application {
        public static bool runInBackground { get; set; }
    }
}
