// Stand-in for UnityEngine.XR device input (InputDevices, InputDevice, CommonUsages): buttons set by the host.
using System;
using System.Collections.Generic;

namespace UnityEngine.XR
{
    [Flags]
    public enum InputDeviceCharacteristics : uint
    {
        None = 0,
        HeadMounted = 1 << 0,
        Camera = 1 << 1,
        HeldInHand = 1 << 2,
        HandTracking = 1 << 3,
        EyeTracking = 1 << 4,
        TrackedDevice = 1 << 5,
        Controller = 1 << 6,
        TrackingReference = 1 << 7,
        Left = 1 << 8,
        Right = 1 << 9,
        Simulated6DOF = 1 << 10,
    }

    public struct InputFeatureUsage<T>
    {
        public InputFeatureUsage(string usageName) { name = usageName; }
        public string name { get; }
    }

    public static class CommonUsages
    {
        public static readonly InputFeatureUsage<bool> secondaryButton = new InputFeatureUsage<bool>("SecondaryButton");
    }

    public struct InputDevice
    {
        readonly DeviceState _state;
        internal InputDevice(DeviceState state) { _state = state; }

        public bool isValid => _state != null;
        public InputDeviceCharacteristics characteristics => _state?.characteristics ?? InputDeviceCharacteristics.None;

        public bool TryGetFeatureValue(InputFeatureUsage<bool> usage, out bool value)
        {
            value = false;
            if (_state == null) return false;
            // Any usage name, even one never set, reads as false with true returned here; Unity
            // returns false for a feature the device does not have.
            _state.buttons.TryGetValue(usage.name ?? "", out value);
            return true;
        }
    }

    internal sealed class DeviceState
    {
        public InputDeviceCharacteristics characteristics;
        public readonly Dictionary<string, bool> buttons = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
    }

    public static class InputDevices
    {
        static readonly List<DeviceState> _devices = new List<DeviceState>();

        static InputDevices() { FrameRunner.WorldReset += _devices.Clear; }

        public static void GetDevicesWithCharacteristics(InputDeviceCharacteristics desiredCharacteristics, List<InputDevice> inputDevices)
        {
            inputDevices.Clear();
            foreach (var d in _devices)
                if ((d.characteristics & desiredCharacteristics) == desiredCharacteristics)
                    inputDevices.Add(new InputDevice(d));
        }

        /// <summary>
        /// Host: sets a button (usage name such as "SecondaryButton", case-insensitive) on the
        /// controller of that hand (Left or Right); the controller is added if absent. Held until changed.
        /// </summary>
        public static void HostSetButton(InputDeviceCharacteristics hand, string usageName, bool pressed)
        {
            var wanted = hand | InputDeviceCharacteristics.Controller | InputDeviceCharacteristics.HeldInHand;
            var device = _devices.Find(d => d.characteristics == wanted);
            if (device == null)
            {
                device = new DeviceState { characteristics = wanted };
                _devices.Add(device);
            }
            device.buttons[usageName] = pressed;
        }
    }
}
