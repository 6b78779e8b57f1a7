using UnityEngine;

namespace JALNORIO.SOLTETO
{
    /// <summary>
    /// Bond-side counterpart of AtomInfo on each bond cylinder: the controller ray hovers it like an
    /// atom, and IsBond tells RaycastDetector to hand a pick to the bond-type panel instead of a
    /// measuring tool.
    /// </summary>
    public class BondSelectable : MonoBehaviour, ISelectable
    {
        private Outline _outline;
        private PairSelectionVisual _pair;

        public void OnHoverEnter()
        {
            // Looked up lazily, as in AtomInfo.
            if (_outline == null) _outline = GetComponent<Outline>();

            if (_outline != null) _outline.enabled = true;
        }

        public void OnHoverExit()
        {
            if (_outline == null) _outline = GetComponent<Outline>();
            if (_pair == null) _pair = GetComponent<PairSelectionVisual>();

            // A bond selected in the bond-type panel keeps its outline when the ray leaves it.
            if (_outline != null) _outline.enabled = _pair != null && _pair.IsSelected;
        }

        public bool IsBond => true;
    }
}
