// A stand-in for Standard Assets' CrossPlatformInputManager, not the package itself: the axes and
// buttons that the host sets from the player's input.
using System.Collections.Generic;

namespace UnityStandardAssets.CrossPlatformInput
{
    public static class CrossPlatformInputManager
    {
        static readonly Dictionary<string, float> axes = new Dictionary<string, float>();
        // Cleared at the end of each frame.
        internal static readonly HashSet<string> pressed = new HashSet<string>();

        public static float GetAxis(string name) => axes.TryGetValue(name, out float value) ? value : 0;
        public static bool GetButtonDown(string name) => pressed.Contains(name);

        public static void SetAxis(string name, float value) => axes[name] = value;
        public static void SetButtonDown(string name) => pressed.Add(name);
    }
}
