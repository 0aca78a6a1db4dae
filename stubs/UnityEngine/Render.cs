// Stand-in for UnityEngine's textures and rendering (Texture2D, ImageConversion, RenderTexture,
// Camera, Mesh, Material, Shader, MaterialPropertyBlock, MeshRenderer, MeshFilter,
// LineRenderer). Textures hold pixels, rows bottom-up as Unity keeps them; PNG decoding goes to
// StbImageSharp. A camera clears its target to its background colour and draws nothing else;
// the other parts hold what is set, so the host can print it.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using StbImageSharp;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LineAlignment { View, TransformZ }

    public class Texture : Object
    {
        internal Color32[] Pixels;
        public int width { get; private set; }
        public int height { get; private set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        internal void Resize(int w, int h) { width = w; height = h; Pixels = new Color32[w * h]; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) => Resize(width, height);
        public void SetPixel(int x, int y, Color c) => Pixels[y * width + x] = c;
        public void SetPixels32(Il2CppStructArray<Color32> colors) => Array.Copy(colors.Items, Pixels, Pixels.Length);
        public Il2CppStructArray<Color32> GetPixels32() => new((Color32[])Pixels.Clone());
        public void Apply(bool updateMipmaps) { }

        /// <summary>Copies the rect of RenderTexture.active to (x, y).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture rt = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    Pixels[(destY + y) * width + destX + x] = rt.Pixels[((int)source.y + y) * rt.width + (int)source.x + x];
        }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes a PNG or JPEG into tex at the image's size; false for bytes that are no image.</summary>
        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data)
        {
            ImageResult img;
            try { img = ImageResult.FromMemory(data.Items, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            tex.Resize(img.Width, img.Height);
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                {
                    int i = ((img.Height - 1 - y) * img.Width + x) * 4;
                    tex.Pixels[y * img.Width + x] = new Color32(img.Data[i], img.Data[i + 1], img.Data[i + 2], img.Data[i + 3]);
                }
            return true;
        }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) => Resize(width, height);
        public static RenderTexture active { get; set; }
        public void Release() { }
    }

    public class Camera : Behaviour
    {
        public RenderTexture targetTexture;
        public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor;
        public void Render() { if (targetTexture != null) Array.Fill(targetTexture.Pixels, (Color32)backgroundColor); }
    }

    public class Mesh : Object
    {
        public Il2CppStructArray<Vector3> vertices;
        public Il2CppStructArray<Vector2> uv;
        public Il2CppStructArray<Color> colors;
        public Il2CppStructArray<int> triangles;
        public void RecalculateBounds() { }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader in this stub, even one no shader has. Unity gives null for a
        /// shader that is not found.
        /// </summary>
        public static Shader Find(string name) => new() { name = name };
    }

    public class Material : Object
    {
        private readonly Dictionary<string, int> _ints = new();
        /// <summary>
        /// The shader argument is dropped in this stub. In Unity it becomes the material's shader.
        /// </summary>
        public Material(Shader shader) { }
        public int renderQueue { get; set; }
        /// <summary>Every stand-in shader has every property.</summary>
        public bool HasProperty(string name) => true;
        public void SetInt(string name, int value) => _ints[name] = value;
    }

    public class MaterialPropertyBlock
    {
        internal Dictionary<string, object> Values = new();
        public void SetTexture(string name, Texture value) => Values[name] = value;
        public void SetColor(string name, Color value) => Values[name] = value;
        public Texture GetTexture(string name) => Values.TryGetValue(name, out var v) ? v as Texture : null;
        public Color GetColor(string name) => Values.TryGetValue(name, out var v) && v is Color c ? c : default;
    }

    public class Renderer : Component
    {
        private Dictionary<string, object> _block = new();
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public int sortingOrder { get; set; }
        public void SetPropertyBlock(MaterialPropertyBlock b) => _block = new(b.Values);
        public void GetPropertyBlock(MaterialPropertyBlock b) => b.Values = new(_block);
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] _points = new Vector3[0];
        public bool useWorldSpace { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public Color startColor { get; set; }
        public Color endColor { get; set; }
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public int positionCount { get => _points.Length; set => Array.Resize(ref _points, value); }
        public void SetPosition(int index, Vector3 p) => _points[index] = p;
        public Vector3 GetPosition(int index) => _points[index];
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }
}
