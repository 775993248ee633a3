// Stand-in for TextMesh Pro (TMPro): text components holding their string, font, colour, alignment and sizing settings.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, Midline = 4610, Capline = 8706
    }

    public class TMP_FontAsset : UnityEngine.Object
    {
        public Material material { get; set; }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        private string _text = "";
        private Material _sharedMaterial;

        public virtual string text { get => _text; set => _text = value ?? ""; }
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;

        public Material fontSharedMaterial
        {
            get => _sharedMaterial != null ? _sharedMaterial : font != null ? font.material : null;
            set => _sharedMaterial = value;
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
