using UnityEngine;

namespace JALNORIO.SOLTETO
{
    /// <summary>
    /// Attach this to atom or bond GameObjects to enable selection across moleculeIndex groups.
    /// Keep it lightweight: fields only, no logic except outline toggling.
    /// </summary>
    public class PairSelectionVisual : MonoBehaviour
    {
        // 身分資訊
        public int moleculeIndex;
        public bool isAtom;
        public bool isBond;

        // 對應鍵（Atom 用 atomA，Bond 用 atomA/atomB）
        public int atomA;
        /// <summary>
        /// Set to -1 by SetupAtom; only meaningful when isBond is true.
        /// </summary>
        public int atomB; // 僅供 Bond 使用

        // 視覺回饋
        [SerializeField] private Outline outline;
        public bool IsSelected { get; private set; }

        /// <summary>
        /// Starts every instance unselected with its outline hidden, so a pooled or freshly added
        /// object never shows a stale highlight.
        /// </summary>
        private void Awake()
        {
            if (outline == null)
            {
                // Falls back to a child Outline when the root has none; if neither exists,
                // selection still tracks state but shows nothing.
                outline = GetComponent<Outline>() ?? GetComponentInChildren<Outline>();
            }
            IsSelected = false;
            if (outline != null) outline.enabled = false;
        }

        public void SetupAtom(int moleculeIdx, int atomIndex)
        {
            moleculeIndex = moleculeIdx;
            isAtom = true;
            isBond = false;
            atomA = atomIndex;
            atomB = -1;
        }

        public void SetupBond(int moleculeIdx, int a, int b)
        {
            moleculeIndex = moleculeIdx;
            isAtom = false;
            isBond = true;
            atomA = a;
            atomB = b;
        }

        /// <summary>
        /// Keeps IsSelected and the outline's enabled flag in step; callers should go through here
        /// rather than toggling the outline directly.
        /// </summary>
        public void SetSelected(bool selected)
        {
            IsSelected = selected;
            if (outline != null) outline.enabled = selected;
        }
    }
}
