// Stand-in for the Unity engine (TMPro, TextMeshPro): written from what the game calls; not Unity's source.
// Text is kept as state and nothing is drawn; sizes are estimates.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Top = 258,
        TopRight = 260,
        Left = 513,
        Center = 514,
        Right = 516,
        BottomLeft = 1025,
        Bottom = 1026,
        BottomRight = 1028,
    }

    [Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
    }

    public enum TextWrappingModes
    {
        NoWrap = 0,
        Normal = 1,
    }

    public enum TextOverflowModes
    {
        Overflow = 0,
        Truncate = 3,
    }

    public sealed class TMP_FontAsset : ScriptableObject
    {
    }

    public static class TMP_Settings
    {
        /// <summary>No TextMeshPro settings asset is shipped, so this is null.</summary>
        public static TMP_FontAsset defaultFontAsset { get; }
    }

    public abstract class TMP_InputValidator : ScriptableObject
    {
        public abstract char Validate(ref string text, ref int pos, char ch);
    }

    public abstract class TMP_Text : Graphic
    {
        private const float LineHeightFactor = 1.2f;

        public string text { get; set; } = string.Empty;
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public FontStyles fontStyle { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public Color32 outlineColor { get; set; }
        public float outlineWidth { get; set; }
        public bool richText { get; set; } = true;

        /// <summary>Extra space between lines in hundredths of the font size.</summary>
        public float lineSpacing { get; set; }

        /// <summary>
        /// Estimate: each line is as tall as its largest font size x 1.2 plus lineSpacing; with wrapping,
        /// a line wider than the rect (full-width characters 1 em, others 0.55 em) takes several lines.
        /// With rich text, size tags (&lt;size=N&gt;, N in points) change the font size and tags take no width.
        /// </summary>
        public float preferredHeight
        {
            get
            {
                float wrapWidth = textWrappingMode != TextWrappingModes.NoWrap && rectTransform != null
                    ? rectTransform.rect.width
                    : 0f;
                string content = text ?? string.Empty;
                float height = 0f;
                float size = fontSize;
                float lineSize = size;
                float lineWidth = 0f;
                int lines = 0;
                for (int i = 0; i <= content.Length; i++)
                {
                    if (i == content.Length || content[i] == '\n')
                    {
                        int rows = wrapWidth > 0f ? Math.Max(1, (int)Math.Ceiling(lineWidth / wrapWidth)) : 1;
                        height += rows * lineSize * (LineHeightFactor + lineSpacing * 0.01f);
                        lines++;
                        lineSize = size;
                        lineWidth = 0f;
                        continue;
                    }

                    int close = richText && content[i] == '<' ? content.IndexOf('>', i) : -1;
                    if (close > i)
                    {
                        size = SizeAfterTag(content.Substring(i + 1, close - i - 1), size);
                        lineSize = Math.Max(lineSize, size);
                        i = close;
                        continue;
                    }

                    lineWidth += content[i] >= 0x1100 ? size : size * 0.55f;
                }

                return lines == 0 ? 0f : height;
            }
        }

        /// <summary>Sizes are computed on demand, so there is no mesh to rebuild.</summary>
        public void ForceMeshUpdate()
        {
        }

        private float SizeAfterTag(string tag, float size)
        {
            if (tag == "/size")
            {
                return fontSize;
            }

            if (tag.StartsWith("size=", StringComparison.Ordinal)
                && float.TryParse(tag.Substring(5), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float points))
            {
                return points;
            }

            return size;
        }
    }

    public sealed class TextMeshProUGUI : TMP_Text
    {
    }
}
