/*
 * Shows one atom pair in a recycled scroll list, with its distance and bond type as editable
 * fields. Edits are checked, forwarded to the geometry or bond-type panel manager, and then a bond
 * refresh is requested. ConfigureCell rebinds the cell to a new DistanceInfo each time the row is
 * reused. Selecting either field opens the XR keyboard with this cell as the target. A button
 * named "_buttonSetBondType", found by name in the hierarchy, applies whichever field is focused
 * or currently owns the keyboard. Bad input or a rejected change puts the field back to the stored
 * value.
 */
using UnityEngine;
using PolyAndCode.UI;
using TMPro;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;
using System;
using UnityEngine.XR.Interaction.Toolkit;

namespace JALNORIO.SOLTETO
{
    public class DistanceItemCell : MonoBehaviour, ICell, IXRKeyboardTarget
    {
        public TextMeshProUGUI atomsNamePairingLabel;
        public Button removeButton;
        public TMP_InputField distanceInputfield;
        public TMP_InputField bondTypeInputfield;
        /// <summary>
        /// This field is not serialized, so TryFindButtons fills it by name the first time it finds
        /// the child.
        /// </summary>
        private Button buttonSet; 
        private DistanceInfo _data;

        /// <summary>
        /// ConfigureCell copies these from the bound data, and the remove lambda reads them only at
        /// click time, so a reused row removes its current pair.
        /// </summary>
        private GameObject atomA;
        private GameObject atomB;

        /// <summary>
        /// DistanceListDataSource sets this after each ConfigureCell, and the invoke does nothing
        /// while it is still null.
        /// </summary>
        private Action<GameObject, GameObject> onRemoveCallback;

        private void Awake()
        {
            TryFindButtons();

            // Remove-then-add keeps one select handler per field.
            if (distanceInputfield != null)
            {
                distanceInputfield.onSelect.RemoveListener(OnDistanceInputSelected);
                distanceInputfield.onSelect.AddListener(OnDistanceInputSelected);
            }

            if (bondTypeInputfield != null)
            {
                bondTypeInputfield.onSelect.RemoveListener(OnBondTypeInputSelected);
                bondTypeInputfield.onSelect.AddListener(OnBondTypeInputSelected);
            }
        }

        /// <summary>
        /// Only this cell's own handlers are detached from the input fields, but the buttons lose
        /// every click listener.
        /// </summary>
        private void OnDestroy()
        {
            if (distanceInputfield != null)
            {
                distanceInputfield.onSelect.RemoveListener(OnDistanceInputSelected);
                distanceInputfield.onEndEdit.RemoveListener(OnDistanceEndEdit);
            }

            if (bondTypeInputfield != null)
            {
                bondTypeInputfield.onSelect.RemoveListener(OnBondTypeInputSelected);
                bondTypeInputfield.onEndEdit.RemoveListener(OnBondTypeEndEdit);
            }

            if (removeButton != null)
            {
                removeButton.onClick.RemoveAllListeners();
            }

            if (buttonSet != null)
            {
                buttonSet.onClick.RemoveAllListeners();
            }
        }

        public void ConfigureCell(DistanceInfo data, int cellIndex)
        {
            _data = data;
            atomA = data.atomA;
            atomB = data.atomB;

            // Once the button has been found, TryFindButtons returns at once, so calling it on
            // every rebind costs almost nothing.
            TryFindButtons();

            if (atomsNamePairingLabel != null && atomA != null && atomB != null)
            {
                atomsNamePairingLabel.text = $"{atomA.name}-{atomB.name}";
            }

            if (distanceInputfield != null)
            {
                // Removing the handler before adding it keeps a single end-edit handler, no matter
                // how many times the row is reused.
                distanceInputfield.onEndEdit.RemoveListener(OnDistanceEndEdit);
                // A stored value such as "1.54 Å" shows in the field as "1.54".
                distanceInputfield.text = ExtractDistanceNumber(data.distance);
                distanceInputfield.onEndEdit.AddListener(OnDistanceEndEdit);
            }

            if (bondTypeInputfield != null)
            {
                bondTypeInputfield.onEndEdit.RemoveListener(OnBondTypeEndEdit);
                bondTypeInputfield.text = $"{data.bondType}";
                bondTypeInputfield.onEndEdit.AddListener(OnBondTypeEndEdit);
            }

            if (removeButton != null)
            {
                removeButton.onClick.RemoveAllListeners();
                removeButton.onClick.AddListener(() =>
                {
                    onRemoveCallback?.Invoke(atomA, atomB);
                });
            }

            if (buttonSet != null)
            {
                buttonSet.onClick.RemoveAllListeners();
                buttonSet.onClick.AddListener(ApplyCurrentSelectedInput);
            }
        }

