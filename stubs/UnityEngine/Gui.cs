// Stand-in for the engine's immediate-mode GUI drawing (UnityEngine.GUI): textures drawn in OnGUI are recorded with where, how and in which colour, for the host to read.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ScaleMode { StretchToFill }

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

        public static void DrawTexture(Rect position, Texture image) => DrawTextureWithTexCoords(position, image, new Rect(0f, 0f, 1f, 1f));

        // Stretched to fill, the only scale mode here.
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) => DrawTexture(position, image);

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords)
        {
            if (image == null)
            {
                Debug.LogError("Texture is null");
                return;
            }
            if (drawn.Count >= MaxRecords) drawn.RemoveRange(0, MaxRecords / 2);
            drawn.Add(new GUIDrawRecord { frame = Time.frameCount, position = position, image = image, texCoords = texCoords, color = color });
        }
    }
}
