// Stand-in for the engine (Unity), which can't be had here. No renderer: a texture is a plain
// array of pixels in memory, one per element and mip level, rows bottom-up; Blit scales to the
// nearest pixel. FrameLoop.Run is the host's call to run frames.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }

        /// Hue, saturation and value, each in 0..1.
        public static void RGBToHSV(Color c, out float H, out float S, out float V)
        {
            float max = Math.Max(c.r, Math.Max(c.g, c.b)), d = max - Math.Min(c.r, Math.Min(c.g, c.b));
            V = max;
            S = max > 0 ? d / max : 0;
            if (d == 0) { H = 0; return; }
            float h = max == c.r ? (c.g - c.b) / d : max == c.g ? 2 + (c.b - c.r) / d : 4 + (c.r - c.g) / d;
            H = (h < 0 ? h + 6 : h) / 6;
        }
    }

    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Object : Il2CppObjectBase
    {
        bool _destroyed;
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }

        public static void Destroy(Object obj) { if (!(obj is null)) obj._destroyed = true; }

        // As in the engine, a destroyed object compares equal to null.
        public static bool operator ==(Object x, Object y)
            => x is null || x._destroyed ? y is null || y._destroyed : ReferenceEquals(x, y);
        public static bool operator !=(Object x, Object y) => !(x == y);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => Pointer.GetHashCode();
    }

    /// Pixels[element][mip], each level max(1, width >> mip) by max(1, height >> mip).
    public abstract class Texture : Object
    {
        public int width { get; }
        public int height { get; }
        public int mipmapCount { get; }
        internal Color[][][] Pixels;

        protected Texture(int width, int height, int elements, int mips)
        {
            this.width = width; this.height = height; mipmapCount = Math.Max(1, mips);
            Pixels = Enumerable.Range(0, elements).Select(_ => Enumerable.Range(0, mipmapCount)
                .Select(m => new Color[Side(width, m) * Side(height, m)]).ToArray()).ToArray();
        }

        internal static int Side(int size, int mip) => Math.Max(1, size >> mip);
    }

    public class Texture2D : Texture
    {
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }

        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear)
            : base(width, height, 1, 1) { }

        /// RGBA32 bytes, rows bottom-up.
        public void LoadRawTextureData(Il2CppStructArray<byte> data)
        {
            byte[] b = data.Items;
            var px = Pixels[0][0];
            if (b.Length < px.Length * 4) throw new ArgumentException("not enough data");
            for (int i = 0; i < px.Length; i++)
                px[i] = new Color(b[4 * i] / 255f, b[4 * i + 1] / 255f, b[4 * i + 2] / 255f, b[4 * i + 3] / 255f);
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class Texture2DArray : Texture
    {
        public GraphicsFormat graphicsFormat { get; }

        public Texture2DArray(int width, int height, int depth, GraphicsFormat format, int mipCount)
            : base(width, height, depth, mipCount) => graphicsFormat = format;

        public Color[] GetPixels(int arrayElement, int miplevel) => (Color[])Pixels[arrayElement][miplevel].Clone();
    }

    public class RenderTexture : Texture
    {
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }
        public bool created { get; private set; }

        public RenderTexture(int width, int height, GraphicsFormat colorFormat, GraphicsFormat depthStencilFormat, int mipCount)
            : base(width, height, 1, mipCount) { }

        public bool Create() => created = true;
        public void Release() => created = false;
    }

    public static class Graphics
    {
        /// Scales level 0 of source onto level 0 of dest, and with autoGenerateMips every lower level too.
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (!dest.created) throw new InvalidOperationException("render texture not created");
            ScaleOnto(source, dest, 0, dest.useMipMap && dest.autoGenerateMips ? dest.mipmapCount : 1);
        }

        /// Copies one level into a level of the same size.
        public static void CopyTexture(Texture src, int srcElement, int srcMip, Texture dst, int dstElement, int dstMip)
        {
            if (src == null || dst == null) throw new NullReferenceException("the texture was destroyed");
            Color[] from = src.Pixels[srcElement][srcMip], to = dst.Pixels[dstElement][dstMip];
            if (from.Length != to.Length) throw new ArgumentException("the levels differ in size");
            Array.Copy(from, to, to.Length);
        }

        /// Scales level 0 of source onto the first levels of one element of dest, to the nearest pixel.
        internal static void ScaleOnto(Texture source, Texture dest, int element, int levels)
        {
            Color[] from = source.Pixels[0][0];
            for (int m = 0; m < levels; m++)
            {
                int tw = Texture.Side(dest.width, m), th = Texture.Side(dest.height, m);
                Color[] to = dest.Pixels[element][m];
                for (int y = 0; y < th; y++)
                    for (int x = 0; x < tw; x++)
                        to[y * tw + x] = from[y * source.height / th * source.width + x * source.width / tw];
            }
        }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
    }

    public class MonoBehaviour : Object
    {
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    /// The host's frame loop: each frame advances Time.frameCount and calls every live component's
    /// LateUpdate, looked up by name.
    public static class FrameLoop
    {
        static readonly List<(MonoBehaviour Component, MethodInfo LateUpdate)> Components = new List<(MonoBehaviour, MethodInfo)>();

        internal static T Add<T>(T component) where T : MonoBehaviour
        {
            Components.Add((component, typeof(T).GetMethod("LateUpdate", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)));
            return component;
        }

        public static void Run(int frames = 1)
        {
            for (int i = 0; i < frames; i++)
            {
                Time.frameCount++;
                foreach (var (component, lateUpdate) in Components.Where(c => c.Component != null).ToList())
                    lateUpdate?.Invoke(component, null);
            }
        }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { None = 0, R8G8B8A8_SRGB = 4, R8G8B8A8_UNorm = 8 }
}

namespace UnityEngine.Rendering
{
    public static class GraphicsFormatUtility
    {
        public static bool IsSRGBFormat(UnityEngine.Experimental.Rendering.GraphicsFormat format)
            => format == UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_SRGB;
    }
}
