// Stand-in for the engine's renderers and meshes (UnityEngine.Renderer and its kinds, MeshFilter, Mesh):
// they hold the materials, colours, widths and positions set on them; bounds come from the mesh, sprite
// or points and the transform; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Renderer : Component
    {
        /// <summary>
        /// Each kind of renderer supplies its local bounds by overriding LocalBoundsCore, a set
        /// localBounds replaces them, and bounds carries them into world space; materials, meshes
        /// and arrays are stored as copies, so callers never hold the stored ones.
        /// </summary>
        Material[] mats = new Material[0];
        bool instanced;
        // Property blocks: -1 is the whole renderer's, others one material's.
        readonly Dictionary<int, MaterialPropertyBlock> blocks = new Dictionary<int, MaterialPropertyBlock>();
        bool on = true;

        public bool enabled { get => on; set => on = value; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }

        public Material sharedMaterial
        {
            get => mats.Length > 0 ? mats[0] : null;
            set { mats = mats.Length == 0 ? new Material[1] : (Material[])mats.Clone(); mats[0] = value; instanced = false; }
        }
        // The array is copied both ways, as the engine's is.
        public Material[] sharedMaterials
        {
            get => (Material[])mats.Clone();
            set { mats = value == null ? new Material[0] : (Material[])value.Clone(); instanced = false; }
        }
        // Reading .material gives this renderer its own copies of its materials, as the engine does.
        public Material material
        {
            get
            {
                if (!instanced)
                {
                    instanced = true;
                    mats = mats.Select(m => m ? new Material(m) { name = m.name + " (Instance)" } : m).ToArray();
                }
                return mats.Length > 0 ? mats[0] : null;
            }
            set => sharedMaterial = value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) { blocks.Remove(materialIndex); return; }
            var b = new MaterialPropertyBlock(); b.CopyFrom(properties); blocks[materialIndex] = b;
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest) => GetPropertyBlock(dest, -1);
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex) => dest.CopyFrom(blocks.TryGetValue(materialIndex, out var b) ? b : null);

        internal virtual Bounds LocalBoundsCore() => new Bounds(Vector3.zero, Vector3.zero);
        Bounds? localOverride;
        public Bounds localBounds { get => localOverride ?? LocalBoundsCore(); set => localOverride = value; }
        // The local bounds' eight corners through the transform.
        public Bounds bounds
        {
            get
            {
                var local = localBounds;
                var t = transform;
                if (!t) return local;
                Vector3 c = local.center, e = local.extents;
                var b = new Bounds(t.TransformPoint(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(t.TransformPoint(c + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z)));
                return b;
            }
        }
    }

    public partial class MeshRenderer : Renderer
    {
        internal override Bounds LocalBoundsCore()
        {
            var f = gameObject ? gameObject.GetComponent<MeshFilter>() : null;
            return f && f.sharedMesh ? f.sharedMesh.bounds : base.LocalBoundsCore();
        }
    }

    public partial class MeshFilter : Component
    {
        Mesh shared;
        bool own;
        public Mesh sharedMesh { get => shared; set { shared = value; own = false; } }
        // Reading .mesh gives this filter its own copy of its mesh, as the engine does.
        public Mesh mesh
        {
            get
            {
                if (shared && !own) { shared = Object.Instantiate(shared); own = true; }
                return shared;
            }
            set { shared = value; own = true; }
        }
    }

    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }

    public partial class SkinnedMeshRenderer : Renderer
    {
        Transform[] boneList = new Transform[0];
        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public Transform[] bones { get => (Transform[])boneList.Clone(); set => boneList = value == null ? new Transform[0] : (Transform[])value.Clone(); }
        public bool updateWhenOffscreen { get; set; }
        public SkinQuality quality { get; set; }
        internal override Bounds LocalBoundsCore() => sharedMesh ? sharedMesh.bounds : base.LocalBoundsCore();
    }

    public partial class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        internal override Bounds LocalBoundsCore() => sprite ? sprite.bounds : base.LocalBoundsCore();
    }

    public enum LineTextureMode { Stretch = 0, Tile = 1, DistributePerSegment = 2, RepeatPerSegment = 3, Static = 4 }
    public enum LineAlignment { View = 0, Local = 1, TransformZ = 1 }

    // What LineRenderer and TrailRenderer share: widths and colours.
    public abstract partial class LineLikeRenderer : Renderer
    {
        // Kept as this renderer's own copies: reading gives a copy and setting stores one, as the engine does.
        AnimationCurve width = new AnimationCurve(new Keyframe(0f, 1f));
        Gradient gradient = new Gradient();
        public float startWidth { get => width.Evaluate(0f); set => SetWidth(value, endWidth); }
        public float endWidth { get => width.length > 1 ? width.Evaluate(1f) : width.Evaluate(0f); set => SetWidth(startWidth, value); }
        void SetWidth(float a, float b) { width = new AnimationCurve(new Keyframe(0f, a), new Keyframe(1f, b)); }
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get => width.Copy(); set => width = value == null ? new AnimationCurve() : value.Copy(); }
        public Gradient colorGradient { get => gradient.Copy(); set => gradient = value == null ? new Gradient() : value.Copy(); }
        public Color startColor { get => gradient.Evaluate(0f); set => SetColors(value, endColor); }
        public Color endColor { get => gradient.Evaluate(1f); set => SetColors(startColor, value); }
        void SetColors(Color a, Color b)
        {
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(a, 0f), new GradientColorKey(b, 1f) }, new[] { new GradientAlphaKey(a.a, 0f), new GradientAlphaKey(b.a, 1f) });
            gradient = g;
        }
        public LineTextureMode textureMode { get; set; }
        public LineAlignment alignment { get; set; }
    }

    public partial class LineRenderer : LineLikeRenderer
    {
        Vector3[] points = new Vector3[0];
        public bool useWorldSpace { get; set; } = true;
        public int positionCount { get => points.Length; set { var p = points; Array.Resize(ref p, Math.Max(0, value)); points = p; } }
        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= points.Length) throw new ArgumentOutOfRangeException(nameof(index));
            var p = (Vector3[])points.Clone(); p[index] = position; points = p;
        }
        internal override Bounds LocalBoundsCore()
        {
            if (points.Length == 0) return base.LocalBoundsCore();
            var b = new Bounds(points[0], Vector3.zero);
            foreach (var p in points) b.Encapsulate(p);
            return b;
        }
    }

    // A trail holds no points here: nothing moves it through a rendered frame.
    public partial class TrailRenderer : LineLikeRenderer
    {
        public float time { get; set; } = 5f;
        public bool emitting { get; set; } = true;
        public void Clear() { }
    }

    public partial class Mesh : Object
    {
        Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        Vector2[] uv0 = new Vector2[0];
        Color32[] cols = new Color32[0];
        int[] tris = new int[0];

        public Mesh() { name = ""; }

        public int vertexCount => verts.Length;
        public Bounds bounds { get; set; }
        // The arrays are copied both ways, as the engine's are; setting the vertices recalculates the bounds.
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set { verts = Copy(value); RecalculateBounds(); } }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = Copy(value); }
        public Vector2[] uv { get => (Vector2[])uv0.Clone(); set => uv0 = Copy(value); }
        public Color32[] colors32 { get => (Color32[])cols.Clone(); set => cols = Copy(value); }
        public int[] triangles { get => (int[])tris.Clone(); set => SetTriangles(value, 0); }
        static T[] Copy<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();

        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles?.ToArray(), submesh);
        public void SetTriangles(int[] triangles, int submesh)
        {
            // This stub keeps a single submesh, so any other index throws, whereas a Unity mesh
            // can hold several submeshes through subMeshCount.
            if (submesh != 0) throw new ArgumentOutOfRangeException(nameof(submesh));
            var t = Copy(triangles);
            if (t.Length % 3 != 0 || t.Any(i => i < 0 || i >= verts.Length)) throw new ArgumentException("Failed setting triangles: some indices reference out of bounds vertices, or the count is not a multiple of 3.");
            tris = t;
        }
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            Vector3 min = verts[0], max = verts[0];
            foreach (var v in verts) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            var b = new Bounds(); b.SetMinMax(min, max); bounds = b;
        }
        /// <summary>
        /// This has an empty body; in Unity it only hints that the mesh will be updated often, so
        /// nothing visible to callers is lost.
        /// </summary>
        public void MarkDynamic() { }
    }
}
