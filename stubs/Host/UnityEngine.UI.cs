// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.EventSystems) and TextMesh Pro (TMPro): the components BulkBrew
// builds its menus from. Layout and looks are data only; a left click on a Button invokes its onClick.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.EventSystems
{
    public interface IPointerClickHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public class PointerEventData
    {
        public enum InputButton
        {
            Left,
            Right,
            Middle
        }

        public InputButton button;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
        public bool preserveAspect;
    }

    public class RectMask2D : MonoBehaviour
    {
    }

    public class Outline : MonoBehaviour
    {
        public Color effectColor;
        public Vector2 effectDistance;
    }

    public class LayoutGroup : MonoBehaviour
    {
        public RectOffset padding;
    }

    public class GridLayoutGroup : LayoutGroup
    {
        public Vector2 cellSize, spacing;
    }

    public class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing;
        public bool childControlWidth, childControlHeight, childForceExpandWidth, childForceExpandHeight;
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class LayoutElement : MonoBehaviour
    {
        public float minWidth, preferredWidth, flexibleWidth, minHeight, preferredHeight, flexibleHeight;
    }

    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode
        {
            Unconstrained,
            MinSize,
            PreferredSize
        }

        public FitMode verticalFit;
    }

    public class ScrollRect : MonoBehaviour
    {
        public RectTransform content, viewport;
        public bool horizontal;
    }

    public struct Navigation
    {
        public enum Mode
        {
            None,
            Automatic
        }

        public Mode mode;
    }

    public class Button : MonoBehaviour, IPointerClickHandler
    {
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
        public Graphic targetGraphic;
        public Navigation navigation;

        public class ButtonClickedEvent : UnityEvent
        {
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // Unity also ignores the click when the button is inactive or not interactable; this
            // stub has no such check and invokes onClick on every left click.
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                onClick.Invoke();
            }
        }
    }
}

namespace TMPro
{
    public class TMP_FontAsset : Object
    {
    }

    /// <summary>
    /// In TextMesh Pro these members carry combined horizontal and vertical flag values, while here
    /// they are numbered 0 to 3, so their stored numbers differ.
    /// </summary>
    public enum TextAlignmentOptions
    {
        TopLeft,
        Center,
        BaselineLeft,
        BottomRight
    }

    public enum FontStyles
    {
        Normal,
        Bold
    }

    public class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public string text;
        public TMP_FontAsset font;
        public float fontSize;
        public TextAlignmentOptions alignment;
        public FontStyles fontStyle;
        public float outlineWidth;

        public RectTransform rectTransform => (RectTransform) transform;
    }
}
