// Stand-in for Unity's UnityEngine.Rendering.Universal.UniversalRenderPipeline: the active pipeline asset,
// holding the shadow settings the game writes to it.
namespace UnityEngine.Rendering.Universal
{
    public sealed class UniversalRenderPipelineAsset
    {
        public float shadowDistance { get; set; } = 50f;
        public int shadowCascadeCount { get; set; } = 4;
        public int mainLightShadowmapResolution { get; set; } = 2048;
    }

    public sealed class UniversalRenderPipeline
    {
        public static UniversalRenderPipelineAsset asset { get; } = new UniversalRenderPipelineAsset();
    }
}
