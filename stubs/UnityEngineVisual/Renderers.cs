// Stand-in for the engine's renderers and meshes (UnityEngine.Renderer and its kinds, MeshFilter, Mesh):
// they hold the materials, colours, widths and positions set on them; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Renderer : Component
    {
        Material[] mats = new Material[0];
        bool instanced;
        MaterialPropertyBlock block;
        bool on = true;

        public bool enabled { get => on; set => on = value; }
        public bool isVisible => false;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public int rendererPriority { get; set; }
        public uint renderingLayerMask { get; set; } = 1;
        public int lightmapIndex { get; set; } = -1;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; }
        public Transform probeAnchor { get; set; }

        public Material sharedMaterial
        {
            get => mats.Length > 0 ? mats[0] : null;
            set { if (mats.Length == 0) mats = new Material[1]; else mats = (Material[])mats.Clone(); mats[0] = value; instanced = false; }
        }
        public Material[] sharedMaterials
        {
            get => (Material[])mats.Clone();
            set { mats = value == null ? new Material[0] : (Material[])value.Clone(); instanced = false; }
        }
        // Reading .material/.materials gives this renderer its own copies, as the engine does.
        public Material material
        {
            get { Instance(); return mats.Length > 0 ? mats[0] : null; }
            set => sharedMaterial = value;
        }
        public Material[] materials
        {
            get { Instance(); return (Material[])mats.Clone(); }
            set { sharedMaterials = value; instanced = true; }
        }
        void Instance()
        {
            if (instanced) return;
            instanced = true;
            mats = mats.Select(m => m ? new Material(m) { name = m.name + " (Instance)" } : m).ToArray();
        }
        public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(mats); }
        public void GetMaterials(List<Material> m) { m.Clear(); m.AddRange(materials); }

        public void SetPropertyBlock(MaterialPropertyBlock properties) { block = new MaterialPropertyBlock(); block.CopyFrom(properties); }
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => SetPropertyBlock(properties);
        public void GetPropertyBlock(MaterialPropertyBlock dest) => dest.CopyFrom(block);
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex) => dest.CopyFrom(block);
        public bool HasPropertyBlock() => block != null && !block.isEmpty;

        internal virtual Bounds LocalBoundsCore() => new Bounds(Vector3.zero, Vector3.zero);
        public Bounds bounds
        {
            get => boundsOverride ?? WorldBounds(LocalBoundsCore());
            set => boundsOverride = value;
        }
        Bounds? boundsOverride;
        public Bounds localBounds { get => localOverride ?? LocalBoundsCore(); set => localOverride = value; }
        Bounds? localOverride;

        internal Bounds WorldBounds(Bounds local)
        {
            var t = transform;
            if (!t) return local;
            Vector3 c = local.center, e = local.extents;
            var b = new Bounds(t.TransformPoint(c), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(t.TransformPoint(c + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z)));
            return b;
        }
    }

    public partial class MeshRenderer : Renderer
    {
        public Mesh additionalVertexStreams { get; set; }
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

    public enum MotionVectorGenerationMode { Camera = 0, Object = 1, ForceNoMotion = 2 }
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }

    public partial class SkinnedMeshRenderer : Renderer
    {
        Transform[] boneList = new Transform[0];
        readonly Dictionary<int, float> blend = new Dictionary<int, float>();
        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public Transform[] bones { get => (Transform[])boneList.Clone(); set => boneList = value == null ? new Transform[0] : (Transform[])value.Clone(); }
        public bool updateWhenOffscreen { get; set; }
        public SkinQuality quality { get; set; }
        public bool skinnedMotionVectors { get; set; } = true;
        public float GetBlendShapeWeight(int index) => blend.TryGetValue(index, out var w) ? w : 0f;
        public void SetBlendShapeWeight(int index, float value) => blend[index] = value;
        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (!sharedMesh) { mesh.Clear(); return; }
            mesh.CopyFrom(sharedMesh);
        }
        internal override Bounds LocalBoundsCore() => sharedMesh ? sharedMesh.bounds : base.LocalBoundsCore();
    }

    public enum SpriteDrawMode { Simple = 0, Sliced = 1, Tiled = 2 }
    public enum SpriteMaskInteraction { None = 0, VisibleInsideMask = 1, VisibleOutsideMask = 2 }

    public partial class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public SpriteDrawMode drawMode { get; set; }
        public Vector2 size { get; set; }
        public SpriteMaskInteraction maskInteraction { get; set; }
        internal override Bounds LocalBoundsCore() => sprite ? sprite.bounds : base.LocalBoundsCore();
    }

    public enum LineTextureMode { Stretch = 0, Tile = 1, DistributePerSegment = 2, RepeatPerSegment = 3, Static = 4 }
    public enum LineAlignment { View = 0, Local = 1, TransformZ = 1 }

    // What LineRenderer and TrailRenderer share: widths, colours and a gradient.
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
        public int numCornerVertices { get; set; }
        public int numCapVertices { get; set; }
        public LineTextureMode textureMode { get; set; }
        public LineAlignment alignment { get; set; }
        public bool generateLightingData { get; set; }
        public float shadowBias { get; set; }
    }

    public partial class LineRenderer : LineLikeRenderer
    {
        Vector3[] points = new Vector3[0];
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public int positionCount { get => points.Length; set => Array.Resize(ref points, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public Vector3 GetPosition(int index) => points[index];
        public void SetPositions(Vector3[] positions)
        {
            int n = Math.Min(positions.Length, points.Length);
            Array.Copy(positions, points, n);
        }
        public int GetPositions(Vector3[] positions)
        {
            int n = Math.Min(positions.Length, points.Length);
            Array.Copy(points, positions, n);
            return n;
        }
        public void SetWidth(float start, float end) { startWidth = start; endWidth = end; }
        internal override Bounds LocalBoundsCore()
        {
            if (points.Length == 0) return base.LocalBoundsCore();
            var b = new Bounds(points[0], Vector3.zero);
            foreach (var p in points) b.Encapsulate(p);
            return b;
        }
    }

    public partial class TrailRenderer : LineLikeRenderer
    {
        readonly List<Vector3> points = new List<Vector3>();
        public float time { get; set; } = 5f;
        public float minVertexDistance { get; set; } = 0.1f;
        public bool emitting { get; set; } = true;
        public bool autodestruct { get; set; }
        public int positionCount => points.Count;
        public void Clear() => points.Clear();
        public void AddPosition(Vector3 position) => points.Add(position);
        public void AddPositions(Vector3[] positions) => points.AddRange(positions);
        public Vector3 GetPosition(int index) => points[index];
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public int GetPositions(Vector3[] positions)
        {
            int n = Math.Min(positions.Length, points.Count);
            points.CopyTo(0, positions, 0, n);
            return n;
        }
    }

    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public partial class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        Vector3[] norms = new Vector3[0];
        Vector4[] tans = new Vector4[0];
        Vector2[] uv0 = new Vector2[0], uv1 = new Vector2[0], uv2_ = new Vector2[0], uv3_ = new Vector2[0];
        Color[] cols = new Color[0];
        List<int[]> subMeshes = new List<int[]> { new int[0] };
        List<MeshTopology> topologies = new List<MeshTopology> { MeshTopology.Triangles };
        BoneWeight[] weights = new BoneWeight[0];
        Matrix4x4[] poses = new Matrix4x4[0];

        public Mesh() { name = ""; }

        public bool isReadable => true;
        public int vertexCount => verts.Length;
        public Bounds bounds { get; set; }
        public IndexFormat indexFormat { get; set; }
        public int blendShapeCount => 0;
        public int subMeshCount
        {
            get => subMeshes.Count;
            set
            {
                while (subMeshes.Count < value) { subMeshes.Add(new int[0]); topologies.Add(MeshTopology.Triangles); }
                if (subMeshes.Count > value) { subMeshes.RemoveRange(value, subMeshes.Count - value); topologies.RemoveRange(value, topologies.Count - value); }
            }
        }

        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set { verts = Copy(value); RecalculateBounds(); } }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = Copy(value); }
        public Vector4[] tangents { get => (Vector4[])tans.Clone(); set => tans = Copy(value); }
        public Vector2[] uv { get => (Vector2[])uv0.Clone(); set => uv0 = Copy(value); }
        public Vector2[] uv2 { get => (Vector2[])uv1.Clone(); set => uv1 = Copy(value); }
        public Vector2[] uv3 { get => (Vector2[])uv2_.Clone(); set => uv2_ = Copy(value); }
        public Vector2[] uv4 { get => (Vector2[])uv3_.Clone(); set => uv3_ = Copy(value); }
        public Color[] colors { get => (Color[])cols.Clone(); set => cols = Copy(value); }
        public Color32[] colors32
        {
            get => cols.Select(c => (Color32)c).ToArray();
            set => cols = value == null ? new Color[0] : value.Select(c => (Color)c).ToArray();
        }
        public BoneWeight[] boneWeights { get => (BoneWeight[])weights.Clone(); set => weights = Copy(value); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])poses.Clone(); set => poses = Copy(value); }
        public int[] triangles
        {
            get => subMeshes.SelectMany(s => s).ToArray();
            set { subMeshes = new List<int[]> { Copy(value) }; topologies = new List<MeshTopology> { MeshTopology.Triangles }; }
        }
        static T[] Copy<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();

        public int[] GetTriangles(int submesh) => (int[])subMeshes[submesh].Clone();
        public int[] GetIndices(int submesh) => (int[])subMeshes[submesh].Clone();
        public MeshTopology GetTopology(int submesh) => topologies[submesh];
        public void SetTriangles(int[] triangles, int submesh) => SetIndices(triangles, MeshTopology.Triangles, submesh);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds) => SetTriangles(triangles, submesh);
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh);
        public void SetIndices(int[] indices, MeshTopology topology, int submesh)
        {
            if (submesh >= subMeshCount) subMeshCount = submesh + 1;
            subMeshes[submesh] = Copy(indices); topologies[submesh] = topology;
        }
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds) => SetIndices(indices, topology, submesh);
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetNormals(List<Vector3> v) => normals = v.ToArray();
        public void SetUVs(int channel, List<Vector2> v)
        {
            var a = v.ToArray();
            if (channel == 0) uv0 = a; else if (channel == 1) uv1 = a; else if (channel == 2) uv2_ = a; else uv3_ = a;
        }
        public void SetColors(List<Color> v) => colors = v.ToArray();
        public void SetColors(List<Color32> v) => colors32 = v.ToArray();
        public void GetVertices(List<Vector3> v) { v.Clear(); v.AddRange(verts); }

        public void Clear() => Clear(true);
        public void Clear(bool keepVertexLayout)
        {
            verts = new Vector3[0]; norms = new Vector3[0]; tans = new Vector4[0];
            uv0 = new Vector2[0]; uv1 = new Vector2[0]; uv2_ = new Vector2[0]; uv3_ = new Vector2[0];
            cols = new Color[0]; weights = new BoneWeight[0];
            subMeshes = new List<int[]> { new int[0] }; topologies = new List<MeshTopology> { MeshTopology.Triangles };
            bounds = default;
        }
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            Vector3 min = verts[0], max = verts[0];
            foreach (var v in verts) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            var b = new Bounds(); b.SetMinMax(min, max); bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            for (int s = 0; s < subMeshes.Count; s++)
            {
                if (topologies[s] != MeshTopology.Triangles) continue;
                var t = subMeshes[s];
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 face = Vector3.Cross(verts[t[i + 1]] - verts[t[i]], verts[t[i + 2]] - verts[t[i]]);
                    n[t[i]] += face; n[t[i + 1]] += face; n[t[i + 2]] += face;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }
        public void RecalculateTangents() => tans = new Vector4[verts.Length];
        public void MarkDynamic() { }
        public void UploadMeshData(bool markNoLongerReadable) { }
        public void Optimize() { }
        public void CombineMeshes(CombineInstance[] combine) => CombineMeshes(combine, true, true);
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            var v = new List<Vector3>(); var t = new List<int>(); var u = new List<Vector2>(); var nn = new List<Vector3>();
            foreach (var c in combine)
            {
                if (!c.mesh) continue;
                int b = v.Count;
                v.AddRange(useMatrices ? c.mesh.verts.Select(p => c.transform.MultiplyPoint3x4(p)) : c.mesh.verts);
                u.AddRange(c.mesh.uv0.Length == c.mesh.verts.Length ? c.mesh.uv0 : new Vector2[c.mesh.verts.Length]);
                t.AddRange(c.mesh.GetTriangles(Math.Min(c.subMeshIndex, c.mesh.subMeshCount - 1)).Select(i => i + b));
            }
            Clear(); vertices = v.ToArray(); uv = u.ToArray(); triangles = t.ToArray();
        }
        internal void CopyFrom(Mesh m)
        {
            verts = Copy(m.verts); norms = Copy(m.norms); tans = Copy(m.tans); uv0 = Copy(m.uv0); uv1 = Copy(m.uv1);
            uv2_ = Copy(m.uv2_); uv3_ = Copy(m.uv3_); cols = Copy(m.cols); weights = Copy(m.weights); poses = Copy(m.poses);
            subMeshes = m.subMeshes.Select(s => (int[])s.Clone()).ToList(); topologies = new List<MeshTopology>(m.topologies);
            bounds = m.bounds;
        }
    }

    public partial struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public partial struct BoneWeight
    {
        public float weight0 { get; set; }
        public float weight1 { get; set; }
        public float weight2 { get; set; }
        public float weight3 { get; set; }
        public int boneIndex0 { get; set; }
        public int boneIndex1 { get; set; }
        public int boneIndex2 { get; set; }
        public int boneIndex3 { get; set; }
    }
}
