/*
 * Routes one TMP_InputField at a time to an XR spatial keyboard. OpenFor points the keyboard
 * display at the field, focuses the field, hooks its end-edit event and shows the keyboard. A
 * keyboard submit then calls the stored target's ApplyCurrentSelectedInput. Ending the edit or
 * calling Close unhooks the field, hides the keyboard and clears both references.
 */
using TMPro;
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit.Samples.SpatialKeyboard;

namespace JALNORIO.SOLTETO
{
    /// <summary>
    /// Keyboard 橋接器：把 JALNORIO SOLTETO 的 TMP_InputField 行為轉給 XRKeyboard。
    /// 送出文字時以 IXRKeyboardTarget 委派 action 分派邏輯。
    /// </summary>
    public class XRKeyboardBridge : MonoBehaviour
    {
        [SerializeField] private XRKeyboardDisplay xrKeyboardDisplay;
        [SerializeField] private XRKeyboard xrKeyboard;

        public static XRKeyboardBridge Instance { get; private set; }

        private IXRKeyboardTarget currentTarget;
        private TMP_InputField currentInputField;

        void Awake()
        {
            // The most recent Awake sets Instance, and the keyboard stays hidden until OpenFor
            // shows it.
            Instance = this;
            if (xrKeyboard != null) xrKeyboard.gameObject.SetActive(false);
        }

        void OnEnable()
        {
            if (xrKeyboard != null)
                xrKeyboard.onTextSubmitted.AddListener(OnKeyboardSubmitted);
        }

        void OnDisable()
        {
            if (xrKeyboard != null)
                xrKeyboard.onTextSubmitted.RemoveListener(OnKeyboardSubmitted);
        }

        public void OpenFor(TMP_InputField inputField, IXRKeyboardTarget ownerTarget, bool isDistance)
        {
            if (xrKeyboardDisplay == null || inputField == null) return;

            // When switching fields, the old field's end-edit hook is removed so that field can no
            // longer close the new session.
            if (currentInputField != null && currentInputField != inputField)
                currentInputField.onEndEdit.RemoveListener(HandleEndEdit);

            currentInputField = inputField;
            currentTarget = ownerTarget;

            xrKeyboardDisplay.inputField = inputField;

            inputField.Select();
            inputField.ActivateInputField();

            // Removing before adding keeps exactly one handler when OpenFor is called again for
            // the same field.
            inputField.onEndEdit.RemoveListener(HandleEndEdit);
            inputField.onEndEdit.AddListener(HandleEndEdit);

            if (xrKeyboard != null)
                xrKeyboard.gameObject.SetActive(true);
        }

        private void HandleEndEdit(string value)
        {
            Close();
        }

        public void Close()
        {
            if (currentInputField != null)
                currentInputField.onEndEdit.RemoveListener(HandleEndEdit);

            if (xrKeyboard != null)
                xrKeyboard.gameObject.SetActive(false);

            currentInputField = null;
            currentTarget = null;
        }

        public bool IsCurrentInput(TMP_InputField inputField)
        {
            return currentInputField == inputField;
        }

        private void OnKeyboardSubmitted(KeyboardTextEventArgs args)
        {
            // Submissions arriving after Close, or before any OpenFor, are ignored.
            if (currentTarget == null || currentInputField == null) return;
            currentTarget.ApplyCurrentSelectedInput();
        }
    }
}
