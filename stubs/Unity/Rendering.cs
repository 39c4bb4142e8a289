// Stand-in for UnityEngine's rendering assets and scene parts: Texture/Texture2D (pixels kept), RenderTexture, Sprite, Shader,
// Material (colours/floats/keywords kept), Mesh, MeshFilter, Renderer/SkinnedMeshRenderer (world bounds),
// Light, Rigidbody, Graphics. Not rebuilt: the renderer. Graphics.Blit/DrawMesh draw nothing; Texture2D.ReadPixels reads back
// transparent pixels, since nothing was rendered.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using StandIn.Unity;

namespace UnityEngine
{
    /// <summary>
    /// Textures, render targets, sprites and materials here only hold the values they are given.
    /// Texture2D keeps a Color32 array that GetPixels32 and SetPixels32 copy in and out.
    /// RenderTexture.active lives on the current EngineWorld. Renderer.bounds turns the mesh's
    /// local box into a world box by transforming its eight corners with localToWorldMatrix and
    /// encapsulating them.
    /// </summary>
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    public class Texture : Object
    {
        internal int _width, _height;
        public virtual int width { get => _width; set => _width = value; }
        public virtual int height { get => _height; set => _height = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;
    }

    public sealed class Texture2D : Texture
    {
        Color32[] _pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// textureFormat, mipChain and linear are ignored in this stub: pixels are always held as
        /// one Color32 per texel with no mip levels, whatever format Unity would allocate.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture dimensions must be positive");
            _width = width; _height = height;
            // Starts transparent black.
            _pixels = new Color32[width * height];
        }

        public override int width { get => _width; set => throw new InvalidOperationException("Texture2D size is fixed; use Reinitialize"); }
        public override int height { get => _height; set => throw new InvalidOperationException("Texture2D size is fixed; use Reinitialize"); }

        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();
        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != _pixels.Length) throw new ArgumentException($"SetPixels32 needs {_pixels.Length} pixels");
            Array.Copy(colors, _pixels, _pixels.Length);
        }
        public void Apply() => Apply(true, false);
        /// <summary>Uploads to the GPU, in the real engine; there is none here.</summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }

        /// <summary>Copies the given rect of the active render target; nothing renders here, so the copied pixels are transparent.</summary>
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            int w = (int)source.width, h = (int)source.height;
            var src = RenderTexture.active;
            int sw = src != null ? src.width : Screen.width, sh = src != null ? src.height : Screen.height;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y;
                    // Texels that fall outside the source or destination are skipped silently
                    // here, whereas Unity logs an out-of-bounds read error.
                    if (sx < 0 || sy < 0 || sx >= sw || sy >= sh) continue;
                    int dx = destX + x, dy = destY + y;
                    if (dx < 0 || dy < 0 || dx >= _width || dy >= _height) continue;
                    _pixels[dy * _width + dx] = new Color32(0, 0, 0, 0);
                }
        }
    }

    public sealed class RenderTexture : Texture
    {
        public int antiAliasing { get; set; } = 1;
        internal bool _temporary;

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            _width = width; _height = height;
        }

        public bool Create() => true;
        public void Release() { }

        public static RenderTexture active { get => EngineWorld.W.ActiveRenderTexture; set => EngineWorld.W.ActiveRenderTexture = value; }

        /// <summary>
        /// Each call makes a new texture, and ReleaseTemporary destroys it, whereas Unity pools
        /// temporary render textures and may hand back a reused one.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer)
        {
            var rt = new RenderTexture(width, height, depthBuffer) { name = "TempBuffer", _temporary = true };
            rt.Create();
            return rt;
        }
        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp == null) return;
            temp.Release();
            if (active == temp) active = null;
            if (temp._temporary) DestroyImmediate(temp);
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector4 border { get; private set; }
        public float pixelsPerUnit { get; private set; }

        Sprite() { }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        /// <param name="pivot">Normalised (0..1) within the rect.</param>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            if (rect.x < 0 || rect.y < 0 || rect.xMax > texture.width || rect.yMax > texture.height)
                throw new ArgumentException("Could not create sprite: the rect lies outside the texture");
            return new Sprite
            {
                texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit > 0f ? pixelsPerUnit : 100f, border = border
            };
        }
    }

    public sealed class Shader : Object
    {
        static readonly ConcurrentDictionary<string, int> _ids = new ConcurrentDictionary<string, int>();
        static int _nextId;
        Shader() { }

        /// <summary>A stable id per property name (process-wide, like the engine's).</summary>
        public static int PropertyToID(string name) => _ids.GetOrAdd(name ?? "", _ => System.Threading.Interlocked.Increment(ref _nextId));
    }

    public class Material : Object
    {
        readonly Dictionary<int, Color> _colors = new Dictionary<int, Color>();
        readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
        readonly HashSet<string> _keywords = new HashSet<string>();

        internal Material(string name) { this.name = name; }
        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            name = source.name;
            foreach (var kv in source._colors) _colors[kv.Key] = kv.Value;
            foreach (var kv in source._floats) _floats[kv.Key] = kv.Value;
            _keywords.UnionWith(source._keywords);
        }

        public void SetColor(int id, Color c) => _colors[id] = c;
        public void SetFloat(string name, float v) => SetFloat(Shader.PropertyToID(name), v);
        public void SetFloat(int id, float v) => _floats[id] = v;

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
    }

    public sealed class Mesh : Object
    {
        public Bounds bounds { get; set; }
        public int subMeshCount { get; set; } = 1;
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        Material[] _materials = new Material[0];
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = value != null ? (Material[])value.Clone() : new Material[0]; }

        internal virtual Mesh BoundsMesh => GetComponent<MeshFilter>()?.sharedMesh;

        /// <summary>World-space box around the mesh's bounds as placed by the transform.</summary>
        public Bounds bounds
        {
            get
            {
                var mesh = BoundsMesh;
                var t = transform;
                if (mesh == null) return new Bounds(t.position, Vector3.zero);
                var lb = mesh.bounds;
                var m = t.localToWorldMatrix;
                Bounds? b = null;
                for (int i = 0; i < 8; i++)
                {
                    var c = lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    var p = m.MultiplyPoint3x4(c);
                    if (b == null) b = new Bounds(p, Vector3.zero);
                    else { var x = b.Value; x.Encapsulate(p); b = x; }
                }
                return b.Value;
            }
        }
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Bounds come from sharedMesh's bounds placed by this transform, whereas Unity's skinned
        /// bounds follow the skinned pose and root bone.
        /// </summary>
        internal override Mesh BoundsMesh => sharedMesh;
    }

    public enum LightType { Directional = 1, Point = 2 }
    public enum LightShadows { None = 0 }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
        public int cullingMask { get; set; } = -1;
    }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezeAll = 126
    }

    public sealed class Rigidbody : Component
    {
        public bool useGravity { get; set; } = true;
        public RigidbodyConstraints constraints { get; set; }
    }

    /// <summary>Draw calls: nothing is drawn, the renderer is not rebuilt.</summary>
    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex) { }
    }
}
