// Stand-in for UnityEngine.Playables and UnityEngine.Serialization (Unity engine): imported only, nothing used.
// A namespace exists in metadata only with a type in it, so each holds an internal marker.
namespace UnityEngine.Playables { internal static class NamespaceMarker { } }
namespace UnityEngine.Serialization { internal static class NamespaceMarker { } }
