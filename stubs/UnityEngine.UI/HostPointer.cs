// Stand-in for the EventSystem's pointer click delivery: the host's `click NAME` sends a click to a UI object.
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public static class HostPointer
    {
        /// <summary>
        /// Clicks <paramref name="go"/>: as Unity does, the click goes to the nearest object, from go
        /// upwards, with enabled IPointerClickHandler components (a Button invokes onClick, a Toggle
        /// flips isOn). Returns false, doing nothing, if go is inactive, nothing handles the click, a
        /// Selectable there is not interactable, or an enclosing CanvasGroup blocks it.
        /// </summary>
        public static bool Click(GameObject go, PointerEventData eventData = null)
        {
            if (go == null || !go.activeInHierarchy) return false;
            var handlers = new List<IPointerClickHandler>();
            Transform t = go.transform;
            while (t != null)
            {
                foreach (var h in t.GetComponents<IPointerClickHandler>())
                    if (!(h is Behaviour b) || b.enabled) handlers.Add(h);
                if (handlers.Count > 0) break;
                t = t.parent;
            }
            if (handlers.Count == 0) return false;

            var target = t.gameObject;
            var selectable = target.GetComponent<Selectable>();
            if (selectable != null && selectable.enabled && !selectable.IsInteractable()) return false;
            if (!CanvasGroupsAllow(target, raycast: true)) return false;

            eventData ??= new PointerEventData(null);
            foreach (var h in handlers) h.OnPointerClick(eventData);
            return true;
        }

        /// <summary>True if every enabled CanvasGroup on go or its parents is interactable (and, for raycast, blocks raycasts).</summary>
        internal static bool CanvasGroupsAllow(GameObject go, bool raycast)
        {
            for (Transform t = go.transform; t != null; t = t.parent)
                foreach (var g in t.GetComponents<CanvasGroup>())
                    if (g.enabled && (!g.interactable || (raycast && !g.blocksRaycasts))) return false;
            return true;
        }
    }
}
