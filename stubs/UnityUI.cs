// Stand-in for Unity's UI parts (UnityEngine.UI) and TextMesh Pro (TMPro): their fields, with no layout
// or drawing; a text's preferred size is a plain estimate from its length and font size.
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public Material material;
        public bool raycastTarget = true;
    }

    public class Image : Graphic
    {
        public enum Type
        {
            Simple,
            Sliced,
            Tiled,
            Filled,
        }

        public Sprite sprite;
        public Type type;
        public bool preserveAspect;
        public float pixelsPerUnitMultiplier = 1f;
    }

    public struct ColorBlock
    {
        public float colorMultiplier;
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;
        public ColorBlock colors = new ColorBlock { colorMultiplier = 1f };
        public Graphic targetGraphic;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class LayoutElement : MonoBehaviour
    {
        public float minWidth = -1f;
        public float minHeight = -1f;
        public float preferredWidth = -1f;
        public float preferredHeight = -1f;
        public float flexibleHeight = -1f;
        public bool ignoreLayout;
    }

    public abstract class LayoutGroup : MonoBehaviour
    {
        public RectOffset padding = new RectOffset();
        public TextAnchor childAlignment;
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing;
        public bool childControlWidth;
        public bool childControlHeight;
        public bool childForceExpandWidth = true;
        public bool childForceExpandHeight = true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode
        {
            Unconstrained,
            MinSize,
            PreferredSize,
        }

        public FitMode horizontalFit;
        public FitMode verticalFit;
    }

    public class AspectRatioFitter : MonoBehaviour { }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text = "";
        public float fontSize = 36f;
        public float fontSizeMax;
        public bool enableAutoSizing;
        public bool enableWordWrapping;

        public void SetText(string sourceText, bool syncTextInputBox = true) => text = sourceText ?? "";

        // About half a font size per character and 1.2 per line, wrapped at the width when one is given.
        public UnityEngine.Vector2 GetPreferredValues(string sourceText, float width, float height)
        {
            // Wraps whenever a width is given, whatever enableWordWrapping holds. TextMesh Pro
            // breaks lines at that width only when word wrapping is on.
            float length = (sourceText ?? "").Length * fontSize * 0.5f;
            int lines = width > 0f ? Math.Max(1, (int)Math.Ceiling(length / width)) : 1;
            return new UnityEngine.Vector2(width > 0f ? Math.Min(length, width) : length, lines * fontSize * 1.2f);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
