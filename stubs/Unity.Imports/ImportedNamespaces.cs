// Stand-in for Unity.Mathematics, Unity.Collections, Unity.Jobs and Unity.Burst (Unity packages): imported only, nothing used.
// A namespace exists in metadata only with a type in it, so each holds an internal marker.
namespace Unity.Mathematics { internal static class NamespaceMarker { } }
namespace Unity.Collections { internal static class NamespaceMarker { } }
namespace Unity.Jobs { internal static class NamespaceMarker { } }
namespace Unity.Burst { internal static class NamespaceMarker { } }
