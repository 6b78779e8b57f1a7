using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JALNORIO.SOLTETO
{
    public static class UIDefinition
    {
        public const int DEFAULT_FONT_SIZE = 50;
        /// <summary>
        /// Starts with a slash so it can be appended straight onto a folder path.
        /// </summary>
        public const string DASHED_LINE_IMAGE_PATH = "/DashedLine.png";
        public const string PLEASE_ENTER_FILE_NAME = "Please enter a filename!";
        public const string INVALID_INDEX_INPUT = "Please enter a valid integer index!";
        public const string ATOM_NOT_FOUND = "Unable to find one of the atoms in the current molecule!";
        public const string INVALID_FILE_NAME = "The filename is invalid. Failed to save the file!";
        public const string USB_NOT_FOUND = "No USB device was found. Unable to save the file!";
        /// <summary>
        /// Renumbering pairs atoms one to one, so both molecules must have the same number of
        /// atoms.
        /// </summary>
        public const string ATOM_COUNT_MISMATCH = "The number of atoms is different between the two molecules. Renumbering is not allowed!";

        /// <summary>
        /// Observers switch on these values; appending keeps existing ones stable, while reordering
        /// changes the numbers of any values stored as integers.
        /// </summary>
        public enum UiButtonAction
        {
            SlowSymmetryRotation,
            SymmetryRotation,
            SymmetryMirror,
            SymmetryRotationCancel,
            SymmetryMirrorCancel,
            SymmetryPairDebugger,
            SymmetryPairDebuggerRevert,
            OpenFileBrowser,
            SendCommand,
            CloseWindow,
            OpenWindow,
            SaveAsXyzFile,
            ConfirmSaveXyzFile,
            CancelSaveXyzFile,
            OpenPointGroupExamples,
            CheckDistance,
            SetBondType,
            OpenCommandBlockWindowInteractables,
            ToggleDistanceTab,       // Measurement panel tabs
            ToggleAngleTab,
            ToggleDihedralAngleTab,
            ToggleDataAndMeasurementTab,
            ToggleBondOrderAndAngleDataTab,
            ToggleBondOrderTab,
            ToggleAllAngleTab,
            ToggleAllDihedralTab,
            TestPointGroup,          // In-memory XYZ point group test
            ToggleAchiralTab,        // Show all achiral point groups
            ToggleChiralTab,         // Show all chiral point groups
            CloseApplication,        // Close the application
            SwapDisplays             // Swap monitor and VR display chemistry views
        };

        /// <summary>
        /// Events from dropdowns and sliders that carry a value in the notification data.
        /// </summary>
        public enum UiGeneralAction
        {
            FileDropdownChanged,
            SymmetryDropdownChanged,  // Handle dynamic symmetry dropdown (rotations + mirrors)
			ReactionCoordinateSliderChanged,
			/// <summary>
			/// The slider value is meant for the vibration amplitude, which scales every
			/// displacement.
			/// </summary>
			VibrationAmplitudeSliderChanged   // 振動滑桿拉動
        };

        /// <summary>
        /// Toggle events; the on or off state travels in the notification data.
        /// </summary>
        public enum UiToggleAction
        {
            ToggleAtomLabels,
            ToggleBondDistances,
            ToggleCoordinateChange,
            ToggleViewMode,
            ToggleReactionMode,
            ToggleChiralityMode,
            ToggleMolecule1,
            ToggleMolecule2,
            HandleSwitchAxisToggle,
            ToggleAxis2,
            ToggleReactionInteractables,
            ToggleHideHydrogenMode,  // Hide hydrogen atoms toggle
            ToggleSpaceFillMode,  // Space-filling (CPK radius) rendering mode
            ToggleWireFrameMode,  // Wire frame rendering mode
            /// <summary>
            /// Has its own hide-hydrogen setting, separate from the plain wire frame mode.
            /// </summary>
            ToggleMirrorWireFrameMode,  // Mirrored wire frame rendering mode (independent of WireFrame's hideHydrogen)
            ToggleBallStickMode,  // Ball-and-stick rendering mode
            ToggleRibbonMode      // Ribbon rendering mode
        };
    }
}
