// Stand-in for UnityEngine.Rendering (CoreModule): ShadowCastingMode, VertexAttribute, VertexAttributeFormat.
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        TwoSided = 2,
        ShadowsOnly = 3
    }

    /// <summary>
    /// Unity's enum has further texture coordinate and blend members beyond TexCoord0.
    /// </summary>
    public enum VertexAttribute
    {
        Position = 0,
        Normal = 1,
        Tangent = 2,
        Color = 3,
        TexCoord0 = 4
    }

    public enum VertexAttributeFormat
    {
        Float32 = 0,
        Float16 = 1
    }
}
