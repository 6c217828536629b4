/*
 * Fills four pages of the localization panel: installed dictionaries, dictionaries not in effect,
 * a donation page with two QR codes, and a list of loaded plugins that no dictionary covers, where
 * the player can request a translation. Each Build method takes the scroll content RectTransform
 * and places labels and rows through UICore at y offsets that grow more negative going down. It
 * then calls SetContentHeight with the lowest y so the scroll area fits. Dictionary data comes
 * from LocEngine, and the request page reads the Chainloader plugin list and a saved set of
 * requested keys, loaded on first use. QR images come from embedded resources or the dictionary
 * folder and are decoded by a Unity LoadImage found through reflection, with System.Drawing as the
 * fallback.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Color = UnityEngine.Color;
using Image = UnityEngine.UI.Image;

namespace ValheimCN
{
    // 汉化面板的四个页面里容纳多行内容的部分：汉化清单 / 未生效 / 捐赠 / 请求汉化。
    //
    // 和 UICore 的分工：UICore 只管画零件和布局，本文件管往零件里填什么数据。
    internal static class PanelTabs
    {


        // ---------------------------------------------------------------
        // 列表行的基本参数。统一成常量，改一处全换。
        // ---------------------------------------------------------------
        private const float RowH = 36f;          // 每行高度
        /// <summary>
        /// Rows stack at a stride of RowH + Gap = 39, so with RowTop 33, row i starts at y = -33 -
        /// 39·i; the third row (i = 2) runs from -111 to -147.
        /// </summary>
        private const float Gap = 3f;            // 行与行之间的空隙
        private const float RowTop = 33f;        // 首行距内容顶端的距离

        // 请求汉化用的收集表地址。
        // 用户点按钮 → 自动复制 MOD 名到剪贴板 → 打开这张表 → 网页端粘贴并提交。
        private const string RequestFormUrl = "https://docs.qq.com/form/page/REQUEST_FORM_ID";

        // 已请求过的 MOD（guid 优先，退化到显示名）。持久化在词典目录的 requested.txt，
        // 重启游戏不丢。用于「请求」按钮的已请求禁用态与去重。
        private static HashSet<string> _requested;

        // 收款二维码文件名：优先读 DLL 内嵌资源 ValheimCN.Resources.<名>.png，
        // 没有再退回词典目录下的同名文件。
        private const string DonateAlipayFile = "alipay.png";
        /// <summary>
        /// These names also serve as resource keys: the extension is stripped and ".png" added
        /// again, while the file fallback uses the name exactly as given.
        /// </summary>
        private const string DonateWechatFile = "wechat.png";

        // -- Unity 图片解码相关（按需懒加载 + 反射查找）----------------
        private static MethodInfo _unityLoadImage;     // ImageConversion.LoadImage(Texture2D,byte[])
        /// <summary>
        /// Set on the first lookup whether or not a method was found, so a missing decoder is
        /// searched for only once for the life of the process, and later calls return the cached
        /// null.
        /// </summary>
        private static bool _unityLoadImageSearched;   // 只查一次

        // 内容宽度。
        private static float W(RectTransform content)
        {
            // Depends on layout having already run; a zero rect width here makes every element
            // placed with it zero wide.
            return content.rect.width;
        }

        // 视口高度（scroll mask 的实际高度）；父节点不可用或过小时用保底值。
        private static float ViewportH(RectTransform content)
        {
            // Any exception while reading the parent, and any parent 200 or less tall, falls
            // through to the fixed 456: a mask of 180 yields 456, while a mask of 520 yields 520.
            try
            {
                var mask = content.parent as RectTransform;
                if (mask != null && mask.rect.height > 200f) return mask.rect.height;
            }
            catch (Exception) { }
            return 456f;                           // 保底：正常面板模式下视口高
        }

        // 按内容上限把 content 高度设回去；滚动条会自动判定要不要显示。
        // bottomY：内容最低点的坐标（负数表示在锚点下方）；pad：底部留白。
        private static void SetContentHeight(RectTransform content, float bottomY, float pad)
        {
            // bottomY is negative below the anchor, so negating it gives the distance down to the
            // lowest element; bottomY -170 with pad 8 gives a height of 178.
            float need = -bottomY + pad;
            // A bottomY above the anchor would give a negative height, so it is clamped to zero;
            // only the height changes, and the sizeDelta width is kept.
            if (need < 0f) need = 0f;
            content.sizeDelta = new Vector2(content.sizeDelta.x, need);
        }

        // ---------------------------------------------------------------
        // 「汉化清单」：已装词典按 MOD 一行列出来。
        // ---------------------------------------------------------------
        internal static void BuildLocalized(RectTransform content)
        {
            var dicts = LocEngine.Dictionaries;
            // This groups as dicts == null || (Count == 0 && PendingDictCount == 0): with no
            // loaded dictionaries but some still waiting for their plugin, the page is still
            // drawn, with no rows and the hidden-count hint.
            if (dicts == null || dicts.Count == 0 && LocEngine.PendingDictCount == 0)
            {
                EmptyHint(content, "还没有安装任何汉化词典。", "把词典 JSON 放进 BepInEx/config/ValheimCN/ 后重启游戏。");
                // -170 is the bottom of EmptyHint's subtitle (-130 minus its height of 40), so the
                // content just covers the hint plus 8 of padding.
                SetContentHeight(content, -170f, 8f);
                return;
            }

            float w = W(content);

            // Starts from the dictionaries not yet read because their plugin has not loaded; the
            // loop below adds each loaded but inactive one, so the hint counts both kinds.
            int hidden = LocEngine.PendingDictCount; // 没生效的词典数（含待其 MOD 加载的），底部提示里提一句
            var shown = new List<ModDictionary>();
            for (int i = 0; i < dicts.Count; i++)
            {
                if (dicts[i].Active) shown.Add(dicts[i]);
                else hidden++;
            }

            // 词条总数：顶部摘要栏用。
            int entryCount = 0, cfgCount = 0;
            for (int i = 0; i < shown.Count; i++)
            {
                // Loading tips are not part of this total; the rows show them as a separate
                // figure.
                entryCount += shown[i].Regexes.Count + shown[i].GlobalExact.Count
                              + shown[i].GlobalRegexes.Count + shown[i].GlobalAnchors.Count
                              + shown[i].DeclaredTokens.Count;
                cfgCount += shown[i].ConfigSections.Count + shown[i].ConfigNames.Count
                            + shown[i].ConfigDescriptions.Count + shown[i].ConfigValues.Count;
            }

            // 顶部摘要栏：告诉玩家「有几个 MOD 生效了」。
            var summaryTxt = UICore.Label(content, "Summary",
                string.Format("已生效 {0} 个 MOD，共 {1} 条词条、{2} 条配置。",
                    shown.Count, entryCount, cfgCount),
                14, UICore.GrayText, TextAnchor.MiddleLeft);
            // The summary occupies 0 to -22; the first row starts at -RowTop, which leaves 11 of
            // space beneath it.
            UICore.Place(UICore.Rect(summaryTxt.gameObject), 0f, 0f, w, 22f);

            float y = -RowTop;                       // 第一行的顶端坐标（负数往下走）

            for (int i = 0; i < shown.Count; i++)
            {
                // Odd indices get the alternate background, so the colours alternate, starting
                // with the plain row colour at the top.
                BuildDictRow(content, shown[i], y, (i % 2) == 1);
                y -= (RowH + Gap);
            }
            // After the loop, y is one stride past the last row; adding Gap back leaves y at that
            // row's bottom edge, so three rows give -33 - 3·39 + 3 = -147.
            y += Gap;                                // 末行不额外留缝

            // 提示区：先收集本面板能判定的两类提示，再一起渲染。
            var mismatches = new List<string>();     // MOD 出了新版、可能有没汉化到的
            for (int i = 0; i < shown.Count; i++)
            {
                if (!string.IsNullOrEmpty(shown[i].MismatchNote))
                    mismatches.Add(RowNameOf(shown[i]));
            }

            string hint = null;
            if (hidden > 0)
                hint = string.Format("另有 {0} 份词典未生效（未订阅对应的原版 MOD），见「未生效」页。", hidden);
            if (mismatches.Count > 0)
            {
                // Up to three names are joined with the Chinese enumeration comma; four or more
                // collapse to the first name plus the total, so five mismatches show the first
                // name and a count of 5.
                string names = mismatches.Count <= 3
                    ? string.Join("、", mismatches.ToArray())
                    : (mismatches[0] + string.Format(" 等 {0} 个 MOD", mismatches.Count));
                string msg = names + " 出了新版本。已汉化的文字照常生效；如发现未翻译的文案，请到「请求汉化」页提交反馈。";
                // When both hints apply, they share one paragraph: the inactive-count line first,
                // then the new-version line after a newline.
                hint = (hint == null ? "" : hint + "\n") + "「MOD 有新版」：" + msg;
            }

            float noteH = 0f;
            if (hint != null)
            {
                // 58 leaves room for the longer wrapped new-version text, while a lone
                // inactive-count line fits in 30; the warning colour applies whenever any mismatch
                // text is present, even though the inactive line comes first.
                noteH = mismatches.Count > 0 ? 58f : 30f;
                var txt = UICore.Paragraph(content, "Note", hint, 12,
                    mismatches.Count > 0 ? UICore.WarnColor : UICore.DimText, TextAnchor.UpperLeft);
                UICore.Place(UICore.Rect(txt.gameObject), 0f, y - 6f, w, noteH);
            }

            // With no hint, noteH is 0 and the content ends 6 below the last row plus 8 of
            // padding; with three rows and a note 30 high, the bottom is -183 and the height is
            // 191.
            SetContentHeight(content, y - 6f - noteH, 8f);
        }

        // 行标题：有显示名就用显示名，否则退化到目标名 / 文件名。
        private static string RowNameOf(ModDictionary d)
        {
            // The fallback order is display name, then target name, then file name without
            // extension; placeholder entries built from pending file bases carry only TargetName,
            // so that is what they show.
            if (!string.IsNullOrEmpty(d.DisplayName)) return d.DisplayName;
            if (!string.IsNullOrEmpty(d.TargetName)) return d.TargetName;
            return Path.GetFileNameWithoutExtension(d.FilePath);
        }

        // 渲染一行词典：左侧色条表示状态，右侧是词条统计。
        private static void BuildDictRow(RectTransform content, ModDictionary d, float y, bool alt)
        {
            var row = UICore.MakeRowStretch(content, "Row", y, RowH, alt ? UICore.RowAltColor : UICore.RowColor);

            // 已生效但 MOD 出了新版 → 用警示色覆盖。
            bool mismatch = d.Active && !string.IsNullOrEmpty(d.MismatchNote);

            // 左侧状态条：4px 宽，绿=生效 / 灰=未生效 / 橙=有新版。
            var bar = UICore.Box(row.transform, "Bar",
                d.Active ? (mismatch ? UICore.WarnColor : UICore.OkColor) : UICore.DimText);
            // The bar colour uses the same three-way choice as the status text: warning if active
            // with a mismatch note, OK if active, dim otherwise.
            UICore.Place(UICore.Rect(bar.gameObject), 0f, 0f, 4f, RowH);

            // 左侧 MOD 名称（吃满到版本号之前的空间）。
            string name = RowNameOf(d);
            var nameTxt = UICore.LabelFit(row.transform, "Name", name, 15, 11, UICore.TextColor, TextAnchor.MiddleLeft);
            // The right inset 432 + 70 + 12 = 514 keeps the name clear of the version column and
            // everything to its right; LabelFit may shrink the font from 15 down to 11 for long
            // names.
            UICore.PlaceFill(UICore.Rect(nameTxt.gameObject), 12f, VerX + VerW + RightPad, 0f, RowH);

            // 目标版本号 v1.0.0（灰色小字）。
            string ver = string.IsNullOrEmpty(d.TargetVersion) ? "" : ("v" + d.TargetVersion);
            // An empty TargetVersion gives an empty label rather than a bare "v".
            var verTxt = UICore.Label(row.transform, "Ver", ver, 12, UICore.DimText, TextAnchor.MiddleLeft);
            UICore.PlaceRight(UICore.Rect(verTxt.gameObject), VerX, 0f, VerW, RowH);

            // 词条统计。
            int entries = d.GlobalExact.Count + d.GlobalAnchors.Count + d.DeclaredTokens.Count;
            // Counts are split by kind: plain entries (exact, anchors, declared tokens), regex
            // templates, config texts and loading tips; each kind with zero is left out, and a
            // dictionary with none of them gets an empty stats label.
            int patterns = d.Regexes.Count + d.GlobalRegexes.Count;
            int cfgN = d.ConfigSections.Count + d.ConfigNames.Count + d.ConfigDescriptions.Count + d.ConfigValues.Count;
            int loading = d.LoadingTips.Count;

            var parts = new List<string>();
            if (entries > 0) parts.Add(string.Format("词条 {0}", entries));
            if (patterns > 0) parts.Add(string.Format("模板 {0}", patterns));
            if (cfgN > 0) parts.Add(string.Format("配置说明 {0}", cfgN));
            if (loading > 0) parts.Add(string.Format("加载提示 {0}", loading));
            // Joined with " · "; for example, 40 entries and 2 templates give "词条 40 · 模板 2".
            string statText = string.Join(" · ", parts.ToArray());

            var stat = UICore.Label(row.transform, "Count", statText, 12, UICore.GrayText, TextAnchor.MiddleLeft);
            // The stats label sits StatX from the right edge and is StatW wide, so the
            // status column width (StatusW + RightPad = 116) must stay under StatX.
            UICore.PlaceRight(UICore.Rect(stat.gameObject), StatX, 0f, StatW, RowH);

            // 右侧状态文字。
            string status;
            if (d.Active) status = mismatch ? "已生效·有新版" : "已生效";
            else status = "未生效";
            var stTxt = UICore.Label(row.transform, "Status", status, 13,
                d.Active ? (mismatch ? UICore.WarnColor : UICore.OkColor) : UICore.DimText,
                TextAnchor.MiddleRight);
            // The status text is right-aligned in a column 104 wide that ends RightPad from the
            // row's right edge.
            UICore.PlaceRight(UICore.Rect(stTxt.gameObject), RightPad, 0f, StatusW, RowH);
        }

        // 行参数常量——改这里等于整列跟着走。
        private const float StatX = 124f;
        private const float StatusW = 104f;
        private const float RightPad = 12f;
        private const float StatW = 300f;
        private const float VerW = 70f;
        private const float VerX = 432f;

        // ---------------------------------------------------------------
        // 「未生效」：源 MOD 没订阅/没安装，词典不起作用。
        // ---------------------------------------------------------------
        internal static void BuildInactive(RectTransform content)
        {
            // Collects the loaded dictionaries whose Active is false; a null dictionary list just
            // contributes nothing here.
            var dicts = LocEngine.Dictionaries;
            var inactive = new List<ModDictionary>();
            if (dicts != null)
            {
                for (int i = 0; i < dicts.Count; i++)
                    if (!dicts[i].Active) inactive.Add(dicts[i]);
            }
            // 待其 MOD 加载的词典没有读过，只知道文件基名。
            foreach (string b in LocEngine.PendingDictBases) inactive.Add(new ModDictionary { TargetName = b });

            // Pending file bases were appended as placeholder dictionaries holding only
            // TargetName, so the empty state appears only when nothing is inactive and nothing is
            // pending, and the summary count includes both kinds.
            if (inactive.Count == 0)
            {
                EmptyHint(content, "所有词典均已生效。", "未启用源 MOD（未订阅或未安装）的词典才会显示在这里。");
                // Uses the same -170 bottom as the installed page's empty state.
                SetContentHeight(content, -170f, 8f);
                return;
            }

            float w = W(content);

            // 摘要 + 说明。
            var summary = UICore.Label(content, "Summary",
                string.Format("未生效 {0} 份词典。", inactive.Count),
                14, UICore.GrayText, TextAnchor.MiddleLeft);
            UICore.Place(UICore.Rect(summary.gameObject), 0f, 0f, w, 22f);

            var explain = UICore.Paragraph(content, "Explain",
                "这些词典对应的原版 MOD 未订阅（或未安装、加载失败），当前不起作用。\n"
                + "词典会自动跳过、不会出错；订阅/安装原版 MOD 后重启游戏，会自动转为已生效。",
                12, UICore.DimText, TextAnchor.UpperLeft);
            // The explanation spans -26 to -66; rows starting at -77 leave 11 below it, the same
            // spacing as between the summary and the first row on the installed page.
            UICore.Place(UICore.Rect(explain.gameObject), 0f, -26f, w, 40f);

            // 每份未生效词典一行。
            float y = -77f;
            for (int i = 0; i < inactive.Count; i++)
            {
                // Reuses the installed-page row renderer, so these rows get the dim bar and the
                // inactive status text.
                BuildDictRow(content, inactive[i], y, (i % 2) == 1);
                y -= (RowH + Gap);
            }
            // Applies the same end-of-list correction as the installed page: two rows end at -77 -
            // 78 + 3 = -152, and the content height becomes 152 + 6 + 8 = 166.
            y += Gap;
            SetContentHeight(content, y - 6f, 8f);
        }

        // 「请求汉化」去重集合：从持久化文件填充（首次调用时做）。
        private static void EnsureRequested()
        {
            // The set is created before the file is read, so after a failed read it stays empty
            // for the rest of the process and the file is not read again.
            if (_requested != null) return;
            // Keys compare case-insensitively, so a GUID saved in different casing counts as the
            // same request.
            _requested = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (File.Exists(RequestedFile))
                {
                    foreach (var ln in File.ReadAllLines(RequestedFile))
                    {
                        // Each line is trimmed and blank lines are skipped; duplicate lines
                        // collapse into one set entry.
                        var t = ln.Trim();
                        if (t.Length > 0) _requested.Add(t);
                    }
                }
            }
            catch { }
        }

        // 去重键：guid 优先，没有就用显示名（与 MarkRequested 保持一致）。
        private static string ReqKey(string guid, string name)
        {
            // Both lookup and recording go through this key, so a button's disabled state matches
            // what was written to the file.
            return string.IsNullOrEmpty(guid) ? name : guid;
        }

        private static bool HasRequested(string guid, string name)
        {
            EnsureRequested();
            return _requested.Contains(ReqKey(guid, name));
        }

        // 记一笔「请求过」：去重（已有则不再追）+ 追加到持久化文件。
        private static void MarkRequested(string guid, string name)
        {
            // Loads the set first, so a key already present in the file counts as requested and is
            // not written again; the file gains one line per new key.
            EnsureRequested();
            string key = ReqKey(guid, name);
            if (_requested.Contains(key)) return;            // 重复点不追
            _requested.Add(key);
            // The set is updated before the write, so a failed append still disables the request
            // for this run, but it is not remembered after a restart.
            try { File.AppendAllText(RequestedFile, key + "\n"); }
            catch { }
        }

        // ---------------------------------------------------------------
        // 「请求汉化」：列出「已加载但没有词典覆盖」的插件，点「请求」按钮 → 自动复制 MOD 名到剪贴板
        // + 打开收集表 → 用户到网页粘贴提交。
        // ---------------------------------------------------------------
        internal static void BuildRequest(RectTransform content)
        {
            // The layout runs top-down: intro from 0 to -40, the status line at -42, the heading
            // at -70, and the rows or the empty notice from -100.
            float w = W(content);

            var intro = UICore.Paragraph(content, "Intro",
                "以下 MOD 已经加载，但还没有对应的汉化词典。点右侧「请求」按钮，会自动复制 MOD 名并打开收集表，"
                + "回到网页粘贴到第 1 题提交即可。",
                14, UICore.GrayText, TextAnchor.UpperLeft);
            UICore.Place(UICore.Rect(intro.gameObject), 0f, 0f, w, 40f);

            // 状态行：点「请求」后在这里显示已打开收集表的提示。
            var status = UICore.Label(content, "Status",
                "提示：若网页没自动填，复制名称后按 Ctrl+V 即可；「选其他」里才能输入。",
                13, UICore.OkColor, TextAnchor.MiddleLeft);
            // Every row's click handler captures this one label, which is overwritten with the
            // name of the most recent request.
            UICore.Place(UICore.Rect(status.gameObject), 0f, -42f, w, 20f);

            // Rebuilt each time the page is built, sorted by name, and already filtered of library
            // and covered plugins.
            var pending = GetPendingMods();

            var head = UICore.Label(content, "Head",
                string.Format("待汉化名单（{0}）", pending.Count),
                15, UICore.AccentColor, TextAnchor.MiddleLeft);
            UICore.Place(UICore.Rect(head.gameObject), 0f, -70f, w, 24f);

            if (pending.Count == 0)
            {
                var none = UICore.Paragraph(content, "None",
                    "当前加载的 MOD 都已有汉化，暂时没有待办项。",
                    13, UICore.OkColor, TextAnchor.UpperLeft);
                UICore.Place(UICore.Rect(none.gameObject), 0f, -100f, w, 28f);
                // The empty notice spans -100 to -128, giving a content height of 136.
                SetContentHeight(content, -128f, 8f);
                return;
            }

            float y = -100f;
            const float rowStride = RowH + Gap;
            const float ReqW = 64f;
            for (int i = 0; i < pending.Count; i++)
            {
                var mod = pending[i];
                // Row i's top is -100 - 39·i, so the second row starts at -139.
                float rowY = y - i * rowStride;

                var row = UICore.MakeRowStretch(content, "Row" + i,
                    rowY, RowH, (i % 2) == 1 ? UICore.RowAltColor : UICore.RowColor);

                // 左侧 MOD 名（吃满到请求按钮之前的空间）。
                var nameTxt = UICore.LabelFit(row.transform, "Name", mod.Name,
                    14, 11, UICore.TextColor, TextAnchor.MiddleLeft);
                // The name leaves 88 on the right: 64 for the button plus 24 of margin around it.
                UICore.PlaceFill(UICore.Rect(nameTxt.gameObject), 12f, ReqW + 24f, 0f, RowH);

                // 「请求」按钮：点击 → 复制 MOD 名 + 打开收集表 + 记「已请求过」 + 置禁用态。
                string gid = mod.Guid;
                // These locals are declared inside the loop body, so each lambda captures its own
                // row's GUID and name rather than the last iteration's values.
                string gname = mod.Name;
                // Checked per row when the page is built; a button clicked earlier in this run is
                // drawn disabled with the "已请求" label the next time the page is built.
                bool alreadyReq = HasRequested(gid, gname);
                string reqTag = alreadyReq ? "已请求" : "请求";
                // Created without a callback; a listener is attached below only for rows not yet
                // requested.
                var reqBtn = UICore.MakeButton(row.transform, reqTag, 0f, 4f, ReqW, 28f, null);
                // The offset -(36 - 28)/2 = -4 centres the button 28 high in the row 36 high, 8 in
                // from the right edge.
                UICore.PlaceRight(UICore.Rect(reqBtn.gameObject), 8f, -(RowH - 28f) * 0.5f, ReqW, 28f);
                if (alreadyReq)
                {
                    reqBtn.interactable = false;            // 已请求过 → 禁用同一把按钮
                }
                else
                {
                    // The click passes the shared status label and this row's own button, so only
                    // that button gets disabled.
                    reqBtn.onClick.AddListener(() => RecordRequest(gid, gname, status, reqBtn));
                }
            }

            // The bottom of the last row; with two rows, -100 - 39 - 36 = -175.
            float lastY = y - (pending.Count - 1) * rowStride - RowH;

            var tip = UICore.Paragraph(content, "Tip",
                "已请求的 MOD 会保持「已请求」禁用态，不重复计数；想重新提交可删掉 config/ValheimCN/requested.txt。",
                12, UICore.DimText, TextAnchor.UpperLeft);
            UICore.Place(UICore.Rect(tip.gameObject), 0f, lastY - 12f, w, 30f);

            // The tip sits 12 below the last row and is 30 high; for two rows the bottom is -217
            // and the content height is 225.
            SetContentHeight(content, lastY - 12f - 30f, 8f);
        }

        // 点「请求」：复制 MOD 名到剪贴板 → 打开收集表 → 禁用按钮（防重复）。
        private static void RecordRequest(string guid, string name, Text hint, Button btn)
        {
            // 剪贴板带上 GUID，便于区分同名 MOD。
            var clip = string.IsNullOrEmpty(guid) ? name : (name + " (" + guid + ")");
            // The GUID is appended in parentheses when one exists, so name "Foo" with GUID "x.y"
            // copies "Foo (x.y)"; a clipboard failure is ignored and the form still opens.
            try { GUIUtility.systemCopyBuffer = clip; } catch { }

            // 打开收集表；地址里的 {mod} / {guid} 占位符换成转义后的名称与 GUID。
            Application.OpenURL(RequestFormUrl
                .Replace("{mod}", Uri.EscapeDataString(name ?? ""))
                .Replace("{guid}", Uri.EscapeDataString(guid ?? "")));

            // The status label is optional; with null, only the clipboard, form, record and button
            // steps run.
            if (hint != null)
            {
                hint.text = "已打开收集表：" + name + "（名称已复制，去网页 Ctrl+V 粘贴到第 1 题后提交）";
            }
            // Recorded after the form opens, using the GUID when present, which matches what
            // HasRequested checks at the next build.
            MarkRequested(guid, name);      // 去重 + 持久化（guid 优先，退化名兜底）
            SetRequested(btn);              // 按钮 → 「已请求」并禁用
        }

        // 把请求按钮切成禁用态（换文案 + 不可点击）。
        private static void SetRequested(Button btn)
        {
            if (btn == null) return;
            // The label is the first child Text of the button; without one, the caption stays as
            // it was but the button is still disabled.
            var t = btn.GetComponentInChildren<Text>();
            if (t != null) t.text = "已请求";
            btn.interactable = false;
        }

        // 收集这次该上列表的 MOD：已加载、不是库类插件、也没被任何词典覆盖的插件。
        private static List<(string Guid, string Name)> GetPendingMods()
        {
            // 已被词典覆盖的 MOD（guid + 目标名都并进，命中更宽）
            var covered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Every dictionary counts here, active or not, so a plugin whose dictionary is
            // inactive is still left out of the request list.
            var dicts = LocEngine.Dictionaries;
            if (dicts != null)
            {
                for (int i = 0; i < dicts.Count; i++)
                {
                    // Target GUIDs and target names share one case-insensitive set, so a plugin
                    // counts as covered when either its GUID or its metadata name matches any of
                    // them.
                    for (int j = 0; j < dicts[i].TargetGuids.Length; j++)
                        covered.Add(dicts[i].TargetGuids[j]);
                    if (!string.IsNullOrEmpty(dicts[i].TargetName)) covered.Add(dicts[i].TargetName);
                }
            }

            var list = new List<(string Guid, string Name)>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // The key is the plugin GUID; null infos, listed library GUIDs and covered plugins
                // are skipped, and an exception during enumeration ends the scan, keeping what was
                // collected so far.
                foreach (var kv in Chainloader.PluginInfos)
                {
                    var info = kv.Value;
                    if (info == null) continue;
                    if (LibraryGuids.Contains(kv.Key)) continue;
                    if (covered.Contains(kv.Key)) continue;
                    if (covered.Contains(info.Metadata?.Name ?? "")) continue;

                    string disp = info.Metadata?.Name;
                    // A plugin without a metadata name is listed under its GUID.
                    if (string.IsNullOrEmpty(disp)) disp = kv.Key;
                    // Deduplicates by display name, ignoring case: a second plugin with the same
                    // name is dropped, and its GUID never reaches a button.
                    if (seen.Add(disp)) list.Add((kv.Key, disp));
                }
            }
            catch (Exception) { }

            // 按名字排序，列表稳定（不随插件顺序抖动）
            list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            // Sorting by name, ignoring case, makes the order independent of plugin load order.
            return list;
        }

        // ---------------------------------------------------------------
        // 「捐赠」：介绍 + 两张二维码 + 细则。
        // ---------------------------------------------------------------
        internal static void BuildDonate(RectTransform content)
        {
            // The layout works upward from the viewport bottom: the notes are pinned near the
            // bottom first, then the intro and QR block are centred in the space above them.
            float w = W(content);

            const float qrSize = 200f;       // 二维码边长
            const float capH = 20f;          // 标题行高
            const float qrGap = 56f;         // 两码之间的横向空隙
            // Two codes of 200 and the gap of 56 make a pair 456 wide.
            const float pairWidth = qrSize * 2f + qrGap;
            float viewH = ViewportH(content);

            // 摘要区：三行文字居中排。
            var intro1 = UICore.Paragraph(content, "Intro1", "AI 打底，人工细修。逐条对齐官方译名，手动重写生硬机翻。",
                16, UICore.TextColor, TextAnchor.UpperCenter);
            var intro2 = UICore.Paragraph(content, "Intro2", "省下的是敲键盘的力气，省不下逐句推敲的功夫。",
                16, UICore.GrayText, TextAnchor.UpperCenter);
            var intro3 = UICore.Paragraph(content, "Intro3", "汉化永远免费，如果觉得好用，欢迎扫码请我们喝杯咖啡就好。",
                16, UICore.TextColor, TextAnchor.UpperCenter);

            // 底部细则：贴着窗口底边排。位置先算出来，摘要和二维码要排在它上面。
            var lines = new[]
            {
                "· 汉化只改显示文本，不改游戏逻辑，联机安全。",
                "· 遇到译文与游戏实际不符的地方，欢迎指出，会尽快修。",
                "· 原MOD的版权归原始作者所有，本MOD不包含、不修改、不转发任何原 MOD 的文件。",
            };
            // Three lines at a stride of 22: with viewH 456, the first line's top is -456 + 20 +
            // 44 + 8 = -384, and the last line (at -428, 20 high) ends at -448, 8 above the
            // viewport bottom.
            float notesTop = -viewH + 20f + (lines.Length - 1) * 22f + 8f;  // 第 1 行顶部坐标

            for (int i = 0; i < lines.Length; i++)
            {
                var ln = UICore.Label(content, "L" + i, lines[i],
                    12, UICore.GrayText, TextAnchor.MiddleLeft);
                UICore.Place(UICore.Rect(ln.gameObject), 0f, notesTop - i * 22f, w, 20f);
            }

            // 摘要 + 二维码作为一整块，垂直居中在 (窗口顶边, 细则上沿) 之间。
            float notesTopY = notesTop + 8f;                              // 细则区域上沿（0 = 窗口顶边）
            // For that viewport, notesTopY is -376: the top of the notes plus 8 of margin.
            const float introH = 84f;                                     // 摘要三行占高
            const float qrBlockH = 224f;                                  // 二维码 + 标题占高
            const float blockH = introH + 26f + qrBlockH;
            // Centring a block of height blockH between 0 and notesTopY puts its top at (notesTopY
            // + blockH)/2; with -376 and 334 that is -21, leaving 21 above the block and 21
            // between its bottom (-355) and the notes.
            float blockTop = (notesTopY + blockH) / 2f;

            UICore.Place(UICore.Rect(intro1.gameObject), 0f, blockTop, w, 24f);
            UICore.Place(UICore.Rect(intro2.gameObject), 0f, blockTop - 24f - 6f, w, 24f);
            // The intro lines sit at blockTop, then 30 and 60 below it, each 24 high, so the third
            // ends 84 below blockTop, matching introH.
            UICore.Place(UICore.Rect(intro3.gameObject), 0f, blockTop - 60f, w, 24f);

            // 26 of space follows the intro: with blockTop -21, the codes run from -131 to -331
            // and the captions end at -355, within qrBlockH of 224.
            float qrY = blockTop - introH - 26f;                          // 二维码顶端
            // A content width of 700 gives pairX 122; a width under 456 makes it negative, and the
            // pair overhangs the left edge.
            float pairX = (w - pairWidth) * 0.5f;                         // 两码横向组合整体居中

            BuildQrBox(content, "QrAlipay", DonateAlipayFile, pairX, qrY, qrSize, capH, "请喝咖啡（支付宝）");
            // The second box starts one code width plus the gap to the right; afterwards the
            // content height is set to exactly the viewport height with no padding, so the page
            // does not scroll.
            BuildQrBox(content, "QrWechat", DonateWechatFile, pairX + qrSize + qrGap, qrY, qrSize, capH, "生发水经费（微信）");

            // 内容高度等于视口高
            SetContentHeight(content, -viewH, 0f);
        }

        // 带描边的二维码盒子 + 底部标题。
        private static void BuildQrBox(RectTransform content, string name, string fileName,
                                       float x, float y, float size, float capH, string caption)
        {
            // 外层描边框
            var border = UICore.FramedPanel(content, name,
                new Color(1f, 1f, 1f, 0.06f), new Color(0.22f, 0.58f, 0.60f, 1f));
            // The frame is size × size at (x, y); the caption is a separate child of the content,
            // not of the frame.
            UICore.Place(UICore.Rect(border.gameObject), x, y, size, size);

            // A null sprite, from a missing file or both decoders failing, gets placeholder text
            // instead of an image.
            var sprite = LoadQrSprite(fileName);
            if (sprite != null)
            {
                var img = UICore.Make(border.transform, "Qr").AddComponent<Image>();
                img.sprite = sprite;
                img.preserveAspect = true;
                // An inset of 6 on every side keeps the frame's outline visible, and
                // preserveAspect fits a non-square image without stretching it.
                UICore.Stretch(UICore.Rect(img.gameObject), 6f, 6f, 6f, 6f);
            }
            else
            {
                // 没有二维码就放个占位文字，别让页面空一块。
                var ph = UICore.Paragraph(border.transform, "Placeholder", "二维码\n待放入",
                    13, UICore.DimText, TextAnchor.MiddleCenter);
                UICore.Stretch(UICore.Rect(ph.gameObject), 0f, 0f, 0f, 0f);
            }

            var cap = UICore.Label(content, name + "Cap", caption,
                12, UICore.GrayText, TextAnchor.MiddleCenter);
            // The caption sits 4 below the frame's bottom edge, with the same width and capH
            // height.
            UICore.Place(UICore.Rect(cap.gameObject), x, y - size - 4f, size, capH);
        }

        // 加载收款二维码：先查 DLL 内嵌资源（ValheimCN.Resources.<名>.png），
        // 没有再退回词典目录下的外置文件。解码顺序：
        // ImageConversion.LoadImage（Unity 反射，不依赖静态引用）→ System.Drawing 兜底。
        private static Sprite LoadQrSprite(string fileName)
        {
            // Exceptions that reach this catch, such as a failed file read, are logged with the
            // file name and become null; the decoders catch their own failures, which just lead on
            // to the next step.
            try
            {
                // 1) 优先：DLL 内嵌资源
                byte[] bytes = LoadEmbeddedResource(fileName);

                // 2) 兜底：词典目录下的外置文件
                if (bytes == null)
                {
                    // Only consulted when no embedded resource exists; the file must sit directly
                    // in the dictionary folder.
                    string path = System.IO.Path.Combine(LocEngine.DictDir, fileName);
                    if (!System.IO.File.Exists(path)) return null;
                    bytes = System.IO.File.ReadAllBytes(path);
                }

                // 第一层：Unity 自带解码（ImageConversion.LoadImage），反射调用
                var loadImage = FindUnityLoadImage();
                if (loadImage != null)
                {
                    var tex = DecodeWithUnity(loadImage, bytes);
                    // A null texture from Unity decoding falls through to System.Drawing rather
                    // than returning.
                    if (tex != null) return ToSprite(tex);
                }

                // 第二层：System.Drawing 兜底
                var tex2 = DecodeWithSystemDrawing(bytes);
                // If both decoders return null, the result is null without a warning from this
                // method.
                if (tex2 != null) return ToSprite(tex2);

                return null;
            }
            catch (Exception ex)
            {
                ValheimCNPlugin.Warn("读取收款二维码失败（" + fileName + "）：" + ex.Message);
                return null;
            }
        }

        // 从 DLL 内嵌资源读取指定二维码文件的字节流。
        //
        // 资源清单名 = ValheimCN.Resources.<不带扩展名的文件名>.png。
        // 任何一步失败（资源未嵌入 / 取不到流）一律返回 null，不抛异常，交由调用方回退外置文件。
        private static byte[] LoadEmbeddedResource(string fileName)
        {
            try
            {
                // The given extension is replaced, so a name such as "x.jpg" would still look up
                // "ValheimCN.Resources.x.png".
                string resourceName = "ValheimCN.Resources." + Path.GetFileNameWithoutExtension(fileName) + ".png";

                using (Stream stream = typeof(PanelTabs).Assembly.GetManifestResourceStream(resourceName))
                {
                    // A null stream means no resource of that name is embedded.
                    if (stream == null) return null;

                    using (var ms = new MemoryStream())
                    {
                        // The whole stream is copied into memory because both decoders take a byte
                        // array.
                        stream.CopyTo(ms);
                        return ms.ToArray();
                    }
                }
            }
            catch
            {
                // Any failure is reported the same as "not embedded", so the caller goes on to the
                // file.
                return null;
            }
        }

        // 用 Sprite.Create 把 Texture2D 包成 Image 组件能用的 Sprite。
        private static Sprite ToSprite(Texture2D tex)
        {
            // The sprite covers the whole texture, with its pivot at the centre.
            return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
        }

        // 查找 Unity 图像解码方法 = ImageConversion.LoadImage(Texture2D, byte[])
        // 注意：ImageConversion 在独立的模块程序集（UnityEngine.ImageConversionModule）里，
        //       所以先按程序集限定名找，再扫描所有已加载程序集，最后尝试显式加载。
        private static MethodInfo FindUnityLoadImage()
        {
            // Returns whatever the first search found, including null.
            if (_unityLoadImageSearched) return _unityLoadImage;
            _unityLoadImageSearched = true;

            try
            {
                // Tries the assembly-qualified name first; throwOnError false gives null instead
                // of an exception when it can't be resolved that way.
                Type t = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule", false);
                if (t == null)
                {
                    // The fallback scan takes the first loaded assembly that defines the type
                    // name.
                    foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        t = asm.GetType("UnityEngine.ImageConversion", false);
                        if (t != null) break;
                    }
                }
                if (t == null)
                {
                    // As a last resort, the module assembly is loaded by simple name; a failure
                    // here is swallowed and leaves t null.
                    try { t = System.Reflection.Assembly.Load("UnityEngine.ImageConversionModule").GetType("UnityEngine.ImageConversion", false); } catch { }
                }
                if (t == null) return null;

                // 找 LoadImage(Texture2D, byte[])；兼容带/不带 markNonReadable 的两种签名
                foreach (var mi in t.GetMethods(BindingFlags.Public | BindingFlags.Static))
                {
                    // Accepts the first public static LoadImage whose first two parameters are
                    // Texture2D and byte[], whatever follows; DecodeWithUnity supplies a third
                    // argument when the signature has one.
                    if (mi.Name != "LoadImage") continue;
                    var ps = mi.GetParameters();
                    if (ps.Length >= 2 && ps[0].ParameterType == typeof(Texture2D) && ps[1].ParameterType == typeof(byte[]))
                    {
                        _unityLoadImage = mi;
                        break;
                    }
                }
            }
            catch { }

            // Null when the type or a matching overload was not found, or when an exception
            // occurred.
            return _unityLoadImage;
        }

        // 用 Unity Texture2D 解码图片。成功返回 Texture2D，失败返回 null（供回退到 System.Drawing）。
        private static Texture2D DecodeWithUnity(MethodInfo loadImage, byte[] bytes)
        {
            try
            {
                // Starts as a 2×2 placeholder, which a successful LoadImage resizes to the image's
                // dimensions.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                object[] args;
                var ps = loadImage.GetParameters();
                // With three or more parameters, false is passed as markNonReadable, which keeps
                // the texture readable.
                if (ps.Length >= 3)
                    args = new object[] { tex, bytes, false };   // LoadImage(tex, bytes, bool markNonReadable)
                else
                    args = new object[] { tex, bytes };          // LoadImage(tex, bytes)
                var result = loadImage.Invoke(null, args);
                // A false return means decoding failed; a result that isn't a bool skips this test
                // and relies on the size check that follows.
                if (result is bool ok && !ok) return null;
                // 解码失败时 Texture2D 保持 2x2；解码成功会被调整为实际尺寸
                if (tex.width <= 2 && tex.height <= 2) return null;
                // Reached only when the texture grew beyond 2×2 in some dimension; a real image of
                // 2×2 or smaller is therefore treated as a failure too.
                return tex;
            }
            catch (Exception ex)
            {
                // Exceptions, including ones from the invoked method wrapped by reflection, are
                // logged, and the caller falls back to System.Drawing.
                ValheimCNPlugin.Warn("Unity 解码二维码失败，改用备用方案：" + ex.Message);
                return null;
            }
        }

        // 用 System.Drawing 解码图片（Unity 解码不可用时的兜底）。成功返回 Texture2D，失败返回 null。
        private static Texture2D DecodeWithSystemDrawing(byte[] bytes)
        {
            try
            {
                using (var ms = new MemoryStream(bytes))
                using (var bmp = new Bitmap(ms))
                {
                    int w = bmp.Width, h = bmp.Height;
                    var pixels = new Color32[w * h];
                    // LockBits converts to 32bpp ARGB, so every pixel is four bytes whatever the
                    // file's own format.
                    var data = bmp.LockBits(new Rectangle(0, 0, w, h),
                        ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                    try
                    {
                        int stride = data.Stride;
                        // Stride can be negative for bottom-up bitmaps; its absolute value is the
                        // row length in bytes, and Scan0 + y·stride still steps through the rows
                        // from the top.
                        int byteCount = Math.Abs(stride);
                        byte[] rowBuf = new byte[byteCount];
                        for (int y = 0; y < h; y++)
                        {
                            Marshal.Copy(IntPtr.Add(data.Scan0, y * stride), rowBuf, 0, byteCount);
                            // GDI+ row 0 is the top while Unity row 0 is the bottom, so source row
                            // y lands at row h-1-y; with h = 200, the top row goes to index 199·w.
                            int dstRow = (h - 1 - y) * w;   // Unity Texture2D 行序从下往上
                            for (int x = 0; x < w; x++)
                            {
                                // A 32bpp ARGB pixel is stored in memory as B, G, R, A, so bytes
                                // i+2, i+1, i and i+3 build the RGBA Color32.
                                int i = x * 4;
                                // GDI+ 像素 = BGRA → 取出成 Color32（Color32 = RGBA）
                                pixels[dstRow + x] = new Color32(rowBuf[i + 2], rowBuf[i + 1], rowBuf[i], rowBuf[i + 3]);
                            }
                        }
                    }
                    finally
                    {
                        // Unlocking in finally releases the bitmap's lock even if a row copy
                        // throws.
                        bmp.UnlockBits(data);
                    }
                    var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
                    tex.SetPixels32(pixels);
                    // Apply uploads the pixel data to the GPU; without it the texture would not
                    // show the decoded image.
                    tex.Apply();
                    return tex;
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as image data GDI+ cannot read, is logged and returns null.
                ValheimCNPlugin.Warn("System.Drawing 解码二维码失败：" + ex.Message);
                return null;
            }
        }

        // 空状态提示：没东西也得有「说明」和「下一步该干嘛」。
        private static void EmptyHint(RectTransform content, string title, string sub)
        {
            // The title, centred at -100 and 26 high, and the subtitle, at -130 and 40 high, end
            // at -170, the bottom both empty-state callers pass to SetContentHeight.
            float w = W(content);

            var a = UICore.Label(content, "EmptyTitle", title,
                15, UICore.TextColor, TextAnchor.MiddleCenter);
            UICore.Place(UICore.Rect(a.gameObject), 0f, -100f, w, 26f);

            var b = UICore.Paragraph(content, "EmptySub", sub,
                13, UICore.DimText, TextAnchor.UpperCenter);
            UICore.Place(UICore.Rect(b.gameObject), 0f, -130f, w, 40f);
        }

        // ---------------------------------------------------------------
        // 数据常量。
        // ---------------------------------------------------------------

        /// <summary>
        /// 库类插件的 GUID 清单——精确排除，不做规则匹配。
        /// 这些插件没有玩家可感知的游戏文本，不进待汉化名单。
        /// </summary>
        private static readonly HashSet<string> LibraryGuids =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "denikson-BepInExPack_Valheim",     // 环境启动器
            "BepInEx.Harmony", "BepInEx.Preloader",
            "com.jotunn.jotunn", "Jotunn",      // 模块框架
            "YamlDotNet",                       // 库
            "com.ValheimModding.NewtonsoftJsonDetector",
            "com.ValheimModding.YamlDotNetDetector",
            "_shudnal.ConditionalConfigSync",   // 联机配置同步
            ValheimCNPlugin.GUID,               // 自身
        };

        // 已请求过的 MOD（guid/退化名）的持久化文件。
        private static readonly string RequestedFile = Path.Combine(LocEngine.DictDir, "requested.txt");
    }
}
