// Stand-in for the engine's input system: the keys the plug-in reads, pressed from code for one frame.
using System.Reflection;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.Controls
{
    public class KeyControl
    {
        internal int pressedFrame = -1;

        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;
    }
}

namespace UnityEngine.InputSystem
{
    public class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();

        public readonly KeyControl f1Key = new(), f2Key = new(), f3Key = new(), f4Key = new(), f5Key = new(), f6Key = new(),
            f7Key = new(), f8Key = new(), f9Key = new(), f10Key = new(), f11Key = new(), f12Key = new(),
            homeKey = new(), endKey = new(), insertKey = new(), pageUpKey = new(), pageDownKey = new();

        // Stand-in only: presses a key by name ("F1", "PageUp", any case) for the next frame; false for an unknown name.
        public bool Press(string keyName)
        {
            var f = GetType().GetField(keyName + "Key", BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (f == null)
                return false;
            ((KeyControl)f.GetValue(this)).pressedFrame = Time.frameCount + 1;
            return true;
        }
    }
}
