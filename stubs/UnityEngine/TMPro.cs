// Stand-in for TextMeshPro (engine package, not rebuilt): text components as plain state, a rough size estimate, and the input field.
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// TextMeshPro also wraps in PreserveWhitespace mode, but this estimate wraps only in Normal
    /// mode, so the other modes always count one line per newline-separated line.
    /// </summary>
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260,
        Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
    }

    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4 }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }

    public class TMP_FontAsset : UnityEngine.Object
    {
        public Material material { get; set; }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        private string _text = "";
        public virtual string text { get => _text; set => _text = value ?? ""; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool richText { get; set; } = true;
        public TMP_FontAsset font { get; set; }
        public FontStyles fontStyle { get; set; }
        public Material fontSharedMaterial { get; set; }
        public TextOverflowModes overflowMode { get; set; } = TextOverflowModes.Overflow;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;

        public float preferredWidth => GetPreferredValues(text, 0f, 0f).x;
        public float preferredHeight => GetPreferredValues(text, rectTransform != null ? rectTransform.rect.width : 0f, 0f).y;
        public Vector2 GetPreferredValues() => GetPreferredValues(text, 0f, 0f);

        // A rough estimate: half the font size per character, 1.2 font sizes per line; with wrapping on,
        // lines longer than a positive width wrap.
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            string plain = richText ? Regex.Replace(text ?? "", "<[^>]*>", "") : text ?? "";
            float widest = 0f;
            int lines = 0;
            foreach (string line in plain.Split('\n'))
            {
                float w = line.Length * fontSize * 0.5f;
                if (textWrappingMode == TextWrappingModes.Normal && width > 0f && w > width)
                {
                    lines += Mathf.CeilToInt(w / width);
                    w = width;
                }
                else lines++;
                widest = Mathf.Max(widest, w);
            }
            return new Vector2(widest, lines * fontSize * 1.2f);
        }
        public void SetText(string value) => text = value;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public class OnChangeEvent : UnityEvent<string> { }
        public OnChangeEvent onValueChanged { get; set; } = new();
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }

        private string _text = "";
        // Setting the text fires onValueChanged when it changed, as typing does.
        public string text
        {
            get => _text;
            set
            {
                value ??= "";
                if (value == _text) return;
                _text = value;
                if (textComponent != null) textComponent.text = value;
                if (placeholder != null) placeholder.enabled = value.Length == 0;
                onValueChanged.Invoke(value);
            }
        }
        public void SetTextWithoutNotify(string value)
        {
            _text = value ?? "";
            if (textComponent != null) textComponent.text = _text;
        }
    }
}
