// Stand-in for XR Interaction Toolkit UI pointer data (TrackedDeviceEventData): the interactor that clicked.
using UnityEngine.EventSystems;

namespace UnityEngine.XR.Interaction.Toolkit.UI
{
    public class TrackedDeviceEventData : PointerEventData
    {
        public TrackedDeviceEventData(EventSystem eventSystem) : base(eventSystem) { }

        public XRBaseInteractor interactor { get; set; }
    }
}
