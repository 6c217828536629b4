/*
 * Builds and manages one full-screen localization panel on a persistent overlay canvas, plus a
 * main-menu button that toggles it. Open creates the canvas once and adds a stretched panel
 * object. It then calls Build with sizes in canvas units, computed the same way the canvas scaler
 * does. Build lays out a click-blocking mask, the framed panel, a left tab column, a content area
 * and three bottom buttons, then shows the first tab. Opened and Instance are set in Build and
 * cleared in OnDestroy; Update handles Escape, list refresh and restoring the title.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;

namespace ValheimCN
{
    /// <summary>
    /// ValheimCN 汉化展示面板：左侧页签（已汉化 MOD / 未生效 / 请求汉化 / 支持打赏），
    /// 底部「点赞支持 / 重载词典 / 关闭」按钮。画布按设计分辨率 1920×1080 缩放。
    /// </summary>
    internal sealed class CNPanel : MonoBehaviour
    {
        // ===== 尺寸 =====
        const float PanelWFrac = 0.569f, PanelHFrac = 0.716f;   // 面板占画布的宽 / 高比例
        const float PanelY = 20f;                 // 垂直方向整体上移（面板与「关闭」按钮一起）

        // 页签栏（面板外、左缘竖排）
        const float TabLeft = -80f, TabTop = -23f, TabH = 37f, TabGap = 7f;
        const float TabPadX = 36f, TabMinW = 104f;
        const int   TabFontSize = 16;
        const string TitleText = "英灵神殿汉化MOD合集";

        // 内容区内边距
        const float ContentLeft = 82f, ContentRight = 30f;
        const float ContentTop = 44f;
        const float BottomMargin = 20f;            // 「关闭」按钮底边距
        const float ButtonH = 36f;                 // 底部按钮高
        const float PublishBtnW = 118f;                 // 「重载词典 / 点赞支持」按钮宽度

        /// <summary>
        /// Must match the scaler's reference resolution; CanvasUnits also falls back to it when the
        /// scaler reports a degenerate one.
        /// </summary>
        static readonly Vector2 RefResolution = new Vector2(1920f, 1080f);

        internal enum Tab { Localized, Inactive, Request, Donate }

        /// <summary>
        /// Set true in Build and cleared in OnDestroy, so it tracks whether a panel component
        /// exists rather than whether Open was called; Open, Toggle and ToggleOn all read it.
        /// </summary>
        internal static bool Opened;
        const string PublishUrl = "https://thunderstore.io/c/valheim/p/Veldavia_1/ValheimCN/";

        RectTransform _content;
        Button[]      _tabs;
        Text[]        _tabTexts;
        Tab           _current;
        Text          _title;
        float         _restoreTitleAt;

        // ---- 打开 / 关闭 ----

        static Canvas  _overlay;
        static CanvasScaler _overlayScaler;
        const  int    OverlaySortingOrder = 30000;   // 盖过原版弹窗与其它 MOD 面板

        /// <summary>
        /// The one live panel; Close destroys its GameObject, and OnDestroy then clears both this
        /// reference and Opened.
        /// </summary>
        static CNPanel Instance;

        internal static void Toggle()
        {
            if (Opened) Close(); else Open();
        }

        /// <summary>挂载用的 uGUI 根（设计分辨率 1920×1080）。</summary>
        static Canvas EnsureOverlayCanvas()
        {
            // Created lazily once and reused; because the object survives scene loads, later Opens
            // attach new panels to the same canvas and scaler.
            if (_overlay != null) return _overlay;
            var go = new GameObject("ValheimCN_Canvas");
            // 跨场景持久
            UnityEngine.Object.DontDestroyOnLoad(go);
            var c = go.AddComponent<Canvas>();
            c.renderMode   = RenderMode.ScreenSpaceOverlay;
            c.sortingOrder = OverlaySortingOrder;
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode         = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = RefResolution;
            scaler.screenMatchMode     = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // 0.5 blends width and height matching equally; CanvasUnits reads this value back to
            // reproduce the scaler's factor.
            scaler.matchWidthOrHeight  = 0.5f;
            go.AddComponent<GraphicRaycaster>();
            _overlay = c;
            _overlayScaler = scaler;
            return _overlay;
        }

        /// <summary>Build 用的画布单位（与 CanvasScaler 同一公式：scaleFactor = 2^lerp(log2 宽比, log2 高比, match)）。</summary>
        /// <param name="w">画布单位宽。</param>
        /// <param name="h">画布单位高。</param>
        static void CanvasUnits(out float w, out float h)
        {
            // Clamping to at least 1 keeps the logarithms below finite when the screen reports a
            // zero size.
            float sw = Mathf.Max(1f, Screen.width);
            float sh = Mathf.Max(1f, Screen.height);
            // Without the overlay scaler, or in another scale mode, canvas units are simply
            // pixels.
            if (_overlayScaler == null || _overlayScaler.uiScaleMode != CanvasScaler.ScaleMode.ScaleWithScreenSize)
            {
                w = sw; h = sh; return;
            }
            Vector2 r = _overlayScaler.referenceResolution;
            if (r.x <= 1f || r.y <= 1f) r = RefResolution;
            float mw = Mathf.Clamp01(_overlayScaler.matchWidthOrHeight);
            // Example: 1920×1200 against 1920×1080 with match 0.5 gives log2 ratios 0 and about
            // 0.152, a lerp of 0.076 and a scale of about 1.054, so the canvas is about 1822×1139
            // units; 2560×1440 gives a scale of 1.333 and exactly 1920×1080.
            float scale = Mathf.Pow(2f, Mathf.Lerp(Mathf.Log(sw / r.x, 2f), Mathf.Log(sh / r.y, 2f), mw));
            if (scale <= 0.0001f) { w = r.x; h = r.y; return; }
            w = sw / scale; h = sh / scale;
        }

        internal static void Open()
        {
            // Returning early keeps a second panel from stacking on top of the first.
            if (Opened) return;
            // Refreshed before Build so the first tab and the recorded active count see the
            // current state.
            LocEngine.RefreshActiveStateNow();

            Canvas overlay = EnsureOverlayCanvas();
            if (overlay == null) return;

            GameObject go  = new GameObject("ValheimCN_Panel", typeof(RectTransform));
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(overlay.transform, false);
            rt.localScale    = Vector3.one;
            rt.localRotation = Quaternion.identity;
            rt.localPosition = Vector3.zero;
            UICore.Stretch(rt);
            // Last sibling draws this panel above anything already on the shared canvas.
            rt.SetAsLastSibling();

            float cw, ch;
            // Sizes are worked out in canvas units, not pixels, because sizeDelta is applied
            // before the scaler's factor.
            CanvasUnits(out cw, out ch);
            go.AddComponent<CNPanel>().Build(cw, ch);
        }

        internal static void Close()
        {
            if (Instance != null) UnityEngine.Object.Destroy(Instance.gameObject);
        }

        void Build(float canvasW, float canvasH)
        {
            // Opened and Instance are set here rather than in Open, so they only become true once
            // a component exists that will clear them in OnDestroy.
            Opened   = true;
            Instance = this;
            // At 1920×1080 units the panel comes out at about 1092×773.
            float pw = canvasW * PanelWFrac;
            float ph = canvasH * PanelHFrac;

            // 全屏点击遮罩（吃掉点击，不落到原版界面）
            var mask = UICore.Box(transform, "Mask", UICore.MaskColor);
            UICore.Stretch(UICore.Rect(mask.gameObject));
            mask.raycastTarget = true;

            // 面板主体 + 描边
            var panel = UICore.FramedPanel(transform, "Panel", UICore.PanelColor, new Color(0.22f, 0.58f, 0.6f, 1f));
            RectTransform pr = UICore.Rect(panel.gameObject);
            pr.anchorMin        = new Vector2(0.5f, 0.5f);
            pr.anchorMax        = new Vector2(0.5f, 0.5f);
            pr.pivot            = new Vector2(0.5f, 0.5f);
            pr.anchoredPosition = new Vector2(0f, PanelY);
            pr.sizeDelta        = new Vector2(pw, ph);
            pr.localScale       = Vector3.one;
            panel.raycastTarget = true;   // 吃掉落在面板上的点击

            // 标题（左对齐，位于面板底部左侧）
            _title = UICore.Label(panel.transform, "Title", TitleText, 13,
                                  UICore.AccentColor, TextAnchor.MiddleLeft);
            RectTransform tr = UICore.Rect(_title.gameObject);
            // Offsets are negative going down the panel, so -ph + 26 places the title 26 units
            // above the panel's bottom.
            UICore.Place(tr, 24f, -ph + 26f, 300f, 20f);

            // 页签栏
            BuildTabs(panel.transform);

            // 正文内容区
            float contentH = ph - ContentTop - 72f;
            // Content height leaves ContentTop above and 72 units below for the title and button
            // row; ShowTab clears and refills this rect on every tab change.
            var content = new GameObject("Content", typeof(RectTransform));
            content.transform.SetParent(panel.transform, false);
            _content = UICore.Rect(content);
            UICore.Place(_content, ContentLeft, -(ContentTop), pw - ContentLeft - ContentRight, contentH);

            // Buttons are laid out right to left with a 24-unit right margin and 8-unit gaps:
            // close starts at pw−114, reload at pw−240 and the like button at pw−366.
            UICore.MakeButton(panel.transform, "关闭", pw - 24f - 90f, -ph + BottomMargin + ButtonH, 90f, ButtonH, Close);
            UICore.MakeButton(panel.transform, "重载词典", pw - 24f - 90f - 8f - PublishBtnW,
                -ph + BottomMargin + ButtonH, PublishBtnW, ButtonH, ReloadDicts);
            UICore.MakeButton(panel.transform, "点赞支持", pw - 24f - 90f - 8f - PublishBtnW - 8f - PublishBtnW,
                -ph + BottomMargin + ButtonH, PublishBtnW, ButtonH, OpenPublishSite);

            // Opening always starts on the first tab, which also records the active count that
            // Update compares against.
            ShowTab(Tab.Localized);
        }

        void BuildTabs(Transform parent)
        {
            string[] names = { "已汉化 MOD", "未生效", "请求汉化", "支持打赏" };
            _tabs     = new Button[names.Length];
            _tabTexts = new Text[names.Length];

            // 页签宽：按最长文字估宽加内边距，不小于 TabMinW
            float tabW = TabMinW;
            // Example at size 16: 已汉化 MOD has three CJK characters at 1 and four others, space
            // included, at 0.55, giving 5.2 × 16 = 83.2, plus 36 padding = 119.2, which beats 104
            // and the other labels, so all four tabs are 119.2 wide.
            foreach (string n in names)
                tabW = Mathf.Max(tabW, MeasureTextWidth(n, TabFontSize) + TabPadX);

            float y = TabTop;
            for (int i = 0; i < names.Length; i++)
            {
                // A per-iteration copy is needed because the lambda would otherwise capture the
                // shared loop variable and every tab would receive its final value of 4.
                int idx = i;
                var bg = UICore.Box(parent, "Tab" + i, UICore.TabOffColor);
                UICore.Place(UICore.Rect(bg.gameObject), TabLeft, y, tabW, TabH);
                var btn = bg.gameObject.AddComponent<Button>();
                btn.targetGraphic = bg;
                // The array index doubles as the Tab value, so names must stay in the same order
                // as the enum.
                btn.onClick.AddListener(() => ShowTab((Tab)idx));
                _tabs[i] = btn;

                var txt = UICore.Label(bg.transform, "Text", names[i], TabFontSize,
                                       UICore.GrayText, TextAnchor.MiddleLeft);
                UICore.Place(UICore.Rect(txt.gameObject), 14f, 1, tabW - 18f, TabH - 2f);
                _tabTexts[i] = txt;

                y -= TabH + TabGap;
            }
        }

        /// <summary>文字宽度估算（CJK 字符按 1 个字号宽，其余按 0.55 个字号宽）。</summary>
        static float MeasureTextWidth(string text, int fontSize)
        {
            if (string.IsNullOrEmpty(text)) return 0f;
            float w = 0f;
            foreach (char c in text)
                w += c >= 0x2E80 ? 1f : 0.55f;
            return w * fontSize;
        }

        void ShowTab(Tab tab)
        {
            _current = tab;
            // Recording the count here stops Update from rebuilding every frame; it only calls
            // back in when the count moves away from this value.
            _shownActive = LocEngine.ActiveCount;

            for (int i = 0; i < _tabs.Length; i++)
            {
                bool on = (int)tab == i;
                _tabs[i].GetComponent<Image>().color = on ? UICore.TabOnColor : UICore.TabOffColor;
                _tabTexts[i].color = on ? UICore.AccentColor : UICore.GrayText;
            }

            // The old scroller is removed and a new one made each time, so each tab builder starts
            // from an empty list.
            UICore.ClearChildren(_content);
            RectTransform scroller = UICore.MakeScroll(_content, "Scroller");

            switch (tab)
            {
                case Tab.Localized: PanelTabs.BuildLocalized(scroller); break;
                case Tab.Inactive:  PanelTabs.BuildInactive(scroller);  break;
                case Tab.Request:   PanelTabs.BuildRequest(scroller);   break;
                case Tab.Donate:    PanelTabs.BuildDonate(scroller);    break;
            }
        }

        void ReloadDicts()
        {
            // Dictionaries are reloaded first, then the visible tab is rebuilt and the static list
            // asked to rebuild, so both read the new data.
            LocEngine.Reload();
            ShowTab(_current);
            CmStaticLocalizer.ForceListRebuild();
            if (_title != null)
            {
                _title.text = $"已重载 {LocEngine.DictCount} 份词典 / {LocEngine.EntryCount} 条译文";
                // The message stays for 2.5 seconds of real time; realtimeSinceStartup keeps
                // counting while the game is paused or time-scaled, and Update restores the title.
                _restoreTitleAt = Time.realtimeSinceStartup + 2.5f;
            }
            ValheimCNPlugin.Log($"手动重载词典：{LocEngine.DictCount} 份，条目 {LocEngine.EntryCount} 条。");
        }

        private void OpenPublishSite()
        {
            // Errors from OpenURL are caught, so a failure only changes the title message, which
            // then stays for 4 seconds instead of 2.5.
            try
            {
                Application.OpenURL(PublishUrl);
                ValheimCNPlugin.Log("打开发布页：" + PublishUrl);
                if (_title != null) { _title.text = "已在浏览器打开发布页"; _restoreTitleAt = Time.realtimeSinceStartup + 2.5f; }
            }
            catch (Exception e)
            {
                ValheimCNPlugin.Log("[ValheimCN] 打开发布页失败：" + e.Message);
                if (_title != null) { _title.text = "打开发布页失败，请手动访问 thunderstore.io"; _restoreTitleAt = Time.realtimeSinceStartup + 4f; }
            }
        }

        // ---- 生命周期 ----

        int _shownActive = -1;

        void Update()
        {
            // Destroy is deferred to the end of the frame, so the rest of this Update still runs
            // once after Escape.
            if (Input.GetKeyDown(KeyCode.Escape)) Close();

            // 已生效 MOD 数变化时自动刷新列表
            if ((_current == Tab.Localized || _current == Tab.Inactive)
                && LocEngine.ActiveCount != _shownActive)
                ShowTab(_current);

            // Zero means no restore is pending; it is reset before restoring so the title is
            // written only once.
            if (_restoreTitleAt > 0f && Time.realtimeSinceStartup >= _restoreTitleAt)
            {
                _restoreTitleAt = 0f;
                if (_title != null) _title.text = TitleText;
            }
        }

        void OnDestroy()
        {
            // Instance is cleared only when it is this panel, leaving a newer panel's reference
            // intact.
            Opened   = false;
            if (Instance == this) Instance = null;
        }

        /// <summary>面板当前是否打开。</summary>
        internal static bool IsOpen { get { return Opened; } }

        /// <summary>打开面板（若已打开则忽略；供按钮点击使用）。</summary>
        internal static void OpenOn(GameObject context) { Open(); }

        /// <summary>切换面板开关（供按钮点击使用）。</summary>
        internal static void ToggleOn(GameObject context) { if (Opened) Close(); else Open(); }
    }

    /// <summary>「主菜单显示汉化按钮」开启时，在游戏主菜单底部加「英灵汉化」按钮，点击开关面板。</summary>
    [HarmonyPatch(typeof(FejdStartup), "Start")]
    internal static class MainMenuButtonPatch
    {
        /// <summary>
        /// Adds nothing when the config entry is unbound or off, or when the menu object is absent.
        /// </summary>
        static void Postfix(FejdStartup __instance)
        {
            if (ValheimCNPlugin.CfgShowPanelButton == null || !ValheimCNPlugin.CfgShowPanelButton.Value || __instance.m_mainMenu == null) return;
            // ToggleOn does not use the object it is given.
            Button b = UICore.MakeButton(__instance.m_mainMenu.transform, "英灵汉化", -80f, 60f, 160f, 40f, () => CNPanel.ToggleOn(__instance.gameObject));
            // Place anchors top-left; the button sits centred at the menu's bottom instead.
            RectTransform rt = UICore.Rect(b.gameObject);
            // Both anchors share one point, so the button keeps its size and follows the menu's
            // bottom centre when the menu resizes.
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f);
        }
    }
}
