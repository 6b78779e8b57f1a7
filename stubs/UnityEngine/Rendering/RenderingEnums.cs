// Stand-in for the rendering enums of UnityEngine and UnityEngine.Rendering (Unity engine): the members the game sets, with Unity's values.
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum BlendMode { Zero = 0, One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    public enum RenderQueue { Geometry = 2000, Transparent = 3000 }
}

namespace UnityEngine
{
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1 }
    public enum LineTextureMode { Stretch = 0, Tile = 1 }
    public enum LineAlignment { View = 0, TransformZ = 1 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum PrimitiveType { Sphere = 0, Cylinder = 2, Cube = 3 }
}
