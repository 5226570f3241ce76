// Stand-in for the Unity engine's rendering types. Nothing is drawn: meshes, textures, materials
// and renderers hold what they are given, and pixels are really decoded, resampled and read back.
using System;
using System.Collections.Generic;
using System.Linq;
using BigGustave;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum TextureDimension { Unknown = -1, None, Any, Tex2D, Tex3D, Cube, Tex2DArray, CubeArray }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
}

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum GradientMode { Blend, Fixed }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    /// <summary>Holds copies of the arrays it is given, as Unity's getters and setters do.</summary>
    public class Mesh : Object
    {
        Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        Vector2[] uvs = new Vector2[0];
        BoneWeight[] weights = new BoneWeight[0];
        Matrix4x4[] poses = new Matrix4x4[0];
        readonly List<int[]> indices = new();
        public IndexFormat indexFormat = IndexFormat.UInt16;
        public Bounds bounds;

        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = (Vector3[])value.Clone(); }
        /// <summary>
        /// Neither normals nor uv is checked against the vertex count here, while Unity rejects
        /// arrays whose length differs from vertices.
        /// </summary>
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])uvs.Clone(); set => uvs = (Vector2[])value.Clone(); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])weights.Clone(); set => weights = (BoneWeight[])value.Clone(); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])poses.Clone(); set => poses = (Matrix4x4[])value.Clone(); }

        /// <summary>
        /// Missing submeshes are added here, with empty index lists between them, while Unity's
        /// SetIndices fails unless submesh is below subMeshCount, which must be raised first.
        /// </summary>
        public void SetIndices(int[] values, MeshTopology topology, int submesh)
        {
            int limit = indexFormat == IndexFormat.UInt16 ? 65536 : int.MaxValue;
            if (values.Any(i => i < 0 || i >= verts.Length || i >= limit)) throw new ArgumentException("Mesh " + name + ": index out of bounds");
            while (indices.Count <= submesh) indices.Add(new int[0]);
            indices[submesh] = (int[])values.Clone();
        }

        public int[] GetIndices(int submesh) => (int[])indices[submesh].Clone();

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            Vector3 min = verts.Aggregate(Vector3.Min), max = verts.Aggregate(Vector3.Max);
            bounds = new Bounds((min + max) / 2f, max - min);
        }

        /// <summary>Tangents are not stood in: nothing reads them.</summary>
        public void RecalculateTangents() { }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
        public int anisoLevel = 1;
        public TextureDimension dimension => TextureDimension.Tex2D;
        public virtual int mipmapCount => 1;
        /// <summary>Rows from the bottom up, as Unity keeps them.</summary>
        internal Color32[] pixels = new Color32[0];
    }

    public class Texture2D : Texture
    {
        readonly bool mipChain;
        public bool isReadable { get; private set; } = true;

        /// <summary>
        /// The format is ignored and pixels are always kept as Color32, while Unity stores them in
        /// the format given.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true)
        {
            this.width = width;
            this.height = height;
            this.mipChain = mipChain;
            pixels = new Color32[width * height];
        }

        public override int mipmapCount => mipChain ? (int)Math.Floor(Math.Log(Math.Max(width, height), 2)) + 1 : 1;

        /// <summary>Decodes a PNG and takes its size.</summary>
        public bool LoadImage(byte[] data)
        {
            // Only PNG data is read here, while Unity's LoadImage also takes JPG.
            Png png = Png.Open(data);
            width = png.Width;
            height = png.Height;
            pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    Pixel p = png.GetPixel(x, y);
                    pixels[(height - 1 - y) * width + x] = new Color32(p.R, p.G, p.B, p.A);
                }
            return true;
        }

        void Readable()
        {
            if (!isReadable) throw new InvalidOperationException("Texture '" + name + "' is not readable");
        }

        public Color32[] GetPixels32()
        {
            Readable();
            return (Color32[])pixels.Clone();
        }

        public void SetPixels32(Color32[] colors)
        {
            Readable();
            if (colors.Length != pixels.Length) throw new ArgumentException("SetPixels32: wrong pixel count");
            pixels = (Color32[])colors.Clone();
        }

        /// <summary>Copies from RenderTexture.active.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            Readable();
            RenderTexture rt = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    pixels[(destY + y) * width + destX + x] = rt.pixels[((int)source.y + y) * rt.width + (int)source.x + x];
        }

        /// <summary>
        /// Nothing is uploaded and updateMipmaps is ignored; only makeNoLongerReadable has an
        /// effect, clearing isReadable as Unity does.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable) isReadable = false;
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        RenderTexture(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        /// <summary>
        /// This gives a new texture on every call and ignores depthBuffer, format and readWrite;
        /// Unity hands out pooled textures that honour them, and its ReleaseTemporary returns them
        /// to the pool, while this one destroys them.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) => new(width, height);
        public static void ReleaseTemporary(RenderTexture rt) => Destroy(rt);
    }

    public static class Graphics
    {
        /// <summary>Resamples the source's pixels (nearest) into the target, readable or not.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // Unlike Unity's Blit, this leaves RenderTexture.active as it was, so callers must set
            // it themselves before ReadPixels.
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = source.pixels[y * source.height / dest.height * source.width + x * source.width / dest.width];
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// The rect and pivot are ignored, so the sprite always covers the whole texture, while
        /// Unity's Sprite.Create crops to rect and uses the pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { texture = texture, name = texture.name };
    }

    public class Shader : Object
    {
        readonly (string name, ShaderPropertyType type)[] properties;

        /// <summary>The host makes a shader with the properties its materials use.</summary>
        public Shader(string name, params (string, ShaderPropertyType)[] properties)
        {
            this.name = name;
            this.properties = properties;
        }

        public int GetPropertyCount() => properties.Length;
        public string GetPropertyName(int index) => properties[index].name;
        public ShaderPropertyType GetPropertyType(int index) => properties[index].type;
    }

    public class Material : Object
    {
        readonly Dictionary<string, Color> colors = new();
        readonly Dictionary<string, float> floats = new();
        readonly Dictionary<string, Texture> textures = new();
        readonly HashSet<string> keywords = new();
        public Shader shader { get; }

        public Material(Shader shader) => this.shader = shader;

        public Material(Material source) : this(source.shader)
        {
            name = source.name;
            colors = new(source.colors);
            floats = new(source.floats);
            textures = new(source.textures);
            keywords = new(source.keywords);
        }

        public Color GetColor(string property) => colors.TryGetValue(property, out Color c) ? c : Color.clear;
        public void SetColor(string property, Color value) => colors[property] = value;
        public void SetFloat(string property, float value) => floats[property] = value;
        public Texture GetTexture(string property) => textures.TryGetValue(property, out Texture t) ? t : null;
        public void SetTexture(string property, Texture value) => textures[property] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    }

    public class MaterialPropertyBlock
    {
        internal Dictionary<string, Color> colors = new();
        internal Dictionary<string, Texture> textures = new();

        public bool HasColor(string name) => colors.ContainsKey(name);
        public Color GetColor(string name) => colors.TryGetValue(name, out Color c) ? c : Color.clear;
        public void SetColor(string name, Color value) => colors[name] = value;
        public bool HasTexture(string name) => textures.ContainsKey(name);
        public Texture GetTexture(string name) => textures.TryGetValue(name, out Texture t) ? t : null;
        public void SetTexture(string name, Texture value) => textures[name] = value;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public bool forceRenderingOff;
        [SerializeField] Material[] m_Materials = new Material[0];
        /// <summary>Kept on the renderer as a copy of the last block set, which Instantiate copies along.</summary>
        [SerializeField] MaterialPropertyBlock m_Block;

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set => m_Materials = new[] { value }.Concat(m_Materials.Skip(1)).ToArray();
        }

        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = (Material[])value.Clone(); }

        public bool HasPropertyBlock() => m_Block != null;

        public void GetPropertyBlock(MaterialPropertyBlock block)
        {
            block.colors = new(m_Block?.colors ?? new());
            block.textures = new(m_Block?.textures ?? new());
        }

        public void SetPropertyBlock(MaterialPropertyBlock block) =>
            m_Block = block == null ? null : new MaterialPropertyBlock { colors = new(block.colors), textures = new(block.textures) };
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones = new Transform[0];
        public Mesh sharedMesh;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class MeshRenderer : Renderer { }

    public class ParticleSystemRenderer : Renderer
    {
        public Material trailMaterial;
    }

    public class TrailRenderer : Renderer
    {
        /// <summary>
        /// This is a plain field, so keys set through colorGradient land on the trail; Unity's
        /// property hands back a copy, which must be assigned back.
        /// </summary>
        public Gradient colorGradient = new();
    }

    public class LineRenderer : Renderer
    {
        /// <summary>
        /// This is also a plain field, while Unity's LineRenderer.colorGradient returns a copy.
        /// </summary>
        public Gradient colorGradient = new();
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        GradientColorKey[] colors = { new(Color.white, 0f), new(Color.white, 1f) };
        GradientAlphaKey[] alphas = { new(1f, 0f), new(1f, 1f) };
        public GradientMode mode;

        public GradientColorKey[] colorKeys { get => (GradientColorKey[])colors.Clone(); set => colors = (GradientColorKey[])value.Clone(); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])alphas.Clone(); set => alphas = (GradientAlphaKey[])value.Clone(); }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }

    /// <summary>The colour modules are structs that write through to their system, as in Unity.</summary>
    public class ParticleSystem : Component
    {
        [SerializeField] MinMaxGradient startColor = new(Color.white), lifetimeColor, speedColor, trailLifetimeColor, trailColor;
        [SerializeField] bool lifetimeEnabled, speedEnabled, trailsEnabled;

        public MainModule main => new() { s = this };
        public ColorOverLifetimeModule colorOverLifetime => new() { s = this };
        public ColorBySpeedModule colorBySpeed => new() { s = this };
        public TrailModule trails => new() { s = this };

        public struct MainModule
        {
            internal ParticleSystem s;
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
        }

        public struct ColorOverLifetimeModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.lifetimeEnabled; set => s.lifetimeEnabled = value; }
            public MinMaxGradient color { get => s.lifetimeColor; set => s.lifetimeColor = value; }
        }

        public struct ColorBySpeedModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.speedEnabled; set => s.speedEnabled = value; }
            public MinMaxGradient color { get => s.speedColor; set => s.speedColor = value; }
        }

        public struct TrailModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.trailsEnabled; set => s.trailsEnabled = value; }
            public MinMaxGradient colorOverLifetime { get => s.trailLifetimeColor; set => s.trailLifetimeColor = value; }
            public MinMaxGradient colorOverTrail { get => s.trailColor; set => s.trailColor = value; }
        }

        /// <summary>A colour in one of five modes; color and gradient are the max ends.</summary>
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin, colorMax;
            public Gradient gradientMin, gradientMax;

            public MinMaxGradient(Color color) : this() => colorMax = color;
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }

            public Color color { get => colorMax; set => colorMax = value; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }
        }
    }

    public class Light : Behaviour
    {
        public Color color = Color.white;
    }

    public class Animator : Behaviour { }

    /// <summary>
    /// Tags are not checked here: Unity's Camera.main is the first enabled camera tagged
    /// MainCamera, while this one takes any enabled camera.
    /// </summary>
    public class Camera : Behaviour
    {
        /// <summary>The first live, enabled camera.</summary>
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled);
    }
}
