// Stand-in for Unity's UnityEngine.UI (UnityEngine.UI.dll): the uGUI components the plugin builds
// its panel from. They only hold their settings; Text.text and Dropdown.options are real methods
// so they can be patched.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class Text : Graphic
    {
        string m_Text = "";

        public string text
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_Text; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { m_Text = value; }
        }

        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMaxSize { get; set; } = 40;
        public int resizeTextMinSize { get; set; } = 10;
        public float lineSpacing { get; set; } = 1f;
        public bool supportRichText { get; set; } = true;
    }

    public class Selectable : UIBehaviour
    {
        public Graphic targetGraphic { get; set; }
        public bool interactable { get; set; } = true;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        readonly ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

        /// <summary>
        /// Nothing in this stub ever invokes this event, unlike Unity's Button, which invokes it on
        /// a pointer click.
        /// </summary>
        public ButtonClickedEvent onClick { get { return m_OnClick; } }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction
        {
            LeftToRight,
            RightToLeft,
            BottomToTop,
            TopToBottom
        }

        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
    }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType
        {
            Unrestricted,
            Elastic,
            Clamped
        }

        public enum ScrollbarVisibility
        {
            Permanent,
            AutoHide,
            AutoHideAndExpandViewport
        }

        public RectTransform viewport { get; set; }
        /// <summary>
        /// Only stored: nothing scrolls or moves content in this stub, unlike Unity's ScrollRect.
        /// </summary>
        public RectTransform content { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public float verticalScrollbarSpacing { get; set; }
    }

    public class Shadow : UIBehaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }

    public class Outline : Shadow
    {
    }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize,
            ScaleWithScreenSize,
            ConstantPhysicalSize
        }

        public enum ScreenMatchMode
        {
            MatchWidthOrHeight,
            Expand,
            Shrink
        }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
    }

    public class GraphicRaycaster : UIBehaviour
    {
    }

    public class RectMask2D : UIBehaviour
    {
    }

    public class Dropdown : Selectable
    {
        public class OptionData
        {
            public OptionData() { }

            public OptionData(string text) { this.text = text; }

            public string text { get; set; }
        }

        /// <summary>
        /// Only the option list exists here: there is no value, caption or template, unlike Unity's
        /// Dropdown.
        /// </summary>
        List<OptionData> m_Options = new List<OptionData>();

        public List<OptionData> options
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_Options; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { m_Options = value; }
        }
    }
}
