// Stand-in for the engine's ImageConversion module (UnityEngine.ImageConversion): PNG/JPG decoding into and PNG encoding from Texture2D pixels, through StbImageSharp and StbImageWriteSharp.
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            if (data == null || data.Length == 0) return false;
            ImageResult image;
            try
            {
                // Any image format that StbImageSharp can decode, such as BMP or TGA, loads here,
                // whereas Unity's LoadImage accepts only PNG and JPG data.
                image = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            }
            catch
            {
                return false;
            }
            if (image == null || image.Width <= 0 || image.Height <= 0) return false;
            int w = image.Width, h = image.Height;
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                int src = (h - 1 - y) * w * 4;
                for (int x = 0; x < w; x++, src += 4)
                    px[y * w + x] = new Color32(image.Data[src], image.Data[src + 1], image.Data[src + 2], image.Data[src + 3]);
            }
            tex.Reinitialize(w, h);
            tex.SetPixels32(px);
            tex.Apply();
            return true;
        }

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            int w = tex.width, h = tex.height;
            var px = tex.GetPixels32();
            var bytes = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
            {
                int dst = (h - 1 - y) * w * 4;
                for (int x = 0; x < w; x++, dst += 4)
                {
                    var c = px[y * w + x];
                    bytes[dst] = c.r;
                    bytes[dst + 1] = c.g;
                    bytes[dst + 2] = c.b;
                    bytes[dst + 3] = c.a;
                }
            }
            using (var stream = new MemoryStream())
            {
                new ImageWriter().WritePng(bytes, w, h, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
                return stream.ToArray();
            }
        }
    }
}
