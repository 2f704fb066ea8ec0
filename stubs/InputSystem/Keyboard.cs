// Stand-in for Unity's Input System keyboard, the keys that the plugin reads: the host presses a
// key for one frame.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();
        public KeyControl equalsKey { get; } = new KeyControl();
        public KeyControl numpadPlusKey { get; } = new KeyControl();
        public KeyControl minusKey { get; } = new KeyControl();
        public KeyControl numpadMinusKey { get; } = new KeyControl();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class KeyControl
    {
        private int pressedFrame = -1;

        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;

        public void Press() => pressedFrame = Time.frameCount;
    }
}
