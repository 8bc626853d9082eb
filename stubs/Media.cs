// Stand-in for the engine's assets and devices (UnityEngine): textures, a small stand-in camera,
// materials, renderers, sprites, sound (logged, not played), canvases and cameras.
using System;
using StbImageSharp;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }

    public enum TextureFormat { ARGB32, RGBA32 }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
    }

    public class Texture2D : Texture
    {
        Color32[] _pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Resize(width, height, textureFormat, mipChain); }

        public bool Resize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color32[width * height];
            return true;
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != _pixels.Length)
                throw new ArgumentException("Texture2D.SetPixels32: size of data to be filled was larger than the texture");
            Array.Copy(colors, _pixels, colors.Length);
        }

        public Color32[] GetPixels32() { return (Color32[])_pixels.Clone(); }

        /// <summary>
        /// Empty, since the pixels live only in the array here. Unity uploads them to the graphics
        /// card.
        /// </summary>
        public void Apply(bool updateMipmaps = true) { }

        /// <summary>Decodes PNG or JPEG data and takes the image's size.</summary>
        public bool LoadImage(byte[] data)
        {
            ImageResult img;
            try
            {
                img = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            Resize(img.Width, img.Height, TextureFormat.RGBA32, false);
            // Rows are stored top row first, as decoded, whereas Unity's pixel arrays start at the
            // bottom row.
            for (int i = 0; i < _pixels.Length; i++)
                _pixels[i] = new Color32(img.Data[i * 4], img.Data[i * 4 + 1], img.Data[i * 4 + 2], img.Data[i * 4 + 3]);
            return true;
        }
    }

    public struct WebCamDevice
    {
        public string name { get; internal set; }
    }

    /// <summary>
    /// Camera stand-in: one device; frames of its own small size (64x48, whatever was asked for),
    /// whose pattern moves from frame to frame.
    /// </summary>
    public class WebCamTexture : Texture
    {
        public static WebCamDevice[] devices { get { return new[] { new WebCamDevice { name = "Stand-in Camera" } }; } }

        public WebCamTexture(string deviceName, int requestedWidth, int requestedHeight, int requestedFPS)
        {
            name = deviceName;
            width = 64;
            height = 48;
        }

        public bool isPlaying { get; private set; }

        public void Play() { isPlaying = true; }

        public void Stop() { isPlaying = false; }

        public Color32[] GetPixels32()
        {
            var pixels = new Color32[width * height];
            int shift = Time.frameCount;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                    pixels[y * width + x] = new Color32((byte)((x + shift) * 4), (byte)(y * 5), (byte)(isPlaying ? 128 : 0), 255);
            }
            return pixels;
        }
    }

    public class Material : Object
    {
        public Texture mainTexture { get; set; }
    }

    public class Renderer : Component
    {
        Material _material;

        /// <summary>
        /// The first read makes an empty Material, whereas Unity copies the renderer's shared
        /// material.
        /// </summary>
        public Material material { get { return _material ?? (_material = new Material()); } set { _material = value; } }
    }

    public class Sprite : Object { }

    public class AudioClip : Object { }

    /// <summary>Sound device stand-in: a played clip is logged by name.</summary>
    public class AudioSource : Behaviour
    {
        public void PlayOneShot(AudioClip clip, float volumeScale = 1) { Debug.Log("[sound] " + clip.name); }
    }

    public class Camera : Behaviour { }

    public class Canvas : Behaviour { }

    public static class RectTransformUtility
    {
        /// <summary>The screen's centre is the origin; the rect's anchoredPosition is taken off and its scale divided out.</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // Only this rect's own position and scale are used, not its rotation, its parents or
            // the camera, unlike Unity.
            Vector3 s = rect.localScale;
            Vector2 p = screenPoint - new Vector2(Screen.width / 2f, Screen.height / 2f) - rect.anchoredPosition;
            localPoint = new Vector2(p.x / s.x, p.y / s.y);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            Vector2 p;
            ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out p);
            Rect r = rect.rect;
            return p.x >= r.x && p.x <= r.x + r.width && p.y >= r.y && p.y <= r.y + r.height;
        }
    }
}
