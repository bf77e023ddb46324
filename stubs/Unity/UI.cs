// Stand-in for Unity's uGUI (UnityEngine.UI) and TextMeshPro (TMPro): plain replacement written from the plug-in's
// calls, not Unity's or TextMeshPro's code. Widgets hold their state and raise their events; layout components are
// data, nothing is laid out or drawn. A host clicks a button with onClick.Invoke() and edits a toggle by setting
// isOn, as the player's input would: it raises onValueChanged when the value changes.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine
{
    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Vector4 zero => new Vector4(0f, 0f, 0f, 0f);
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public sealed class Sprite : Object { }

    public sealed class Canvas : Behaviour
    {
        public int sortingOrder;
        public bool overrideSorting;

        // The outermost canvas above this one, itself when there is none.
        public Canvas rootCanvas => GetComponentsInParent<Canvas>(true).LastOrDefault() ?? this;
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite;
        public Type type;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture;
        public Rect uvRect = new Rect(0f, 0f, 1f, 1f);
    }

    public class Outline : MonoBehaviour
    {
        public Color effectColor = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance = new Vector2(1f, -1f);
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }
        public ToggleEvent onValueChanged = new ToggleEvent();
        private bool m_IsOn;

        public bool isOn
        {
            get => m_IsOn;
            set
            {
                if (m_IsOn == value) return;
                m_IsOn = value;
                onValueChanged.Invoke(value);
            }
        }

        public void SetIsOnWithoutNotify(bool value) => m_IsOn = value;
    }

    public class ScrollRect : MonoBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public RectTransform content, viewport;
        public bool horizontal = true;
        public MovementType movementType = MovementType.Elastic;
        public float scrollSensitivity = 1f;
    }

    public class RectMask2D : MonoBehaviour { }

    public class GraphicRaycaster : MonoBehaviour { }

    public abstract class LayoutGroup : MonoBehaviour
    {
        public RectOffset padding = new RectOffset();
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing;
        public bool childControlWidth = true, childControlHeight = true, childForceExpandWidth = true, childForceExpandHeight = true;
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }
        public Vector2 cellSize = new Vector2(100f, 100f), spacing;
        public Constraint constraint;
        public int constraintCount = 2;
    }

    public class LayoutElement : MonoBehaviour
    {
        public float minHeight = -1f, preferredHeight = -1f;
    }

    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode verticalFit;
    }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.UI;

    public enum TextAlignmentOptions
    {
        TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight, Justified, Midline, Baseline
    }

    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }

    public class TMP_FontAsset : Object { }

    public abstract class TMP_Text : MaskableGraphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public float fontSize = 36f, fontSizeMin = 18f, fontSizeMax = 72f;
        public bool enableAutoSizing, enableWordWrapping = true;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode;
        public Vector4 margin;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_Dropdown : Selectable
    {
        public class OptionData
        {
            public string text;
            public OptionData(string text) => this.text = text;
        }

        public class DropdownEvent : UnityEvent<int> { }

        public DropdownEvent onValueChanged = new DropdownEvent();
        public List<OptionData> options = new List<OptionData>();
        public TMP_Text captionText;
        private int m_Value;

        public void SetValueWithoutNotify(int input)
        {
            m_Value = options.Count == 0 ? 0 : Mathf.Clamp(input, 0, options.Count - 1);
            RefreshShownValue();
        }

        public void RefreshShownValue()
        {
            if (captionText != null) captionText.text = options.Count > 0 ? options[Mathf.Clamp(m_Value, 0, options.Count - 1)].text : "";
        }

        public void ClearOptions()
        {
            options.Clear();
            m_Value = 0;
        }

        /// <summary>
        /// TextMeshPro's AddOptions also refreshes the caption after adding; this stub only
        /// appends, so the caption stays unchanged until RefreshShownValue runs.
        /// </summary>
        public void AddOptions(List<string> texts) => options.AddRange(texts.Select(t => new OptionData(t)));
    }
}
