// Stand-in for Unity's legacy Input (UnityEngine): keys, mouse buttons and axes, driven by the host through StubHost.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        private static readonly HashSet<KeyCode> _held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> _pendingDown = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> _pendingUp = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> _down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> _up = new HashSet<KeyCode>();
        internal static Vector3 _mousePosition;

        public static Vector3 mousePosition => _mousePosition;

        public static bool anyKey => _held.Count > 0;

        public static bool anyKeyDown => _down.Count > 0;

        public static bool GetKey(KeyCode key) => _held.Contains(key);

        public static bool GetKeyDown(KeyCode key) => _down.Contains(key);

        public static bool GetKeyUp(KeyCode key) => _up.Contains(key);

        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);

        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);

        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);

        /// <summary>
        /// GetAxis equals GetAxisRaw here. Unity's GetAxis smooths keyboard axes toward their
        /// target over several frames.
        /// </summary>
        public static float GetAxis(string axisName) => GetAxisRaw(axisName);

        // The default axes from held keys; no smoothing.
        public static float GetAxisRaw(string axisName)
        {
            switch (axisName)
            {
                case "Horizontal":
                    return Axis(KeyCode.D, KeyCode.RightArrow, KeyCode.A, KeyCode.LeftArrow);
                case "Vertical":
                    return Axis(KeyCode.W, KeyCode.UpArrow, KeyCode.S, KeyCode.DownArrow);
                // These axes always read 0 here. Unity reports mouse movement and scroll delta for
                // them.
                case "Mouse X":
                case "Mouse Y":
                case "Mouse ScrollWheel":
                    return 0f;
                default:
                    throw new ArgumentException("Input Axis " + axisName + " is not setup.");
            }
        }

        private static float Axis(KeyCode positive, KeyCode altPositive, KeyCode negative, KeyCode altNegative)
        {
            float value = 0f;
            if (GetKey(positive) || GetKey(altPositive))
            {
                value += 1f;
            }
            if (GetKey(negative) || GetKey(altNegative))
            {
                value -= 1f;
            }
            return value;
        }

        internal static void Press(KeyCode key)
        {
            if (_held.Add(key))
            {
                _pendingDown.Add(key);
            }
        }

        internal static void Release(KeyCode key)
        {
            if (_held.Remove(key))
            {
                _pendingUp.Add(key);
            }
        }

        internal static void BeginFrame()
        {
            _down.Clear();
            _up.Clear();
            _down.UnionWith(_pendingDown);
            _up.UnionWith(_pendingUp);
            _pendingDown.Clear();
            _pendingUp.Clear();
        }

        internal static void EndFrame()
        {
            _down.Clear();
            _up.Clear();
        }

        internal static void Reset()
        {
            _held.Clear();
            _pendingDown.Clear();
            _pendingUp.Clear();
            EndFrame();
            _mousePosition = Vector3.zero;
        }
    }
}
