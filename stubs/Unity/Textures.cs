// Stand-in for Unity (UnityEngine, Unity.Collections), written for JallaFen: Texture, Texture2D (pixels kept), RenderTexture, Sprite and NativeArray. Not Unity's code.
using System;
using System.Collections.Generic;
using Unity.Collections;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum FilterMode
    {
        Bilinear = 1
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0
    }

    public enum RenderTextureReadWrite
    {
        Default = 0,
        sRGB = 2
    }

    public enum SpriteMeshType
    {
        FullRect = 0,
        Tight = 1
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public sealed class Texture2D : Texture
    {
        private int m_Width;
        private int m_Height;
        private Color32[] m_Pixels;
        private static Texture2D white;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            m_Width = width;
            m_Height = height;
            m_Pixels = new Color32[width * height];
        }

        public override int width
        {
            get { return m_Width; }
            set { throw new NotSupportedException("Texture2D width is read only."); }
        }

        public override int height
        {
            get { return m_Height; }
            set { throw new NotSupportedException("Texture2D height is read only."); }
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (!white)
                {
                    white = new Texture2D(4, 4) { name = "UnityWhite" };
                    Color32[] p = white.m_Pixels;
                    for (int i = 0; i < p.Length; i++) p[i] = new Color32(255, 255, 255, 255);
                }
                return white;
            }
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != m_Pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            Array.Copy(colors, m_Pixels, m_Pixels.Length);
        }

        public NativeArray<T> GetPixelData<T>(int mipLevel) where T : struct
        {
            // Any pixel type other than Color32 throws in this stub, while Unity's GetPixelData
            // reinterprets the raw pixel data as any struct type whose size fits.
            if (typeof(T) != typeof(Color32)) throw new ArgumentException("Only Color32 pixel data is kept by this texture.");
            return new NativeArray<T>((T[])(object)m_Pixels);
        }

        // Nothing to upload: the pixels kept here are what is read.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
        }

        // Reads from RenderTexture.active; nothing is drawn by the stand-in, so the area read is blank.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            RenderTexture from = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    int tx = destX + x;
                    int ty = destY + y;
                    if (tx < 0 || ty < 0 || tx >= m_Width || ty >= m_Height) continue;
                    m_Pixels[ty * m_Width + tx] = from != null ? from.Blank : new Color32(0, 0, 0, 0);
                }
            }
        }
    }

    public class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> pool = new List<RenderTexture>();

        public static RenderTexture active { get; set; }

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            this.format = format;
        }

        // What a camera's Render() left in it: its clear colour (the stand-in draws nothing else).
        [NonSerialized] internal Color32 Blank = new Color32(0, 0, 0, 0);

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            foreach (RenderTexture t in pool)
            {
                if (t && t.width == width && t.height == height && t.depth == depthBuffer && t.format == format)
                {
                    pool.Remove(t);
                    return t;
                }
            }
            return new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer" };
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp && !pool.Contains(temp)) pool.Add(temp);
        }
    }

    public sealed class Sprite : Object
    {
        private Texture2D m_Texture;
        private Rect m_Rect;
        private Vector4 m_Border;

        private Sprite()
        {
        }

        public Vector4 border
        {
            get { return m_Border; }
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, new Vector4(0f, 0f, 0f, 0f));
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType)
        {
            return Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, new Vector4(0f, 0f, 0f, 0f));
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) return null;
            if (rect.xMax > texture.width || rect.yMax > texture.height || rect.x < 0 || rect.y < 0)
            {
                throw new ArgumentException("Could not create sprite (" + rect.x + ", " + rect.y + ", " + rect.width + ", " + rect.height + ") from a " + texture.width + "x" + texture.height + " texture.");
            }
            return new Sprite { m_Texture = texture, m_Rect = rect, m_Border = border };
        }
    }
}

namespace Unity.Collections
{
    // A view of native memory in Unity; here a view over the texture's managed pixel array.
    public struct NativeArray<T> where T : struct
    {
        private readonly T[] m_Array;

        internal NativeArray(T[] array)
        {
            m_Array = array;
        }

        public int Length
        {
            get { return m_Array == null ? 0 : m_Array.Length; }
        }

        public T this[int index]
        {
            get { return m_Array[index]; }
            set { m_Array[index] = value; }
        }

        public void CopyTo(T[] array)
        {
            if (array.Length != Length) throw new ArgumentException("source and destination length must be the same");
            Array.Copy(m_Array, array, Length);
        }
    }
}
