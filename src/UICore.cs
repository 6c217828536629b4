/*
 * Builds Unity uGUI elements from code for the game's panels. Make creates each RectTransform
 * object under a parent. Box and Label build on Make. Buttons, rows, framed panels and the scroll
 * view are built from Box and Label, then placed with Place, PlaceRight, PlaceFill or Stretch. The
 * only shared state is the colour palette and one lazily created OS font that every label uses.
 * Most placement helpers measure from the parent's top edge, so positions further down use
 * negative y.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimCN
{
    /// <summary>游戏面板共用的 uGUI 工具。</summary>
    internal static class UICore
    {
        /// <summary>
        /// Shared palette as RGBA in the 0–1 range. Background colours are nearly opaque, while
        /// MaskColor's 0.62 alpha lets whatever lies behind it show through.
        /// </summary>
        internal static readonly Color PanelColor = new Color(0.09f, 0.11f, 0.13f, 0.97f);
        internal static readonly Color MaskColor = new Color(0.00f, 0.00f, 0.00f, 0.62f);
        internal static readonly Color TabOnColor = new Color(0.15f, 0.28f, 0.32f, 0.97f);
        internal static readonly Color TabOffColor = new Color(0.12f, 0.14f, 0.16f, 0.95f);
        internal static readonly Color RowColor = new Color(0.11f, 0.13f, 0.15f, 0.95f);
        internal static readonly Color RowAltColor = new Color(0.14f, 0.17f, 0.19f, 0.95f);
        internal static readonly Color ButtonColor = new Color(0.17f, 0.25f, 0.29f, 0.95f);
        internal static readonly Color AccentColor = new Color(0.32f, 0.80f, 0.82f, 1f);
        internal static readonly Color TextColor = new Color(0.86f, 0.91f, 0.91f, 1f);
        internal static readonly Color GrayText = new Color(0.64f, 0.70f, 0.72f, 1f);
        internal static readonly Color DimText = new Color(0.44f, 0.49f, 0.51f, 1f);
        internal static readonly Color OkColor = new Color(0.45f, 0.83f, 0.63f, 1f);
        internal static readonly Color WarnColor = new Color(0.93f, 0.68f, 0.38f, 1f);

        /// <summary>
        /// Cached by GetFont. It stays null if font creation threw, so each later call tries again.
        /// </summary>
        private static Font _font;

        internal static Font GetFont()
        {
            // Returning the cached font means every Text shares one dynamic font, instead of
            // creating a new OS font for each label.
            if (_font != null) return _font;
            try
            {
                // Unity picks from the listed OS font names at size 16. A throw is caught so that
                // UI building continues; labels then get a null font.
                _font = Font.CreateDynamicFontFromOSFont(new[] { "Microsoft YaHei", "微软雅黑", "SimHei", "Noto Sans CJK SC", "Arial" }, 16);
            }
            catch (Exception) { _font = null; }
            return _font;
        }

        internal static GameObject Make(Transform parent, string name)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            // Passing false keeps the new object's local position, scale and size, instead of
            // reworking them to keep its world position under a scaled canvas.
            go.transform.SetParent(parent, false);
            return go;
        }

        /// <summary>
        /// Returns null for objects that have no RectTransform. Objects from Make always have one.
        /// </summary>
        internal static RectTransform Rect(GameObject go) { return go.GetComponent<RectTransform>(); }

        internal static Image Box(Transform parent, string name, Color color)
        {
            Image img = Make(parent, name).AddComponent<Image>();
            img.color = color;
            return img;
        }

        /// <summary>边线框（描边），用于把模块框起来分组。</summary>
        internal static Image FramedPanel(Transform parent, string name, Color color, Color outline)
        {
            Image img = Box(parent, name, color);
            Outline o = img.gameObject.AddComponent<Outline>();
            o.effectColor = outline;
            // The outline copy is drawn 2 units right and 2 units down (negative y), so the frame
            // is heavier on the bottom-right.
            o.effectDistance = new Vector2(2f, -2f);
            return img;
        }

        internal static Text Label(Transform parent, string name, string text, int size, Color color, TextAnchor anchor)
        {
            Text t = Make(parent, name).AddComponent<Text>();
            t.font = GetFont();
            t.text = text;
            t.fontSize = size;
            t.color = color;
            t.alignment = anchor;
            // Both overflows let text run past its rect rather than wrap or clip. Sizing is left
            // to the rect the caller gives it.
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            // Labels do not catch raycasts, so a label over a Button still lets clicks reach the
            // button's Image.
            t.raycastTarget = false;
            return t;
        }

        /// <summary>带最佳适配（按格子大小自动缩放，避免长文本溢出）的标签。</summary>
        internal static Text LabelFit(Transform parent, string name, string text, int size, int minSize, Color color, TextAnchor anchor)
        {
            Text t = Label(parent, name, text, size, color, anchor);
            t.resizeTextForBestFit = true;
            // Best fit shrinks text from size down to minSize to fit the rect; it never grows past
            // size. It acts only when the text wraps and is truncated, not while it overflows.
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Overrides Label's overflow settings, because best fit needs wrapping and truncation
            // to work.
            t.verticalOverflow = VerticalWrapMode.Truncate;
            t.resizeTextMaxSize = size;
            t.resizeTextMinSize = minSize;
            return t;
        }

        /// <summary>自动换行的段落文本（超出高度的部分截断）。</summary>
        internal static Text Paragraph(Transform parent, string name, string text, int size, Color color, TextAnchor anchor)
        {
            Text t = Label(parent, name, text, size, color, anchor);
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Lines that go past the rect's height are dropped rather than drawn outside it.
            t.verticalOverflow = VerticalWrapMode.Truncate;
            t.lineSpacing = 1.10f;
            return t;
        }

        internal static Button MakeButton(Transform parent, string text, float x, float y, float w, float h, Action onClick)
        {
            // Convenience overload that fixes the button text size at 16.
            return MakeButton(parent, text, x, y, w, h, 16, onClick);
        }

        /// <summary>常规按钮：文本居中，四周留少量内边距。</summary>
        internal static Button MakeButton(Transform parent, string text, float x, float y, float w, float h, int fontSize, Action onClick)
        {
            Image bg = Box(parent, "Button", ButtonColor);
            Place(Rect(bg.gameObject), x, y, w, h);
            Button b = bg.gameObject.AddComponent<Button>();
            b.targetGraphic = bg;
            // The lambda adapts the System.Action to the UnityAction that AddListener expects. A
            // null onClick gives a button that only shows press feedback.
            if (onClick != null) b.onClick.AddListener(() => onClick());
            Text t = Label(bg.transform, "Text", text, fontSize, Color.white, TextAnchor.MiddleCenter);
            // Text fills the button, inset 4 units from the left and right and 2 units from the
            // top and bottom.
            Stretch(Rect(t.gameObject), 4f, 2f, 4f, 2f);
            return b;
        }

        /// <summary>列表行（左上角定位的纯色背景）。</summary>
        internal static Image MakeRow(Transform parent, string name, float x, float y, float w, float h, Color bg)
        {
            Image r = Box(parent, name, bg);
            Place(Rect(r.gameObject), x, y, w, h);
            return r;
        }

        /// <summary>锚定到父容器的左上角（anchor/pivot 0,1）。</summary>
        internal static void Place(RectTransform rt, float x, float y, float w, float h)
        {
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, y);
            // For example, x=10, y=-40, w=200, h=30 puts the top-left corner 10 right of and 40
            // below the parent's top-left corner, with a size of 200×30.
            rt.sizeDelta = new Vector2(w, h);
        }

        /// <summary>全宽可拉伸的行：子元素会随父容器自动铺满；y 为顶部偏移（负值），h 为高度。</summary>
        internal static Image MakeRowStretch(Transform parent, string name, float y, float h, Color bg)
        {
            Image r = Box(parent, name, bg);
            RectTransform rt = Rect(r.gameObject);
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = new Vector2(0f, y);
            // With anchors spanning the full width, a width delta of 0 makes the row exactly as
            // wide as the parent, and it keeps tracking the parent when the parent resizes.
            rt.sizeDelta = new Vector2(0f, h);
            return r;
        }

        /// <summary>右上角定位：内容宽度 w，距右侧 rightOffset。</summary>
        internal static void PlaceRight(RectTransform rt, float rightOffset, float y, float w, float h)
        {
            rt.anchorMin = new Vector2(1f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(1f, 1f);
            // The pivot is the top-right corner, so the negative x puts the right edge rightOffset
            // units in from the parent's right edge.
            rt.anchoredPosition = new Vector2(-rightOffset, y);
            rt.sizeDelta = new Vector2(w, h);
        }

        /// <summary>撑满父容器的定位：水平占满、距两侧固定缩进，顶部相对父容器顶部偏移 y，高度 h。</summary>
        internal static void PlaceFill(RectTransform rt, float leftIndent, float rightIndent, float y, float h)
        {
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            // The bottom edge is y - h. For example, y=-20 and h=30 give a bottom of -50 and a top
            // of -20, which is 30 units tall, with the sides inset by leftIndent and rightIndent.
            rt.offsetMin = new Vector2(leftIndent, y - h);
            rt.offsetMax = new Vector2(-rightIndent, y);
        }

        /// <summary>充满父容器（锚点拉伸到四角）。</summary>
        internal static void Stretch(RectTransform rt, float left = 0f, float bottom = 0f, float right = 0f, float top = 0f)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(left, bottom);
            // The right and top offsets are negated, so every positive argument moves that edge
            // inward.
            rt.offsetMax = new Vector2(-right, -top);
        }

        internal static void ClearChildren(Transform parent)
        {
            // Object.Destroy takes effect at the end of the frame, so the children stay in
            // childCount until then.
            for (int i = parent.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(parent.GetChild(i).gameObject);
        }

        /// <summary>
        /// 固定尺寸的滚动区：顶部对齐锚点 + Viewport 裁剪 + 右侧常驻的滚动条，
        /// 既不会被撑大变形，也不会让内容溢出列表、遮盖底部区域。返回 Content（由调用方填入行）。
        /// </summary>
        internal static RectTransform MakeScroll(Transform parent, string name)
        {
            GameObject scrollGo = Make(parent, name);
            Stretch(Rect(scrollGo), 0f, 0f, 0f, 0f);

            GameObject vpGo = Make(Rect(scrollGo), "Viewport");
            RectTransform vp = Rect(vpGo);
            // The viewport stops 10 units from the right, leaving room for the 8-wide scrollbar
            // and a small gap.
            Stretch(vp, 0f, 0f, 10f, 0f);
            // RectMask2D clips the content to the viewport, so rows scrolled out of view are not
            // drawn.
            vpGo.AddComponent<RectMask2D>();

            RectTransform content = Rect(Make(vp, "Content"));
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.anchoredPosition = Vector2.zero;
            // Content starts at height 0 with no size fitter. The caller must set its height to
            // the total height of the rows, and scrolling moves only across the part taller than
            // the viewport.
            content.sizeDelta = new Vector2(0f, 0f);

            // 右侧垂直滚动条。
            GameObject sbGo = Make(Rect(scrollGo), "Scrollbar");
            RectTransform sr = Rect(sbGo);
            sr.anchorMin = new Vector2(1f, 0f);
            sr.anchorMax = new Vector2(1f, 1f);
            sr.pivot = new Vector2(1f, 0.5f);
            sr.anchoredPosition = Vector2.zero;
            // The scrollbar is pinned to the parent's right edge, full height and 8 units wide.
            sr.sizeDelta = new Vector2(8f, 0f);
            Image sbBg = sbGo.AddComponent<Image>(); sbBg.color = RowColor; sbBg.raycastTarget = true;
            GameObject slideGo = Make(sr, "Sliding Area");
            Stretch(Rect(slideGo), 0f, 0f, 0f, 0f);
            Image slideBg = slideGo.AddComponent<Image>(); slideBg.color = ButtonColor; slideBg.raycastTarget = true;
            Scrollbar sb = sbGo.AddComponent<Scrollbar>();
            // The Scrollbar moves the handle's anchors from its value and size, so the stretch
            // above only fixes the handle's zero offsets.
            sb.handleRect = Rect(slideGo);
            sb.targetGraphic = slideBg;
            // BottomToTop makes value 1 the top, which matches ScrollRect's vertical position,
            // where 1 shows the top of the content.
            sb.direction = Scrollbar.Direction.BottomToTop;

            ScrollRect scrollRect = scrollGo.AddComponent<ScrollRect>();
            scrollRect.viewport = vp;
            scrollRect.content = content;
            scrollRect.vertical = true;
            scrollRect.horizontal = false;
            // Clamped stops the content at either end with no elastic bounce past the edges.
            scrollRect.movementType = ScrollRect.MovementType.Clamped;
            // Each mouse-wheel step moves the content by 200 units.
            scrollRect.scrollSensitivity = 200f;
            scrollRect.verticalScrollbar = sb;
            // Permanent keeps the scrollbar visible even when the content fits, so the viewport
            // width never changes.
            scrollRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
            scrollRect.verticalScrollbarSpacing = 1f;
            return content;
        }
    }
}
