// The controllers, the XR keyboard and the file dialog: actions that need aiming or an answer.
using System.Collections.Generic;
using System.IO;
using JALNORIO.SOLTETO;
using SimpleFileBrowser;
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;
using UnityEngine.XR.Interaction.Toolkit.Samples.SpatialKeyboard;

namespace Host
{
    public static class Pointer
    {
        /// <summary>Aims the right controller's ray at an atom of the active molecule and pulls the trigger.</summary>
        public static string Pick(int atomId)
        {
            var atom = ActiveAtom(atomId);
            if (atom == null) return $"molecule {FileIOReader.Instance.ActiveMoleculeIndex + 1} has no atom {atomId}";
            AimAndPull(atom.transform.position);
            return $"picked {atom.name}";
        }

        /// <summary>Aims the right controller's ray at the middle of the bond between two atoms and pulls the trigger.</summary>
        public static string PickBond(int atomA, int atomB)
        {
            GameObject a = ActiveAtom(atomA), b = ActiveAtom(atomB);
            if (a == null || b == null) return $"molecule {FileIOReader.Instance.ActiveMoleculeIndex + 1} has no atoms {atomA} and {atomB}";
            AimAndPull((a.transform.position + b.transform.position) * 0.5f);
            return $"picked the bond {a.name}-{b.name}";
        }

        /// <summary>The active molecule's atom with that ID, or null.</summary>
        private static GameObject ActiveAtom(int atomId)
        {
            var reader = FileIOReader.Instance;
            var map = reader.MoleculeDatas[reader.ActiveMoleculeIndex].atomIndexToObject;
            return map != null && map.TryGetValue(atomId, out var atom) && atom != null ? atom : null;
        }

        private static void AimAndPull(Vector3 target)
        {
            var hand = Actions.Find("Right Controller");
            var ray = hand.GetComponent<XRRayInteractor>();
            var controller = hand.GetComponent<ActionBasedController>();
            ray.rayOriginTransform.LookAt(target);
            FrameRunner.Step();
            var trigger = controller.activateAction.action;
            trigger.HostPress(1f);
            FrameRunner.Step();
            trigger.HostRelease();
            FrameRunner.Step();
        }

        /// <summary>The controller's menu button (RaycastDetector.menuAction), pressed by `xr menu`.</summary>
        public static UnityEngine.InputSystem.InputAction MenuAction;

        /// <summary>A UI click as the right controller's ray delivers it: the interactor comes with it.</summary>
        public static UnityEngine.EventSystems.PointerEventData RayClick() =>
            new UnityEngine.XR.Interaction.Toolkit.UI.TrackedDeviceEventData(null) { interactor = Actions.Find("Right Controller").GetComponent<XRRayInteractor>() };

        public static string XrButton(string usage)
        {
            if (usage == "menu" && MenuAction != null)
            {
                MenuAction.HostPress(1f);
                FrameRunner.Step();
                MenuAction.HostRelease();
                return "pressed menu";
            }
            UnityEngine.XR.InputDevices.HostSetButton(UnityEngine.XR.InputDeviceCharacteristics.Right, usage, true);
            FrameRunner.Step();
            UnityEngine.XR.InputDevices.HostSetButton(UnityEngine.XR.InputDeviceCharacteristics.Right, usage, false);
            return $"pressed {usage}";
        }

        public static string Keyboard(string text)
        {
            var kb = Object.FindObjectOfType<XRKeyboard>();
            if (kb == null) return "no XR keyboard is open";
            kb.HostSubmit(text);
            return "typed on the XR keyboard";
        }

        /// <summary>The file dialog's answer: no path cancels it.</summary>
        public static string Choose(string[] paths)
        {
            if (!FileBrowser.IsOpen) return "no file dialog is open";
            if (paths.Length == 0) { FileBrowser.HostCancel(); return "cancelled the file dialog"; }
            var full = new List<string>();
            foreach (var p in paths) full.Add(Path.GetFullPath(p));
            FileBrowser.HostAnswer(full.ToArray());
            return "chose " + string.Join(" ", paths);
        }
    }
}
