// Stand-in for TextMesh Pro (TMPro): text components holding their string, font, colour, alignment and sizing settings.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// Only two of TextMesh Pro's alignment members are declared in this stub. The real enum has
    /// many more.
    /// </summary>
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Bottom = 1026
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
