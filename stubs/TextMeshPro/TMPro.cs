// Stand-in for TextMeshPro: world and UI texts that keep their text and settings, and measure the text's
// box from its line lengths and font size. No glyph is laid out or drawn.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_FontAsset : ScriptableObject { }

    // Horizontal part in the low byte, vertical row in the high byte.
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260,
        Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
    }

    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }

    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] private string m_text = "";
        [SerializeField] private TMP_FontAsset m_fontAsset;
        [SerializeField] private float m_fontSize = 36f;
        [SerializeField] private TextAlignmentOptions m_textAlignment = TextAlignmentOptions.Center;
        [SerializeField] private TextWrappingModes m_TextWrappingMode = TextWrappingModes.Normal;
        [SerializeField] private float m_outlineWidth;
        [SerializeField] private Color32 m_outlineColor = new Color32(0, 0, 0, 255);

        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public TMP_FontAsset font { get => m_fontAsset; set => m_fontAsset = value; }
        public float fontSize { get => m_fontSize; set => m_fontSize = value; }
        public TextAlignmentOptions alignment { get => m_textAlignment; set => m_textAlignment = value; }
        public TextWrappingModes textWrappingMode { get => m_TextWrappingMode; set => m_TextWrappingMode = value; }
        public float outlineWidth { get => m_outlineWidth; set => m_outlineWidth = Mathf.Clamp01(value); }
        public Color32 outlineColor { get => m_outlineColor; set => m_outlineColor = value; }

        // In the text's own space: each character half the font size wide, each line the font size tall,
        // centred across the rect, and at the rect's top, middle or bottom as the alignment's row says.
        public Bounds textBounds
        {
            get
            {
                if (string.IsNullOrEmpty(m_text)) return new Bounds(Vector3.zero, Vector3.zero);
                string[] lines = m_text.Replace("\r\n", "\n").Split('\n');
                int longest = 0;
                foreach (string line in lines) longest = Math.Max(longest, line.Length);
                float width = longest * m_fontSize * 0.5f, height = lines.Length * m_fontSize;
                Rect area = rectTransform != null ? rectTransform.rect : new Rect(0f, 0f, 0f, 0f);
                float y;
                switch ((int)m_textAlignment & 0xFF00)
                {
                    case 256: y = area.yMax - height * 0.5f; break;
                    case 1024: y = area.yMin + height * 0.5f; break;
                    default: y = area.center.y; break;
                }
                return new Bounds(new Vector3(area.center.x, y, 0f), new Vector3(width, height, 0f));
            }
        }
    }

    [RequireComponent(typeof(MeshRenderer))]
    public class TextMeshPro : TMP_Text { }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_SubMesh : MonoBehaviour { }
}
