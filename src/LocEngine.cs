/*
 * Loads per-mod translation dictionaries from JSON files in the config folder and answers text
 * lookups for UGUI, IMGUI, the game's Localize output and config-manager screens. Initialize seeds
 * bundled files, then LoadAll indexes every *.zh-cn.json by base name as pending. SweepPending
 * parses only files whose base matches a plugin GUID or DLL name already in the chainloader, and
 * RefreshActiveState, polled through Tick, repeats the sweep and sets each dictionary's Active
 * flag. Translation resolves game $tokens, then asks the dictionary of the mod that emitted the
 * text, then a fallback that needs every active dictionary to agree. Static caches tie these paths
 * together, and ClearCaches empties them whenever the usable dictionary set changes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace ValheimCN
{
    /// <summary>
    /// 词典加载 / 启用 / 校验 + 纯字符串查找（命中-查找-未命中≡原文）。
    ///
    /// 两条边界：
    ///  ① 词典是 JSON 文件，放在 BepInEx/config/ValheimCN/ 下（可独立更新，不进主程序）。
    ///  ② meta.targetGuid —— 词典属于哪个 MOD。目标 MOD 身份必须匹配，否则不生效，绝不误译。
    /// 另：md5 指纹只做「目标 MOD 有新版」提示。
    /// </summary>
    internal static class LocEngine
    {
        /// <summary>
        /// Set by Initialize to &lt;config&gt;/ValheimCN and created there. Every directory scan,
        /// seed copy and the diagnostics file use it, so Initialize must run before any other
        /// loading method.
        /// </summary>
        internal static string DictDir;

        /// <summary>加载期诊断（形态计数 + 明细入 config _diagnostics.txt）。</summary>
        static class Diagnostics
        {
            /// <summary>
            /// Note keeps counting past this cap but stops storing detail lines. So 250 bad regexes
            /// give a count of 250 and 200 lines in the file.
            /// </summary>
            const int MaxDetailPerShape = 200;
            /// <summary>
            /// Each label is a key in Counts and the first column of each detail line. Flush's
            /// summary names only the first four labels, while its total adds the counts of every
            /// label.
            /// </summary>
            internal const string ShapeLiteralShort = "字面量不足";
            internal const string ShapeNarrowPass = "窄字面量放行";
            internal const string ShapeBadTemplate = "模板无效";
            internal const string ShapeBadRegex = "正则无效";
            internal const string ShapeEmptyReplacement = "待翻模板未填译";
            /// <summary>
            /// Reset clears this only when LoadAll runs. Lazy loads from later sweeps add to the
            /// same counts, and each Flush rewrites the file with everything gathered since the
            /// last full load.
            /// </summary>
            static readonly Dictionary<string, int> Counts = new Dictionary<string, int>(StringComparer.Ordinal);
            static readonly List<string> Details = new List<string>();

            /// <summary>
            /// TryGetValue leaves c at 0 for a new label, so the first note stores a count of 1. A
            /// detail line is kept while the count before this note is under the cap, which means
            /// notes 1 through 200.
            /// </summary>
            internal static void Note(string shape, string modName, string text)
            {
                int c;
                Counts.TryGetValue(shape, out c);
                Counts[shape] = c + 1;
                if (c < MaxDetailPerShape) Details.Add(shape + "\t" + modName + "\t" + text);
            }

            internal static void Reset()
            {
                Counts.Clear();
                Details.Clear();
            }

            /// <summary>
            /// Returns before logging or writing when nothing was noted, so a clean load leaves an
            /// older diagnostics file on disk as it was. Any failure while writing is logged and
            /// swallowed.
            /// </summary>
            internal static void Flush(string dictDir)
            {
                try
                {
                    if (Counts.Count == 0) return;
                    int total = 0;
                    foreach (var kv in Counts) total += kv.Value;
                    var parts = new List<string>();
                    foreach (string s in new[] { ShapeLiteralShort, ShapeNarrowPass, ShapeBadTemplate, ShapeBadRegex })
                    {
                        int v;
                        if (Counts.TryGetValue(s, out v) && v > 0) parts.Add(s + " " + v);
                    }
                    // The summary lists only nonzero counts of the four named labels, joined with
                    // " / ". Example: 3 short-literal notes, 1 bad-regex note and 2
                    // empty-replacement notes log a total of 6, but name only the first two
                    // labels.
                    LogInfo("[诊断] 插值规则体检：" + total + " 条（" + string.Join(" / ", parts) + "）。逐条明细见 config/ValheimCN/_diagnostics.txt。 [引擎闸 e009-20261009: 整串通道改「最具体者先赢」运行序(非 chain 模板段内按最长字面量降序、并列按字面量骨架总长降序；chain/pattern 原位不动) —— 治「通用包裹模板抢跑」：SLS 宿敌描述被锚长 9 的 `{0} {1}, {2:0.#}% chance.` 抢在锚长 78 的专用整句之前 ｜ 承 e008：键片段通道(按词边界切 token → 整串相等查表：词典 globalExact 原样/归一化 + 官方资源桥) —— 治「动态 key 塞进静态胶水句」的拼接串（SLS 地点重置面板 133 个 prefab 名条条有官方中文却留英文） ｜ 承 e007：归一骨架收紧(捕获组仅在组体无 ASCII 字母时折叠 —— 治 (in X)/(not in X)、(bone)/(blood)、{n} {m:P0} 同形误并导致的译文消失/错译串位) ｜ 承 e006：patterns 并集三档(有家/纯正则/无家模板；全库 1,693 条已译不丢) + 点直取结账兜底(ReportAfterSec/候选计数) + ToString 拒挂 ｜ 承 e004：有家模板放宽片段闸(FragCapable→MinAnchorLen / minSpan→8) + 点直取 PointDirectBridge]");
                    if (!string.IsNullOrEmpty(dictDir))
                    {
                        var sb = new StringBuilder();
                        sb.Append("# ValheimCN 加载期诊断（每次启动重写）\n");
                        sb.Append("# 列：形态\t所属 MOD\t规则原文\n");
                        foreach (string d in Details) sb.Append(d).Append('\n');
                        // The file is rewritten whole on each flush, as UTF-8 without a byte-order
                        // mark.
                        File.WriteAllText(Path.Combine(dictDir, "_diagnostics.txt"), sb.ToString(), new UTF8Encoding(false));
                    }
                }
                catch (Exception ex) { LogInfo("[诊断] 明细写入失败（已忽略）：" + ex.Message); }
            }
        }

        /// <summary>
        /// Nothing is written while the plugin's InfoMuted switch is on, or before Initialize has
        /// stored the logger. DebugLog writes through the same logger without these checks.
        /// </summary>
        static void LogInfo(string msg)
        {
            if (ValheimCNPlugin.InfoMuted) return;
            if (_logger != null) _logger.LogInfo(msg);
        }

        /// <summary>
        /// Holds every loaded dictionary, active or not, in load order. Only LoadAll empties it.
        /// The scanning lookups (ProbeUnique, DeclaredTokenMap, TranslateJoinedIdentList) skip
        /// entries whose Active flag is false.
        /// </summary>
        static readonly List<ModDictionary> Dicts = new List<ModDictionary>();
        static ManualLogSource _logger;
        /// <summary>
        /// The language name is cached so that lookups do not query Localization on every call. A
        /// null value forces the first read, and _nextLangCheck limits later reads to one every 2
        /// seconds.
        /// </summary>
        static string _cachedLang;
        static float _nextLangCheck = -1f;

        // 激活判定：仍有未激活词典时按间隔重查；启动窗口内与激活数变化后用快间隔。
        static bool _hasInactive;
        static float _nextActivationCheck;
        /// <summary>
        /// Zero until the first RefreshActiveState, which sets it to that moment plus
        /// StartupWindow. Before that deadline, and in any refresh where the active count changed,
        /// the next check is FastGap away; otherwise it is SlowGap away.
        /// </summary>
        static float _startupUntil;
        const float StartupWindow = 45f;
        const float FastGap = 0.1f;
        const float SlowGap = 5f;
        /// <summary>
        /// Starts at -1 so that the first refresh always counts as a change and schedules the fast
        /// gap.
        /// </summary>
        static int _lastActiveCount = -1;

        /// <summary>已激活词典的 displayName（按目标 GUID）。</summary>
        internal static readonly Dictionary<string, string> PluginNameOverrides = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Each RefreshActiveState ends by incrementing this value. Code that stored an earlier
        /// value can compare it to tell that activation was recomputed since.
        /// </summary>
        internal static int ActivationStamp;

        // i18n 注入尝试上限。
        const int I18nMaxTries = 40;

        static string[] _debugSubstrings;
        static string _debugSubstringsRaw;
        /// <summary>
        /// Texts longer than this never match the debug substrings. DebugMaxEscapeChars caps how
        /// much of one string DebugEscape writes.
        /// </summary>
        const int DebugMaxLogChars = 4000;
        const int DebugMaxEscapeChars = 400;
        /// <summary>
        /// Remembers which in/out/Localize messages were already logged, so a repeated text is
        /// traced once. It is cleared whole once it grows past 2000 entries, after which texts may
        /// be logged again.
        /// </summary>
        static readonly System.Collections.Generic.HashSet<string> DebugLogged
            = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Always appended after the substrings from the config option, so these texts are traced
        /// even when that option is empty.
        /// </summary>
        static readonly string[] DebugBuiltinSubstrings =
        {
            "Chestguard", "Skirt of Neck", "Lumberjack", "lc_worker",
            "Fehu", "Uruz", "Ansuz", "Tiwaz", "Sowilo", "msg_added"
        };

        internal static int DictCount => Dicts.Count;
        internal static int PendingDictCount => _pendingDictFiles.Count;
        internal static ICollection<string> PendingDictBases => _pendingDictFiles.Keys;
        /// <summary>
        /// Returns the live list, not a copy; changes made through it affect every lookup.
        /// </summary>
        internal static IList<ModDictionary> AllDicts => Dicts;

        /// <summary>
        /// Sums Regexes, GlobalExact and GlobalRegexes over all loaded dictionaries, active or not.
        /// LocalExact, LocalRegexes and the config tables are not counted.
        /// </summary>
        internal static int EntryCount
        {
            get
            {
                int n = 0;
                for (int i = 0; i < Dicts.Count; i++) n += Dicts[i].Regexes.Count + Dicts[i].GlobalExact.Count + Dicts[i].GlobalRegexes.Count;
                return n;
            }
        }

        // ---- 词典懒装（硬闸） ----
        /// <summary>按 targetGuid 索引的已装词典。</summary>
        static readonly Dictionary<string, ModDictionary> _byGuid = new Dictionary<string, ModDictionary>(StringComparer.OrdinalIgnoreCase);
        /// <summary>目录里 *.zh-cn.json 的 base → 文件路径；对应插件尚未在 PluginInfos 中 ⇒ 暂不装。</summary>
        static readonly Dictionary<string, string> _pendingDictFiles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>已装载的词典 base。</summary>
        static readonly HashSet<string> _loadedDictBases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>建词典目录、释放内置词典、装载目标已就绪的词典并判定激活。</summary>
        internal static void Initialize(string configPath, ManualLogSource logger)
        {
            // The order matters. DictDir has to exist before bundled files are copied in, seeding
            // has to finish before LoadAll so first-run files are found, and loading has to come
            // before activation.
            _logger = logger;
            DictDir = Path.Combine(configPath, "ValheimCN");
            Directory.CreateDirectory(DictDir);

            var totalSw = System.Diagnostics.Stopwatch.StartNew();
            var phaseSw = System.Diagnostics.Stopwatch.StartNew(); SeedBundledDictionaries(); long seedMs = phaseSw.ElapsedMilliseconds;
            phaseSw.Restart(); LoadAll(); long loadMs = phaseSw.ElapsedMilliseconds;
            phaseSw.Restart(); RefreshActiveState(); long actMs = phaseSw.ElapsedMilliseconds;
            totalSw.Stop();

            int actTotal = 0;
            for (int i = 0; i < Dicts.Count; i++) if (Dicts[i].Active) actTotal++;
            LogInfo($"[ValheimCN] 初始化完成：总 {totalSw.ElapsedMilliseconds} ms " +
                    $"（释放内置词典 {seedMs} ms / 加载 {Dicts.Count} 条词典 {loadMs} ms / 激活 {actTotal} 条 {actMs} ms）");
            // A failure in the self-check is only logged, so it cannot abort initialization.
            try { LogInfo("[ValheimCN] 逻辑链自检 → 顶点插件 " + VertexScope.Count + " 个；" + VertexIndex.Info + "；API 种类表 " + ApiKinds.Info); }
            catch (Exception selfEx) { LogInfo("[ValheimCN] 逻辑链自检失败：" + selfEx.Message); }
        }

        /// <summary>首次运行把模组自带的内置词典释放到 config/ValheimCN/（文件已存在则保留，玩家的改动不被覆盖）。</summary>
        static void SeedBundledDictionaries()
        {
            try
            {
                // Bundled dictionaries sit in a Localization folder beside this plugin's DLL. When
                // that folder is missing there is nothing to seed.
                string asmDir = Path.GetDirectoryName(typeof(LocEngine).Assembly.Location) ?? "";
                string src = Path.Combine(asmDir, "Localization");
                if (!Directory.Exists(src)) return;
                // Subfolders are flattened, because only the file name is kept for the
                // destination. If two bundled files share a name, whichever GetFiles returns first
                // is copied and the other meets an existing file and is skipped.
                foreach (var f in Directory.GetFiles(src, "*.json", SearchOption.AllDirectories))
                {
                    string dest = Path.Combine(DictDir, Path.GetFileName(f));
                    // An existing file is never overwritten. Player edits survive, and a newer
                    // bundled copy with the same name is not installed over an older one.
                    if (File.Exists(dest)) continue;
                    File.Copy(f, dest, false);
                    LogInfo("已释放词典 " + Path.GetFileName(f) + " 到 " + DictDir);
                }
            }
            catch (Exception e) { _logger?.LogWarning("释放内置词典失败：" + e.Message); }
        }

        /// <summary>枚举词典目录、建懒装索引，并装载目标插件已声明的词典。</summary>
        static void LoadAll()
        {
            // Everything is cleared before rescanning, so Reload rebuilds purely from disk. Caches
            // still hold results from the old set until ClearCaches runs, which Reload does
            // afterwards.
            Dicts.Clear();
            _byGuid.Clear();
            _pendingDictFiles.Clear();
            _loadedDictBases.Clear();
            Diagnostics.Reset();

            string[] files;
            // Every *.json is enumerated, but DictFileBaseName accepts only *.zh-cn.json, so other
            // JSON files in the folder are ignored.
            try { files = Directory.GetFiles(DictDir, "*.json", SearchOption.AllDirectories); }
            catch (Exception e) { _logger?.LogWarning("读取词典目录失败：" + e.Message); return; }
            for (int i = 0; i < files.Length; i++)
            {
                string base0 = DictFileBaseName(files[i]);
                if (base0 == null) continue;
                if (_pendingDictFiles.ContainsKey(base0)) continue;   // 同 base 先到先得
                _pendingDictFiles[base0] = files[i];
            }
            // Taken before the sweep, because SweepPending removes the entries it loads from the
            // pending map.
            int dictFilesTotal = _pendingDictFiles.Count;
            // Loads only files whose target is already declared. The rest stay pending until a
            // later RefreshActiveState sweep finds their plugin.
            SweepPending();
            Diagnostics.Flush(DictDir);
            LogInfo($"[ValheimCN] 词典硬闸：目录 {dictFilesTotal} 份，本次装载 {_loadedDictBases.Count} 份（其余待其目标 DLL 加载后懒装）。");
        }

        /// <summary>词典文件基名（去 ".zh-cn.json"），null = 不是合法词典文件（不装）。</summary>
        static string DictFileBaseName(string file)
        {
            // Example: "Foo.Bar.zh-cn.json" gives "Foo.Bar". The suffix test ignores case. The
            // length check rejects a file named just ".zh-cn.json", whose base would be empty.
            string name = Path.GetFileName(file);
            if (name.Length <= ".zh-cn.json".Length) return null;
            if (!name.EndsWith(".zh-cn.json", StringComparison.OrdinalIgnoreCase)) return null;
            return name.Substring(0, name.Length - ".zh-cn.json".Length);
        }

        /// <summary>当前 PluginInfos 中已声明的插件标识（键 = GUID；另收 Location 文件基名）。</summary>
        static HashSet<string> LoadedPluginBases()
        {
            // Collects plugin GUIDs and the file names of the plugin DLLs in one case-insensitive
            // set. A plugin whose Location throws just adds its GUID.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var kv in Chainloader.PluginInfos)
                {
                    if (!string.IsNullOrEmpty(kv.Key)) set.Add(kv.Key);
                    BepInEx.PluginInfo pi = kv.Value;
                    if (pi == null) continue;
                    try { string loc = pi.Location; if (!string.IsNullOrEmpty(loc)) { string b = Path.GetFileNameWithoutExtension(loc); if (!string.IsNullOrEmpty(b)) set.Add(b); } } catch (Exception) { }
                }
            }
            catch (Exception) { }
            return set;
        }

        /// <summary>把 _pendingDictFiles 中「目标已声明」的词典装载上车。返回本次装载数。</summary>
        static int SweepPending()
        {
            if (_pendingDictFiles.Count == 0) return 0;
            var loaded = LoadedPluginBases();
            // An empty chainloader table cannot match any file, so the scan is skipped.
            if (loaded.Count == 0) return 0;
            List<KeyValuePair<string, string>> hit = null;
            // Matches are gathered first, because removing keys from _pendingDictFiles while
            // enumerating it would throw.
            foreach (var kv in _pendingDictFiles) if (loaded.Contains(kv.Key)) { if (hit == null) hit = new List<KeyValuePair<string, string>>(); hit.Add(kv); }
            if (hit == null) return 0;
            int added = 0;
            for (int k = 0; k < hit.Count; k++)
            {
                // The entry leaves the pending map before parsing. A file that is not V4 or fails
                // to parse is therefore not retried until LoadAll or Reload runs.
                _pendingDictFiles.Remove(hit[k].Key);
                if (LoadOneDict(hit[k].Value)) added++;
            }
            if (added > 0) LogInfo($"[ValheimCN] 词典懒装：本次 +{added} 份（累计装载 {Dicts.Count} 份，尚待 {_pendingDictFiles.Count} 份）");
            return added;
        }

        /// <summary>读取 + 解析单份词典，装入 Dicts + GUID 索引。</summary>
        static bool LoadOneDict(string file)
        {
            try
            {
                // Exceptions from reading or parsing are logged as errors with the file name and
                // return false. One bad file never stops the others from loading.
                string json = File.ReadAllText(file, Encoding.UTF8);
                var d = Parse(json, file);
                if (d == null) return false;   // 非 V4 格式：不装
                Dicts.Add(d);
                IndexByGuid(d);
                string lb = DictFileBaseName(file); _loadedDictBases.Add(lb ?? Path.GetFileName(file));
                if (!string.IsNullOrEmpty(d.MismatchNote)) LogInfo(Path.GetFileName(file) + "：" + d.MismatchNote);
                return true;
            }
            catch (Exception e) { _logger?.LogError("词典 " + Path.GetFileName(file) + " 解析失败：" + e.Message); return false; }
        }

        /// <summary>
        /// Registers each non-empty GUID of a multi-target dictionary. A GUID that an earlier
        /// dictionary already claimed stays with that dictionary, so Get returns the first file
        /// loaded for it.
        /// </summary>
        static void IndexByGuid(ModDictionary d)   // multi-target
        {
            if (d == null || d.TargetGuids == null) return;
            for (int gi = 0; gi < d.TargetGuids.Length; gi++)
            {
                string g = d.TargetGuids[gi];
                if (string.IsNullOrEmpty(g)) continue;
                if (!_byGuid.ContainsKey(g)) _byGuid[g] = d;
            }
        }

        /// <summary>解析 V4 词典（meta + objects / strings / tables / patterns / tokens）。非 V4 返回 null。</summary>
        static ModDictionary Parse(string json, string path)
        {
            // Invalid JSON throws here, and LoadOneDict logs it as a parse failure.
            var root = JObject.Parse(json);
            var d = new ModDictionary { FilePath = path };

            var meta = root["meta"] as JObject;
            if (meta != null)
            {
                // Missing meta fields become empty strings, so later code checks emptiness rather
                // than null. TargetGuid keeps the raw text, and SplitGuids turns it into the list
                // of GUIDs.
                d.TargetGuid = (string)meta["targetGuid"] ?? "";
                d.TargetGuids = SplitGuids(d.TargetGuid);
                d.TargetName = (string)meta["targetName"] ?? "";
                d.TargetVersion = (string)meta["targetVersion"] ?? "";
                d.DisplayName = (string)meta["displayName"] ?? "";
                d.ExpectedMd5 = (string)meta["md5"] ?? "";
                d.ExpectedSize = (long?)meta["size"] ?? 0L;
            }
            // The fallback strips only the last extension, so "Foo.zh-cn.json" gives "Foo.zh-cn".
            // LocateTargetDll then searches for "Foo.zh-cn.dll".
            if (string.IsNullOrEmpty(d.TargetName)) d.TargetName = Path.GetFileNameWithoutExtension(path);
            int? schv = (int?)meta?["schema"];
            // A missing meta block or a schema other than 4 rejects the whole file. The meta
            // values just read are dropped with it.
            if (meta == null || schv != 4)
            { LogInfo(Path.GetFileName(path) + "：非 V4 词典（schema≠4）——旧格式已退役，请重导。"); return null; }

            // BuildAnchors runs only after every table is filled. The fingerprint check runs last
            // because it needs the target GUID and name.
            ParseDict(root, d);
            d.BuildAnchors();
            VerifyFingerprint(d);
            return d;
        }

        /// <summary>patterns + tokens + officialKeys。</summary>
        static void ParseExtras(JObject root, ModDictionary d)
        {
            // Each rule lands in GlobalRegexes unless its scope is "local"; ParseRegexArray
            // decides this.
            var pats = root["patterns"] as JArray;
            if (pats != null) ParseRegexArray(pats, d, d.GlobalRegexes);
            var toks = root["tokens"] as JObject;
            if (toks != null) foreach (var kv in toks)
            {
                string tokZh;
                // A token value is either a plain string or an object holding zh and an optional
                // src.
                var o = kv.Value as JObject; tokZh = o != null ? (string)o["zh"] : kv.Value?.ToString();
                // A src of the strict $KEY form makes the token forward. For example {"item_x":
                // {"src": "$item_y"}} stores "$item_y", which ReplaceDeclaredTokens later follows
                // to item_y's own value.
                string fwd = ForwardTarget(o != null ? (string)o["src"] : null);
                if (string.IsNullOrEmpty(kv.Key) || (fwd == null && string.IsNullOrEmpty(tokZh))) continue;
                if (!string.Equals(tokZh, kv.Key, StringComparison.Ordinal)) d.DeclaredTokens[kv.Key] = fwd ?? tokZh;
            }
            var oks = root["officialKeys"] as JArray;
            // These keys decide which config sections and values OfficialKeysFor may send to the
            // official resource bridge.
            if (oks != null) foreach (var o in oks) { string k = (string)o; if (!string.IsNullOrEmpty(k)) d.OfficialKeys.Add(k); }
        }

        /// <summary>
        /// The order matters. Explicit tokens from ParseExtras are in place before CollapseStrings,
        /// so RegisterKeyAsToken skips keys they already declare and builds its suffix set from
        /// them. Tables run last so they can copy translations filled by both objects and strings.
        /// </summary>
        static void ParseDict(JObject root, ModDictionary d)
        {
            ParseObjects(root["objects"] as JObject, d);
            ParseExtras(root, d);
            CollapseStrings(root["strings"] as JObject, d);
            PropagateTables(root["tables"] as JObject, d);
        }

        /// <summary>tables 表项 K→V：若 V 或 K 之一已在 GlobalExact 中有译文（另一方没有），则为另一方补上同一译文。</summary>
        static void PropagateTables(JObject tables, ModDictionary d)
        {
            // Each entry of tables is a named K→V map. A translation is copied only when exactly
            // one side already has one in GlobalExact. Example: {"Iron": "item_iron"} with
            // GlobalExact["item_iron"] set copies that text to "Iron".
            if (tables == null) return;
            int filled = 0;
            foreach (var tp in tables)
            {
                var obj = tp.Value as JObject;
                if (obj == null) continue;
                foreach (var kv in obj)
                {
                    string k = kv.Key, v = kv.Value?.ToString();
                    // Empty pairs and pairs whose two sides are equal carry nothing to copy.
                    if (string.IsNullOrEmpty(k) || string.IsNullOrEmpty(v) || string.Equals(k, v, StringComparison.Ordinal)) continue;
                    string vZh, kZh;
                    // Only GlobalExact is consulted. A one-character source stored in LocalExact
                    // by PutStringExact never takes part in this copying.
                    bool vHasZh = d.GlobalExact.TryGetValue(v, out vZh);
                    bool kHasZh = d.GlobalExact.TryGetValue(k, out kZh);
                    if (vHasZh && !kHasZh)
                    {
                        PutStringExact(d, k, vZh); filled++;
                    }
                    else if (kHasZh && !vHasZh)
                    {
                        PutStringExact(d, v, kZh); filled++;
                    }
                }
            }
        }

        /// <summary>V4 objects 树：config_section → ConfigSections；config → ConfigNames / ConfigDescriptions / ConfigValues；其余类型通用折叠。</summary>
        static void ParseObjects(JObject groups, ModDictionary d)
        {
            // The groups are keyed by object type. "config_section" and "config" get their own
            // handling, and every other type is collapsed generically.
            if (groups == null) return;
            foreach (var grp in groups)
            {
                var ob = grp.Value as JObject; if (ob == null) continue;
                string type = grp.Key;
                foreach (var th in ob)
                {
                    if (type == "config_section")
                    {   // 节段名：值即中文名（字符串或带 name 的对象）
                        // A section's value is either the Chinese name itself or an object with a
                        // name field, which V4SectionZh reads.
                        string zh = th.Value is JValue jvs ? jvs.ToString() : V4SectionZh(th.Value as JObject);
                        if (!string.IsNullOrEmpty(th.Key) && !string.IsNullOrEmpty(zh) && !string.Equals(zh, th.Key, StringComparison.Ordinal)) d.ConfigSections[th.Key] = zh;
                        continue;
                    }
                    var e = th.Value as JObject; if (e == null) continue;
                    if (type == "config")
                    {   // 配置项键形如「<节段路径>::<参数键>」；无域分隔则按通用条目折叠
                        string configKey = th.Key;
                        // A result of 0 or less means there is no "::", or the key starts with it.
                        // Example: "General.Sub::Max Speed" splits into section path "General.Sub"
                        // and parameter key "Max Speed".
                        int domIdx = configKey.IndexOf("::", StringComparison.Ordinal);
                        if (domIdx <= 0) { CollapseV4Generic(e, d, configKey); continue; }
                        string sectionPath = configKey.Substring(0, domIdx), paramKey = configKey.Substring(domIdx + 2);
                        foreach (var f in e)
                        {
                            if (f.Key == "name")
                            {
                                string zhn = f.Value is JValue jvn ? jvn.ToString() : V4ObjZh(f.Value as JObject);
                                // The name is written to three places: by bare key, where a later
                                // section with the same key overwrites it; by section path; and to
                                // LocalExact, so the bare name also translates as plain text.
                                if (!string.IsNullOrEmpty(zhn) && !string.Equals(zhn, paramKey, StringComparison.Ordinal)) { d.ConfigNames[paramKey] = zhn; ModDictionary.PathTablePut(d.ConfigNamesByPath, sectionPath, paramKey, zhn); d.LocalExact[paramKey] = zhn; }
                            }
                            else if (f.Key == "desc")
                            {
                                var fo = f.Value as JObject;
                                if (fo != null)
                                {
                                    // Both src and zh are required, because descriptions are
                                    // matched by their English text and by path.
                                    string en = (string)fo["src"], cn = (string)fo["zh"];
                                    if (!string.IsNullOrEmpty(en) && !string.IsNullOrEmpty(cn) && !string.Equals(en, cn, StringComparison.Ordinal)) { d.ConfigDescriptions[en] = cn; ModDictionary.PathTablePut(d.ConfigDescByPath, sectionPath, paramKey, cn); }
                                }
                            }
                            else if (f.Key.StartsWith("value:", StringComparison.Ordinal))
                            {   // `value:<en>` = 配置值的译文
                                // "value:" is six characters long, so "value:Enabled" gives the
                                // English value "Enabled".
                                string origV = f.Key.Substring(6);
                                string zhv = f.Value is JValue jvv ? jvv.ToString() : V4ObjZh(f.Value as JObject, origV);
                                if (!string.IsNullOrEmpty(origV) && !string.IsNullOrEmpty(zhv) && !string.Equals(zhv, origV, StringComparison.Ordinal)) d.ConfigValues[origV] = zhv;
                            }
                            else { var fo2 = f.Value as JObject; if (fo2 != null) CollapseOne(fo2, d, null, null, null); }   // 其它字段按通用节点折叠
                        }
                        continue;
                    }
                    CollapseV4Generic(e, d, th.Key);
                }
            }
        }

        /// <summary>
        /// When an entry has fields, its own src and zh are ignored. Each field leaf is collapsed
        /// with no entry key, so every leaf needs its own src.
        /// </summary>
        static void CollapseV4Generic(JObject e, ModDictionary d, string entryKey)
        {   // 带 fields 的对象展开各字段叶，否则整条折叠
            var fields = e["fields"] as JObject;
            if (fields != null)
            {
                foreach (var ff in fields)
                {
                    var feo = ff.Value as JObject; if (feo == null) continue;
                    CollapseOne(feo, d, null, null, null);
                }
                return;
            }
            CollapseOne(e, d, null, null, entryKey);
        }

        /// <summary>节段节点的 name：字符串直名，或 {"zh":…} 对象。</summary>
        static string V4SectionZh(JObject e)
        {
            if (e == null) return null;
            var nv = e["name"] as JValue;
            if (nv != null) return nv.ToString();
            var no = e["name"] as JObject;
            if (no != null) return (string)no["zh"];
            return null;
        }

        /// <summary>对象节点 {"src"?:…,"zh":…} → 中文（null = 无译文）。</summary>
        static string V4ObjZh(JObject o, string objSrc = null)
        {
            // Returns null when zh is missing; callers treat null as no translation.
            if (o == null) return null;
            return (string)o["zh"];
        }

        static void PutStringExact(ModDictionary d, string src, string zh)
        {   // 单字符源文进 LocalExact，其余进 GlobalExact
            // Example: "A" goes to LocalExact and "OK" to GlobalExact. Callers have already
            // rejected null and empty sources.
            if (src.Length < 2) d.LocalExact[src] = zh; else d.GlobalExact[src] = zh;
        }

        static void CollapseStrings(JObject container, ModDictionary d)
        {   // strings 树：叶为字符串译文，或 {src?, zh, ty?} 节点（外层 key 即源文）
            // A string leaf goes straight into the exact tables. An object leaf is collapsed with
            // its key as the fallback source and may then be registered as a token.
            if (container == null) return;
            System.Collections.Generic.HashSet<string> tokenSuffixes = null;
            foreach (var sp in container)
            {
                var so = sp.Value as JValue;
                if (so != null) { string k = sp.Key, v = so.ToString(); if (!string.IsNullOrEmpty(k) && !string.IsNullOrEmpty(v) && !string.Equals(k, v, StringComparison.Ordinal)) PutStringExact(d, k, v); continue; }
                var zo = sp.Value as JObject; if (zo == null) continue;
                CollapseOne(zo, d, null, null, sp.Key);
                RegisterKeyAsToken(d, sp.Key, zo, ref tokenSuffixes);
            }
        }

        /// <summary>把带下划线的 ASCII 标识符键登记为词典声明的 token（供 $token 替换）：
        /// 排除「前缀_数字」形、ty 为 binding/storage、无译文、译文等于原文、已登记或与已有键后缀冲突的键。</summary>
        static void RegisterKeyAsToken(ModDictionary d, string key, JObject ze, ref System.Collections.Generic.HashSet<string> tokenSuffixes)
        {
            // Example: "item_sword" qualifies, while "slot_3" is rejected as prefix-plus-digits.
            // "piece_wood_2" has more than one underscore, so the digit rule does not apply to it.
            // Any character outside ASCII letters, digits and '_' rejects the key.
            if (d == null || ze == null || string.IsNullOrEmpty(key)) return;
            int us = key.IndexOf('_');
            if (us < 0) return;
            for (int i = 0; i < key.Length; i++) { char ch = key[i]; if (!((ch == '_') || (ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z'))) return; }
            // The prefix-plus-digits test only applies when the key has exactly one underscore.
            if (key.LastIndexOf('_') == us) { bool allDig = true; for (int i = us + 1; i < key.Length; i++) { if (key[i] < '0' || key[i] > '9') { allDig = false; break; } } if (allDig) return; }
            string ty = (string)ze["ty"];
            if (ty == "binding" || ty == "storage") return;
            string zh = (string)ze["zh"], src = (string)ze["src"]; if (string.IsNullOrEmpty(src)) src = key;
            string fwd = ForwardTarget(src);   // 源文本身是 $KEY ⇒ 转发到该键
            if (string.IsNullOrEmpty(zh) && fwd == null) return;
            // If zh is missing but src forwards, the comparison with src is false, so the forward
            // is registered.
            if (string.Equals(zh, src, StringComparison.Ordinal)) return;
            if (d.DeclaredTokens.ContainsKey(key)) return;
            // The suffix set is built once, from the tokens present when first needed. Keys
            // registered after that are not added to it.
            if (tokenSuffixes == null) tokenSuffixes = BuildTokenSuffixes(d);
            // Example: an existing token "ui_item_sword" contributes the suffixes "item_sword" and
            // "sword". A later string key "item_sword" is then not registered.
            if (tokenSuffixes.Contains(key)) return;
            d.DeclaredTokens[key] = fwd ?? zh;
        }

        static string ForwardTarget(string src)
        {   // 严格 $KEY 形（$ 后仅字母数字下划线）⇒ 返回该键，否则 null
            // Example: "$item_y" returns itself. "$A" is too short, and "$a b" contains a space,
            // so both give null.
            if (string.IsNullOrEmpty(src) || src.Length < 3 || src[0] != '$') return null;
            for (int i = 1; i < src.Length; i++) { char ch = src[i]; if (!((ch == '_') || (ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z'))) return null; }
            return src;
        }

        static HashSet<string> BuildTokenSuffixes(ModDictionary d)   // 已声明 token 每个下划线之后的后缀
        {
            // An underscore in the last position adds no suffix, because the loop stops one
            // character before the end.
            var suf = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            foreach (var k in d.DeclaredTokens.Keys)
                for (int i = 0; i < k.Length - 1; i++) if (k[i] == '_') { suf.Add(k.Substring(i + 1)); }
            return suf;
        }

        /// <summary>单节点折叠：{"src"?, "zh", "ty"?}，无 src 时以外层 key 为源文。</summary>
        static void CollapseOne(JObject fe, ModDictionary d, string objKey, string fieldName, string entryKey)
        {
            // The outer key is used as the source only when no src is given and objKey is null.
            string src = (string)fe["src"];
            if (string.IsNullOrEmpty(src) && objKey == null && !string.IsNullOrEmpty(entryKey)) src = entryKey;
            string zh = (string)fe["zh"];
            if (string.IsNullOrEmpty(src) || string.IsNullOrEmpty(zh)) return;
            if (string.Equals(src, zh, StringComparison.Ordinal)) return;
            string ty = (string)fe["ty"];
            if (ty == "binding" || ty == "storage") return;
            // The first faces recorded for a source text are kept. Later nodes with the same text
            // do not replace them.
            if (!d.FacesByText.ContainsKey(src)) { var fcs = FacesOf(fe); if (fcs != null) d.FacesByText[src] = fcs; }

            // With objKey "cfgsec:…" and a field name, the node is a section name. It is stored
            // only in ConfigSections.
            if (fieldName != null && objKey != null && objKey.StartsWith("cfgsec:", StringComparison.Ordinal))
            {
                d.ConfigSections[src] = zh;
                return;
            }
            if (fieldName != null && objKey != null && objKey.StartsWith("cfg:", StringComparison.Ordinal))
            {
                // objKey = "cfg:" + 节段路径 + "::" + 参数键
                string idPart = objKey.Substring(4);
                // Example: objKey "cfg:General::Speed" gives idPart "General::Speed", section path
                // "General" and parameter "Speed". A "cfg:" key without "::" falls through to the
                // exact tables.
                int idDomIdx = idPart.IndexOf("::", StringComparison.Ordinal);
                if (idDomIdx > 0)
                {
                    string sectionPath = idPart.Substring(0, idDomIdx), paramKey = idPart.Substring(idDomIdx + 2);
                    if (fieldName == "name") { d.ConfigNames[paramKey] = zh; ModDictionary.PathTablePut(d.ConfigNamesByPath, sectionPath, paramKey, zh); d.LocalExact[src] = zh; return; }
                    if (fieldName == "desc") { d.ConfigDescriptions[src] = zh; ModDictionary.PathTablePut(d.ConfigDescByPath, sectionPath, paramKey, zh); return; }
                    if (fieldName == "value" || fieldName.StartsWith("value:", StringComparison.Ordinal)) { d.ConfigValues[src] = zh; return; }
                }
            }

            // Every node not claimed above becomes a plain exact-text entry.
            PutStringExact(d, src, zh);
        }

        /// <summary>节点的 faces 标签 + 以 "api:" 开头的 homes；都没有则 null。</summary>
        static string[] FacesOf(JToken entry)
        {
            // Face tags keep their order and duplicates are dropped. From homes, only entries
            // starting with FaceIndex.ApiPrefix are appended. Returns null rather than an empty
            // array when there is nothing.
            var o = entry as JObject; if (o == null) return null;
            System.Collections.Generic.List<string> set = null;
            var fa = o["faces"] as JArray; if (fa != null) for (int i = 0; i < fa.Count; i++) { string f = (string)fa[i]; if (!string.IsNullOrEmpty(f)) { if (set == null) set = new System.Collections.Generic.List<string>(); if (!set.Contains(f)) set.Add(f); } }
            var ho = o["homes"] as JArray;
            if (ho != null) for (int i = 0; i < ho.Count; i++) { string h = (string)ho[i]; if (!string.IsNullOrEmpty(h) && h.StartsWith(FaceIndex.ApiPrefix, StringComparison.Ordinal) && (set == null || !set.Contains(h))) { if (set == null) set = new System.Collections.Generic.List<string>(); set.Add(h); } }
            return set == null ? null : set.ToArray();
        }

        /// <summary>
        /// Replacements that are empty are only counted. A rule with neither pattern nor template
        /// is skipped without a diagnostic. Templates compile through RegexRule, and raw patterns
        /// become compiled Regex objects.
        /// </summary>
        static void ParseRegexArray(JArray arr, ModDictionary d, List<RegexRule> target)
        {
            int noOut = 0;
            foreach (var rule in arr)
            {
                // The scope must equal "local" exactly. Anything else, including a missing scope,
                // targets the list passed in.
                bool local = string.Equals((string)rule["scope"], "local", StringComparison.Ordinal);
                string pattern = (string)rule["pattern"], replacement = (string)rule["replacement"];
                bool chain = (bool?)rule["chain"] ?? false;
                if (string.IsNullOrEmpty(replacement)) { noOut++; continue; }

                if (string.IsNullOrEmpty(pattern))
                {   // 无正则 ⇒ 按 template 编译
                    string tpl = (string)rule["template"];
                    if (!string.IsNullOrEmpty(tpl))
                    {
                        try
                        {
                            string[] homes = null;
                            var ha = rule["homes"] as JArray;
                            if (ha != null && ha.Count > 0)
                            {
                                homes = new string[ha.Count];
                                for (int hi = 0; hi < ha.Count; hi++) homes[hi] = (string)ha[hi];
                            }
                            var rr = new RegexRule { Template = tpl, Replacement = replacement, Owner = d, Chain = chain, Homes = homes, Faces = FacesOf(rule) };
                            var srcArr = rule["slotSrc"] as JArray;
                            if (srcArr != null && srcArr.Count > 0)
                            {
                                var srcs = new System.Collections.Generic.List<string>(srcArr.Count);
                                // Empty or null slot sources become "", so list positions stay
                                // aligned with template slots.
                                for (int si = 0; si < srcArr.Count; si++) { string s = (string)srcArr[si]; srcs.Add(string.IsNullOrEmpty(s) ? "" : s); }
                                rr.SlotSrc = srcs;
                            }
                            // A throw from CompileTemplate is caught below and noted as a bad
                            // template, so the rule is not added.
                            rr.CompileTemplate();
                            // A verbatim template whose identity check fails is counted in
                            // VerbatimRejected and left out.
                            if (rr.Verbatim && !rr.VerbatimIdentityOk())
                            {
                                VerbatimRejected++;
                                Diagnostics.Note(Diagnostics.ShapeBadTemplate, d.TargetName, "整块槽装饰签名不符（已拒）：" + tpl);
                                continue;
                            }
                            (local ? d.LocalRegexes : target).Add(rr);
                            if (!rr.SubCapable) Diagnostics.Note(Diagnostics.ShapeLiteralShort, d.TargetName, tpl);
                            else if (rr.SubSkeletonQualified) Diagnostics.Note(Diagnostics.ShapeNarrowPass, d.TargetName, tpl);
                        }
                        catch (Exception mex) { Diagnostics.Note(Diagnostics.ShapeBadTemplate, d.TargetName, tpl + "（" + mex.Message + "）"); }
                    }
                    continue;
                }
                // An invalid pattern throws from the Regex constructor and is noted as a bad
                // regex. The rule is then not added.
                try { string[] homes = null; var ha = rule["homes"] as JArray; if (ha != null && ha.Count > 0) { homes = new string[ha.Count]; for (int hi = 0; hi < ha.Count; hi++) homes[hi] = (string)ha[hi]; }
                    (local ? d.LocalRegexes : target).Add(new RegexRule { Re = new Regex(pattern, RegexOptions.Compiled), Replacement = replacement, Owner = d, Chain = chain, Homes = homes, Faces = FacesOf(rule) }); }   // scope=local 的规则进本词典的 LocalRegexes
                catch (Exception ex) { Diagnostics.Note(Diagnostics.ShapeBadRegex, d.TargetName, pattern + "（" + ex.Message + "）"); }
            }
            // One note per array no matter how many rules had no replacement; the count goes into
            // the note's text.
            if (noOut > 0) Diagnostics.Note(Diagnostics.ShapeEmptyReplacement, d.TargetName, noOut + " 条");
        }

        /// <summary>
        /// Runs at parse time and again on each activation. While a GUID-bound target is not loaded
        /// it returns early, so in practice the check happens once the plugin appears. A mismatch
        /// only sets a note; the dictionary keeps working.
        /// </summary>
        static void VerifyFingerprint(ModDictionary d)
        {
            if (string.IsNullOrEmpty(d.ExpectedMd5) || string.IsNullOrEmpty(d.TargetName)) return;
            if (!string.IsNullOrEmpty(d.TargetGuid) && !d.AnyPluginLoaded()) return;   // 目标未加载 ⇒ 不校验
            try
            {
                string dllPath = LocateTargetDll(d);
                if (dllPath == null) return;
                string cur = Md5Of(dllPath);
                // Md5Of writes lowercase hex, and the comparison ignores case, so an uppercase md5
                // in meta still matches.
                if (!string.Equals(cur, d.ExpectedMd5, StringComparison.OrdinalIgnoreCase))
                    d.MismatchNote = $"原版 MOD 有新版（词典按 v{d.TargetVersion} 制作，当前 v{CurrentFileVersion(dllPath)}）。已汉化的文字照常生效；建议到「导出」页点「更新导出」补齐新文案。";
            }
            catch (Exception e) { LogInfo("指纹校验跳过：" + e.Message); }
        }

        /// <summary>
        /// First tries the Location of each target GUID in the chainloader. Otherwise it searches
        /// BepInEx/plugins recursively for "&lt;TargetName&gt;.dll" and takes the first hit.
        /// Returns null when neither finds a file, and no note is set then.
        /// </summary>
        static string LocateTargetDll(ModDictionary d)
        {
            try
            {
                if (d.TargetGuids.Length > 0)
                {
                    string found = null;
                    for (int gi = 0; gi < d.TargetGuids.Length && found == null; gi++)
                        if (Chainloader.PluginInfos.TryGetValue(d.TargetGuids[gi], out var pi))
                            if (!string.IsNullOrEmpty(pi?.Location) && File.Exists(pi.Location)) found = pi.Location;
                    if (found != null) return found;
                }
            }
            catch (Exception) { }
            try
            {
                string pluginsRoot = Path.Combine(Paths.GameRootPath, "BepInEx", "plugins");
                var hits = Directory.GetFiles(pluginsRoot, d.TargetName + ".dll", SearchOption.AllDirectories);
                return hits.Length > 0 ? hits[0] : null;
            }
            catch (Exception) { return null; }
        }

        static string CurrentFileVersion(string path)
        {
            // A missing or unreadable file version gives a fixed "unknown version" label for the
            // note.
            try { string v = System.Diagnostics.FileVersionInfo.GetVersionInfo(path)?.FileVersion; return string.IsNullOrEmpty(v) ? "未知版本" : v; }
            catch (Exception) { return "未知版本"; }
        }

        internal static string Md5Of(string path)
        {
            // Hashes the file as a stream and returns 32 lowercase hex characters.
            using (var md5 = MD5.Create())
            using (var fs = File.OpenRead(path))
            {
                byte[] h = md5.ComputeHash(fs);
                var sb = new StringBuilder(32);
                foreach (byte b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        // ---- 激活 ----

        /// <summary>先懒装新就绪的词典，再按目标插件是否已加载翻转每份词典的激活状态。</summary>
        internal static void RefreshActiveState()
        {
            // Newly loaded dictionaries can change results that were computed without them, so all
            // caches are cleared; their rule problems are written out as at start-up.
            if (SweepPending() > 0) { ClearCaches(); Diagnostics.Flush(DictDir); }
            // Names are collected again from scratch, so only dictionaries active in this pass
            // supply display names.
            bool anyInactive = false;
            PluginNameOverrides.Clear();
            foreach (var d in Dicts)
            {
                // A dictionary without a GUID stays inactive for good. The warning is printed once
                // per dictionary object.
                if (string.IsNullOrEmpty(d.TargetGuid))
                {
                    if (!d.NoGuidWarned)
                    {
                        d.NoGuidWarned = true;
                        _logger?.LogWarning("[ValheimCN] 词典 " + d.TargetName + " 未写 meta.targetGuid ⇒ 不激活（目标 MOD 身份是硬闸，缺失即拒）。");
                    }
                    d.Active = false;
                    continue;
                }
                // ActiveChecked is false on the first pass, so a dictionary that is loadable from
                // the start counts as newly activated.
                bool wasActive = d.ActiveChecked && d.Active;
                bool loaded = d.AnyPluginLoaded();
                d.Active = loaded;
                d.ActiveChecked = true;
                // Retried on every refresh while loaded. ApplyI18n stops by itself once done or
                // out of tries.
                if (loaded) ApplyI18n(d);
                // On activation, the config UI is asked to localize this mod, and the fingerprint
                // is checked now that the DLL can be found. Caches are cleared, because misses
                // cached before may now translate.
                if (loaded && !wasActive)
                {
                    ConfigLocalizer.RequestFor(d);
                    VerifyFingerprint(d);
                    ClearCaches();
                }
                if (loaded && !string.IsNullOrEmpty(d.DisplayName))
                    for (int i = 0; i < d.TargetGuids.Length; i++) PluginNameOverrides[d.TargetGuids[i]] = d.DisplayName;
                // On deactivation the version note is dropped. The log and the cache clear happen
                // once per transition, through NotifiedInactive.
                if (!loaded)
                {
                    anyInactive = true;
                    d.MismatchNote = null;
                    if (!d.NotifiedInactive)
                    {
                        d.NotifiedInactive = true;
                        if (ValheimCNPlugin.CfgVerbose != null && ValheimCNPlugin.CfgVerbose.Value)
                            LogInfo(Path.GetFileName(d.FilePath) + "：未检测到插件 " + d.TargetGuid + "，词典停用。");
                        if (wasActive) ClearCaches();
                    }
                }
                else if (d.NotifiedInactive)
                {
                    d.NotifiedInactive = false;
                    if (ValheimCNPlugin.CfgVerbose != null && ValheimCNPlugin.CfgVerbose.Value)
                        LogInfo(Path.GetFileName(d.FilePath) + "：检测到插件 " + d.TargetGuid + "，词典已启用。");
                }
            }
            // Pending files keep polling alive, so a plugin that loads late still gets its
            // dictionary swept in.
            _hasInactive = anyInactive || _pendingDictFiles.Count > 0;
            try { FaceIndex.Rebuild(Dicts); }
            catch (Exception) { NoteSilent("LocEngine.FaceIndexRebuild"); }
            int active = ActiveCount;
            bool changed = active != _lastActiveCount;
            _lastActiveCount = active;
            // Example: a first refresh at 10 s sets the window to end at 55 s. Until then checks
            // repeat every 0.1 s, and after it every 5 s, unless the active count changed in that
            // refresh.
            if (_startupUntil <= 0f) _startupUntil = Time.realtimeSinceStartup + StartupWindow;
            bool fast = changed || Time.realtimeSinceStartup < _startupUntil;
            _nextActivationCheck = Time.realtimeSinceStartup + (fast ? FastGap : SlowGap);
            ActivationStamp++;
        }

        /// <summary>adapter.i18n：把词典文案写进目标 MOD 自带的静态语言表（Dictionary&lt;语言, Dictionary&lt;键, 文案&gt;&gt;）。</summary>
        static void ApplyI18n(ModDictionary d)
        {
            // Nothing to do without a spec or entries, or once done.
            if (d?.I18n == null || d.I18nDone || d.I18nMap.Count == 0) return;
            // The counter rises before the lookup. Example: if the target type shows up only on
            // the fourth refresh, the write succeeds on the fourth try.
            if (d.I18nTries >= I18nMaxTries) return;
            d.I18nTries++;
            try
            {
                Type t = FindI18nType(d.I18n);
                // A type that is not found yet is not marked done, so a later refresh tries again.
                if (t == null) return;
                FieldInfo field = t.GetField(d.I18n.Field, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (field == null)
                {
                    d.I18nDone = true;
                    d.I18nNote = "类型 " + d.I18n.TypeName + " 里没有字段 " + d.I18n.Field + "（MOD 可能更新了）";
                    _logger?.LogWarning("[ValheimCN] adapter.i18n 注入失败：" + d.I18nNote);
                    return;
                }
                var table = field.GetValue(null) as Dictionary<string, Dictionary<string, string>>;
                if (table == null)
                {
                    d.I18nDone = true;
                    d.I18nNote = "字段 " + d.I18n.Field + " 不是 Dictionary<string, Dictionary<string,string>>";
                    _logger?.LogWarning("[ValheimCN] adapter.i18n 注入失败：" + d.I18nNote);
                    return;
                }
                // Replaces the whole entry for this language with an ordinal copy of I18nMap. Any
                // texts the target mod held for that language are dropped.
                table[d.I18n.Language] = new Dictionary<string, string>(d.I18nMap, StringComparer.Ordinal);
                d.I18nDone = true;
                d.I18nNote = $"{d.I18n.Language} {d.I18nMap.Count} 条";
                LogInfo("[ValheimCN] adapter.i18n：已向 " + d.I18n.TypeName + "." + d.I18n.Field + " " + $"写入 {d.I18n.Language} 文案 {d.I18nMap.Count} 条（{Path.GetFileName(d.FilePath)}）");
            }
            catch (Exception e)
            {
                // Exceptions stay silent until the last allowed try, and only then are recorded
                // and logged.
                if (d.I18nTries >= I18nMaxTries)
                {
                    d.I18nNote = e.Message;
                    _logger?.LogWarning("[ValheimCN] adapter.i18n 注入异常：" + e.Message);
                }
            }
        }

        /// <summary>
        /// When an assembly name is given, only the first assembly with that name is searched; its
        /// GetType result is returned even when it is null. Otherwise every assembly is tried, and
        /// those whose GetType throws are skipped.
        /// </summary>
        static Type FindI18nType(ModDictionary.I18nInject spec)
        {
            if (!string.IsNullOrEmpty(spec.Assembly))
            {
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                    if (string.Equals(asm.GetName().Name, spec.Assembly, StringComparison.OrdinalIgnoreCase))
                        return asm.GetType(spec.TypeName, false);
                return null;
            }
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t;
                try { t = asm.GetType(spec.TypeName, false); }
                catch (Exception) { continue; }
                if (t != null) return t;
            }
            return null;
        }

        /// <summary>
        /// Returns at once unless something is inactive or pending and the gap set by the last
        /// refresh has passed.
        /// </summary>
        internal static void Tick()
        {
            if (!_hasInactive) return;
            if (Time.realtimeSinceStartup < _nextActivationCheck) return;
            RefreshActiveState();
        }

        /// <summary>
        /// The same check as Tick, called from the translation and config-UI paths, so lookups can
        /// pick up activation changes between ticks.
        /// </summary>
        static void RefreshActiveStateIfStale()
        {
            if (!_hasInactive) return;
            if (Time.realtimeSinceStartup < _nextActivationCheck) return;
            RefreshActiveState();
        }

        /// <summary>
        /// Ignores the gap but still does nothing when every dictionary is active and nothing is
        /// pending.
        /// </summary>
        internal static void RefreshActiveStateNow()
        {
            if (!_hasInactive) return;
            RefreshActiveState();
        }

        internal static int ActiveCount
        {
            get
            {
                int n = 0;
                for (int i = 0; i < Dicts.Count; i++) if (Dicts[i].Active) n++;
                return n;
            }
        }

        internal static bool IsPluginLoaded(string guid)
        {
            // Any exception from reading the chainloader table counts as not loaded.
            try { return Chainloader.PluginInfos.ContainsKey(guid); }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// When Localization is not ready the cached language is "", which is not English.
        /// ShouldTranslate then allows translation.
        /// </summary>
        internal static bool IsEnglishGame()
        {
            RefreshLanguageIfNeeded();
            return string.Equals(_cachedLang, "English", StringComparison.OrdinalIgnoreCase);
        }

        internal static string CurrentLanguage()
        {
            RefreshLanguageIfNeeded();
            return _cachedLang;
        }

        static void RefreshLanguageIfNeeded()
        {
            float now = Time.realtimeSinceStartup;
            // The first call always queries, because _cachedLang starts as null. After that the
            // cached name is reused for 2 seconds.
            if (_cachedLang != null && now < _nextLangCheck) return;
            _nextLangCheck = now + 2f;
            try
            {
                var loc = Localization.instance;
                if (loc == null) { _cachedLang = ""; return; }
                _cachedLang = loc.GetSelectedLanguage() ?? "";
            }
            catch (Exception) { _cachedLang = ""; }
        }

        /// <summary>
        /// Each public entry point checks this first. It needs a live plugin instance, the enable
        /// option, and a language other than English.
        /// </summary>
        internal static bool ShouldTranslate()
        {
            if (ValheimCNPlugin.Instance == null) return false;
            if (ValheimCNPlugin.CfgEnabled == null || !ValheimCNPlugin.CfgEnabled.Value) return false;
            return !IsEnglishGame();
        }

        // ---- 调试 ----

        static readonly string[] DebugLogMarkers =   // 含这些标记的文本是日志本身，不参与调试匹配
        {
            "[Info", "[Warning", "[Error", "[Debug", "[Unity Log]", "LogOutput.log"
        };

        /// <summary>
        /// Texts over DebugMaxLogChars, or containing a log marker such as "[Info", never match.
        /// Marker texts are lines from the log itself, and tracing them would log the log.
        /// Substring tests are ordinal and case-sensitive.
        /// </summary>
        static bool DebugMatch(string text)
        {
            var subs = DebugSubstrings();
            if (subs.Length == 0 || string.IsNullOrEmpty(text)) return false;
            if (text.Length > DebugMaxLogChars) return false;
            foreach (string marker in DebugLogMarkers)
                if (text.IndexOf(marker, StringComparison.Ordinal) >= 0) return false;
            foreach (string sub in subs)
                if (text.IndexOf(sub, StringComparison.Ordinal) >= 0) return true;
            return false;
        }

        /// <summary>调试串的定点日志：与「输出详细日志」无关，不受静默影响。</summary>
        static void DebugLog(string msg)
        {
            if (_logger != null) _logger.LogInfo(msg);
        }

        /// <summary>
        /// The output has the form [length]"escaped", using the original length. Newlines, tabs,
        /// NBSP, ZWSP and other control characters become visible escapes. Example: a 500-character
        /// plain string prints 400 characters followed by "…(+100)".
        /// </summary>
        static string DebugEscape(string s)
        {
            if (s == null) return "(null)";
            var sb = new StringBuilder(Math.Min(s.Length, DebugMaxEscapeChars) + 16);
            for (int i = 0; i < s.Length && sb.Length < DebugMaxEscapeChars; i++)
            {
                char c = s[i];
                switch (c)
                {
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\u00A0': sb.Append("<nbsp>"); break;
                    case '\u200B': sb.Append("<zwsp>"); break;
                    default:
                        if (char.IsControl(c)) sb.AppendFormat("\\u{0:x4}", (int)c);
                        else sb.Append(c);
                        break;
                }
            }
            if (s.Length > DebugMaxEscapeChars)
                sb.Append($"…(+{s.Length - DebugMaxEscapeChars})");
            return $"[{s.Length}]\"{sb}\"";
        }

        // 调试子串：配置项 CfgDebugStrings（逗号分隔）+ 内置子串；原串不变则复用缓存。
        static string[] DebugSubstrings()
        {
            string raw = ValheimCNPlugin.CfgDebugStrings?.Value ?? "";
            if (raw == _debugSubstringsRaw) return _debugSubstrings;
            _debugSubstringsRaw = raw;
            _debugSubstrings = raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim()).Where(s => s.Length > 0)
                .Concat(DebugBuiltinSubstrings).ToArray();
            return _debugSubstrings;
        }

        // ---- 命中层计数 ----

        static string _lastHitSource = "miss";
        internal static string LastHitSource => _lastHitSource;
        /// <summary>
        /// Any value not listed, including "miss", counts as a miss.
        /// </summary>
        static void CountHitSource()
        {
            switch (_lastHitSource)
            {
                case "point": Interlocked.Increment(ref CntPoint); break;
                case "attributed": Interlocked.Increment(ref CntAttributed); break;
                case "fallback": Interlocked.Increment(ref CntFallback); break;
                case "face": Interlocked.Increment(ref CntFace); break;
                default: Interlocked.Increment(ref CntMiss); break;
            }
        }
        internal static long CntPoint, CntAttributed, CntFallback, CntMiss, CntFace;
        /// <summary>
        /// Keyed by a location string. AddOrUpdate starts a new key at 1 and increments it after
        /// that.
        /// </summary>
        internal static void NoteSilent(string where)
        {   // 被吞掉的异常按位置计数
            _silent.AddOrUpdate(where, 1, (k, v) => v + 1);
        }
        internal static string SilentSummary()
        {
            if (_silent.IsEmpty) return "(无)";
            var sb = new StringBuilder();
            foreach (var kv in _silent) { if (sb.Length > 0) sb.Append(", "); sb.Append(kv.Key).Append('=').Append(kv.Value); }
            return sb.ToString();
        }
        internal static string HitSourceSummary()
            => $"point={Interlocked.Read(ref CntPoint)} attributed={Interlocked.Read(ref CntAttributed)} face={Interlocked.Read(ref CntFace)} fallback={Interlocked.Read(ref CntFallback)} miss={Interlocked.Read(ref CntMiss)}";
        internal static string AttributionSummary()
            => "血缘(已观测不落笔)=" + Interlocked.Read(ref CntLineageObserved) + " 顶点跨词典(已观测不落笔)=" + Interlocked.Read(ref CntVertexObserved) + " 无归属兜底(已观测不落笔)=" + Interlocked.Read(ref CntFallbackObserved) + " ｜ " + FaceIndex.Summary() + " ｜ 台账 " + OwnerLedger.Summary();
        static readonly ConcurrentDictionary<string, int> _silent = new ConcurrentDictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Key example: "UnityEngine.UI.Text|label". OutletLock guards it, and OutletCap limits it
        /// to 64 keys.
        /// </summary>
        static readonly HashSet<string> OutletSeen = new HashSet<string>(StringComparer.Ordinal); // 出口去重："宿主类|面"
        internal static long CntVertexObserved;
        internal static long CntLineageObserved;
        internal static long CntFallbackObserved;
        /// <summary>
        /// Raised once for each template the identity check rejects at parse time.
        /// </summary>
        internal static int VerbatimRejected;

        // ---- 翻译入口 ----

        const int MaxTranslatableLength = 8192;

        internal static string TranslateViaFace(string text, Component host, string face)
        {
            string source;
            return TranslateViaFaceTracked(text, host, face, out source);
        }

        /// <summary>先按出口面索引找所属词典直译，未中再走常规流程。</summary>
        internal static string TranslateViaFaceTracked(string text, Component host, string face, out string source)
        {
            // An empty text returns as a miss and does not update the hit counters.
            if (string.IsNullOrEmpty(text)) { source = "miss"; return text; }
            if (!string.IsNullOrEmpty(face) && ShouldTranslate())
            {
                // The face index is built if needed. Lookup gives the GUID of the dictionary that
                // lists this text under this face, or null.
                FaceIndex.EnsureBuilt(Dicts);
                string guid = FaceIndex.Lookup(face, text);
                if (guid != null)
                {
                    var d = Get(guid);
                    if (d != null && d.Active)
                    {
                        string r = null;
                        try
                        {
                            r = d.Translate(text);
                            // When the dictionary's own translation misses or returns the input,
                            // its whole-string config tables are tried.
                            if (string.IsNullOrEmpty(r) || r == text) r = d.TranslateWholeConfigMaps(text);
                        }
                        catch (Exception) { NoteSilent("LocEngine.TranslateViaFace"); }
                        // Only a real change counts as a face hit. Otherwise the full pipeline
                        // runs, and it records its own hit source.
                        if (!string.IsNullOrEmpty(r) && r != text)
                        {
                            _lastHitSource = "face";
                            CountHitSource();
                            source = "face";
                            LogReplacement("面:" + face, text, host, r);
                            return r;
                        }
                    }
                }
            }
            return TranslateTracked(text, host, out source);
        }

        internal static string Translate(string text, Component host)
        {
            // The call is timed as UGUI work, and the hit source is counted even when translation
            // throws.
            long t0 = PerfMeter.Now;
            try { return TranslateInner(text, host); }
            finally { PerfMeter.AddTranslate(t0, PerfMeter.KindUGui); CountHitSource(); }
        }

        internal static string TranslateTracked(string text, Component host, out string source)
        {
            // Not timed. The source is read from the shared field after TranslateInner sets it.
            try { return TranslateInner(text, host); }
            finally { source = _lastHitSource; CountHitSource(); }
        }

        static string TranslateInner(string text, Component host)
        {
            HangWatchdog.Note("Translate", text);
            // Most texts take this path. Tracing is added only for texts that match a debug
            // substring.
            if (!DebugMatch(text)) return TranslateCore(text, host);
            string where = host != null && host.gameObject != null ? host.gameObject.name : "(global)";
            if (DebugLogged.Add("in|" + text + "|" + where))
            {
                if (DebugLogged.Count > 2000) DebugLogged.Clear();
                DebugLog("[ValheimCN][调试] 进入 " + DebugEscape(text) + " @" + where);
            }
            string result = TranslateCore(text, host);
            if (DebugLogged.Add("out|" + text + " => " + result))
            {
                if (DebugLogged.Count > 2000) DebugLogged.Clear();
                DebugLog("[ValheimCN][调试] 返回 " + DebugEscape(result) + " @" + where);
            }
            return result;
        }

        static string TranslateCore(string text, Component host)
        {
            // Reset first, so every early return below counts as a miss.
            _lastHitSource = "miss";
            if (string.IsNullOrEmpty(text)) return text;
            if (text.Length > MaxTranslatableLength) return text;
            if (!ShouldTranslate()) return text;
            // Game $tokens are resolved before anything else. Every later tier sees the resolved
            // text, and a miss returns it too. Example: "$item_wood x3" may come back as the
            // game's translation followed by " x3".
            text = ResolveOfficialTokens(text) ?? text;
            RefreshActiveStateIfStale();
            try
            {
                // A reserved text comes back unchanged but not null. That counts as an attributed
                // hit and keeps the fallback from translating it.
                string r = TryAttributedTier(text, host);
                if (r != null) { _lastHitSource = "attributed"; LogReplacement("归属", text, host, r); return r; }
            }
            catch (Exception) { NoteSilent("LocEngine.TryAttributedTier"); }
            try
            {
                // Reached only when no attributed result exists. The answer must be the same
                // across all active dictionaries.
                string r = TryUnattributedGlobalExact(text, host);
                if (r != null)
                {
                    _lastHitSource = "fallback";
                    LogReplacement("无归属兜底", text, host, r);
                    return r;
                }
            }
            catch (Exception) { NoteSilent("LocEngine.TryUnattributedGlobalExact"); }
            LogMissIfVerbose(text, host);
            return text;
        }

        /// <summary>输出详细日志：每条被替换的文本（通道、控件名、原文 → 译文）。</summary>
        static void LogReplacement(string channel, string text, Component host, string r)
        {
            // Active only with the verbose option, so the normal path builds no log strings.
            if (ValheimCNPlugin.CfgVerbose == null || !ValheimCNPlugin.CfgVerbose.Value) return;
            string where = host != null && host.gameObject != null ? host.gameObject.name : "(global)";
            LogInfo("[ValheimCN] (" + channel + ") " + where + ": \"" + text + "\" -> \"" + r + "\"");
        }

        // 出口取证：每种「宿主类|面」首次出现时记录其富文本开关。
        internal static void ObserveOutlet(Component host, string face)
        {
            if (host == null) return;
            try
            {
                string key = host.GetType().FullName + "|" + face;
                // The set is checked and updated under the lock. Once 64 different keys are
                // stored, new outlets are ignored.
                lock (OutletLock) { if (OutletSeen.Count >= OutletCap || !OutletSeen.Add(key)) return; }
                string rich = "未知";
                try
                {
                    var t = host.GetType();
                    // Public richText or supportRichText properties are tried first, then the
                    // private m_richText or m_supportRichText fields. If neither gives a bool, the
                    // log shows the unknown placeholder.
                    var pr = t.GetProperty("richText", BindingFlags.Instance | BindingFlags.Public) ?? t.GetProperty("supportRichText", BindingFlags.Instance | BindingFlags.Public);
                    if (pr != null && pr.PropertyType == typeof(bool)) rich = pr.GetValue(host, null).ToString();
                    else
                    {
                        var fi = t.GetField("m_richText", BindingFlags.Instance | BindingFlags.NonPublic) ?? t.GetField("m_supportRichText", BindingFlags.Instance | BindingFlags.NonPublic);
                        if (fi != null && fi.FieldType == typeof(bool)) rich = fi.GetValue(host).ToString();
                    }
                }
                catch (Exception) { }
                LogInfo($"[ValheimCN] 出口取证：{host.GetType().Name}（{face}）富文本={rich}（false ⇒ 该出口把 <color=…> 当普通文本显示，非词典问题）");
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Holds at most 400 sample texts whose host assembly belonged to a plugin although no
        /// attribution was found.
        /// </summary>
        static readonly HashSet<string> LineageSeen = new HashSet<string>(StringComparer.Ordinal);
        static readonly object LineageSeenLock = new object();
        /// <summary>
        /// Caps the samples queued in VertexObserved at 200. The counter CntVertexObserved keeps
        /// rising past that.
        /// </summary>
        static int vxObservedSamples;
        static readonly ConcurrentQueue<string> VertexObserved = new ConcurrentQueue<string>();
        static readonly object OutletLock = new object();
        const int OutletCap = 64;

        // ---- 富文本标签清理 ----

        static readonly HashSet<string> RichTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "color", "size", "b", "i", "u", "s", "mark", "sub", "sup", "align", "alpha", "cspace", "font", "indent",
            "line-height", "lineheight", "link", "margin", "mspace", "nobr", "page", "pos", "rotate", "sprite",
            "strikethrough", "style", "underline", "voffset", "width", "gradient", "material", "quad", "br"
        };
        /// <summary>
        /// Matches any tag whose name starts with a letter. The balancing code reads only letters
        /// of the name, while the strip helpers also accept '-'. Example: "&lt;line-height=50%&gt;"
        /// is read as "line" by the first and "line-height" by the second.
        /// </summary>
        static readonly Regex TagRx = new Regex("</?([a-zA-Z][a-zA-Z0-9]*)[^>]*>", RegexOptions.Compiled);

        internal static string SanitizeOutput(string s) => SanitizeOutput(null, s);

        /// <summary>去掉译文里多出的开/闭标签（原文本身就多出的部分保留）。</summary>
        internal static string SanitizeOutput(string original, string s)
        {
            // Tags not found in the original are removed first. The count balancing below runs
            // only when some closing tag remains.
            if (string.IsNullOrEmpty(s)) return s;
            s = StripInjectedTags(original, s);
            // Without any "</" the balancing pass is skipped entirely, so unmatched opening tags
            // stay in place.
            if (s.IndexOf("</", StringComparison.Ordinal) < 0) return s;
            try
            {
                var opens = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                var closes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                var closeSpans = new List<KeyValuePair<int, int>>();
                var closeNames = new List<string>();
                var openSpans = new List<KeyValuePair<int, int>>();
                var openNames = new List<string>();
                foreach (Match m in TagRx.Matches(s))
                {
                    string tag = m.Value;
                    // Tags of two characters or less are treated as openers.
                    bool closing = tag.Length > 2 && tag[1] == '/';
                    int start = closing ? 2 : 1, end = start;
                    while (end < tag.Length && ((tag[end] >= 'a' && tag[end] <= 'z') || (tag[end] >= 'A' && tag[end] <= 'Z'))) end++;
                    if (end == start) continue;
                    string name = tag.Substring(start, end - start);
                    int n;
                    if (closing)
                    {
                        closes[name] = closes.TryGetValue(name, out n) ? n + 1 : 1;
                        closeSpans.Add(new KeyValuePair<int, int>(m.Index, m.Length));
                        closeNames.Add(name);
                    }
                    else
                    {
                        opens[name] = opens.TryGetValue(name, out n) ? n + 1 : 1;
                        openSpans.Add(new KeyValuePair<int, int>(m.Index, m.Length));
                        openNames.Add(name);
                    }
                }
                if (closeSpans.Count == 0 && openSpans.Count == 0) return s;

                // Surplus is counted per tag name. Example: "<b>x</b></color>" has one surplus
                // closer for color and none for b.
                bool any = false;
                var extraClose = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (var kv in closes)
                {
                    int o;
                    if (!opens.TryGetValue(kv.Key, out o)) o = 0;
                    if (kv.Value > o) { extraClose[kv.Key] = kv.Value - o; any = true; }
                }
                var extraOpen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (var kv in opens)
                {
                    int c;
                    if (!closes.TryGetValue(kv.Key, out c)) c = 0;
                    if (kv.Value > c) { extraOpen[kv.Key] = kv.Value - c; any = true; }
                }
                if (!any) return s;

                // The original's own surplus is subtracted, so an unbalanced tag the source
                // already had is kept. Example: the original "foo</color>" lets one extra </color>
                // stay in the translation.
                if (!string.IsNullOrEmpty(original))
                {
                    var origClose = CountSurplusClosers(original);
                    var origOpen = CountSurplusOpeners(original);
                    any = false;
                    foreach (string k in new List<string>(extraClose.Keys))
                    {
                        int o;
                        if (origClose.TryGetValue(k, out o)) extraClose[k] -= o;
                        if (extraClose[k] > 0) any = true; else extraClose.Remove(k);
                    }
                    foreach (string k in new List<string>(extraOpen.Keys))
                    {
                        int o;
                        if (origOpen.TryGetValue(k, out o)) extraOpen[k] -= o;
                        if (extraOpen[k] > 0) any = true; else extraOpen.Remove(k);
                    }
                    if (!any) return s;
                }

                var sb = new StringBuilder(s);
                // Removal runs from the end, so removing a span does not move closers still to be
                // removed. The last surplus closers of each name go first.
                for (int i = closeSpans.Count - 1; i >= 0; i--)
                {
                    int left;
                    if (extraClose.TryGetValue(closeNames[i], out left) && left > 0)
                    {
                        extraClose[closeNames[i]] = left - 1;
                        sb.Remove(closeSpans[i].Key, closeSpans[i].Value);
                    }
                }
                for (int i = openSpans.Count - 1; i >= 0; i--)
                {
                    int left;
                    if (extraOpen.TryGetValue(openNames[i], out left) && left > 0)
                    {
                        extraOpen[openNames[i]] = left - 1;
                        sb.Remove(openSpans[i].Key, openSpans[i].Value);
                    }
                }
                return sb.ToString();
            }
            catch (Exception) { return s; }
        }

        /// <summary>去掉原文里不存在的富文本标签。</summary>
        static string StripInjectedTags(string original, string s)
        {
            // Only tags named in RichTags are examined. One is kept when its exact text,
            // attributes included, appears in the original. Example: original
            // "<color=red>X</color>" and translation "<color=#f00>Y</color>" lose the opener here;
            // SanitizeOutput then removes the orphaned closer, leaving "Y".
            if (string.IsNullOrEmpty(s) || s.IndexOf('<') < 0) return s;
            // Without an original there is nothing to compare, so the text is returned as is.
            if (string.IsNullOrEmpty(original)) return s;
            List<KeyValuePair<int, int>> cut = null;
            foreach (Match m in TagRx.Matches(s))
            {
                string tag = m.Value;
                int start = tag.Length > 1 && tag[1] == '/' ? 2 : 1, end = start;
                while (end < tag.Length && ((tag[end] >= 'a' && tag[end] <= 'z') || (tag[end] >= 'A' && tag[end] <= 'Z') || tag[end] == '-')) end++;
                if (end == start || !RichTags.Contains(tag.Substring(start, end - start))) continue;
                if (original.IndexOf(tag, StringComparison.Ordinal) >= 0) continue;
                if (cut == null) cut = new List<KeyValuePair<int, int>>(4);
                cut.Add(new KeyValuePair<int, int>(m.Index, m.Length));
            }
            if (cut == null) return s;
            var sb = new StringBuilder(s);
            for (int i = cut.Count - 1; i >= 0; i--) sb.Remove(cut[i].Key, cut[i].Value);
            return sb.ToString();
        }

        /// <summary>
        /// Removes every recognised rich-text tag whether or not it appeared in any source. Other
        /// angle-bracket text is left alone.
        /// </summary>
        internal static string StripRichTags(string s)
        {
            if (string.IsNullOrEmpty(s) || s.IndexOf('<') < 0) return s;
            try
            {
                List<KeyValuePair<int, int>> cut = null;
                foreach (Match m in TagRx.Matches(s))
                {
                    string tag = m.Value;
                    int start = tag.Length > 1 && tag[1] == '/' ? 2 : 1, end = start;
                    while (end < tag.Length && ((tag[end] >= 'a' && tag[end] <= 'z') || (tag[end] >= 'A' && tag[end] <= 'Z') || tag[end] == '-')) end++;
                    if (end == start || !RichTags.Contains(tag.Substring(start, end - start))) continue;
                    if (cut == null) cut = new List<KeyValuePair<int, int>>(4);
                    cut.Add(new KeyValuePair<int, int>(m.Index, m.Length));
                }
                if (cut == null) return s;
                var sb = new StringBuilder(s);
                for (int i = cut.Count - 1; i >= 0; i--) sb.Remove(cut[i].Key, cut[i].Value);
                return sb.ToString();
            }
            catch (Exception) { return s; }
        }

        /// <summary>文本中开标签多于闭标签的数目（按标签名）。</summary>
        static Dictionary<string, int> CountSurplusOpeners(string text)
        {
            var opens = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var closes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (Match m in TagRx.Matches(text ?? ""))
            {
                string tag = m.Value;
                bool closing = tag.Length > 2 && tag[1] == '/';
                int start = closing ? 2 : 1, end = start;
                while (end < tag.Length && ((tag[end] >= 'a' && tag[end] <= 'z') || (tag[end] >= 'A' && tag[end] <= 'Z'))) end++;
                if (end == start) continue;
                string name = tag.Substring(start, end - start);
                var bucket = closing ? closes : opens;
                int n;
                bucket[name] = bucket.TryGetValue(name, out n) ? n + 1 : 1;
            }
            var surplus = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in opens)
            {
                int c;
                if (!closes.TryGetValue(kv.Key, out c)) c = 0;
                if (kv.Value > c) surplus[kv.Key] = kv.Value - c;
            }
            return surplus;
        }

        /// <summary>文本中闭标签多于开标签的数目（按标签名）。</summary>
        static Dictionary<string, int> CountSurplusClosers(string text)
        {
            var opens = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var closes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (Match m in TagRx.Matches(text ?? ""))
            {
                string tag = m.Value;
                bool closing = tag.Length > 2 && tag[1] == '/';
                int start = closing ? 2 : 1, end = start;
                while (end < tag.Length && ((tag[end] >= 'a' && tag[end] <= 'z') || (tag[end] >= 'A' && tag[end] <= 'Z'))) end++;
                if (end == start) continue;
                string name = tag.Substring(start, end - start);
                var bucket = closing ? closes : opens;
                int n;
                bucket[name] = bucket.TryGetValue(name, out n) ? n + 1 : 1;
            }
            var surplus = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in closes)
            {
                int o;
                if (!opens.TryGetValue(kv.Key, out o)) o = 0;
                if (kv.Value > o) surplus[kv.Key] = kv.Value - o;
            }
            return surplus;
        }

        // ---- 无归属兜底 ----

        static readonly Dictionary<string, string> UnattributedCache = new Dictionary<string, string>(StringComparer.Ordinal);
        static bool _unattributedOn = true;
        /// <summary>
        /// A decorated name may lose up to 3 words on each side, and the remaining core must be at
        /// least 3 characters long.
        /// </summary>
        const int DecoratedMaxSide = 3;
        const int DecoratedMinBase = 3;
        /// <summary>
        /// DecoratedNameTag needs the whole string inside one color tag. The Tagged regexes need a
        /// colored part of 1–40 characters and a plain name of 2–80 characters, with no angle
        /// brackets in either, separated by spaces or tabs.
        /// </summary>
        static readonly Regex DecoratedNameTag = new Regex("^<color=[^>]*>(.*?)</color>$", RegexOptions.Compiled);
        static readonly Regex TaggedPrefixName = new Regex("^(<color=[^>]*>)([^<>]{1,40})(</color>)[ \\t]+([^<>]{2,80})$", RegexOptions.Compiled);
        static readonly Regex TaggedSuffixName = new Regex("^([^<>]{2,80})[ \\t]+(<color=[^>]*>)([^<>]{1,40})(</color>)$", RegexOptions.Compiled);
        static bool _tokenBridgeOn = true;
        /// <summary>
        /// ObservedGap remembers texts already probed while the fallback is off. It is cleared
        /// whole when it reaches this size.
        /// </summary>
        const int ObservedGapCap = 50000;
        static readonly HashSet<string> ObservedGap = new HashSet<string>(StringComparer.Ordinal);
        static readonly object ObservedGapLock = new object();
        static readonly HashSet<string> MissLogged = new HashSet<string>(StringComparer.Ordinal);
        static readonly HashSet<string> AmbiguityLogged = new HashSet<string>(StringComparer.Ordinal);

        static string TryUnattributedGlobalExact(string text) => TryUnattributedGlobalExact(text, null);

        /// <summary>不知道文本来自哪个 MOD 时，在全部已激活词典中找唯一译文；多行文本先试整段、再合并相邻 2~3 行、最后逐行。</summary>
        static string TryUnattributedGlobalExact(string text, Component host)
        {
            // Read before the length check, so a change to the option is noticed and the cache is
            // reset even for short texts.
            bool on = FallbackEnabled();
            if (text.Length < 2) return null;
            // With the fallback off nothing is rewritten. ObserveUnattributed only records what
            // the fallback could have translated.
            if (!on)
            {
                try { ObserveUnattributed(text, host); }
                catch (Exception) { NoteSilent("LocEngine.ObserveUnattributed"); }
                return null;
            }
            if (text.IndexOf('\n') < 0) return TryUnattributedOne(text);

            string cur = text;
            bool changed = false;
            // The whole block is tried first. On a hit, merging and per-line passes continue on
            // its translated lines.
            string whole = TryUnattributedOne(text);
            if (whole != null) { cur = whole; changed = true; }
            string[] lines = cur.Split('\n');
            // Merging is tried only for blocks of 2 to 64 lines.
            if (lines.Length >= 2 && lines.Length <= 64)
            {
                bool merged = true;
                int rounds = 0;
                // Each round splices in the first 2- or 3-line window that translates and then
                // starts over, pairs before triples and leftmost first. At most 8 rounds run.
                while (merged && rounds++ < 8)
                {
                    merged = false;
                    for (int span = 2; span <= 3 && !merged; span++)
                        for (int start = 0; start + span <= lines.Length && !merged; start++)
                        {
                            int len = 0;
                            for (int t = start; t < start + span; t++) len += lines[t].Length + 1;
                            // The length counts each line plus one for its newline. Windows over
                            // 600 characters are not tried.
                            if (len > 600) continue;
                            string hit = TryUnattributedOne(string.Join("\n", lines, start, span));
                            if (hit == null) continue;
                            string[] parts = hit.Split('\n');
                            // A hit with the same line count whose first line is unchanged is not
                            // spliced, so such a window cannot keep the rounds going.
                            if (parts.Length == span && parts[0] == lines[start]) continue;
                            // Example: lines [A,B,C,D], start 1, span 2 and a three-line hit
                            // [x,y,z] give 4-2+3 = 5 lines: [A,x,y,z,D].
                            var next = new string[lines.Length - span + parts.Length];
                            Array.Copy(lines, 0, next, 0, start);
                            Array.Copy(parts, 0, next, start, parts.Length);
                            Array.Copy(lines, start + span, next, start + parts.Length, lines.Length - start - span);
                            lines = next;
                            merged = changed = true;
                        }
                }
            }
            var missing = new List<string>(4);
            for (int i = 0; i < lines.Length; i++)
            {
                string t = TryUnattributedOne(lines[i]);
                if (t != null) { lines[i] = t; changed = true; }
                else
                {
                    // Lines with no translation go to StringCapturer. Those that
                    // IsExpectedTranslatableLine flags count as missing.
                    StringCapturer.Record(lines[i], host);
                    if (ModDictionary.IsExpectedTranslatableLine(lines[i])) missing.Add(lines[i]);
                }
            }
            // A partial result is discarded, including a whole-text hit. Example: 3 lines, 2
            // translated and 1 expected line missing give null, so the caller keeps the original
            // block.
            if (changed && missing.Count > 0) return null;   // 只译出一部分 ⇒ 整段保持原文
            if (!changed) return null;
            return string.Join("\n", lines);
        }

        /// <summary>
        /// The probe, the decorated split and the tagged split run in that order. The splits call
        /// this method again for their parts, so the parts share the same cache.
        /// </summary>
        static string TryUnattributedOne(string text)
        {
            if (string.IsNullOrEmpty(text) || text.Length < 2) return null;
            string cached;
            if (UnattributedCache.TryGetValue(text, out cached)) return cached.Length != 0 ? cached : null;
            string r = TryUnattributedProbe(text);
            if (r == null) r = TrySplitDecoratedName(text);
            if (r == null) r = TrySplitTaggedName(text);
            // Texts over the length limit are never cached.
            if (text.Length <= MaxTranslatableLength) CachePut(UnattributedCache, text, r ?? string.Empty);
            return r;
        }

        /// <summary>「&lt;color&gt;前缀&lt;/color&gt; 名字」或「名字 &lt;color&gt;后缀&lt;/color&gt;」：两段各自查得到才拼。</summary>
        static string TrySplitTaggedName(string text)
        {
            // Strings under 8 characters, or without both '<' and '>', are rejected before any
            // regex runs.
            if (string.IsNullOrEmpty(text) || text.Length < 8) return null;
            if (text.IndexOf('<') < 0 || text.IndexOf('>') < 0) return null;
            var m = TaggedPrefixName.Match(text);
            if (m.Success)
            {
                string tag = TryUnattributedOne(m.Groups[2].Value);
                if (tag == null) return null;
                string name = TryUnattributedOne(m.Groups[4].Value);
                if (name == null) return null;
                return m.Groups[1].Value + tag + m.Groups[3].Value + " " + name;
            }
            m = TaggedSuffixName.Match(text);
            if (m.Success)
            {
                string tag = TryUnattributedOne(m.Groups[3].Value);
                if (tag == null) return null;
                string name = TryUnattributedOne(m.Groups[1].Value);
                if (name == null) return null;
                return name + " " + m.Groups[2].Value + tag + m.Groups[4].Value;
            }
            return null;
        }

        /// <summary>整串包在 &lt;color&gt; 里的名字：去掉前后至多 3 个修饰词，主体与修饰词各自查得到才拼。</summary>
        static string TrySplitDecoratedName(string text)
        {
            if (string.IsNullOrEmpty(text) || text.Length < 6) return null;
            var m = DecoratedNameTag.Match(text);
            if (!m.Success) return null;
            var inner = m.Groups[1];
            if (inner.Value.IndexOf(' ') < 0) return null;
            string head = text.Substring(0, inner.Index);
            string tail = text.Substring(inner.Index + inner.Length);
            string[] words = inner.Value.Split(' ');
            int n = words.Length;
            if (n < 2 || n > 8) return null;
            for (int pre = 0; pre <= DecoratedMaxSide && pre <= n - 1; pre++)
                for (int suf = 0; suf <= DecoratedMaxSide && pre + suf <= n - 1; suf++)
                {
                    // The split with no prefix and no suffix is skipped, so the inner text alone
                    // is never tried here.
                    if (pre == 0 && suf == 0) continue;
                    string core = string.Join(" ", words, pre, n - pre - suf);
                    if (core.Length < DecoratedMinBase) continue;
                    string coreZh = TryUnattributedOne(core);
                    if (coreZh == null) continue;
                    string preZh = null;
                    if (pre > 0) { preZh = TryUnattributedOne(string.Join(" ", words, 0, pre)); if (preZh == null) continue; }
                    string sufZh = null;
                    if (suf > 0) { sufZh = TryUnattributedOne(string.Join(" ", words, n - suf, suf)); if (sufZh == null) continue; }
                    var sb = new StringBuilder(text.Length + 8);
                    sb.Append(head);
                    if (pre > 0) sb.Append(preZh).Append(' ');
                    sb.Append(coreZh);
                    if (suf > 0) sb.Append(' ').Append(sufZh);
                    // The original color tags are put back around the translated words.
                    sb.Append(tail);
                    return sb.ToString();
                }
            return null;
        }

        static string TryUnattributedProbe(string text)
        {
            string ownerGuid;
            return TryUnattributedProbe(text, out ownerGuid);
        }

        /// <summary>
        /// _unattributedOn starts true. When the option's value differs, the cache is cleared so
        /// answers from the other mode are not reused.
        /// </summary>
        static bool FallbackEnabled()
        {
            bool on = ValheimCNPlugin.CfgUnattributedFallback != null && ValheimCNPlugin.CfgUnattributedFallback.Value;
            if (on != _unattributedOn)
            {
                _unattributedOn = on;
                UnattributedCache.Clear();
            }
            return on;
        }

        /// <summary>
        /// A change to the option drops the token map, so it is rebuilt on next use.
        /// </summary>
        internal static bool TokenBridgeEnabled()
        {
            bool on = ValheimCNPlugin.CfgTokenBridge != null && ValheimCNPlugin.CfgTokenBridge.Value;
            if (on != _tokenBridgeOn)
            {
                _tokenBridgeOn = on;
                _declaredTokenMap = null;
            }
            return on;
        }

        static string TryUnattributedProbe(string text, out string ownerGuid)
        {
            // This probe can be reached without TryUnattributedGlobalExact, so it repeats the
            // option check and only observes when the fallback is off.
            if (!FallbackEnabled())
            {
                ownerGuid = null;
                try { ObserveUnattributed(text, null); }
                catch (Exception) { NoteSilent("LocEngine.ObserveUnattributed"); }
                return null;
            }
            return ProbeUnique(text, out ownerGuid);
        }

        /// <summary>全部已激活词典的整串译文；不同词典给出不同译文 ⇒ 多义，返回 null。</summary>
        static string ProbeUnique(string text, out string ownerGuid)
        {
            ownerGuid = null;
            string found = null;
            for (int i = 0; i < Dicts.Count; i++)
            {
                var d = Dicts[i];
                if (!d.Active) continue;
                string r = d.TranslateWholeUnattributed(text);
                if (string.IsNullOrEmpty(r) || r == text) r = d.TranslateWholeConfigMaps(text);
                if (string.IsNullOrEmpty(r) || r == text) r = OfficialKeyBridge.ResolveWholeString(d.TargetGuid, text);
                if (string.IsNullOrEmpty(r) || r == text) continue;
                if (found == null) { found = r; ownerGuid = d.TargetGuid; }
                else if (!string.Equals(found, r, StringComparison.Ordinal))
                {
                    if (AmbiguityLogged.Add(text))
                    {
                        // The ambiguity log is kept per text. The set is cleared after 2000
                        // entries, so a text may be logged again later.
                        if (AmbiguityLogged.Count > 2000) AmbiguityLogged.Clear();
                        LogInfo("[ValheimCN] (无归属多义，保持英文) \"" + text + "\"：\"" + found + "\" vs \"" + r + "\"（" + Path.GetFileName(d.FilePath) + "）——删掉冗余的那条即可");
                    }
                    ownerGuid = null;
                    return null;
                }
            }
            return found;
        }

        /// <summary>兜底关闭时：只记录「本可由兜底译出」的文本，不改写。</summary>
        static void ObserveUnattributed(string text, Component host)
        {
            if (string.IsNullOrEmpty(text) || text.Length < 2) return;
            if (text.Length > MaxTranslatableLength) return;
            lock (ObservedGapLock)
            {
                // A text seen before is not probed again. Texts over 1024 characters are never
                // remembered, so they are probed on every call.
                if (ObservedGap.Contains(text)) return;
                if (ObservedGap.Count >= ObservedGapCap) ObservedGap.Clear();
                if (text.Length <= 1024) ObservedGap.Add(text);
            }
            string owner;
            // For a multi-line text the whole block is probed first. Single lines are probed only
            // when the whole block has no unique answer.
            if (text.IndexOf('\n') >= 0)
            {
                if (ProbeUnique(text, out owner) != null) { ReportFallbackGap(text, host, owner); return; }
                string[] lines = text.Split('\n');
                for (int i = 0; i < lines.Length; i++)
                    if (ProbeUnique(lines[i], out owner) != null) ReportFallbackGap(lines[i], host, owner);
                return;
            }
            if (ProbeUnique(text, out owner) != null) ReportFallbackGap(text, host, owner);
        }

        static void ReportFallbackGap(string text, Component host, string ownerGuid)
        {
            Interlocked.Increment(ref CntFallbackObserved);
            StringCapturer.Record(text, host, "fallback-observed", ownerGuid);
        }

        /// <summary>
        /// Probes one string with no cache and no decorated or tagged splitting.
        /// </summary>
        internal static string ProbeUnattributedForCm(string text) => TryUnattributedProbe(text);

        internal static bool HasAsciiLetter(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z')) return true;
            }
            return false;
        }

        static void LogMissIfVerbose(string text, Component host)
        {
            if (ValheimCNPlugin.CfgVerbose == null || !ValheimCNPlugin.CfgVerbose.Value) return;
            // Only texts of 3 to 160 characters that contain an ASCII letter are logged, each once
            // until the set passes 4000 entries.
            if (text.Length < 3 || text.Length > 160) return;
            if (!HasAsciiLetter(text)) return;
            if (!MissLogged.Add(text)) return;
            if (MissLogged.Count > 4000) MissLogged.Clear();
            string where = host != null && host.gameObject != null ? host.gameObject.name : "(global)";
            LogInfo("[ValheimCN] (未命中) \"" + text + "\" @" + where);
        }

        /// <summary>把文本里游戏官方能解析的 $token 先替换成官方译文；无变化返回 null。</summary>
        static string ResolveOfficialTokens(string text)
        {
            try
            {
                // A token is '$' followed by letters, digits or '_', and char.IsLetterOrDigit also
                // accepts non-ASCII letters. Example: "Cost: $item_wood" becomes "Cost: " plus the
                // game's text for $item_wood.
                if (text.IndexOf('$') < 0) return null;
                var loc = Localization.instance;
                if (loc == null) return null;
                StringBuilder sb = null;
                int copied = 0, pos = 0;
                while (pos < text.Length)
                {
                    int at = text.IndexOf('$', pos);
                    if (at < 0) break;
                    int end = at + 1;
                    while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) end++;
                    // A lone '$' is skipped without being treated as a token.
                    if (end == at + 1) { pos = at + 1; continue; }
                    string token = text.Substring(at, end - at);
                    string zh = null;
                    try { zh = loc.Localize(token); } catch (Exception) { }
                    // The game's answer is ignored when it equals the token, is the bracketed key
                    // form, or contains "MISSING ". The token then stays as it was.
                    if (!string.IsNullOrEmpty(zh) && !string.Equals(zh, token, StringComparison.Ordinal)
                        && !string.Equals(zh, "[" + token.Substring(1) + "]", StringComparison.Ordinal)
                        && zh.IndexOf("MISSING ", StringComparison.Ordinal) < 0)
                    {
                        if (sb == null) sb = new StringBuilder(text.Length + 16);
                        sb.Append(text, copied, at - copied);
                        sb.Append(zh);
                        copied = end;
                    }
                    pos = end;
                }
                if (sb == null) return null;
                sb.Append(text, copied, text.Length - copied);
                string r = sb.ToString();
                // Returns null when nothing changed, so the caller keeps the original string.
                return string.Equals(r, text, StringComparison.Ordinal) ? null : r;
            }
            catch (Exception) { return null; }
        }

        // ---- 词典声明 token 桥接 ----

        static Dictionary<string, string> _declaredTokenMap;
        /// <summary>
        /// U+E000 is a private-use character, used to hide '$' of "$&lt;digit&gt;" slots inside
        /// substituted token text.
        /// </summary>
        const char SlotMask = '\uE000';
        static readonly HashSet<string> TokenBridgeLogged = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>全部已激活词典声明的 token → 译文；不同词典给出冲突译文的 token 不收。</summary>
        static Dictionary<string, string> DeclaredTokenMap()
        {
            if (_declaredTokenMap != null) return _declaredTokenMap;
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            var conflicted = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < Dicts.Count; i++)
            {
                var d = Dicts[i];
                if (!d.Active || d.DeclaredTokens.Count == 0) continue;
                foreach (var kv in d.DeclaredTokens)
                {
                    if (string.IsNullOrEmpty(kv.Key) || string.IsNullOrEmpty(kv.Value) || string.Equals(kv.Value, kv.Key, StringComparison.Ordinal) || conflicted.Contains(kv.Key)) continue;
                    string prev;
                    if (map.TryGetValue(kv.Key, out prev))
                    {
                        if (!string.Equals(prev, kv.Value, StringComparison.Ordinal)) { conflicted.Add(kv.Key); map.Remove(kv.Key); }
                    }
                    else map[kv.Key] = kv.Value;
                }
            }
            if (map.Count > 0) _declaredTokenMap = map;
            return map;
        }

        /// <summary>把 $1、$2 这类参数槽的 '$' 暂换成私用区字符，避免被再次当作 token。</summary>
        internal static string MaskDollarSlots(string s)
        {
            // Example: "$1个" becomes U+E000 followed by "1个". A '$' not followed by a digit is
            // left alone.
            if (string.IsNullOrEmpty(s) || s.IndexOf('$') < 0) return s;
            StringBuilder sb = null;
            for (int i = 0; i + 1 < s.Length; i++)
            {
                if (s[i] == '$' && char.IsDigit(s[i + 1]))
                {
                    if (sb == null) sb = new StringBuilder(s);
                    sb[i] = SlotMask;
                }
            }
            return sb != null ? sb.ToString() : s;
        }

        internal static string UnmaskDollarSlots(string s)
        {
            // Every U+E000 in the text becomes '$' again, whatever its origin.
            if (string.IsNullOrEmpty(s) || s.IndexOf(SlotMask) < 0) return s;
            return s.Replace(SlotMask, '$');
        }

        internal static string ReplaceDeclaredTokens(string text)
        {
            // Only when translation is on, the bridge option is enabled and some active dictionary
            // declares tokens does the scan run.
            if (string.IsNullOrEmpty(text)) return text;
            if (text.IndexOf('$') < 0) return text;
            if (!ShouldTranslate()) return text;
            if (!TokenBridgeEnabled()) return text;
            var map = DeclaredTokenMap();
            if (map.Count == 0) return text;
            StringBuilder sb = null;
            int copied = 0, pos = 0;
            while (pos < text.Length)
            {
                int at = text.IndexOf('$', pos);
                if (at < 0) break;
                // "$1"-style parameter slots are never looked up as tokens.
                if (at + 1 < text.Length && char.IsDigit(text[at + 1])) { pos = at + 1; continue; }
                int end = at + 1;
                while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) end++;
                if (end == at + 1) { pos = at + 1; continue; }
                string key = text.Substring(at + 1, end - at - 1);
                string zh;
                if (map.TryGetValue(key, out zh))
                {
                    // A "$OTHER_KEY" forward to another declared token is followed (a few hops at most).
                    for (int hop = 0; hop < 8 && zh.Length > 1 && zh[0] == '$' && map.TryGetValue(zh.Substring(1), out string next); hop++) zh = next;
                    if (sb == null) sb = new StringBuilder(text.Length + 16);
                    sb.Append(text, copied, at - copied);
                    // The substituted text has its "$<digit>" slots masked with U+E000, so a later
                    // token pass cannot read them as tokens. UnmaskDollarSlots restores them.
                    sb.Append(MaskDollarSlots(zh));
                    copied = end;
                    if (ValheimCNPlugin.CfgVerbose != null && ValheimCNPlugin.CfgVerbose.Value && TokenBridgeLogged.Count < 200 && TokenBridgeLogged.Add(key))
                        LogInfo("[ValheimCN] (token 桥接) $" + key + " -> \"" + zh + "\"");
                }
                pos = end;
            }
            if (sb == null) return text;
            sb.Append(text, copied, text.Length - copied);
            return sb.ToString();
        }

        // ---- IMGUI / Localize 出口 ----

        internal static string TranslateGlobalOnly(string text)
        {
            // Timed as IMGUI global work. Unlike TranslateCore, this path does not resolve game
            // $tokens or update the hit-source counters.
            long t0 = PerfMeter.Now;
            try { return TranslateGlobalOnlyInner(text); }
            finally { PerfMeter.AddTranslate(t0, PerfMeter.KindImguiGlobal); }
        }

        static string TranslateGlobalOnlyInner(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            HangWatchdog.Note("GlobalOnly", text);
            if (!ShouldTranslate()) return text;
            string guid = EmittingModGuid(text, null);
            // Example: guid "com.x" and text "Hello" give the key "com.x\nHello". With no owner
            // the key starts with just "\n", so all unattributed texts share one bucket.
            string key = guid + "\n" + text;
            string cached;
            if (GuiCache.TryGetValue(key, out cached)) return cached;
            RefreshActiveStateIfStale();
            string result = text;
            bool reserved = false;
            try
            {
                // Runs without a host, so attribution comes only from the owner cache, the text
                // ledger or the call stack.
                string r = TryAttributedTier(text, null, out reserved);
                if (r != null)
                {
                    result = r;
                    if (ValheimCNPlugin.CfgVerbose != null && ValheimCNPlugin.CfgVerbose.Value)
                        LogInfo("[ValheimCN] (imgui:" + guid + "): \"" + text + "\" -> \"" + result + "\"");
                }
            }
            catch (Exception) { }
            // A reserved text blocks the fallback, so another mod's translation can never replace
            // it.
            if (result == text && !reserved)
            {
                try
                {
                    string r = TryUnattributedGlobalExact(text);
                    if (r != null) result = r;
                }
                catch (Exception) { }
            }
            // Unchanged results are cached as well, so repeated misses skip every tier.
            GuiCachePut(key, guid ?? "", result);
            return result;
        }

        internal static string TranslateAttributedOnly(string text)
        {
            long t0 = PerfMeter.Now;
            try { return TranslateAttributedOnlyInner(text); }
            finally { PerfMeter.AddTranslate(t0, PerfMeter.KindImguiValue); }
        }

        static string TranslateAttributedOnlyInner(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            HangWatchdog.Note("AttrOnly", text);
            if (!ShouldTranslate()) return text;
            string guid = EmittingModGuid(text, null);
            // The "A|" prefix keeps these results apart from TranslateGlobalOnly entries for the
            // same owner and text.
            string key = "A|\n" + guid + "\n" + text;
            string cached;
            if (GuiCache.TryGetValue(key, out cached)) return cached;
            RefreshActiveStateIfStale();
            string result = text;
            try
            {
                // No fallback tier runs here; only the emitting mod's own dictionary may translate
                // the value.
                string r = TryAttributedTier(text);
                if (r != null)
                {
                    result = r;
                    if (ValheimCNPlugin.CfgVerbose != null && ValheimCNPlugin.CfgVerbose.Value)
                        LogInfo("[ValheimCN] (值作用域:" + guid + "): \"" + text + "\" -> \"" + result + "\"");
                }
            }
            catch (Exception) { }
            GuiCachePut(key, "A|" + guid, result);
            return result;
        }

        /// <summary>游戏 Localize 输出的二次翻译。</summary>
        internal static string TranslateLocalizeOutput(string rawInput, string result)
        {
            HangWatchdog.Note("LocalizeOut", rawInput);
            if (string.IsNullOrEmpty(result)) return result;
            bool dbg = DebugMatch(rawInput) || DebugMatch(result);
            if (dbg && DebugLogged.Add("lin|" + rawInput))
            {
                if (DebugLogged.Count > 2000) DebugLogged.Clear();
                DebugLog("[ValheimCN][调试][Localize] 入 " + DebugEscape(rawInput) + " 展开后 " + DebugEscape(result));
            }
            bool fromKey = rawInput != null && rawInput.StartsWith("$");
            // Input that came from a "$key", has no $1–$9 slot, contains CJK and has no ASCII
            // letter is already fully translated. Example: "$item_wood" expanded to pure Chinese
            // returns untouched.
            if (fromKey && !HasParamSlot(result) && LocalizeCapture.ContainsCJK(result) && !HasAsciiLetter(result)) return result;   // 已是纯中文
            string outText = TranslateGlobalOnly(result);
            // Mixed output, such as Chinese with leftover English words, gets its separate English
            // fragments translated.
            if (outText == result && fromKey && LocalizeCapture.ContainsCJK(result) && HasAsciiLetter(result))
                outText = TranslateAsciiFragments(result);
            if (dbg && outText != result && DebugLogged.Add("lout|" + result))
            {
                if (DebugLogged.Count > 2000) DebugLogged.Clear();
                DebugLog("[ValheimCN][调试][Localize] 出 " + DebugEscape(result) + " -> " + DebugEscape(outText));
            }
            if (outText == result && HasAsciiLetter(result))
            {
                // The miss is written through DebugLog when the text is traced or verbose is on,
                // once per result until the set passes 4000 entries.
                if ((dbg || (ValheimCNPlugin.CfgVerbose != null && ValheimCNPlugin.CfgVerbose.Value)) && MissLogged.Add("lout|" + result))
                {
                    if (MissLogged.Count > 4000) MissLogged.Clear();
                    string owner = EmittingModGuid(result, null) ?? "(无归属)";
                    DebugLog("[ValheimCN][调试][Localize] 未命中 " + DebugEscape(result) + " 归属=" + owner);
                }
            }
            return outText;
        }

        /// <summary>
        /// Examples: "iron_ore" and "IronOre" return true, while "Iron" and "Wood" return false,
        /// since a capital at position 0 does not count.
        /// </summary>
        static bool HasIdentGlue(string s)
        {   // 含 _ - 数字，或词中大写（驼峰）⇒ 标识符形
            char prev = '\0';
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '_' || c == '-' || (c >= '0' && c <= '9')) return true;
                if (c >= 'A' && c <= 'Z' && i > 0 && prev != '_' && prev != '-') return true;
                prev = c;
            }
            return false;
        }

        static readonly System.Text.RegularExpressions.Regex IdentListPart
            = new System.Text.RegularExpressions.Regex("^[A-Za-z][A-Za-z0-9_\\-]*$",
              RegexOptions.Compiled);
        static readonly HashSet<string> IdentListLogged = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>", " 连接的标识符名单：每项都在同一词典中有译文且各词典结果一致才翻译。</summary>
        internal static string TranslateJoinedIdentList(string arg)
        {
            if (string.IsNullOrEmpty(arg)) return null;
            if (arg.IndexOf(", ", StringComparison.Ordinal) < 0) return null;
            if (!ShouldTranslate()) return null;
            if (!FallbackEnabled()) return null;
            string[] parts = arg.Split(new[] { ", " }, StringSplitOptions.None);
            // From 2 to 64 items; each one must match IdentListPart and be 2 to 64 characters
            // long.
            if (parts.Length < 2 || parts.Length > 64) return null;
            bool glued = false;
            for (int i = 0; i < parts.Length; i++)
            {
                string p = parts[i];
                if (p.Length < 2 || p.Length > 64 || !IdentListPart.IsMatch(p)) return null;
                if (HasIdentGlue(p)) glued = true;
            }
            // A list of plain words without glue is left to the other paths.
            if (!glued) return null;
            string found = null;
            for (int di = 0; di < Dicts.Count; di++)
            {
                var d = Dicts[di];
                if (!d.Active) continue;
                var zh = new string[parts.Length];
                bool all = true;
                for (int i = 0; i < parts.Length; i++)
                {
                    string v;
                    // GlobalExact is tried first, then LocalExact. An empty value, or one equal to
                    // the item, fails this dictionary.
                    if ((!d.GlobalExact.TryGetValue(parts[i], out v) || string.IsNullOrEmpty(v))
                        && (!d.LocalExact.TryGetValue(parts[i], out v) || string.IsNullOrEmpty(v))) { all = false; break; }
                    if (string.Equals(v, parts[i], StringComparison.Ordinal)) { all = false; break; }
                    zh[i] = v;
                }
                if (!all) continue;
                string joined = string.Join(", ", zh);
                if (found == null) found = joined;
                else if (!string.Equals(found, joined, StringComparison.Ordinal)) return null;
            }
            if (found == null) return null;
            if (ValheimCNPlugin.CfgVerbose != null && ValheimCNPlugin.CfgVerbose.Value && IdentListLogged.Count < 200 && IdentListLogged.Add(arg))
                LogInfo("[ValheimCN] (参数名单) \"" + arg + "\" -> \"" + found + "\"");
            return found;
        }

        /// <summary>
        /// Covers U+2E80–U+9FFF, which includes CJK radicals, punctuation, kana and the unified
        /// ideographs. Full-width forms above U+9FFF fall outside it.
        /// </summary>
        static bool IsCjkChar(char c) => c >= '\u2E80' && c <= '\u9FFF';

        const int AsciiPhraseMinLen = 3;
        const int AsciiPhraseMaxTokens = 6;
        /// <summary>
        /// A phrase starts with a letter and may carry on through space-separated words of letters,
        /// digits and '-.&amp; characters. CountLikeTag accepts forms such as "x3", "1.5" and
        /// "2,000".
        /// </summary>
        static readonly Regex AsciiPhrase = new Regex("[A-Za-z][A-Za-z0-9'\\-\\.&]*(?: [A-Za-z0-9'\\-\\.&]+)*", RegexOptions.Compiled);
        static readonly Regex CountLikeTag = new Regex("^[xX]?[\\d\\.,]+$", RegexOptions.Compiled);

        /// <summary>中文句中夹着的英文片段：不紧贴汉字的片段按最长词组逐段查译。</summary>
        static string TranslateAsciiFragments(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            var matches = AsciiPhrase.Matches(text);
            if (matches.Count == 0) return text;
            StringBuilder sb = null;
            int copied = 0;
            foreach (Match m in matches)
            {
                // Matches shorter than 3 characters, or touching a CJK character on either side,
                // are left alone.
                if (m.Length < AsciiPhraseMinLen) continue;
                int start = m.Index, end = m.Index + m.Length;
                if (start > 0 && IsCjkChar(text[start - 1])) continue;
                if (end < text.Length && IsCjkChar(text[end])) continue;
                // Example: "获得 Iron Sword x3" gives the region "Iron Sword x3". If "Iron Sword"
                // translates to T, the region becomes "T x3".
                string zh = TranslateAsciiRegion(m.Value);
                if (zh == null) continue;
                if (sb == null) sb = new StringBuilder(text.Length + 16);
                sb.Append(text, copied, start - copied);
                sb.Append(zh);
                copied = end;
            }
            if (sb == null) return text;
            sb.Append(text, copied, text.Length - copied);
            return sb.ToString();
        }

        /// <summary>
        /// Greedy and longest first, up to 6 words per lookup. A word that cannot be covered and is
        /// not count-like rejects the whole region, so English is never partly replaced.
        /// </summary>
        static string TranslateAsciiRegion(string region)
        {
            string[] words = region.Split(' ');
            if (words.Length == 0) return null;
            var outWords = new string[words.Length];
            bool any = false;
            int i = 0;
            while (i < words.Length)
            {
                int taken = 0;
                for (int n = Math.Min(AsciiPhraseMaxTokens, words.Length - i); n >= 1; n--)
                {
                    string phrase = n == 1 ? words[i] : string.Join(" ", words, i, n);
                    // Phrases under 3 characters are never looked up, so "x3" falls to the
                    // count-like check.
                    if (phrase.Length < AsciiPhraseMinLen) continue;
                    string zh = TryUnattributedOne(phrase);
                    if (zh != null) { outWords[i] = zh; taken = n; break; }
                }
                if (taken == 0)
                {
                    if (!CountLikeTag.IsMatch(words[i])) return null;   // 只允许数量类词（x3、1.5）原样保留
                    outWords[i] = words[i];
                    i++;
                }
                else
                {
                    // Words covered by a multi-word phrase are set to null, so the join below
                    // skips them.
                    for (int k = i + 1; k < i + taken; k++) outWords[k] = null;
                    i += taken;
                    any = true;
                }
            }
            if (!any) return null;
            var sb = new StringBuilder(region.Length + 16);
            for (int k = 0; k < words.Length; k++)
            {
                if (outWords[k] == null) continue;
                if (sb.Length > 0) sb.Append(' ');
                sb.Append(outWords[k]);
            }
            return sb.ToString();
        }

        static bool HasParamSlot(string s)
        {
            // Only $1 to $9 count as parameter slots; "$0" does not.
            for (int i = 0; i + 1 < s.Length; i++)
                if (s[i] == '$' && s[i + 1] >= '1' && s[i + 1] <= '9') return true;
            return false;
        }

        // ---- 缓存 ----

        const int CacheCap = 16384;
        const int AnchorOwnerCacheCap = 16384;
        /// <summary>
        /// ClearCaches increments this value. Other code can compare it with a stored value to tell
        /// its cached config text is out of date.
        /// </summary>
        internal static int CfgEpoch;
        static readonly Dictionary<string, string> GuiCache = new Dictionary<string, string>(StringComparer.Ordinal);
        static readonly Dictionary<string, string> CfgCache = new Dictionary<string, string>(StringComparer.Ordinal);
        static readonly Dictionary<string, string> AnchorOwnerCache = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// At the cap the whole cache is cleared before the new entry is added.
        /// </summary>
        static void CachePut(Dictionary<string, string> cache, string key, string value)
        {
            if (cache.Count >= CacheCap) cache.Clear();
            cache[key] = value;
        }

        /// <summary>
        /// At the cap, only the entries of the given bucket are removed. If that bucket has none,
        /// the whole cache is cleared.
        /// </summary>
        static void GuiCachePut(string key, string bucket, string value)
        {
            if (GuiCache.Count < CacheCap) { GuiCache[key] = value; return; }
            if (!EvictByPrefix(GuiCache, bucket + "\n")) GuiCache.Clear();
            GuiCache[key] = value;
        }

        static bool EvictByPrefix(Dictionary<string, string> cache, string prefix)
        {
            if (string.IsNullOrEmpty(prefix)) return false;
            List<string> victims = null;
            foreach (string k in cache.Keys)
            {
                // The key must be strictly longer than the prefix, so an entry equal to the prefix
                // is never removed.
                if (k.Length > prefix.Length && k.StartsWith(prefix, StringComparison.Ordinal))
                {
                    if (victims == null) victims = new List<string>();
                    victims.Add(k);
                }
            }
            if (victims == null) return false;
            for (int i = 0; i < victims.Count; i++) cache.Remove(victims[i]);
            return true;
        }

        static void CfgCachePut(string key, string value)
        {
            if (CfgCache.Count < CacheCap) { CfgCache[key] = value; return; }
            // The prefix runs up to the second newline. Example: "N\ncom.x\nSpeed" evicts keys
            // starting with "N\ncom.x". A key with fewer than two newlines clears the whole cache.
            int nl = key.IndexOf('\n');
            if (nl >= 0) nl = key.IndexOf('\n', nl + 1);
            if (nl < 0 || !EvictByPrefix(CfgCache, key.Substring(0, nl))) CfgCache.Clear();
            CfgCache[key] = value;
        }

        static void ClearCaches()
        {
            // Every cached result depends on which dictionaries are active. All of them are
            // dropped together, and CfgEpoch is raised so outside readers notice.
            GuiCache.Clear();
            CfgCache.Clear();
            UnattributedCache.Clear();
            AnchorOwnerCache.Clear();
            TextSetTextPatch.ClearLastTextCache();
            _declaredTokenMap = null;
            FaceIndex.Clear();
            lock (ObservedGapLock) { ObservedGap.Clear(); }
            CfgEpoch++;
        }

        internal static void DrainPending()
        {
        }

        // ---- 归属层 ----

        static string TryAttributedTier(string text)
        {
            bool reserved;
            return TryAttributedTier(text, null, out reserved);
        }

        static string TryAttributedTier(string text, Component host)
        {
            bool reserved;
            return TryAttributedTier(text, host, out reserved);
        }

        /// <summary>按发出文本的 MOD 找其词典翻译；命中保留项时原样返回并置 reserved。</summary>
        static string TryAttributedTier(string text, Component host, out bool reserved)
        {
            reserved = false;
            string guid = EmittingModGuid(text, host);
            if (guid == null) return null;
            var d = Get(guid);
            if (d == null || !d.Active) return null;
            if (d.Reserved.Count > 0 && d.Reserved.Contains(text)) { reserved = true; return text; }
            for (int i = 0; i < d.ReservedPatterns.Count; i++)
            {
                Match m;
                try { m = d.ReservedPatterns[i].Match(text); }
                catch (Exception) { continue; }
                // A reserved pattern counts only when its match covers the whole text. A pattern
                // that throws is skipped.
                if (m.Success && m.Index == 0 && m.Length == text.Length) { reserved = true; return text; }
            }
            string r;
            // The flag is reset in finally, so an exception inside TranslateGlobal cannot leave it
            // set.
            d.InAttributedPass = true;
            try { r = d.TranslateGlobal(text); }
            finally { d.InAttributedPass = false; }
            if (!string.IsNullOrEmpty(r) && r != text) return r;
            r = d.TranslateAnchors(text);
            if (r != null) return r;
            r = OfficialKeyBridge.Resolve(guid, text);
            if (!string.IsNullOrEmpty(r) && r != text) return r;
            try
            {   // 顶点索引只观测计数，不改写
                string vx = VertexIndex.Lookup(text);
                if (!string.IsNullOrEmpty(vx) && vx != text)
                {
                    Interlocked.Increment(ref CntVertexObserved);
                    // Only the first 200 observed texts are queued, while the counter goes on
                    // counting.
                    if (vxObservedSamples < 200)
                    {
                        vxObservedSamples++;
                        VertexObserved.Enqueue(text);
                    }
                }
            }
            catch (Exception) { NoteSilent("LocEngine.VertexObserve"); }
            return null;
        }

        /// <summary>文本的发出 MOD：缓存 → 台账 → 调用栈 → 宿主台账；都找不到返回 null。</summary>
        static string EmittingModGuid(string text, Component host)
        {
            if (string.IsNullOrEmpty(text)) return null;
            string key = CacheKey(text, host);
            string cached;
            if (key != null && AnchorOwnerCache.TryGetValue(key, out cached) && cached.Length > 0) return cached;
            string guid = OwnerLedger.OwnerOfText(text);
            if (guid != null) return Remember(key, text, host, guid);
            guid = WalkEmittingMod();
            if (guid != null) return Remember(key, text, host, guid);
            if (host != null)
            {
                try
                {
                    guid = OwnerLedger.GuidOfHost(host);
                    if (guid != null) return Remember(key, text, host, guid);
                }
                catch (Exception) { NoteSilent("LocEngine.LedgerHostLookup"); }
            }
            if (host != null)
            {
                try
                {   // 宿主程序集所属插件只观测计数，不作归属
                    Assembly asm = host.GetType().Assembly;
                    string g = VertexScope.GuidOfAssembly(asm);
                    if (g != null && !IsProxyLibrary(asm, g))
                    {
                        Interlocked.Increment(ref CntLineageObserved);
                        lock (LineageSeenLock) { if (LineageSeen.Count < 400) LineageSeen.Add(text); }
                    }
                }
                catch (Exception) { }
            }
            return null;
        }

        static string CacheKey(string text, Component host)
        {
            if (host == null) return text;
            int id;
            try { id = host.GetInstanceID(); }
            catch (Exception) { return text; }
            return text + "\u0001" + id;
        }

        static string Remember(string key, string text, Component host, string guid)
        {
            if (string.IsNullOrEmpty(guid)) return guid;
            // The owner cache is cleared whole at its cap before the new entry is stored.
            if (AnchorOwnerCache.Count >= AnchorOwnerCacheCap) AnchorOwnerCache.Clear();
            string k = key ?? CacheKey(text, host);
            if (k != null) AnchorOwnerCache[k] = guid;
            return guid;
        }

        /// <summary>沿调用栈找第一个属于插件（且非通用库）的程序集，返回其 GUID。</summary>
        internal static string WalkEmittingMod()
        {
            try
            {
                // Skips this method's own frame. Frames from this plugin's assembly and from
                // listed libraries are passed over, so the first other plugin up the stack is
                // taken as the emitter.
                var st = new System.Diagnostics.StackTrace(1, false);
                for (int i = 0; i < st.FrameCount; i++)
                {
                    MethodBase mb = st.GetFrame(i).GetMethod();
                    if (mb == null) continue;
                    Assembly asm = mb.DeclaringType?.Assembly;
                    if (asm == null || asm == typeof(LocEngine).Assembly) continue;
                    string guid = PluginAssemblyGuid(asm);
                    if (guid != null && !IsProxyLibrary(asm, guid)) return guid;
                }
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Frames and hosts from these names are not treated as the emitting mod. A name matches
        /// when the assembly name or GUID equals it or starts with it followed by '.'.
        /// </summary>
        static readonly string[] ProxyLibraryNames =
        {
            "BepInEx", "0Harmony", "HarmonyLib", "Harmony", "Jotunn", "ItemManager", "ServerSync",
            "Vapok.Common", "shudnal.Common", "ConditionalConfigSync", "NewtonsoftJsonDetector"
        };
        static readonly Dictionary<Assembly, bool> _proxyLibCache = new Dictionary<Assembly, bool>();
        static Dictionary<Assembly, string> _pluginAsmToGuid;
        static int _pluginMapCount = -1;

        static bool IsProxyLibrary(Assembly asm, string guid)
        {
            bool proxy;
            // The result is cached per assembly, so the GUID passed on the first call for an
            // assembly decides all later answers.
            if (_proxyLibCache.TryGetValue(asm, out proxy)) return proxy;
            proxy = false;
            try
            {
                string name = asm.GetName().Name;
                for (int i = 0; i < ProxyLibraryNames.Length; i++)
                    if (BoundaryMatch(name, ProxyLibraryNames[i]) || BoundaryMatch(guid, ProxyLibraryNames[i])) { proxy = true; break; }
            }
            catch (Exception) { }
            _proxyLibCache[asm] = proxy;
            return proxy;
        }

        static bool BoundaryMatch(string name, string prefix)
        {
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(prefix)) return false;
            if (string.Equals(name, prefix, StringComparison.OrdinalIgnoreCase)) return true;
            // Example: "BepInEx.Core" matches "BepInEx", but "BepInExTools" does not.
            return name.Length > prefix.Length && name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && name[prefix.Length] == '.';
        }

        internal static string PluginAssemblyGuid(Assembly asm)
        {
            // The map is rebuilt whenever the plugin count changes. Plugins without an instance
            // are skipped, and an assembly holding several plugins maps to the first GUID met.
            if (_pluginAsmToGuid == null || _pluginMapCount != Chainloader.PluginInfos.Count)
            {
                _pluginAsmToGuid = new Dictionary<Assembly, string>();
                try
                {
                    foreach (var kv in Chainloader.PluginInfos)
                    {
                        if (kv.Value?.Instance == null) continue;
                        Assembly a = kv.Value.Instance.GetType().Assembly;
                        if (a != null && !_pluginAsmToGuid.ContainsKey(a)) _pluginAsmToGuid[a] = kv.Key;
                    }
                }
                catch (Exception) { }
                _pluginMapCount = Chainloader.PluginInfos.Count;
            }
            string guid;
            return _pluginAsmToGuid.TryGetValue(asm, out guid) ? guid : null;
        }

        internal static IList<ModDictionary> Dictionaries => Dicts;

        internal static ModDictionary Get(string targetGuid)
        {
            if (string.IsNullOrEmpty(targetGuid)) return null;
            ModDictionary d;
            // May return an inactive dictionary; callers check Active themselves. A GUID found by
            // the MatchesGuid scan is indexed for next time.
            if (_byGuid.TryGetValue(targetGuid, out d)) return d;
            for (int i = 0; i < Dicts.Count; i++)
            {
                if (Dicts[i].MatchesGuid(targetGuid))
                {
                    IndexByGuid(Dicts[i]);
                    return Dicts[i];
                }
            }
            return null;
        }

        static string[] SplitGuids(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return new string[0];
            // Example: "a.b, c.d|e" gives ["a.b", "c.d", "e"]. Empty pieces are dropped.
            string[] parts = raw.Split(new[] { ',', ';', '|', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            var list = new List<string>(parts.Length);
            for (int i = 0; i < parts.Length; i++)
            {
                string g = parts[i].Trim();
                if (g.Length > 0) list.Add(g);
            }
            return list.ToArray();
        }

        // ---- 配置界面 ----

        internal static bool ConfigUiEnabled
        {
            get
            {
                if (ValheimCNPlugin.CfgConfigDescriptions == null || !ValheimCNPlugin.CfgConfigDescriptions.Value) return false;
                if (!ShouldTranslate()) return false;
                // Reading the property also refreshes activation when a check is due.
                RefreshActiveStateIfStale();
                return true;
            }
        }

        internal static string ConfigName(string guid, string key)
            => CfgCached("N", guid, key, d => d.TranslateConfigName(key));

        internal static string ConfigDescription(string guid, string desc)
            => CfgCached("D", guid, desc, d => d.TranslateConfigDescription(desc));

        internal static string ConfigNameAtPath(string guid, string section, string key)
        {
            if (string.IsNullOrEmpty(section) || string.IsNullOrEmpty(key)) return null;
            return CfgCached("n", guid, section + "\n" + key, d => d.TranslateConfigNameAtPath(section, key));
        }

        internal static string ConfigDescriptionAtPath(string guid, string section, string key)
        {
            if (string.IsNullOrEmpty(section) || string.IsNullOrEmpty(key)) return null;
            return CfgCached("d", guid, section + "\n" + key, d => d.TranslateConfigDescriptionAtPath(section, key));
        }

        internal static string ConfigSection(string guid, string section)
            => CfgCached("S", guid, section, d => d.TranslateConfigSection(section) ?? OfficialKeysFor(d, section));

        internal static string ConfigValue(string guid, string value)
            => CfgCached("V", guid, value, d => d.TranslateConfigValue(value) ?? OfficialKeysFor(d, value));

        // 词典 officialKeys 里登记过的键 ⇒ 走官方资源桥取译文。
        static string OfficialKeysFor(ModDictionary d, string s)
        {
            // A key goes to the official resource bridge only when this dictionary listed it in
            // officialKeys.
            if (d == null || d.OfficialKeys.Count == 0 || !d.OfficialKeys.Contains(s)) return null;
            return OfficialKeysBridge.BridgeKeyFor(s);
        }

        internal static string BilingualizeDescription(string guid, string cnDesc)
        {
            if (string.IsNullOrEmpty(cnDesc)) return cnDesc;
            if (!ConfigUiEnabled) return cnDesc;
            string key = "B\n" + guid + "\n" + cnDesc;
            string cached;
            if (CfgCache.TryGetValue(key, out cached)) return cached;
            var d = ActiveDict(guid);
            // Without an active dictionary the input is returned and cached as is.
            string r = d == null ? cnDesc : d.BilingualizeValueNames(cnDesc);
            CfgCachePut(key, r);
            return r;
        }

        static string CfgCached(string channel, string guid, string input, Func<ModDictionary, string> lookup)
        {
            if (string.IsNullOrEmpty(input)) return null;
            if (!ConfigUiEnabled) return null;
            string key = channel + "\n" + guid + "\n" + input;
            string cached;
            // A miss is stored as "" and returned as null, so repeated misses skip the dictionary.
            if (CfgCache.TryGetValue(key, out cached)) return cached.Length != 0 ? cached : null;
            var d = ActiveDict(guid);
            string r = d == null ? null : lookup(d);
            CfgCachePut(key, r ?? "");
            return r;
        }

        static ModDictionary ActiveDict(string guid)
        {
            if (string.IsNullOrEmpty(guid)) return null;
            var d = Get(guid);
            return (d == null || !d.Active) ? null : d;
        }

        internal static void Reload()
        {
            // The rebuilt dictionaries are new objects with ActiveChecked false, so the refresh
            // treats each loadable one as newly active. ClearCaches then drops results computed
            // from the old set.
            LoadAll();
            RefreshActiveState();
            ClearCaches();
        }
    }
}