        private void TryFindButtons()
        {
            if (buttonSet != null)
            {
                return;
            }

            // A direct child is checked first and then every descendant. If neither search finds
            // it, buttonSet stays null and the set button is simply not wired.
            Transform directChild = transform.Find("_buttonSetBondType");

            if (directChild == null)
            {
                directChild = FindDeepChild(transform, "_buttonSetBondType");
            }

            if (directChild != null)
            {
                buttonSet = directChild.GetComponent<Button>();
            }
        }

        /// <summary>
        /// The search is depth-first: each child is tested and then searched before its next
        /// sibling, so a match deep under child 0 wins over a match at child 1.
        /// </summary>
        private Transform FindDeepChild(Transform parent, string targetName)
        {
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform child = parent.GetChild(i);

                if (child.name == targetName)
                {
                    return child;
                }

                Transform foundInChild = FindDeepChild(child, targetName);

                if (foundInChild != null)
                {
                    return foundInChild;
                }
            }

            return null;
        }

        private void OnDistanceInputSelected(string value)
        {
            if (XRKeyboardBridge.Instance == null || distanceInputfield == null)
            {
                return;
            }

            // The bond-type handler makes the same call with false as the last argument instead of
            // true.
            XRKeyboardBridge.Instance.OpenFor(distanceInputfield, this, true);
        }

        private void OnBondTypeInputSelected(string value)
        {
            if (XRKeyboardBridge.Instance == null || bondTypeInputfield == null)
            {
                return;
            }

            XRKeyboardBridge.Instance.OpenFor(bondTypeInputfield, this, false);
        }

        /// <summary>
        /// The field that has focus is tried first, then the keyboard's current input. The distance
        /// field wins when both qualify, and a warning is logged when neither does.
        /// </summary>
        public void ApplyCurrentSelectedInput()
        {
            if (distanceInputfield != null && distanceInputfield.isFocused)
            {
                ApplyDistanceFromInput();
                return;
            }

            if (bondTypeInputfield != null && bondTypeInputfield.isFocused)
            {
                ApplyBondTypeFromInput();
                return;
            }

            if (XRKeyboardBridge.Instance != null)
            {
                if (XRKeyboardBridge.Instance.IsCurrentInput(distanceInputfield))
                {
                    ApplyDistanceFromInput();
                    return;
                }

                if (XRKeyboardBridge.Instance.IsCurrentInput(bondTypeInputfield))
                {
                    ApplyBondTypeFromInput();
                    return;
                }
            }

            Debug.LogWarning("[DistanceItemCell] 沒有可套用的輸入框");
        }

        public void ApplyDistanceFromInput()
        {
            if (distanceInputfield == null)
            {
                return;
            }

            OnDistanceEndEdit(distanceInputfield.text);
        }

        public void ApplyBondTypeFromInput()
        {
            if (bondTypeInputfield == null)
            {
                return;
            }

            OnBondTypeEndEdit(bondTypeInputfield.text);
        }

