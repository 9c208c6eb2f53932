// Stand-in for Unity's MeshFilter and MeshRenderer: they hold the mesh, materials and shadow settings; nothing is drawn.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class MeshRenderer : Component
    {
        Material[] _materials = new Material[0];

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = value != null ? (Material[])value.Clone() : new Material[0];
        }

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set => _materials = new[] { value };
        }

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        /// <summary>The overrides last set by SetPropertyBlock, copied at that moment.</summary>
        internal MaterialPropertyBlock propertyBlock { get; private set; }

        public void SetPropertyBlock(MaterialPropertyBlock properties) => propertyBlock = properties?.Copy();
    }
}
