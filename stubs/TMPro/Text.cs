// Stand-in for the text package (TMPro): TMP_Text / TextMeshProUGUI, TMP_FontAsset and the alignment
// and overflow enums. Nothing is rendered; each text keeps its settings in serialized fields.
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
        BottomRight = 1028
    }

    public enum TextOverflowModes
    {
        Overflow = 0,
        Ellipsis = 1,
        Masking = 2,
        Truncate = 3,
        ScrollRect = 4,
        Page = 5,
        Linked = 6
    }

    // A font asset: a named, live object (found by Resources.FindObjectsOfTypeAll).
    public class TMP_FontAsset : Object
    {
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] private string m_text = string.Empty;
        [SerializeField] private TMP_FontAsset m_fontAsset;
        [SerializeField] private float m_fontSize = 36f;
        [SerializeField] private bool m_enableAutoSizing;
        [SerializeField] private float m_fontSizeMin = 18f;
        [SerializeField] private float m_fontSizeMax = 72f;
        [SerializeField] private TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] private TextOverflowModes m_overflowMode = TextOverflowModes.Overflow;
        [SerializeField] private bool m_enableWordWrapping = true;

        public virtual string text { get { return m_text; } set { m_text = value; } }
        public TMP_FontAsset font { get { return m_fontAsset; } set { m_fontAsset = value; } }
        public float fontSize { get { return m_fontSize; } set { m_fontSize = value; } }
        /// <summary>
        /// Turning auto-sizing on here leaves fontSize as it was set, unlike TextMeshPro, which
        /// picks a size between fontSizeMin and fontSizeMax when it lays out the text.
        /// </summary>
        public bool enableAutoSizing { get { return m_enableAutoSizing; } set { m_enableAutoSizing = value; } }
        public float fontSizeMin { get { return m_fontSizeMin; } set { m_fontSizeMin = value; } }
        public float fontSizeMax { get { return m_fontSizeMax; } set { m_fontSizeMax = value; } }
        public TextAlignmentOptions alignment { get { return m_textAlignment; } set { m_textAlignment = value; } }
        public TextOverflowModes overflowMode { get { return m_overflowMode; } set { m_overflowMode = value; } }
        public bool enableWordWrapping { get { return m_enableWordWrapping; } set { m_enableWordWrapping = value; } }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
