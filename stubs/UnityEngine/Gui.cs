// Stand-in for the engine's immediate-mode GUI drawing (UnityEngine.GUI): textures drawn in OnGUI are recorded with where, how and in which colour, for the host to read.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public sealed class GUIDrawRecord
    {
        public int frame;
        public Rect position;
        public Texture image;
        public Rect texCoords;
        public Color color;
    }

    public static class GUI
    {
        private const int MaxRecords = 4096;

        public static Color color { get; set; } = Color.white;

        public static readonly List<GUIDrawRecord> drawn = new List<GUIDrawRecord>();

        public static void DrawTexture(Rect position, Texture image) =>
            DrawTexture(position, image, ScaleMode.StretchToFill, true, 0f);

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) =>
            DrawTexture(position, image, scaleMode, true, 0f);

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) =>
            DrawTexture(position, image, scaleMode, alphaBlend, 0f);

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect)
        {
            if (image == null)
            {
                Debug.LogError("Texture is null");
                return;
            }
            float aspect = imageAspect > 0f ? imageAspect : (float)image.width / image.height;
            float boxAspect = position.width / position.height;
            var uv = new Rect(0f, 0f, 1f, 1f);
            if (scaleMode == ScaleMode.ScaleToFit)
            {
                if (aspect > boxAspect)
                {
                    float h = position.width / aspect;
                    position = new Rect(position.x, position.y + (position.height - h) * 0.5f, position.width, h);
                }
                else
                {
                    float w = position.height * aspect;
                    position = new Rect(position.x + (position.width - w) * 0.5f, position.y, w, position.height);
                }
            }
            else if (scaleMode == ScaleMode.ScaleAndCrop)
            {
                if (aspect > boxAspect)
                {
                    float part = boxAspect / aspect;
                    uv = new Rect((1f - part) * 0.5f, 0f, part, 1f);
                }
                else
                {
                    float part = aspect / boxAspect;
                    uv = new Rect(0f, (1f - part) * 0.5f, 1f, part);
                }
            }
            Record(position, image, uv);
        }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) =>
            DrawTextureWithTexCoords(position, image, texCoords, true);

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend)
        {
            if (image == null)
            {
                Debug.LogError("Texture is null");
                return;
            }
            Record(position, image, texCoords);
        }

        private static void Record(Rect position, Texture image, Rect texCoords)
        {
            if (drawn.Count >= MaxRecords) drawn.RemoveRange(0, MaxRecords / 2);
            drawn.Add(new GUIDrawRecord { frame = Time.frameCount, position = position, image = image, texCoords = texCoords, color = color });
        }
    }
}
