// Stand-in for TextMeshPro: font assets and text components keep what is set on them; nothing is drawn.
using UnityEngine;

namespace TMPro
{
    public class TMP_FontAsset : Object { }

    public enum TextAlignmentOptions { TopLeft, Top, Left, Center }

    public class TMP_Text : MonoBehaviour
    {
        public TMP_FontAsset font { get; set; }
        public string text { get; set; }
        public float fontSize { get; set; }
        public Color color { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public bool raycastTarget { get; set; } = true;
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
