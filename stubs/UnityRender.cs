// Stand-in for UnityEngine's rendering-side objects: cameras, renderers, meshes, materials,
// shaders, textures and sprites. They keep what is set so it can be read back; nothing is drawn.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero = 0, One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    public enum ShadowCastingMode { Off = 0, On = 1 }
}

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;

        /// <summary>
        /// Any enabled camera on an active object can be returned here, the first one found; Unity
        /// returns the first enabled camera tagged "MainCamera", or null if none has that tag.
        /// </summary>
        public static Camera main { get { var all = allCameras; return all.Length > 0 ? all[0] : null; } }
        public static Camera[] allCameras
        {
            get
            {
                var list = new List<Camera>();
                foreach (var go in GameObject.All)
                    if (go.activeInHierarchy) foreach (var c in go.Components) if (c is Camera cam && cam.enabled) list.Add(cam);
                return list.ToArray();
            }
        }

        /// <summary>Perspective projection: x, y in pixels from the bottom left, z the depth along the view.</summary>
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 v = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float t = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad), half = Screen.height * 0.5f;
            if (Math.Abs(v.z) < 1e-6f) return new Vector3(Screen.width * 0.5f, half, v.z);
            return new Vector3(Screen.width * 0.5f + v.x / (v.z * t) * half, half + v.y / (v.z * t) * half, v.z);
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        /// <summary>
        /// This returns the shared material itself, so a change made through it affects every
        /// renderer using that material; Unity's getter gives the renderer its own copy first.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        /// <summary>No camera draws anything here, so no renderer is ever visible.</summary>
        public bool isVisible => false;
        public Bounds bounds
        {
            get
            {
                Mesh m = MeshForBounds;
                if (m == null) return new Bounds(transform.position, Vector3.zero);
                Bounds b = m.bounds;
                return new Bounds(transform.TransformPoint(b.center), Vector3.Scale(b.size, transform.lossyScale));
            }
        }
        internal virtual Mesh MeshForBounds => null;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public bool updateWhenOffscreen { get; set; }
        internal override Mesh MeshForBounds => sharedMesh;
    }

    public class MeshRenderer : Renderer
    {
        internal override Mesh MeshForBounds => GetComponent<MeshFilter>()?.sharedMesh;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public enum LineTextureMode { Stretch, Tile }
    public enum LineAlignment { View, TransformZ }

    public class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[0];
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public bool generateLightingData { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineTextureMode textureMode { get; set; }
        public LineAlignment alignment { get; set; }
        public int positionCount { get => _positions.Length; set => Array.Resize(ref _positions, value); }
        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
        public Vector3 GetPosition(int index) => _positions[index];
        internal override Component CloneFor(GameObject owner)
        {
            var c = (LineRenderer)base.CloneFor(owner);
            c._positions = (Vector3[])_positions.Clone();
            return c;
        }
    }

    public class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        /// <summary>
        /// The getter returns the stored array itself, so writing into it changes the mesh; Unity
        /// returns a fresh copy on each read.
        /// </summary>
        public Vector3[] vertices { get => _vertices; set => _vertices = value ?? new Vector3[0]; }
        public Vector3[] normals { get; set; }
        public Color[] colors { get; set; }
        public int[] triangles { get; set; }
        public Bounds bounds { get; set; }
        public int vertexCount => _vertices.Length;
        public void Clear() { _vertices = new Vector3[0]; normals = null; colors = null; triangles = null; }
        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            Vector3 min = _vertices[0], max = _vertices[0];
            foreach (var v in _vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Loaded = new Dictionary<string, Shader>();
        /// <summary>
        /// Every shader reports these same nine properties here, whatever its name; in Unity each
        /// shader lists its own.
        /// </summary>
        private static readonly string[] Properties =
            { "_Color", "_EmissionColor", "_SrcBlend", "_DstBlend", "_Cull", "_ZWrite", "_ZTest", "_Glossiness", "_Metallic" };

        /// <summary>Every shader name the game ships resolves; an empty name finds nothing.</summary>
        public static Shader Find(string name)
        {
            // Any non-empty name yields a shader, and the same name always yields the same object;
            // Unity returns null for a shader it cannot find.
            if (string.IsNullOrEmpty(name)) return null;
            if (!Loaded.TryGetValue(name, out var s)) Loaded[name] = s = new Shader { name = name };
            return s;
        }
        public int GetPropertyCount() => Properties.Length;
        public string GetPropertyName(int index) => Properties[index];
        internal bool Has(string prop) => Array.IndexOf(Properties, prop) >= 0;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        private readonly List<string> _keywords = new List<string>();
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Material(Shader shader) { this.shader = shader; }

        public bool HasProperty(string name) => shader != null && shader.Has(name);
        public void SetColor(string name, Color value) => _colors[name] = value;
        public Color GetColor(string name) => _colors.TryGetValue(name, out var c) ? c : default;
        public void SetFloat(string name, float value) => _floats[name] = value;
        public float GetFloat(string name) => _floats.TryGetValue(name, out var f) ? f : 0f;
        public void SetInt(string name, int value) => _floats[name] = value;
        public void EnableKeyword(string keyword) { if (!_keywords.Contains(keyword)) _keywords.Add(keyword); }
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);
        public string[] shaderKeywords
        {
            get => _keywords.ToArray();
            set { _keywords.Clear(); if (value != null) _keywords.AddRange(value); }
        }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture2D : Object
    {
        private Color[] _pixels;
        public int width { get; private set; }
        public int height { get; private set; }
        public TextureWrapMode wrapMode { get; set; }
        public Texture2D(int width, int height) { Resize(width, height); }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }
        internal void Resize(int w, int h) { width = w; height = h; _pixels = new Color[w * h]; }
        public void SetPixel(int x, int y, Color color) => _pixels[y * width + x] = color;
        public Color GetPixel(int x, int y) => _pixels[y * width + x];
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect, pivot = pivot };
    }

    public static class ImageConversion
    {
        /// <summary>Reads a PNG's header and sizes the texture to it; anything else is refused.</summary>
        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data)
        {
            byte[] d = data;
            byte[] sig = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (d == null || d.Length < 24) return false;
            for (int i = 0; i < sig.Length; i++) if (d[i] != sig[i]) return false;
            if (d[12] != 'I' || d[13] != 'H' || d[14] != 'D' || d[15] != 'R') return false;
            int w = d[16] << 24 | d[17] << 16 | d[18] << 8 | d[19], h = d[20] << 24 | d[21] << 16 | d[22] << 8 | d[23];
            if (w <= 0 || h <= 0) return false;
            // Only the size is read: after the resize every pixel is the default transparent
            // black; Unity decodes the pixels and also loads JPG data.
            tex.Resize(w, h);
            return true;
        }
    }
}
