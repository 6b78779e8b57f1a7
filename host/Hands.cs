// The controllers' poses and the grab button: moving a hand, aiming it at an object, holding grab.
using System.Globalization;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Host
{
    public static class Hands
    {
        static Transform Hand(string hand) =>
            (Actions.Find(hand.ToLowerInvariant() == "left" ? "Left Controller" : "Right Controller")
             ?? throw new System.ArgumentException("no controller")).transform;

        /// <summary>Moves the hand to a world position, steadily over 30 frames, keeping its direction.</summary>
        public static string Move(string hand, Vector3 to)
        {
            var t = Hand(hand);
            Vector3 from = t.position;
            for (int i = 1; i <= 30; i++) { t.position = Vector3.Lerp(from, to, i / 30f); FrameRunner.Step(); }
            return $"moved {t.name} to {F(to)}";
        }

        /// <summary>Turns the hand (and its ray) toward the named object.</summary>
        public static string Aim(string hand, string name)
        {
            var target = Actions.Find(name) ?? throw new System.ArgumentException($"no object named '{name}'");
            var t = Hand(hand);
            t.LookAt(target.transform.position);
            return $"{t.name} aims at {name}";
        }

        /// <summary>Holds (down) or lets go of (up) the grab button of that hand.</summary>
        public static string Grab(string hand, bool down)
        {
            var grab = Resources.Load<InputActionAsset>("XRI Default Input Actions").FindAction("Custom XR Input/ButtonGrab");
            grab.HostSetDeviceUsage(hand.ToLowerInvariant() == "left" ? "LeftHand" : "RightHand");
            if (down) grab.HostPress(); else grab.HostRelease();
            return $"grab {(down ? "held" : "released")} on the {hand} hand";
        }

        static string F(Vector3 v) => string.Format(CultureInfo.InvariantCulture, "({0:0.###}, {1:0.###}, {2:0.###})", v.x, v.y, v.z);
    }
}
