// Stand-in for Unity's TextMeshPro: text components that hold their settings and estimate their size, font assets, and the input field.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode
    {
        SMOOTH_HINTED = 4121, SMOOTH = 4117, RASTER_HINTED = 4122, RASTER = 4118,
        SDF = 4134, SDF8 = 8230, SDF16 = 16422, SDF32 = 32806, SDFAA_HINTED = 4169, SDFAA = 4165
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264,
        Left = 513, Center = 514, Right = 516, Justified = 520,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196
    }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }

    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }

    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512 }

    public enum AtlasPopulationMode { Static = 0, Dynamic = 1, DynamicOS = 2 }

    /// <summary>A font asset: the face it was made from and its fallbacks.</summary>
    public class TMP_FontAsset : UnityEngine.Object
    {
        TMP_FontAsset() { }

        public List<TMP_FontAsset> fallbackFontAssetTable { get; set; }
        public Font sourceFontFile { get; private set; }
        public AtlasPopulationMode atlasPopulationMode { get; set; }

        /// <summary>
        /// Returns a named asset for any family and style and ignores pointSize, whereas
        /// TextMeshPro looks the face up among the system fonts and gives null when none matches.
        /// </summary>
        public static TMP_FontAsset CreateFontAsset(string familyName, string styleName, int pointSize = 90) =>
            new TMP_FontAsset { name = familyName + " " + styleName, atlasPopulationMode = AtlasPopulationMode.DynamicOS };

        /// <summary>
        /// Keeps only the font, its name and the population mode. The sampling size, padding,
        /// render mode and atlas settings are ignored and no atlas texture is made, unlike
        /// TextMeshPro.
        /// </summary>
        public static TMP_FontAsset CreateFontAsset(Font font, int samplingPointSize, int atlasPadding,
            UnityEngine.TextCore.LowLevel.GlyphRenderMode renderMode, int atlasWidth, int atlasHeight,
            AtlasPopulationMode atlasPopulationMode = AtlasPopulationMode.Dynamic, bool enableMultiAtlasSupport = true) =>
            font == null ? null : new TMP_FontAsset { name = font.name + " SDF", sourceFontFile = font, atlasPopulationMode = atlasPopulationMode };

        internal static TMP_FontAsset Default() => new TMP_FontAsset { name = "LiberationSans SDF", atlasPopulationMode = AtlasPopulationMode.Dynamic };
    }

    public static class TMP_Settings
    {
        static TMP_FontAsset _default;

        /// <summary>
        /// Builds a bare asset on first read, instead of loading the default font asset named in
        /// TextMeshPro's settings resource.
        /// </summary>
        public static TMP_FontAsset defaultFontAsset => _default != null ? _default : (_default = TMP_FontAsset.Default());
    }

    /// <summary>TextMeshPro text: it keeps its settings and estimates its preferred size; no glyphs are built.</summary>
    public abstract class TMP_Text : MaskableGraphic
    {
        string _text = "";

        public virtual string text
        {
            get => _text;
            set
            {
                if (_text == (value ?? "")) return;
                _text = value ?? "";
                SetVerticesDirty();
            }
        }

        public TMP_FontAsset font { get; set; } = TMP_Settings.defaultFontAsset;
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public float characterSpacing { get; set; }
        public bool richText { get; set; } = true;

        bool Wraps => textWrappingMode == TextWrappingModes.Normal || textWrappingMode == TextWrappingModes.PreserveWhitespace;

        /// <summary>Width and height the text wants when laid out in the given box; a width of 0 means unbounded.</summary>
        public Vector2 GetPreferredValues(string text, float width, float height) =>
            TextMetrics.Measure(text, fontSize, width, Wraps, richText, characterSpacing * fontSize / 100f);

        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, 0f, 0f);

        /// <summary>
        /// Height is passed on but never used by any overload here. Sizes come from TextMetrics'
        /// length-based estimate, not from the glyph metrics TextMeshPro lays out with.
        /// </summary>
        public Vector2 GetPreferredValues(float width, float height) => GetPreferredValues(_text, width, height);

        public Vector2 GetPreferredValues() => GetPreferredValues(_text, 0f, 0f);

        public float preferredWidth => GetPreferredValues(_text, 0f, 0f).x;
        public float preferredHeight => GetPreferredValues(_text, rectTransform.rect.width, 0f).y;

        protected override void OnPopulateMesh(VertexHelper vh) => vh.Clear();
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    /// <summary>
    /// A text field. Selecting it (a click, or Select) focuses it; while focused it takes the
    /// frame's typed text ('\b' erases), Enter submits and Escape cancels back to the text it had.
    /// Leaving focus raises onEndEdit.
    /// </summary>
    public class TMP_InputField : Selectable
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }

        public class OnChangeEvent
        {
            readonly List<Action<string>> _listeners = new List<Action<string>>();

            public void AddListener(Action<string> call) => _listeners.Add(call);
            public void RemoveListener(Action<string> call) => _listeners.Remove(call);
            public void RemoveAllListeners() => _listeners.Clear();

            public void Invoke(string value)
            {
                foreach (var call in _listeners.ToArray()) call(value);
            }
        }

        public sealed class SubmitEvent : OnChangeEvent { }
        public sealed class SelectionEvent : OnChangeEvent { }

        string _text = "";
        string _original = "";
        bool _focused;

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public SelectionEvent onSelect { get; set; } = new SelectionEvent();
        public SelectionEvent onDeselect { get; set; } = new SelectionEvent();

        public TMP_Text textComponent { get; set; }
        public RectTransform textViewport { get; set; }
        public Graphic placeholder { get; set; }
        public TMP_FontAsset fontAsset { get; set; }
        public float pointSize { get; set; } = 14f;
        public int characterLimit { get; set; }
        public ContentType contentType { get; set; }
        public LineType lineType { get; set; }
        public bool readOnly { get; set; }

        public bool isFocused => _focused;

        public string text
        {
            get => _text;
            set => SetText(value, true);
        }

        public void SetTextWithoutNotify(string input) => SetText(input, false);

        void SetText(string value, bool notify)
        {
            value ??= "";
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (_text == value) { ShowText(); return; }
            _text = value;
            ShowText();
            if (notify) onValueChanged.Invoke(_text);
        }

        void ShowText()
        {
            if (textComponent != null) textComponent.text = _text;
            if (placeholder != null) placeholder.enabled = _text.Length == 0;
        }

        public void ActivateInputField()
        {
            if (_focused || readOnly || !IsInteractable()) return;
            _focused = true;
            _original = _text;
        }

        public void DeactivateInputField()
        {
            if (!_focused) return;
            _focused = false;
            onEndEdit.Invoke(_text);
        }

        internal override void OnSelected()
        {
            base.OnSelected();
            onSelect.Invoke(_text);
            ActivateInputField();
        }

        internal override void OnDeselected()
        {
            base.OnDeselected();
            DeactivateInputField();
            onDeselect.Invoke(_text);
        }

        void Update()
        {
            if (!_focused) return;
            var kb = Keyboard.current;
            if (kb.escapeKey.wasPressedThisFrame)
            {
                SetText(_original, true);
                DeactivateInputField();
                return;
            }
            // lineType is never read, so a typed newline or Enter always submits. TextMeshPro's
            // MultiLineNewline inserts a line break instead.
            foreach (char ch in InputState.typed)
            {
                if (ch == '\b') { if (_text.Length > 0) SetText(_text.Substring(0, _text.Length - 1), true); }
                else if (ch == '\n' || ch == '\r') { Submit(); return; }
                else if (Accepts(ch)) SetText(_text + ch, true);
            }
            if (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame) Submit();
        }

        void Submit()
        {
            onSubmit.Invoke(_text);
            DeactivateInputField();
        }

        bool Accepts(char ch)
        {
            if (characterLimit > 0 && _text.Length >= characterLimit) return false;
            // Only the two number types and Alphanumeric filter input. Pin, Name, EmailAddress and
            // the others take any non-control character, whereas TextMeshPro limits Pin to digits
            // and validates the name and email types.
            switch (contentType)
            {
                case ContentType.IntegerNumber: return char.IsDigit(ch) || ch == '-' && _text.Length == 0;
                case ContentType.DecimalNumber: return char.IsDigit(ch) || ch == '-' && _text.Length == 0 || ch == '.' && !_text.Contains(".");
                case ContentType.Alphanumeric: return char.IsLetterOrDigit(ch);
                default: return !char.IsControl(ch);
            }
        }
    }
}
