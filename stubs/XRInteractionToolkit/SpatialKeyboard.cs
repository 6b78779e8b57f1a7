// Stand-in for the XR Interaction Toolkit spatial-keyboard sample (XRKeyboard, XRKeyboardDisplay, KeyboardTextEventArgs): text typed by the host.
using TMPro;
using UnityEngine.Events;

namespace UnityEngine.XR.Interaction.Toolkit.Samples.SpatialKeyboard
{
    public class KeyboardTextEventArgs
    {
        public XRKeyboard keyboard { get; set; }
        public string keyboardText { get; set; }
    }

    public class XRKeyboard : MonoBehaviour
    {
        public UnityEvent<KeyboardTextEventArgs> onTextSubmitted = new UnityEvent<KeyboardTextEventArgs>();

        public string text { get; private set; } = "";

        /// <summary>
        /// Host: the user types the text and presses enter. Displays of this keyboard (or with no
        /// keyboard set) show it in their input field, then onTextSubmitted fires.
        /// </summary>
        public void HostSubmit(string text)
        {
            this.text = text ?? "";
            foreach (var display in FindObjectsOfType<XRKeyboardDisplay>(true))
                if ((display.keyboard == null || display.keyboard == this) && display.inputField != null)
                    display.inputField.text = this.text;
            onTextSubmitted.Invoke(new KeyboardTextEventArgs { keyboard = this, keyboardText = this.text });
        }
    }

    public class XRKeyboardDisplay : MonoBehaviour
    {
        public TMP_InputField inputField;
        public XRKeyboard keyboard;
    }
}
