// Stand-in for TextMesh Pro text components (TMP_Text, TextMeshProUGUI, TextMeshPro, TextAlignmentOptions): text and style kept as data.
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Left, Center, Right }

    public abstract class TMP_Text : MaskableGraphic
    {
        [UnityEngine.SerializeField] private string m_text = "";
        [UnityEngine.SerializeField] private float m_fontSize = 36f;
        [UnityEngine.SerializeField] private bool m_enableAutoSizing;
        [UnityEngine.SerializeField] private TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;

        /// <summary>The raw text, rich-text tags included.</summary>
        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public float fontSize { get => m_fontSize; set => m_fontSize = value; }
        public bool enableAutoSizing { get => m_enableAutoSizing; set => m_enableAutoSizing = value; }
        public TextAlignmentOptions alignment { get => m_textAlignment; set => m_textAlignment = value; }
    }

    /// <summary>Text on a UI canvas.</summary>
    public class TextMeshProUGUI : TMP_Text { }

    /// <summary>Text placed in the 3D world.</summary>
    public class TextMeshPro : TMP_Text { }
}
