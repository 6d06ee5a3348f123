// Stand-in for TextMeshPro (TMPro): text components hold their text and settings; sizes are estimated from a fixed
// glyph box (half the font size wide, 1.2 font sizes high), nothing is drawn.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, Left = 513, Center = 514 }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1 }
    public enum TextOverflowModes { Overflow, Ellipsis }

    public class TMP_FontAsset : ScriptableObject
    {
        public Material material { get; set; }
    }

    public static class TMP_Settings
    {
        static TMP_FontAsset font;
        /// <summary>
        /// Built on first use here; TextMeshPro reads the default font asset from its settings
        /// asset instead.
        /// </summary>
        public static TMP_FontAsset defaultFontAsset => font ? font : font = new TMP_FontAsset { name = "Default Font", material = new Material(Shader.Find("TextMeshPro/Distance Field")) };
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] TMP_FontAsset font_;
        [SerializeField] Material shared;
        public virtual string text { get; set; } = "";
        public TMP_FontAsset font { get => font_; set { font_ = value; if (value) shared = value.material; } }
        public Material fontSharedMaterial { get => shared; set => shared = value; }
        public float fontSize { get; set; } = 36;
        public float fontSizeMin { get; set; } = 18;
        public float fontSizeMax { get; set; } = 72;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool richText { get; set; } = true;
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }

        /// <summary>The size the text needs at the given width (0 means unlimited): rich-text tags take no room.</summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            float glyph = fontSize * .5f, line = fontSize * 1.2f;
            var plain = richText ? Regex.Replace(text ?? "", "<[^>]*>", "") : text ?? "";
            var rows = plain.Split('\n');
            // Rows wrap every perRow characters here, not at word breaks with real glyph widths as
            // TextMeshPro does: fontSize 36 gives 18-unit glyphs, so width 90 fits 5 per row.
            int perRow = enableWordWrapping && width > 0 ? Math.Max(1, (int)(width / glyph)) : int.MaxValue;
            int lines = rows.Sum(r => Math.Max(1, (r.Length + perRow - 1) / perRow));
            float widest = rows.Max(r => Math.Min(r.Length, perRow)) * glyph;
            return new Vector2(widest, lines * line);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TextMeshPro : TMP_Text { }
}
