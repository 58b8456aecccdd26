// Stand-in for TextMeshPro (TMPro): text components that keep their rich text, report GetParsedText() and a
// preferred size for the layout (half the font size per character, 1.2 font sizes per line, words wrapped
// at the rect's width), and font assets that know which characters they hold.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
    }

    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }

    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }

    public class TMP_FontAsset : ScriptableObject
    {
        /// <summary>Stand-in only: the characters this asset holds; a dynamic asset adds any on demand.</summary>
        public string characters = "";
        public Font sourceFontFile;
        public List<TMP_FontAsset> fallbackFontAssetTable;

        public bool HasCharacter(char c, bool searchFallbacks = false, bool tryAddCharacter = false)
        {
            if (characters.IndexOf(c) >= 0) return true;
            if (tryAddCharacter && sourceFontFile != null && sourceFontFile.dynamic) { characters += c; return true; }
            return searchFallbacks && fallbackFontAssetTable != null && fallbackFontAssetTable.Any(f => f != null && f.HasCharacter(c, true, tryAddCharacter));
        }

        public static TMP_FontAsset CreateFontAsset(Font font) =>
            font == null ? null : new TMP_FontAsset { name = font.name + " SDF", sourceFontFile = font };
    }

    public static class TMP_Settings
    {
        /// <summary>The game ships no default asset in the stand-in; a host may set one.</summary>
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    public class TMP_Text : MaskableGraphic, ILayoutElement
    {
        private string _text = "";
        public TMP_FontAsset font;
        public float fontSize = 36f;
        public bool richText = true, enableWordWrapping = true;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode;
        public FontStyles fontStyle;

        public string text { get => _text; set => _text = value ?? ""; }
        public float alpha { get => color.a; set => color = new Color(color.r, color.g, color.b, value); }

        private static readonly Regex Tag = new Regex(@"<noparse>(.*?)</noparse>|<[^<>]*>", RegexOptions.Singleline);

        private string _parsedFrom, _parsed, _widestFor, _linesFor;
        private float _widest, _linesWidth, _linesSize;
        private List<string> _lines;

        /// <summary>The text as shown: rich-text tags removed, noparse content kept literally.</summary>
        public string GetParsedText()
        {
            if (!richText) return _text;
            if (!ReferenceEquals(_parsedFrom, _text))
            {
                _parsed = Tag.Replace(_text, m => m.Groups[1].Success ? m.Groups[1].Value : "");
                _parsedFrom = _text;
            }
            return _parsed;
        }

        private float CharWidth => fontSize * 0.5f;

        /// <summary>The lines shown at that width (words wrapped when wrapping is on), kept until the text, width or size changes.</summary>
        private List<string> Lines(float width)
        {
            string parsed = GetParsedText();
            if (!enableWordWrapping) width = 0f;
            if (!ReferenceEquals(_linesFor, parsed) || _linesWidth != width || _linesSize != fontSize)
            {
                _lines = Wrap(parsed, width);
                _linesFor = parsed;
                _linesWidth = width;
                _linesSize = fontSize;
            }
            return _lines;
        }

        private float Widest()
        {
            string parsed = GetParsedText();
            if (!ReferenceEquals(_widestFor, parsed)) { _widest = parsed.Split('\n').Max(l => l.Length); _widestFor = parsed; }
            return _widest * CharWidth;
        }

        private List<string> Wrap(string parsed, float width)
        {
            var lines = new List<string>();
            foreach (string hard in parsed.Split('\n'))
            {
                if (!enableWordWrapping || width <= 0f) { lines.Add(hard); continue; }
                var line = new StringBuilder();
                foreach (string word in hard.Split(' '))
                {
                    string next = line.Length == 0 ? word : line + " " + word;
                    if (line.Length > 0 && next.Length * CharWidth > width) { lines.Add(line.ToString()); line.Clear().Append(word); }
                    else line.Clear().Append(next);
                }
                lines.Add(line.ToString());
            }
            return lines;
        }

        public void CalculateLayoutInputHorizontal() { }
        public void CalculateLayoutInputVertical() { }
        public float minWidth => 0f;
        public float preferredWidth => _text.Length == 0 ? 0f : Widest();
        public float flexibleWidth => -1f;
        public float minHeight => 0f;
        public float preferredHeight => _text.Length == 0 ? 0f : Lines(rectTransform.rect.width).Count * fontSize * 1.2f;
        public float flexibleHeight => -1f;
        public int layoutPriority => 0;
    }

    public class TextMeshProUGUI : TMP_Text { }
}
