// Stand-in for the Unity engine: textures with real pixels (PNG decoding handed on to StbImageSharp), audio clips
// with real samples and silent audio sources, and Resources (the project ships no assets).
using System;
using StbImageSharp;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        internal int w, h;

        public int width => w;
        public int height => h;
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode = TextureWrapMode.Repeat;
    }

    // RGBA32 storage: index = y * width + x, row 0 at the bottom.
    public sealed class Texture2D : Texture
    {
        internal Color32[] px;
        static Texture2D white;

        public Texture2D(int width, int height) { Resize(width, height); }
        /// <summary>
        /// format, mipChain and linear are ignored, and pixels are always kept as Color32 with no
        /// mip levels, whereas Unity allocates the texture in the requested format and builds
        /// mipmaps when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) : this(width, height) { }

        internal void Resize(int width, int height)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture2D: width and height must be positive");
            w = width; h = height;
            px = new Color32[w * h];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null) { white = new Texture2D(4, 4) { name = "UnityWhite" }; Array.Fill(white.px, new Color32(255, 255, 255, 255)); }
                return white;
            }
        }

        void CheckSize(int n, string what)
        {
            if (n != px.Length) throw new ArgumentException(what + ": array size " + n + " does not match the texture's " + px.Length + " pixels");
        }

        public void SetPixels(Color[] colors) { CheckSize(colors.Length, "SetPixels"); for (int i = 0; i < px.Length; i++) px[i] = colors[i]; }
        public void SetPixels32(Color32[] colors) { CheckSize(colors.Length, "SetPixels32"); Array.Copy(colors, px, px.Length); }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < w && y < h) px[y * w + x] = color;
        }

        int Wrap(int v, int n) => wrapMode == TextureWrapMode.Clamp ? Math.Clamp(v, 0, n - 1) : ((v % n) + n) % n;

        public Color GetPixel(int x, int y) => px[Wrap(y, h) * w + Wrap(x, w)];

        public Color[] GetPixels()
        {
            var c = new Color[px.Length];
            for (int i = 0; i < c.Length; i++) c[i] = px[i];
            return c;
        }

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            if (x < 0 || y < 0 || blockWidth < 0 || blockHeight < 0 || x + blockWidth > w || y + blockHeight > h)
                throw new ArgumentException("Texture rectangle is out of bounds (" + x + " + " + blockWidth + " > " + w + " or " + y + " + " + blockHeight + " > " + h + ")");
            var c = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) c[j * blockWidth + i] = px[(y + j) * w + x + i];
            return c;
        }

        public Color32[] GetPixels32() => (Color32[])px.Clone();

        // u, v in 0..1 from the bottom left; texel centres sit at half-pixel positions.
        public Color GetPixelBilinear(float u, float v)
        {
            float fx = u * w - 0.5f, fy = v * h - 0.5f;
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
            float tx = fx - x0, ty = fy - y0;
            Color a = Color.Lerp(GetPixel(x0, y0), GetPixel(x0 + 1, y0), tx);
            Color b = Color.Lerp(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), tx);
            return Color.Lerp(a, b, ty);
        }

        /// <summary>
        /// Both Apply overloads do nothing because every Get call reads px directly, whereas in
        /// Unity Apply uploads the changed pixels to the GPU for rendering.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public static class ImageConversion
    {
        // Decodes PNG (or another format stb_image reads) into the texture, resizing it; row 0 ends up at the bottom.
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            ImageResult img;
            try { img = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (img == null || img.Width <= 0 || img.Height <= 0) return false;
            tex.Resize(img.Width, img.Height);
            byte[] d = img.Data;
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                {
                    int s = ((img.Height - 1 - y) * img.Width + x) * 4;
                    tex.px[y * img.Width + x] = new Color32(d[s], d[s + 1], d[s + 2], d[s + 3]);
                }
            return true;
        }
    }

    public sealed class AudioClip : Object
    {
        float[] data;
        int frames, chans, freq;

        public int samples => frames;
        public int channels => chans;
        public int frequency => freq;
        public float length => freq > 0 ? frames / (float)freq : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("AudioClip.Create: length, channels and frequency must be positive");
            return new AudioClip { name = name, frames = lengthSamples, chans = channels, freq = frequency, data = new float[lengthSamples * channels] };
        }

        // offsetSamples counts sample frames; data holds interleaved channels.
        public bool SetData(float[] samples, int offsetSamples)
        {
            int start = offsetSamples * chans;
            if (samples == null || start < 0 || start > data.Length) return false;
            Array.Copy(samples, 0, data, start, Math.Min(samples.Length, data.Length - start));
            return true;
        }

        public bool GetData(float[] samples, int offsetSamples)
        {
            int start = offsetSamples * chans;
            if (samples == null || start < 0 || start > data.Length) return false;
            Array.Copy(data, start, samples, 0, Math.Min(samples.Length, data.Length - start));
            return true;
        }
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    // Keeps what is set; nothing is heard. isPlaying lasts from Play until Stop or the end of the clip.
    public sealed class AudioSource : Behaviour
    {
        float startedAt = -1f;

        public AudioClip clip;
        public float volume = 1f, pitch = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f;
        public bool loop, playOnAwake = true;
        public AudioRolloffMode rolloffMode = AudioRolloffMode.Logarithmic;

        public bool isPlaying
        {
            get
            {
                if (startedAt < 0f || clip == null) return false;
                if (loop) return true;
                return (Time.realtimeSinceStartup - startedAt) * Math.Max(Math.Abs(pitch), 1e-3f) < clip.length;
            }
        }

        public void Play() { startedAt = clip != null ? Time.realtimeSinceStartup : -1f; }
        public void Stop() { startedAt = -1f; }
        /// <summary>
        /// PlayOneShot does nothing here and leaves isPlaying unchanged, whereas Unity plays the
        /// clip at volume times volumeScale without replacing clip.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume = 1f;
    }

    /// <summary>
    /// Load gives null for every path, unlike Unity, which returns the asset found at that path
    /// under a Resources folder, so callers always take their not-found branch.
    /// </summary>
    public static class Resources
    {
        // The project ships no art or sound.
        public static T Load<T>(string path) where T : Object => null;
    }
}
