// Stand-in for Unity (UnityEngine): meshes, materials, renderers and Animation. Not the real engine; plain code so the mod can run here.
namespace UnityEngine
{
    public class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public class MeshFilter : Component
    {
        private Mesh meshValue;

        public Mesh sharedMesh
        {
            get => meshValue;
            set => meshValue = value;
        }

        /// <summary>
        /// Returns the same mesh as sharedMesh, unlike Unity, where reading mesh gives the filter
        /// its own copy.
        /// </summary>
        public Mesh mesh
        {
            get => meshValue;
            set => meshValue = value;
        }
    }

    public class Material : Object
    {
        public Material(string name)
        {
            this.name = name;
        }

        public Material(Material source)
        {
            name = source.name;
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;

        public Material[] sharedMaterials { get; set; } = new Material[0];

        public Material sharedMaterial
        {
            get => sharedMaterials != null && sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }

        // World axis-aligned box around the 8 transformed corners of the mesh's local bounds.
        public Bounds bounds
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null)
                {
                    return new Bounds(transform.position, Vector3.zero);
                }
                Bounds local = filter.sharedMesh.bounds;
                Matrix4x4 m = transform.localToWorldMatrix;
                Vector3 lo = local.min;
                Vector3 hi = local.max;
                Bounds world = new Bounds(m.MultiplyPoint3x4(lo), Vector3.zero);
                for (int i = 1; i < 8; i++)
                {
                    Vector3 corner = new Vector3((i & 1) != 0 ? hi.x : lo.x, (i & 2) != 0 ? hi.y : lo.y, (i & 4) != 0 ? hi.z : lo.z);
                    world.Encapsulate(m.MultiplyPoint3x4(corner));
                }
                return world;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class Animation : Behaviour
    {
        public bool playAutomatically { get; set; } = true;

        /// <summary>
        /// Does nothing in this stub, unlike Unity, which stops the playing animations.
        /// </summary>
        public void Stop()
        {
        }
    }
}
