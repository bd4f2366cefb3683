// Stand-in for UnityEngine's rendering types. There is no renderer: Camera.Render clears its
// target to the background colour and fills the screen rectangle that each enabled renderer's
// world bounds projects to with the renderer's material colour (no lighting, no meshes).
// Textures hold real pixels (row 0 at the bottom, as in Unity); EncodeToPNG is handed on to
// StbImageWriteSharp.
using System;
using System.Collections.Generic;
using System.IO;
using StbImageWriteSharp;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox, Flat }
    public enum ShadowCastingMode { On, Off }
}

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox, SolidColor }
    public enum LightType { Point, Directional }
    public enum TextureFormat { ARGB32 }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { sRGB }
    public enum TextAnchor { UpperLeft, MiddleCenter }
    public enum TextAlignment { Left, Center }
    public enum FontStyle { Normal, Bold }

    public class Camera : Behaviour
    {
        public int cullingMask = -1;
        public CameraClearFlags clearFlags;
        public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f;
        public bool allowHDR, allowMSAA;
        public RenderTexture targetTexture;
        public Color backgroundColor;

        // The first enabled camera on an active object tagged MainCamera.
        public static Camera main
        {
            get
            {
                foreach (GameObject g in EngineLoop.objects)
                {
                    Camera c = g.tag == "MainCamera" && g.activeInHierarchy ? g.GetComponent<Camera>() : null;
                    if (c != null && c.enabled) return c;
                }
                return null;
            }
        }

        public void Render()
        {
            RenderTexture target = targetTexture;
            if (target == null) return;
            // Cleared to backgroundColor whatever clearFlags holds; Unity draws the skybox when
            // clearFlags is Skybox.
            Array.Fill(target.pixels, (Color32)backgroundColor);
            Quaternion toCamera = Quaternion.Inverse(transform.rotation);
            Vector3 eye = transform.position;
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad), aspect = (float)target.width / target.height;
            foreach (GameObject g in EngineLoop.objects)
            {
                if (!g.activeInHierarchy || (cullingMask & (1 << g.layer)) == 0) continue;
                foreach (Component c in g.components)
                {
                    if (!(c is Renderer r) || !r.enabled || r.material == null) continue;
                    Bounds b = r.bounds;
                    float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
                    bool visible = true;
                    for (int i = 0; i < 8 && visible; i++)
                    {
                        Vector3 p = toCamera * (b.Corner(i) - eye);
                        // A renderer is skipped when any corner lies outside the near and far
                        // planes; Unity would draw the part in view.
                        visible = p.z >= nearClipPlane && p.z <= farClipPlane;
                        float sx = (p.x / (p.z * tan * aspect) + 1f) * 0.5f * target.width;
                        float sy = (p.y / (p.z * tan) + 1f) * 0.5f * target.height;
                        x0 = Math.Min(x0, sx); x1 = Math.Max(x1, sx);
                        y0 = Math.Min(y0, sy); y1 = Math.Max(y1, sy);
                    }
                    if (visible) target.Fill((int)Math.Round(x0), (int)Math.Round(y0), (int)Math.Round(x1), (int)Math.Round(y1), r.material.color);
                }
            }
        }
    }

    public class Light : Behaviour
    {
        public LightType type;
        public float intensity = 1f;
        public int cullingMask = -1;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        /// <summary>
        /// A plain field, so reading it gives the shared Material, while Unity's material getter
        /// gives the renderer its own copy.
        /// </summary>
        public Material material;
        public ShadowCastingMode shadowCastingMode;
        public bool receiveShadows = true;
        public Bounds localBounds;

        // World-space box around localBounds as the transform places it.
        public Bounds bounds
        {
            get
            {
                Vector3 lo = transform.TransformPoint(localBounds.Corner(0)), hi = lo;
                for (int i = 1; i < 8; i++)
                {
                    Vector3 p = transform.TransformPoint(localBounds.Corner(i));
                    lo = Vector3.Min(lo, p);
                    hi = Vector3.Max(hi, p);
                }
                return new Bounds((lo + hi) * 0.5f, hi - lo);
            }
        }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { public bool updateWhenOffscreen; }
    public class ParticleSystemRenderer : Renderer { }
    public class MeshFilter : Component { }
    public class Animator : Behaviour { }
    public class LODGroup : Component { }

    public class TextMesh : Component
    {
        public string text;
        public Font font;
        public int fontSize;
        public float characterSize = 1f;
        public TextAnchor anchor;
        public TextAlignment alignment;
        public FontStyle fontStyle;
        public Color color = Color.white;

        // TextMesh needs a MeshRenderer, which Unity adds with it.
        internal override void OnAdded()
        {
            if (gameObject.GetComponent<MeshRenderer>() == null) gameObject.AddComponent<MeshRenderer>();
        }
    }

    public class Material : Object
    {
        public Color color = Color.white;
    }

    public class Font : Object
    {
        public Material material { get; } = new Material();
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect textureRect;
    }

    public class Texture : Object
    {
        internal readonly Color32[] pixels;
        public int width { get; }
        public int height { get; }

        internal Texture(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        internal void Fill(int x0, int y0, int x1, int y1, Color32 color)
        {
            for (int y = Math.Max(0, y0); y < Math.Min(height, y1); y++)
                for (int x = Math.Max(0, x0); x < Math.Min(width, x1); x++)
                    pixels[y * width + x] = color;
        }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : base(width, height) { }

        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture from = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < from.width && sy < from.height && dx < width && dy < height)
                        pixels[dy * width + dx] = from.pixels[sy * from.width + sx];
                }
        }

        /// <summary>
        /// Does nothing, as pixels written here are already what later reads see; in Unity it
        /// uploads the changes to the GPU.
        /// </summary>
        public void Apply() { }
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, pixels, pixels.Length);

        public byte[] EncodeToPNG()
        {
            var rgba = new byte[width * height * 4];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    Color32 c = pixels[(height - 1 - y) * width + x]; // PNG rows run top to bottom
                    int i = (y * width + x) * 4;
                    rgba[i] = c.r; rgba[i + 1] = c.g; rgba[i + 2] = c.b; rgba[i + 3] = c.a;
                }
            using (var png = new MemoryStream())
            {
                new ImageWriter().WritePng(rgba, width, height, ColorComponents.RedGreenBlueAlpha, png);
                return png.ToArray();
            }
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active;

        RenderTexture(int width, int height) : base(width, height) { }

        /// <summary>
        /// Makes a new texture on each call and ignores depth, format and readWrite; Unity reuses
        /// released textures, which ReleaseTemporary here never hands back.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer,
            RenderTextureFormat format, RenderTextureReadWrite readWrite) => new RenderTexture(width, height);

        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public static class Graphics
    {
        // Copies the source into the destination, scaled by nearest pixel.
        public static void Blit(Texture source, RenderTexture dest)
        {
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = source.pixels[y * source.height / dest.height * source.width + x * source.width / dest.width];
        }
    }

    public static class RenderSettings
    {
        public static bool fog;
        public static AmbientMode ambientMode;
        public static Color ambientLight;
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> builtin = new Dictionary<string, Object>();

        // The engine's built-in resources (the plugin asks for its built-in font).
        public static T GetBuiltinResource<T>(string path) where T : Object, new()
        {
            if (!builtin.TryGetValue(path, out Object found))
                builtin[path] = found = new T { name = path };
            return (T)found;
        }

        /// <summary>
        /// Does nothing here; Unity unloads assets that nothing references and returns an
        /// AsyncOperation.
        /// </summary>
        public static void UnloadUnusedAssets() { }
    }
}
