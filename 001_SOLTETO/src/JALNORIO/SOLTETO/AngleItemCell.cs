/*
 * Drives one row of the measured-angle list, showing the three atoms' GameObject names, an
 * editable angle field and a remove button. Selecting the field opens the XR keyboard on it.
 * Ending an edit, or calling ApplyCurrentSelectedInput, parses the text and hands the new angle to
 * AutoAnglePanelManager.ApplyAngleChange. Only when that call reports success are the stored
 * AngleInfo, the field and the scene label updated; otherwise the field is reset to the stored
 * angle. ConfigureCell must run before any edit, since the handlers read the atoms and data it
 * stores.
 */
using System;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using UnityEngine.XR.Interaction.Toolkit;
using PolyAndCode.UI;

namespace JALNORIO.SOLTETO
{
    [DisallowMultipleComponent]
    public class AngleItemCell : MonoBehaviour, ICell, IXRKeyboardTarget
    {
        [Header("UI References")]
        public TextMeshProUGUI atomsNamePairingLabel;
        public Button removeButton;
        public TMP_InputField tMP_InputField;

        /// <summary>
        /// Set by ConfigureCell; a recycled cell points at whichever row it was last configured
        /// for.
        /// </summary>
        private AngleInfo _data;
        private GameObject atomA;
        private GameObject atomB;
        private GameObject atomC;

        private Action<GameObject, GameObject, GameObject> onRemoveCallback;

        // Keyboard
        private void Awake()
        {
            // refresh 監聽
            if (tMP_InputField != null)
            {
                // Removing before adding keeps exactly one registration of this handler on the
                // field.
                tMP_InputField.onSelect.RemoveListener(OnAngleInputSelected);
                tMP_InputField.onSelect.AddListener(OnAngleInputSelected);
            }

            // 不要在 Awake 綁 removeButton.onClick，ConfigureCell 會重綁
        }

        private void OnDestroy()
        {
            if (tMP_InputField != null)
            {
                tMP_InputField.onSelect.RemoveListener(OnAngleInputSelected);
                tMP_InputField.onEndEdit.RemoveListener(OnAngleEndEdit);
                
            }
            if (removeButton != null)
            {
                removeButton.onClick.RemoveAllListeners();
            }
        }

        public void ConfigureCell(AngleInfo data, int cellIndex)
        {
            _data = data;
            atomA = data.atomA;
            atomB = data.atomB;
            atomC = data.atomC;
            if (atomsNamePairingLabel != null)
            {
                atomsNamePairingLabel.text = atomA.name + "-" + atomB.name + "-" + atomC.name;
            }
            if (tMP_InputField != null)
            {
                // Removing and then re-adding the handler means repeated ConfigureCell calls on a
                // recycled cell leave a single end-edit handler.
                tMP_InputField.onEndEdit.RemoveListener(OnAngleEndEdit);
                // The field shows the stored angle text with any degree sign stripped.
                tMP_InputField.text = _data.angle.ToString().Replace("°", ""); ;
                tMP_InputField.onEndEdit.AddListener(OnAngleEndEdit);
            }
            if (removeButton != null)
            {
                // Clearing drops the previous row's handler. The lambda reads onRemoveCallback and
                // the atom fields only at click time, so a callback set after ConfigureCell still
                // takes effect.
                removeButton.onClick.RemoveAllListeners();
                removeButton.onClick.AddListener(() =>
                {
                    onRemoveCallback?.Invoke(atomA, atomB, atomC);
                });
            }
        }

        public void SetRemoveCallback(Action<GameObject, GameObject, GameObject> callback)
        {
            onRemoveCallback = callback;
        }

        // ------------------------------------------------------------
        // XR Keyboard
        // ------------------------------------------------------------
        private void OnAngleInputSelected(string value)
        {
            if (XRKeyboardBridge.Instance == null || tMP_InputField == null)
            {
                return;
            }

            // 這裡 OpenFor 時把 tMP_InputField 本身傳進去
            XRKeyboardBridge.Instance.OpenFor(
                tMP_InputField,
                this,
                true
            );
        }

        // ------------------------------------------------------------
        // Apply current selected input
        // ------------------------------------------------------------
        public void ApplyCurrentSelectedInput()
        {
            // Applies only when this field is focused or is the bridge's current input; otherwise
            // nothing happens.
            if (tMP_InputField != null && tMP_InputField.isFocused)
            {
                ApplyAngleFromInput();
                return;
            }

            if (XRKeyboardBridge.Instance != null &&
                XRKeyboardBridge.Instance.IsCurrentInput(tMP_InputField))
            {
                ApplyAngleFromInput();
                return;
            }
        }

        public void ApplyAngleFromInput()
        {
            if (tMP_InputField == null)
            {
                return;
            }

            OnAngleEndEdit(tMP_InputField.text);
        }

        private void OnAngleEndEdit(string newValue)
        {
            if (_data == null)
                return;

            // 先清掉度數符號與空白
            string numericPart = newValue.Replace("°", "").Trim();

            // 支援尾端 + / -
            int angleStateSign = 1;

            // A trailing sign is split off and passed on as angleStateSign, so "120°-" becomes 120
            // with sign -1; a leading minus stays part of the number.
            if (numericPart.EndsWith("+"))
            {
                angleStateSign = 1;
                numericPart = numericPart.Substring(0, numericPart.Length - 1).Trim();
            }
            else if (numericPart.EndsWith("-"))
            {
                angleStateSign = -1;
                numericPart = numericPart.Substring(0, numericPart.Length - 1).Trim();
            }

            // Unparseable text restores the stored angle in the field without raising events.
            if (!float.TryParse(numericPart, out float newAngleValue))
            {
                tMP_InputField.SetTextWithoutNotify(_data.angle.ToString());
                return;
            }

            // 你目前是 0~180 限制
            newAngleValue = Mathf.Clamp(newAngleValue, 0f, 180f);

            // The molecule stored in the angle data, so a molecule-2 row moves molecule 2's atoms.
            int moleculeIndex = _data.moleculeIndex;

            // The manager is given the AtomID values read from each atom's AtomInfo component, not
            // the GameObjects.
            int atomAID = atomA.GetComponent<AtomInfo>().AtomID;
            int atomBID = atomB.GetComponent<AtomInfo>().AtomID;
            int atomCID = atomC.GetComponent<AtomInfo>().AtomID;

            bool ok = false;

            // With no manager instance, ok stays false and the edit is reverted.
            if (AutoAnglePanelManager.Instance != null)
            {
                ok = AutoAnglePanelManager.Instance.ApplyAngleChange(
                    moleculeIndex,
                    atomAID,
                    atomBID,
                    atomCID,
                    newAngleValue,
                    angleStateSign
                );
            }

            if (!ok)
            {
                tMP_InputField.SetTextWithoutNotify(_data.angle.ToString());
                return;
            }

            // 成功後，本體角度存成純數字
            _data.angle = string.Format("{0:F2}", newAngleValue);

            // The stored angle is now two-decimal text, so 97.5 becomes "97.50" and the scene
            // label reads "Angle = 97.50°".
            tMP_InputField.SetTextWithoutNotify(_data.angle);

            if (_data.textObj != null)
            {
                TextMeshProUGUI tmp = _data.textObj.GetComponentInChildren<TextMeshProUGUI>();
                if (tmp != null)
                {
                    tmp.text = "Angle = " + _data.angle + "°";
                }
            }
        }
    }
}
