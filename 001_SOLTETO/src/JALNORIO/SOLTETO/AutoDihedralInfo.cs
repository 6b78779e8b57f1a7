/*
 * Holds one detected four-atom dihedral and shows it as a selectable, editable row in a recyclable
 * scroll list. AutoDihedralInfo carries the four atom objects, their molecule index, the angle in
 * degrees and a selection flag. The cell labels the row with the four atom names and shows the
 * angle to two decimals. A row click toggles selection through AutoDihedralPanelManager, and
 * selecting the field opens the XR keyboard. A finished edit is parsed and sent to the panel
 * manager as a target angle with a rotation direction, and the row is then refilled from the
 * manager's refreshed info.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using PolyAndCode.UI;

namespace JALNORIO.SOLTETO
{
    public class AutoDihedralInfo
    {
        public int moleculeIndex;
        public GameObject atomA;
        public GameObject atomB;
        public GameObject atomC;
        public GameObject atomD;

        public float dihedral;
        /// <summary>
        /// Set by outside code; the cell reads it to pick the background colour and to decide
        /// whether a click selects the row or clears the selection.
        /// </summary>
        public bool isSelected = false;

        public AutoDihedralInfo(int molIndex, GameObject a, GameObject b, GameObject c, GameObject d, float deg)
        {
            this.moleculeIndex = molIndex;
            this.atomA = a;
            this.atomB = b;
            this.atomC = c;
            this.atomD = d;
            this.dihedral = deg;
        }
    }

    public class AutoDihedralItemCell : MonoBehaviour, ICell, IXRKeyboardTarget
    {
        [Header("UI References")]
        public TextMeshProUGUI atomsNamePairingLabel;
        public TMP_InputField tMP_InputField;

        [Header("Colors")]
        public Color selectedColor = new Color(0.2f, 0.8f, 1f, 0.35f);
        public Color defaultColor = new Color(1f, 1f, 1f, 0f);
        public Image backgroundImage;

        /// <summary>
        /// Row currently bound to this reused cell. The click and edit handlers return early while
        /// it is null, and the background stays at the default colour.
        /// </summary>
        private AutoDihedralInfo _data;

        private void Awake()
        {
            if (tMP_InputField != null)
            {
                tMP_InputField.onSelect.RemoveListener(OnDihedralInputSelected);
                tMP_InputField.onSelect.AddListener(OnDihedralInputSelected);
            }

            Button rowButton = GetComponent<Button>();
            if (rowButton != null)
            {
                // RemoveAllListeners clears listeners added from script, so OnClicked is the only
                // handler this script adds to the row button.
                rowButton.onClick.RemoveAllListeners();
                rowButton.onClick.AddListener(OnClicked);
            }
        }

        /// <summary>
        /// Unhooks the handlers this cell attached, including the onEndEdit listener that
        /// ConfigureCell adds.
        /// </summary>
        private void OnDestroy()
        {
            if (tMP_InputField != null)
            {
                tMP_InputField.onSelect.RemoveListener(OnDihedralInputSelected);
                tMP_InputField.onEndEdit.RemoveListener(OnDihedralEndEdit);
            }

            Button rowButton = GetComponent<Button>();
            if (rowButton != null)
            {
                rowButton.onClick.RemoveAllListeners();
            }
        }

        public void ConfigureCell(AutoDihedralInfo data, int cellIndex)
        {
            _data = data;

            if (atomsNamePairingLabel != null)
            {
                atomsNamePairingLabel.text =
                    data.atomA.name + "-" + data.atomB.name + "-" + data.atomC.name + "-" + data.atomD.name;
            }

            if (tMP_InputField != null)
            {
                // The cell is reused for different rows, so the end-edit listener is removed
                // before the text is replaced and then added back exactly once.
                tMP_InputField.onEndEdit.RemoveListener(OnDihedralEndEdit);
                tMP_InputField.text = $"{data.dihedral:F2}";
                tMP_InputField.onEndEdit.AddListener(OnDihedralEndEdit);
            }

            RefreshVisualOnly();
        }

        public void RefreshVisualOnly()
        {
            if (backgroundImage != null)
            {
                backgroundImage.color = (_data != null && _data.isSelected)
                    ? selectedColor
                    : defaultColor;
            }
        }

        /// <summary>
        /// Works as a toggle. Clicking a selected row clears the molecule's dihedral selection.
        /// Clicking any other row first clears the pending raycast pick, then selects this quad by
        /// the AtomID on each atom's AtomInfo component.
        /// </summary>
        private void OnClicked()
        {
            if (_data == null) return;

            if (_data.isSelected)
            {
                AutoDihedralPanelManager.Instance?.ClearDihedralSelection(_data.moleculeIndex);
                RaycastDetector.Instance?.ClearPendingSelectionOnly(true);
                return;
            }

            RaycastDetector.Instance?.ClearPendingSelectionOnly(true);

            int idA = _data.atomA.GetComponent<AtomInfo>().AtomID;
            int idB = _data.atomB.GetComponent<AtomInfo>().AtomID;
            int idC = _data.atomC.GetComponent<AtomInfo>().AtomID;
            int idD = _data.atomD.GetComponent<AtomInfo>().AtomID;

            AutoDihedralPanelManager.Instance?.SelectDihedralQuad(_data.moleculeIndex, idA, idB, idC, idD);
        }

        private void OnDihedralInputSelected(string value)
        {
            if (XRKeyboardBridge.Instance == null || tMP_InputField == null)
                return;

            XRKeyboardBridge.Instance.OpenFor(tMP_InputField, this, true);
        }

        /// <summary>
        /// Applies the field only when it has focus or the XR keyboard is currently bound to it;
        /// otherwise it does nothing.
        /// </summary>
        public void ApplyCurrentSelectedInput()
        {
            if (tMP_InputField != null && tMP_InputField.isFocused)
            {
                ApplyDihedralFromInput();
                return;
            }

            if (XRKeyboardBridge.Instance != null &&
                XRKeyboardBridge.Instance.IsCurrentInput(tMP_InputField))
            {
                ApplyDihedralFromInput();
                return;
            }
        }

        public void ApplyDihedralFromInput()
        {
            if (tMP_InputField == null) return;
            OnDihedralEndEdit(tMP_InputField.text);
        }

        /// <summary>
        /// Accepts an angle with an optional degree sign and a trailing + or - that picks the
        /// rotation direction, which defaults to +1. Example: "120.5°-" becomes "120.5-", the '-'
        /// gives direction -1, and 120.5 is sent as the target.
        /// </summary>
        private void OnDihedralEndEdit(string newValue)
        {
            if (_data == null) return;

            string text = newValue.Replace("°", "").Trim();

            int rotationDirection = 1;

            if (text.EndsWith("+"))
            {
                rotationDirection = +1;
                text = text.Substring(0, text.Length - 1).Trim();
            }
            else if (text.EndsWith("-"))
            {
                rotationDirection = -1;
                text = text.Substring(0, text.Length - 1).Trim();
            }

            // Text that does not parse, such as "abc" or an empty field, restores the stored angle
            // without firing onEndEdit again.
            if (!float.TryParse(text, out float inputDeg))
            {
                tMP_InputField.SetTextWithoutNotify(
                    $"{_data.dihedral:F2}"
                );
                return;
            }

            int idA = _data.atomA.GetComponent<AtomInfo>().AtomID;
            int idB = _data.atomB.GetComponent<AtomInfo>().AtomID;
            int idC = _data.atomC.GetComponent<AtomInfo>().AtomID;
            int idD = _data.atomD.GetComponent<AtomInfo>().AtomID;

            bool success = AutoDihedralPanelManager.Instance.ApplyDihedralChange(
                _data.moleculeIndex,
                idA, idB, idC, idD,
                inputDeg,
                rotationDirection);

            if (!success)
            {
                tMP_InputField.SetTextWithoutNotify(
                    $"{_data.dihedral:F2}"
                );
                return;
            }

            // The quad is looked up again so the field shows the angle the manager now reports. If
            // the lookup returns null, the old info object and the typed text stay in place.
            AutoDihedralInfo refreshedData =
                AutoDihedralPanelManager.Instance.GetDihedralInfo(
                    _data.moleculeIndex,
                    idA, idB, idC, idD);

            if (refreshedData != null)
            {
                _data = refreshedData;
                tMP_InputField.SetTextWithoutNotify(
                    $"{_data.dihedral:F2}"
                );
            }

            // After an edit the selection is cleared and the background is redrawn from the
            // current isSelected flag.
            AutoDihedralPanelManager.Instance?.ClearDihedralSelection(_data.moleculeIndex);
            RaycastDetector.Instance?.ClearPendingSelectionOnly(true);

            RefreshVisualOnly();
        }
    }
}
