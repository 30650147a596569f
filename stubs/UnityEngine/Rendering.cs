// Stand-in for the engine's lights, renderers, materials, meshes, cameras and Graphics.DrawMesh
// (UnityEngine). Nothing is rendered: each keeps the state it is given, and DrawMesh keeps the
// frame's draw calls for the host to read.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Light : Behaviour
    {
        public float intensity = 1f;
    }

    public class Shader
    {
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        /// <summary>One id per property name.</summary>
        public static int PropertyToID(string name)
        {
            if (!s_ids.TryGetValue(name, out int id)) s_ids[name] = id = s_ids.Count + 1;
            return id;
        }
    }

    public class Material : Object
    {
        private Dictionary<int, float> m_floats = new Dictionary<int, float>();
        public Material(string name = "Material") { this.name = name; }
        public Material(Material source) : this(source.name) { m_floats = new Dictionary<int, float>(source.m_floats); }
        public void SetFloat(string name, float value) => m_floats[Shader.PropertyToID(name)] = value;
        public float GetFloat(string name) => m_floats.TryGetValue(Shader.PropertyToID(name), out float v) ? v : 0f;
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
        public void SetFloat(int id, float value) => m_floats[id] = value;
        public float GetFloat(int id) => m_floats.TryGetValue(id, out float v) ? v : 0f;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        [NonSerialized] private Material m_instance;
        [NonSerialized] private readonly Dictionary<int, float> m_block = new Dictionary<int, float>();

        /// <summary>This renderer's own copy of its material, made on first use.</summary>
        public Material material
        {
            get
            {
                if (m_instance == null) m_instance = sharedMaterial != null ? new Material(sharedMaterial) : new Material();
                return m_instance;
            }
            set => m_instance = value;
        }

        public void GetPropertyBlock(MaterialPropertyBlock block)
        {
            block.m_floats.Clear();
            foreach (var kv in m_block) block.m_floats[kv.Key] = kv.Value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock block)
        {
            m_block.Clear();
            foreach (var kv in block.m_floats) m_block[kv.Key] = kv.Value;
        }
    }

    public class MeshRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        public bool useWorldSpace = true;
        private Vector3[] m_positions = new Vector3[2];
        public int positionCount { get => m_positions.Length; set => Array.Resize(ref m_positions, value); }
        public void SetPosition(int index, Vector3 p) => m_positions[index] = p;
        public Vector3 GetPosition(int index) => m_positions[index];
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; private set; } = new Vector3[0];
        public Vector2[] uv { get; private set; } = new Vector2[0];
        public Color32[] colors32 { get; private set; } = new Color32[0];
        public int[] triangles { get; private set; } = new int[0];

        public void MarkDynamic() { }
        public void Clear()
        {
            vertices = new Vector3[0]; uv = new Vector2[0]; colors32 = new Color32[0]; triangles = new int[0];
        }
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        /// <summary>
        /// The channel argument is ignored and every call replaces uv. Unity stores channel 0 in uv
        /// and higher channels in uv2 onward.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> v) => uv = v.ToArray();
        public void SetColors(List<Color32> v) => colors32 = v.ToArray();
        // Lighting data and bounds serve only the renderer, which is not rebuilt.
        public void SetNormals(List<Vector3> v) { }
        public void SetTangents(List<Vector4> v) { }
        /// <summary>
        /// The submesh index is ignored and the list replaces all triangles. Unity sets only that
        /// submesh's triangles.
        /// </summary>
        public void SetTriangles(List<int> t, int submesh) => triangles = t.ToArray();
        public void RecalculateBounds() { }
    }

    public struct DrawCall
    {
        public Mesh mesh;
        public Matrix4x4 matrix;
        public Material material;
        public int layer;
    }

    public static class Graphics
    {
        internal static readonly List<DrawCall> s_drawCalls = new List<DrawCall>();
        /// <summary>This frame's draw calls, for the host to read.</summary>
        public static IReadOnlyList<DrawCall> DrawCalls => s_drawCalls;

        /// <summary>
        /// Only mesh, matrix, material and layer are kept. The camera, submesh index, property
        /// block and both shadow flags are dropped, whereas Unity applies them to the draw.
        /// </summary>
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera,
            int submeshIndex, MaterialPropertyBlock properties, bool castShadows, bool receiveShadows) =>
            s_drawCalls.Add(new DrawCall { mesh = mesh, matrix = matrix, material = material, layer = layer });
    }

    [Flags] public enum DepthTextureMode { None = 0, Depth = 1 }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public DepthTextureMode depthTextureMode;

        /// <summary>The first enabled camera tagged MainCamera.</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera c in EngineHost.Live<Camera>())
                    if (c.enabled && c.gameObject.tag == "MainCamera") return c;
                return null;
            }
        }
        /// <summary>Set only while a camera renders, which the stand-in never does.</summary>
        public static Camera current => null;
        public static Camera[] allCameras
        {
            get
            {
                var list = new List<Camera>();
                foreach (Camera c in EngineHost.Live<Camera>()) if (c.enabled) list.Add(c);
                return list.ToArray();
            }
        }
    }

    /// <summary>Editor-only drawing; nothing is drawn here.</summary>
    public static class Gizmos
    {
        public static Color color { get; set; }
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
    }
}
