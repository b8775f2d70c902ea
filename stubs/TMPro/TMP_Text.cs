// Stand-in for TextMeshPro's text components (com.unity.textmeshpro): TMP_Text, TextMeshProUGUI, TextMeshPro and their enums. They keep their values and draw nothing; preferred sizes are estimated from the text.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum HorizontalAlignmentOptions { Left = 1, Center = 2, Right = 4, Justified = 8, Flush = 16, Geometry = 32 }
    public enum VerticalAlignmentOptions { Top = 256, Middle = 512, Bottom = 1024, Baseline = 2048, Geometry = 4096, Capline = 8192 }
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260,
        Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
    }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }
    [System.Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512 }

    public interface ITextPreprocessor { string PreprocessText(string text); }

    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] protected string m_text = "";
        private TMP_FontAsset m_fontAsset;
        private Material m_fontMaterial, m_sharedMaterial;

        /// <summary>
        /// This stub raises TEXT_CHANGED_EVENT as soon as the text is set to a new value, while
        /// TextMeshPro raises it when it rebuilds the text mesh.
        /// </summary>
        public virtual string text { get => m_text; set { if (m_text == (value ?? "")) return; m_text = value ?? ""; TMPro_EventManager.TEXT_CHANGED_EVENT.Call(this); } }
        public TMP_FontAsset font { get => m_fontAsset ??= TMP_Settings.defaultFontAsset; set => m_fontAsset = value; }
        public float fontSize { get; set; } = 36f;
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public VerticalAlignmentOptions verticalAlignment
        {
            get => (VerticalAlignmentOptions)((int)alignment & 0xFF00);
            set => alignment = (TextAlignmentOptions)(((int)alignment & 0xFF) | (int)value);
        }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public bool enableWordWrapping
        {
            get => textWrappingMode == TextWrappingModes.Normal || textWrappingMode == TextWrappingModes.PreserveWhitespace;
            set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
        }
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public Vector4 margin { get; set; }
        public float lineSpacing { get; set; }
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);
        public float outlineWidth { get; set; }
        public float alpha { get => color.a; set { Color c = color; c.a = value; color = c; } }
        public ITextPreprocessor textPreprocessor { get; set; }
        public Material fontSharedMaterial { get => m_sharedMaterial; set { m_sharedMaterial = value; m_fontMaterial = null; } }
        // The text's own copy of its material, made on first use as TMP does.
        public Material fontMaterial
        {
            get => m_fontMaterial ??= m_sharedMaterial != null ? new Material(m_sharedMaterial) : new Material(Shader.Find("TextMeshPro/Distance Field"));
            set => m_fontMaterial = value;
        }

        /// <summary>
        /// This stub does nothing here. TextMeshPro regenerates the mesh and the text info at once.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }

        public float preferredWidth => GetPreferredValues(m_text, float.PositiveInfinity, float.PositiveInfinity).x;
        public float preferredHeight => GetPreferredValues(m_text, rectTransform != null ? rectTransform.rect.width : float.PositiveInfinity, float.PositiveInfinity).y;

        // Estimate: each character half the font size wide, lines 1.2 font sizes high, words wrapped at the width given.
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            string plain = System.Text.RegularExpressions.Regex.Replace(text ?? "", "<[^>]*>", "");
            float charW = fontSize * 0.5f, lineH = fontSize * 1.2f + lineSpacing * fontSize * 0.01f;
            float room = width - margin.x - margin.z;
            bool wrap = enableWordWrapping && room > 0f && !float.IsInfinity(room);
            float widest = 0f; int lines = 0;
            foreach (string line in plain.Split('\n'))
            {
                float w = line.Length * charW;
                if (wrap && w > room)
                {
                    int n = Mathf.CeilToInt(w / room);
                    lines += n; widest = Mathf.Max(widest, room);
                }
                else { lines++; widest = Mathf.Max(widest, w); }
            }
            return new Vector2(widest + margin.x + margin.z, lines * lineH + margin.y + margin.w);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    // The 3D text draws through its MeshRenderer, which holds its sorting.
    [RequireComponent(typeof(MeshRenderer))]
    public class TextMeshPro : TMP_Text
    {
        private MeshRenderer meshRenderer => GetComponent<MeshRenderer>();
        public int sortingOrder { get => meshRenderer != null ? meshRenderer.sortingOrder : 0; set { if (meshRenderer != null) meshRenderer.sortingOrder = value; } }
        public int sortingLayerID { get => meshRenderer != null ? meshRenderer.sortingLayerID : 0; set { if (meshRenderer != null) meshRenderer.sortingLayerID = value; } }
    }

    public static class ShaderUtilities
    {
        public static readonly int ID_OutlineColor = Shader.PropertyToID("_OutlineColor");
        public static readonly int ID_OutlineWidth = Shader.PropertyToID("_OutlineWidth");
        public static readonly int ID_UnderlayColor = Shader.PropertyToID("_UnderlayColor");
        public static readonly int ID_UnderlayOffsetX = Shader.PropertyToID("_UnderlayOffsetX");
        public static readonly int ID_UnderlayOffsetY = Shader.PropertyToID("_UnderlayOffsetY");
        public static readonly int ID_UnderlayDilate = Shader.PropertyToID("_UnderlayDilate");
        public static readonly int ID_UnderlaySoftness = Shader.PropertyToID("_UnderlaySoftness");
    }
}
