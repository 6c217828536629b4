/*
 * Records which plugin guid owns each prefab, item token, config entry and produced string, plus
 * per-mod word lists, with the first registration winning. Lookups walk a component's transform
 * chain to find an ItemDrop by reflection. GuidOfHost tries the drop's prefab name, then the
 * object's own name, then its item token. One lock guards all maps. PerfMeter adds up frame and
 * translation timings on the main thread and logs one line per 10-second window, only when a
 * threshold is exceeded.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ValheimCN
{
    // 物料来源 ledger：
    //   NotePrefab  —— prefab 名 → MOD guid
    //   NoteToken   —— 物品 $xx 码 → MOD guid
    //   NoteCfg     —— 配置 section/key → MOD guid
    //   NoteText    —— 产出文本 → MOD guid
    internal static class OwnerLedger
    {
        // 主线程写入 / 任意线程查询：并发安全
        private static readonly Dictionary<string, string> _prefab = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Item token → guid, stored without "$" and compared ignoring case.
        /// </summary>
        private static readonly Dictionary<string, string> _token = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Key is section + "\x01" + key, compared exactly.
        /// </summary>
        private static readonly Dictionary<string, string> _cfg = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Produced string → guid, limited by kTextCap.
        /// </summary>
        private static readonly Dictionary<string, string> _text = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly object _lock = new object();

        // 每个 MOD 的词典用词（guid → token → value），Clear() 不清空。
        private static readonly Dictionary<string, Dictionary<string, string>> _word =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The first guid noted for a prefab name (ignoring case) keeps it; later notes are
        /// ignored.
        /// </summary>
        public static void NotePrefab(string guid, string prefabName)
        {
            if (string.IsNullOrEmpty(guid) || string.IsNullOrEmpty(prefabName)) return;
            lock (_lock) { if (!_prefab.ContainsKey(prefabName)) _prefab[prefabName] = guid; }
        }

        public static void NoteToken(string guid, string token)
        {
            if (string.IsNullOrEmpty(guid) || string.IsNullOrEmpty(token)) return;
            // Tokens are kept without their '$': registrations name them both ways.
            token = token.TrimStart('$');
            lock (_lock) { if (!_token.ContainsKey(token)) _token[token] = guid; }
        }

        /// <summary>
        /// Within a guid, the last value per token wins. Once a guid holds kWordMapMax (20000)
        /// entries, nothing is written, not even updates to existing tokens.
        /// </summary>
        public static void NoteWord(string guid, string token, string value)
        {
            if (string.IsNullOrEmpty(guid) || string.IsNullOrEmpty(token) || string.IsNullOrEmpty(value)) return;
            lock (_lock)
            {
                Dictionary<string, string> d;
                if (!_word.TryGetValue(guid, out d))
                    _word[guid] = d = new Dictionary<string, string>(StringComparer.Ordinal);
                if (d.Count < kWordMapMax) d[token] = value;
            }
        }

        /// <summary>
        /// Returns a copy so callers can iterate without holding the lock; an unknown or empty guid
        /// gives an empty list.
        /// </summary>
        public static List<KeyValuePair<string, string>> WordsFor(string guid)
        {
            List<KeyValuePair<string, string>> r = new List<KeyValuePair<string, string>>();
            if (string.IsNullOrEmpty(guid)) return r;
            lock (_lock)
            {
                Dictionary<string, string> d;
                if (_word.TryGetValue(guid, out d))
                    foreach (KeyValuePair<string, string> kv in d) r.Add(kv);
            }
            return r;
        }

        public static int WordCount
        {
            get
            {
                // Totals entries across all guids.
                lock (_lock) { int n = 0; foreach (Dictionary<string, string> d in _word.Values) n += d.Count; return n; }
            }
        }

        /// <summary>
        /// A null key concatenates as empty, giving "section\x01", which OwnerOfCfg uses as the
        /// section-wide fallback.
        /// </summary>
        public static void NoteCfg(string guid, string section, string key)
        {
            if (string.IsNullOrEmpty(guid)) return;
            string k = section + "\x01" + key;
            lock (_lock) { if (!_cfg.ContainsKey(k)) _cfg[k] = guid; }
        }

        public static void NoteText(string guid, string text)
        {
            if (string.IsNullOrEmpty(guid) || string.IsNullOrEmpty(text)) return;
            if (text.Length > kLedgerTextMaxLen) return; // 超长串不入账
            lock (_lock)
            {
                // At kTextCap (32768) the whole map is cleared before inserting, so all older text
                // ownership is forgotten at once.
                if (_text.Count >= kTextCap) _text.Clear();
                if (!_text.ContainsKey(text)) _text[text] = guid;
            }
        }

        public static string OwnerOfText(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            lock (_lock) { string g; return _text.TryGetValue(text, out g) ? g : null; }
        }

        public static string OwnerOfPrefab(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName)) return null;
            lock (_lock) { string g; return _prefab.TryGetValue(prefabName, out g) ? g : null; }
        }

        public static string OwnerOfToken(string token)
        {
            if (string.IsNullOrEmpty(token)) return null;
            // "$" is stripped to match how NoteToken stores tokens.
            lock (_lock) { string g; return _token.TryGetValue(token.TrimStart('$'), out g) ? g : null; }
        }

        /// <summary>
        /// Exact section and key first, then an entry noted for the whole section with an empty
        /// key.
        /// </summary>
        public static string OwnerOfCfg(string section, string key)
        {
            lock (_lock)
            {
                string g;
                if (_cfg.TryGetValue(section + "\x01" + key, out g)) return g;
                if (_cfg.TryGetValue(section + "\x01", out g)) return g;
                return null;
            }
        }

        // 取宿主（物品链路在用）：m_dropPrefab → ItemDrop.m_itemData.m_dropPrefab（原型 $xx 码物品只有后者）
        public static string PrefabNameOf(Component host)
        {
            // Checks the host and up to 9 ancestors (10 hops). The first ItemDrop yielding a name
            // through m_dropPrefab, then m_itemData.m_dropPrefab, wins; any exception gives null.
            if (host == null || host.transform == null) return null;
            try
            {
                Type tDrop = ResolveItemDropType();
                if (tDrop == null) return null;
                Transform t = host.transform;
                for (int hop = 0; hop < 10 && t != null; t = t.parent, hop++)
                {
                    Component d = t.gameObject.GetComponent(tDrop);
                    if (d == null) continue;
                    string n = AsName(ReadField(d, "m_dropPrefab")); // ItemDrop 自己的字段，宿主名最准
                    if (!string.IsNullOrEmpty(n)) return n;
                    n = AsName(ReadField(ReadField(d, "m_itemData"), "m_dropPrefab"));
                    if (!string.IsNullOrEmpty(n)) return n;
                }
            }
            catch (Exception) { }
            return null;
        }

        // 反射解析一次，之后复用
        private static bool _resolved;
        /// <summary>
        /// Resolved once even when the lookup fails, so a missing type stays null without further
        /// searches.
        /// </summary>
        private static Type _tItemDrop;

        private static Type ResolveItemDropType()
        {
            if (_resolved) return _tItemDrop;
            _resolved = true;
            _tItemDrop = GameTypes.Find("ItemDrop");
            return _tItemDrop;
        }

        /// <summary>
        /// Same reading rule as OfficialKeyBridge.GetField, kept local.
        /// </summary>
        private static object ReadField(object o, string field)
        {
            if (o == null) return null;
            try
            {
                FieldInfo f = o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                return f != null ? f.GetValue(o) : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Accepts a string as is or a GameObject's name; anything else gives null.
        /// </summary>
        private static string AsName(object o)
        {
            if (o == null) return null;
            string s = o as string;
            if (s != null) return s;
            GameObject go = o as GameObject;
            return go != null ? go.name : null;
        }

        // 取宿主 GUID（找不到 null）：优先 prefab 名直匹配，其次自身名，最后按物品 token 反查兜底。
        public static string GuidOfHost(Component host)
        {
            // Each stage has its own try, so an exception falls through to the next. The token
            // stage reads m_itemData.m_shared.m_name of each ItemDrop up the same 10-hop chain and
            // matches it ignoring "$" and case.
            if (host == null || host.transform == null) return null;
            try
            {
                string pn = PrefabNameOf(host); // host.gameObject 任意祖先宿主的预制体名
                if (!string.IsNullOrEmpty(pn))
                {
                    string g = OwnerOfPrefab(pn);
                    if (g != null) return g;
                }
            }
            catch (Exception) { }
            try
            {
                string hn = host.gameObject != null ? host.gameObject.name : null; // 自己的 prefab 名
                if (!string.IsNullOrEmpty(hn))
                {
                    string g = OwnerOfPrefab(hn);
                    if (g != null) return g;
                }
            }
            catch (Exception) { }
            // —— 仅 token 反查兜底：用于 prefab 名失配的动态 ItemDrop。
            try
            {
                Type tDrop = ResolveItemDropType();
                if (tDrop != null)
                {
                    Transform t = host.transform;
                    for (int hop = 0; hop < 10 && t != null; t = t.parent, hop++)
                    {
                        Component d = t.gameObject.GetComponent(tDrop);
                        if (d == null) continue;
                        string tok = null;
                        if (ReadField(ReadField(d, "m_itemData"), "m_shared") != null)
                            tok = AsName(ReadField(ReadField(ReadField(d, "m_itemData"), "m_shared"), "m_name"));
                        if (!string.IsNullOrEmpty(tok))
                        {
                            string g = OwnerOfToken(tok);
                            if (g != null) return g;
                        }
                    }
                }
            }
            catch (Exception) { }
            return null;
        }

        // 同 GuidOfHost，输入是任意 producer：Component 走宿主解析
        public static string GuidOfProducer(object producer)
        {
            // Components go through GuidOfHost. Other objects are tried by m_dropPrefab, then
            // m_shared.m_name, then their own m_name as an item token.
            if (producer == null) return null;
            Component c = producer as Component;
            if (c != null) return GuidOfHost(c);

            // 非宿主的产出者：直接问它的预制体名 / 物品令牌
            try
            {
                string prefab = AsName(ReadField(producer, "m_dropPrefab"));
                if (!string.IsNullOrEmpty(prefab))
                {
                    string g = OwnerOfPrefab(prefab);
                    if (g != null) return g;
                }
                object sd = ReadField(producer, "m_shared");
                string token = sd != null ? AsName(ReadField(sd, "m_name")) : null;
                if (string.IsNullOrEmpty(token)) token = AsName(ReadField(producer, "m_name"));
                if (!string.IsNullOrEmpty(token))
                {
                    string g = OwnerOfToken(token);
                    if (g != null) return g;
                }
            }
            catch (Exception) { }
            return null;
        }

        public static void Clear()
        {
            // The word lists and the cached ItemDrop type are kept.
            lock (_lock) { _prefab.Clear(); _token.Clear(); _cfg.Clear(); _text.Clear(); }
        }

        public static string Summary()
        {
            // Counts per map, for logging.
            lock (_lock) { return "prefab=" + _prefab.Count + " token=" + _token.Count + " cfg=" + _cfg.Count + " 产出串=" + _text.Count; }
        }

        private const int kTextCap = 32768;      // 产出串台账硬顶（内存安全）；满则清空
        private const int kLedgerTextMaxLen = 8192; // 超长串不入 text ledger
        private const int kWordMapMax = 20000;   // 每个 MOD 的用词上限
    }

    // 性能仪（翻译开销 + 帧耗）：
    //   Update 计帧耗 / 翻译末尾记一次；10 秒窗口超阈值才输出一行。
    internal static class PerfMeter
    {
        /// <summary>
        /// Per window: logs if total Update time exceeds 50 ms, a single frame exceeds 8 ms, or
        /// total translation time exceeds 200 ms.
        /// </summary>
        private const double WindowSeconds = 10.0;
        private const double ReportUpdateTotalMs = 50.0;
        private const double ReportTranslateTotalMs = 200.0;
        private const double ReportMaxFrameMs = 8.0;

        // —— 累计（主线程独占，不加锁）
        private static long _updateTicks;     // 本窗口 Update 总 tick
        private static long _maxFrameTicks;   // 本窗口峰值帧耗
        private static int _frames;
        private static int _trCalls;          // 本窗口翻译调用次数
        /// <summary>
        /// Raw Stopwatch ticks; converted to ms only when a window closes.
        /// </summary>
        private static long _trTicks;

        /// <summary>
        /// Stopwatch timestamp to pass back as startTicks.
        /// </summary>
        internal static long Now { get { return System.Diagnostics.Stopwatch.GetTimestamp(); } }

        /// <summary>
        /// Calls without a kind count as uGUI.
        /// </summary>
        internal static void AddTranslate(long startTicks) { AddTranslate(startTicks, KindUGui); }

        internal static void AddTranslate(long startTicks, int kind)
        {
            long dt = System.Diagnostics.Stopwatch.GetTimestamp() - startTicks;
            _trCalls++;
            _trTicks += dt;
            // An out-of-range kind counts only in the totals.
            if (kind >= 0 && kind < KindCount) { _trKindCalls[kind]++; _trKindTicks[kind] += dt; }
        }

        /// <summary>
        /// Adds one frame's time. Windows are checked only at frame end, so a window can run a
        /// little over 10 s. Example: 600 frames of 0.1 ms total 60 ms, which is over 50 ms, so the
        /// line is logged.
        /// </summary>
        internal static void EndFrame(long startTicks)
        {
            long dt = System.Diagnostics.Stopwatch.GetTimestamp() - startTicks;
            _updateTicks += dt;
            if (dt > _maxFrameTicks) _maxFrameTicks = dt;
            _frames++;
            long now = System.Diagnostics.Stopwatch.GetTimestamp();
            if (Ticks2Ms(now - _winStart) < WindowSeconds * 1000.0) return;

            double updateMs = Ticks2Ms(_updateTicks);
            double maxMs = Ticks2Ms(_maxFrameTicks);
            double trMs = Ticks2Ms(_trTicks);
            if (updateMs > ReportUpdateTotalMs || maxMs > ReportMaxFrameMs || trMs > ReportTranslateTotalMs)
                ValheimCNPlugin.Log(string.Format(
                    "[性能] 近{0:F0}s：帧 {1}（Update 合计 {2:F1}ms / 峰值 {3:F2}ms）；翻译 {4} 次合计 {5:F1}ms（uGUI {6} 次/{7:F0}ms｜IMGUI 全局 {8} 次/{9:F0}ms｜值域 {10} 次/{11:F0}ms）",
                    WindowSeconds, _frames, updateMs, maxMs, _trCalls, trMs,
                    _trKindCalls[KindUGui], Ticks2Ms(_trKindTicks[KindUGui]),
                    _trKindCalls[KindImguiGlobal], Ticks2Ms(_trKindTicks[KindImguiGlobal]),
                    _trKindCalls[KindImguiValue], Ticks2Ms(_trKindTicks[KindImguiValue])));

            // Every counter and bucket restarts for the next window, whether or not a line was
            // logged.
            _winStart = System.Diagnostics.Stopwatch.GetTimestamp();
            _updateTicks = 0;
            _maxFrameTicks = 0;
            _frames = 0;
            _trCalls = 0;
            _trTicks = 0;
            for (int k = 0; k < KindCount; k++) { _trKindCalls[k] = 0; _trKindTicks[k] = 0; }
        }

        // 按调用点分桶：
        //   0 = KindUGui        uGUI/TMP 翻译
        //   1 = KindImguiGlobal IMGUI 全局 GUI.Label/Button/…
        //   2 = KindImguiValue  IMGUI 值域标签段
        internal const int KindUGui = 0;
        internal const int KindImguiGlobal = 1;
        internal const int KindImguiValue = 2;
        /// <summary>
        /// Sizes both bucket arrays; must stay above the largest Kind constant.
        /// </summary>
        private const int KindCount = 3;
        private static readonly int[] _trKindCalls = new int[KindCount];
        private static readonly long[] _trKindTicks = new long[KindCount];

        /// <summary>
        /// The first window starts when the class is initialized.
        /// </summary>
        private static long _winStart = System.Diagnostics.Stopwatch.GetTimestamp();

        private static double Ticks2Ms(long ticks)
        {
            // Example: with Frequency 10,000,000, 10,000 ticks is 1 ms.
            return ticks * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
        }
    }
}
