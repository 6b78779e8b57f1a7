// Stand-in for the Input System package's actions (InputAction, InputActionProperty, InputActionReference, InputActionAsset): values and presses set by the host.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public class InputAction
    {
        static readonly HashSet<InputAction> _pressedThisFrame = new HashSet<InputAction>();

        float _value;
        bool _isPressed;
        InputControl _control;

        static InputAction()
        {
            FrameRunner.FrameEnded += _pressedThisFrame.Clear;
            FrameRunner.WorldReset += _pressedThisFrame.Clear;
        }

        public InputAction(string name = null) { this.name = name; }

        public string name { get; }
        public bool enabled { get; private set; }

        public event Action<CallbackContext> started;
        public event Action<CallbackContext> canceled;

        public void Enable() => enabled = true;
        public void Disable() => enabled = false;

        /// <summary>Only float (and bool, value above 0.5) are kept; a disabled action reads default.</summary>
        public TValue ReadValue<TValue>() where TValue : struct
        {
            if (!enabled) return default;
            if (typeof(TValue) == typeof(float)) return (TValue)(object)_value;
            if (typeof(TValue) == typeof(bool)) return (TValue)(object)(_value > 0.5f);
            return default;
        }

        public bool WasPressedThisFrame() => enabled && _pressedThisFrame.Contains(this);

        internal InputControl control => _control ??= new InputDevice();

        /// <summary>Host: press (or change the value of) the action; the first press fires started and counts as pressed this frame.</summary>
        public void HostPress(float value = 1f)
        {
            _value = value;
            if (_isPressed) return;
            _isPressed = true;
            _pressedThisFrame.Add(this);
            if (enabled) started?.Invoke(new CallbackContext(this));
        }

        /// <summary>Host: release the action (value 0), firing canceled.</summary>
        public void HostRelease()
        {
            _value = 0f;
            if (!_isPressed) return;
            _isPressed = false;
            if (enabled) canceled?.Invoke(new CallbackContext(this));
        }

        /// <summary>Host: the device behind the action gets this usage only (e.g. "LeftHand", "RightHand").</summary>
        public void HostSetDeviceUsage(string usage)
        {
            control.device.SetUsage(usage);
        }

        public struct CallbackContext
        {
            internal CallbackContext(InputAction action) { this.action = action; }
            public InputAction action { get; }
            public InputControl control => action?.control;
            public TValue ReadValue<TValue>() where TValue : struct => action != null ? action.ReadValue<TValue>() : default;
        }
    }

    public struct InputActionProperty
    {
        readonly InputAction _action;
        readonly InputActionReference _reference;

        public InputActionProperty(InputAction action) { _action = action; _reference = null; }
        public InputActionProperty(InputActionReference reference) { _action = null; _reference = reference; }

        public InputAction action => _reference != null ? _reference.action : _action;
        public InputActionReference reference => _reference;
    }

    public class InputActionReference : ScriptableObject
    {
        public InputAction action { get; private set; }
        public void Set(InputAction action) => this.action = action;
    }

    public class InputActionAsset : ScriptableObject
    {
        readonly List<(string map, InputAction action)> _actions = new List<(string, InputAction)>();

        /// <summary>Finds "Map/Action" or a bare action name, ignoring case.</summary>
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            int slash = actionNameOrId.IndexOf('/');
            string map = slash >= 0 ? actionNameOrId.Substring(0, slash) : null;
            string name = slash >= 0 ? actionNameOrId.Substring(slash + 1) : actionNameOrId;
            foreach (var (m, a) in _actions)
                if (string.Equals(a.name, name, StringComparison.OrdinalIgnoreCase)
                    && (map == null || string.Equals(m, map, StringComparison.OrdinalIgnoreCase)))
                    return a;
            if (throwIfNotFound) throw new ArgumentException("No action '" + actionNameOrId + "' in asset '" + this.name + "'");
            return null;
        }

        /// <summary>Host: adds an action to the asset (as the asset file would define it).</summary>
        public InputAction AddAction(string mapName, string actionName)
        {
            var action = new InputAction(actionName);
            _actions.Add((mapName, action));
            return action;
        }
    }
}
