// Stand-in for UnityEngine.Input (legacy input manager): keys and mouse, set by the host.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Only two of the engine's key codes are defined. Tab keeps the engine's value of 9.
    /// </summary>
    public enum KeyCode
    {
        None = 0,
        Tab = 9,
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> _keysDown = new HashSet<KeyCode>();
        static readonly bool[] _mouseHeld = new bool[3], _mouseDown = new bool[3], _mouseUp = new bool[3];

        static Input()
        {
            FrameRunner.FrameEnded += ClearFrameFlags;
            FrameRunner.WorldReset += () =>
            {
                ClearFrameFlags();
                for (int i = 0; i < 3; i++) _mouseHeld[i] = false;
                mousePosition = default;
            };
        }

        public static Vector3 mousePosition { get; private set; }

        public static bool GetKeyDown(KeyCode key) => _keysDown.Contains(key);
        public static bool GetMouseButton(int button) => InRange(button) && _mouseHeld[button];
        public static bool GetMouseButtonDown(int button) => InRange(button) && _mouseDown[button];
        public static bool GetMouseButtonUp(int button) => InRange(button) && _mouseUp[button];

        /// <summary>Host: the key goes down for the coming frame only.</summary>
        public static void HostKey(KeyCode key)
        {
            _keysDown.Add(key);
        }

        /// <summary>Host: press (down = true) or release a mouse button (0 left, 1 right, 2 middle).</summary>
        public static void HostMouse(int button, bool down)
        {
            if (!InRange(button)) return;
            if (down == _mouseHeld[button]) return;
            _mouseHeld[button] = down;
            if (down) _mouseDown[button] = true; else _mouseUp[button] = true;
        }

        public static void HostMousePosition(Vector3 position) => mousePosition = position;

        static bool InRange(int button) => button >= 0 && button < 3;

        static void ClearFrameFlags()
        {
            _keysDown.Clear();
            for (int i = 0; i < 3; i++) _mouseDown[i] = _mouseUp[i] = false;
        }
    }
}
