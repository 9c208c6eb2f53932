// Stand-in for Unity's UnityEngine.Graphics and RenderParams: instanced draws are accepted and checked, and draw nothing.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct RenderParams
    {
        public RenderParams(Material mat)
        {
            material = mat;
            camera = null;
            layer = 0;
            matProps = null;
            worldBounds = default;
            shadowCastingMode = ShadowCastingMode.Off;
            receiveShadows = false;
        }

        public Material material { get; set; }
        public Camera camera { get; set; }
        public int layer { get; set; }
        public MaterialPropertyBlock matProps { get; set; }
        public Bounds worldBounds { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
    }

    public static class Graphics
    {
        /// <summary>Draws instanceCount copies of one submesh, one per matrix (at most 1023 in one call, as in Unity).</summary>
        public static void RenderMeshInstanced(in RenderParams rparams, Mesh mesh, int submeshIndex, Matrix4x4[] instanceData, int instanceCount = -1, int startInstance = 0)
        {
            // Only the mesh, the material, the instance count and the submesh index are checked,
            // and the camera, layer, world bounds and property block in rparams are ignored, while
            // Unity uses them to choose, cull and draw.
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            if (rparams.material == null) throw new ArgumentException("RenderParams needs a material", nameof(rparams));
            int count = instanceCount < 0 ? instanceData.Length - startInstance : instanceCount;
            if (count > 1023 || startInstance + count > instanceData.Length)
                throw new ArgumentOutOfRangeException(nameof(instanceCount), "too many instances for one call or for the array");
            if (submeshIndex < 0 || submeshIndex >= mesh.subMeshCount) throw new ArgumentOutOfRangeException(nameof(submeshIndex));
        }
    }
}