        /// <summary>
        /// Text that does not parse or is not positive, such as "abc" or "-1", puts the previous
        /// value back (for example "1.54") without raising events.
        /// </summary>
        private void OnDistanceEndEdit(string newValue)
        {
            if (_data == null)
            {
                return;
            }

            if (atomA == null || atomB == null)
            {
                return;
            }

            float newDistance;

            // float.TryParse reads the text with the current culture's number format.
            if (!float.TryParse(newValue, out newDistance))
            {
                distanceInputfield.SetTextWithoutNotify(
                    ExtractDistanceNumber(_data.distance)
                );
                return;
            }

            if (newDistance <= 0f)
            {
                distanceInputfield.SetTextWithoutNotify(
                    ExtractDistanceNumber(_data.distance)
                );
                return;
            }

            AtomInfo atomInfoA = atomA.GetComponent<AtomInfo>();
            AtomInfo atomInfoB = atomB.GetComponent<AtomInfo>();

            if (atomInfoA == null || atomInfoB == null)
            {
                Debug.LogWarning("[DistanceItemCell] AtomInfo missing.");

                distanceInputfield.SetTextWithoutNotify(
                    ExtractDistanceNumber(_data.distance)
                );
                return;
            }

            // The row's own molecule: a molecule-2 row moves molecule 2's atoms whichever is active.
            int moleculeIndex = _data.moleculeIndex;
            int atomIdA = atomInfoA.AtomID;
            int atomIdB = atomInfoB.AtomID;

            // The manager performs the geometry change. If it returns false, the field reverts and
            // the stored distance stays as it was.
            bool changeSuccess = GeometryMeasurementPanelManager.Instance.ApplyDistanceChange(
                moleculeIndex,
                atomIdA,
                atomIdB,
                newDistance
            );

            if (!changeSuccess)
            {
                distanceInputfield.SetTextWithoutNotify(
                    ExtractDistanceNumber(_data.distance)
                );
                return;
            }

            // The stored data changes only after a successful change, so an input of 1.5 becomes
            // "1.50 Å" here and "1.50" in the field.
            _data.distance =
                $"{newDistance:F2} Å";

            distanceInputfield.SetTextWithoutNotify(
                $"{newDistance:F2}"
            );

            // A label on the pair's text object, if there is one, is kept in step with the new
            // value.
            if (_data.textObj != null)
            {
                TMP_Text label =
                    _data.textObj
                    .GetComponentInChildren<TMP_Text>();

                if (label != null)
                {
                    label.text =
                        $"{newDistance:F2} Å";
                }
            }

            if (FileIOReader.Instance != null)
            {
                FileIOReader.Instance.RequestBondUpdate();
            }
        }

        private void OnBondTypeEndEdit(string newValue)
        {
            if (_data == null)
            {
                return;
            }

            float newBondType;

            if (!float.TryParse(newValue, out newBondType))
            {
                bondTypeInputfield.SetTextWithoutNotify(
                    $"{_data.bondType}"
                );
                return;
            }

            // Exact comparison works here because all four values are exact in float: "1.50" or
            // "2.0" pass, while "2.5" or "1.4" are rejected.
            if (newBondType != 1f &&
                newBondType != 1.5f &&
                newBondType != 2f &&
                newBondType != 3f)
            {
                UIWarningManager.Instance.ShowWarning(
                    "Invalid bond type input: " +
                    newValue +
                    ". Only 1, 1.5, 2, or 3 are allowed.",
                    3f
                );

                bondTypeInputfield.SetTextWithoutNotify(
                    $"{_data.bondType}"
                );

                return;
            }

            AtomInfo atomInfoA =
                atomA != null ? atomA.GetComponent<AtomInfo>() : null;

            AtomInfo atomInfoB =
                atomB != null ? atomB.GetComponent<AtomInfo>() : null;

            if (atomInfoA == null || atomInfoB == null)
            {
                Debug.LogWarning(
                    "[DistanceItemCell] AtomInfo missing for bond type change."
                );

                bondTypeInputfield.SetTextWithoutNotify(
                    $"{_data.bondType}"
                );

                return;
            }

            // The data is updated and marked clean before the manager call, and stays updated even
            // if BondTypePanelManager.Instance is null.
            _data.bondType = newBondType;
            _data.isBondTypeDirty = false;

            bondTypeInputfield.SetTextWithoutNotify(
                $"{_data.bondType}"
            );

            if (BondTypePanelManager.Instance != null)
            {
                BondTypePanelManager.Instance.ApplyBondTypeChange(
                    _data.moleculeIndex,
                    atomInfoA.AtomID,
                    atomInfoB.AtomID,
                    newBondType
                );
            }

            if (FileIOReader.Instance != null)
            {
                FileIOReader.Instance.RequestBondUpdate();
            }
        }

        /// <summary>
        /// Null or empty text gives "0.00"; any other text has every "Å" removed and is trimmed.
        /// </summary>
        private string ExtractDistanceNumber(string distanceText)
        {
            if (string.IsNullOrEmpty(distanceText))
            {
                return "0.00";
            }

            return distanceText
                .Replace("Å", "")
                .Trim();
        }

        public void SetRemoveCallback(Action<GameObject, GameObject> callback)
        {
            onRemoveCallback = callback;
        }
    }
}
