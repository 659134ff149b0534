// Stand-in for Unity's UI (UnityEngine.UI, CanvasGroup, Canvas) and TextMeshPro, not the real engine:
// the components hold their values and lay nothing out.
using System;

namespace UnityEngine
{
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool blocksRaycasts = true, interactable = true;
    }
    public sealed class Canvas : Behaviour
    {
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public Material material;
        /// <summary>
        /// Where the transform is not a RectTransform, this adds a new RectTransform component on
        /// every read, unlike Unity, where a Graphic's transform is itself a RectTransform.
        /// </summary>
        public RectTransform rectTransform => transform as RectTransform ?? gameObject.AddComponent<RectTransform>();
    }
    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Filled = 3 }
        public enum FillMethod { Horizontal, Vertical, Radial360 = 4 }
        public Sprite sprite;
        public Type type;
        public FillMethod fillMethod = FillMethod.Radial360;
        public int fillOrigin;
        public bool fillClockwise = true, preserveAspect;
        public float fillAmount = 1f;
    }
    public class Text : MaskableGraphic
    {
        public string text = "";
        public int fontSize = 14;
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Center = 514 }
    public class TMP_FontAsset : UnityEngine.Object { public UnityEngine.Material material; }

    public class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        string value = "";
        public virtual string text { get => value; set => this.value = value ?? ""; }
        public float fontSize = 36f, outlineWidth;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping = true, richText = true;
        public TMP_FontAsset font;
        public UnityEngine.Material fontSharedMaterial;
        public UnityEngine.Color32 outlineColor;
        /// <summary>A plain estimate: half the font size per character, with rich text tags left out.</summary>
        public float preferredWidth => System.Text.RegularExpressions.Regex.Replace(value, "<[^>]*>", "").Length * fontSize * 0.5f;
    }
    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text { }
}
