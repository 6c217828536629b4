/*
 * Holds one mod's translation tables, which LocEngine.Parse fills, and answers string and
 * config-window lookups against them. BuildAnchors must run once after parsing: it reorders
 * template runs and builds the anchors and the normalised lookups that TranslateAnchors,
 * TranslateWholeUnattributed, SlotExact and TranslateConfigDescription read. A string goes from
 * the exact tables to ApplyRules (chain rules recurse on the text around their match through
 * ChainPiece), then to ApplySubArms, then line by line. InAttributedPass is shared state that lets
 * local entries and local rules take part. TemplateResults is a handoff slot that
 * RegexRule.ApplyTemplate writes and ApplyRules empties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ValheimCN
{
    /// <summary>
    /// 一份 MOD 词典：LocEngine.Parse 填入的各张表 + 表上的查找。
    /// Every lookup returns null on a miss, so callers can chain them with ??.
    /// </summary>
    internal sealed class ModDictionary
    {
        /// <summary>adapter.i18n 注入目标：MOD 自带的静态语言表。</summary>
        internal sealed class I18nInject
        {
            public string Assembly;
            public string TypeName;
            public string Field;
            public string Language;
        }

        // ---- 身份（meta） ----
        public string FilePath;
        /// <summary>
        /// The raw target value; MatchesGuid compares a GUID with it and with every entry of
        /// TargetGuids, ignoring case.
        /// </summary>
        public string TargetGuid = "";
        /// <summary>
        /// FirstLoadedGuid walks this array in order, so an empty array means no plugin is ever
        /// reported as loaded.
        /// </summary>
        public string[] TargetGuids = new string[0];
        public string TargetName;
        public string TargetVersion;
        public string DisplayName;
        public string ExpectedMd5;
        public long ExpectedSize;
        public string MismatchNote;

        // ---- 激活与当前通道 ----
        public bool Active;
        public bool ActiveChecked;
        public bool NoGuidWarned;
        public bool NotifiedInactive;
        /// <summary>
        /// Read throughout this class and never set in it: when true, LocalExact and LocalRegexes
        /// join TranslateGlobal, ChainPiece and AllRules, and HostScope.Matches is told the pass is
        /// attributed.
        /// </summary>
        public bool InAttributedPass;

        // ---- adapter.i18n（目前没有解析行填它） ----
        public I18nInject I18n;
        public readonly Dictionary<string, string> I18nMap = new Dictionary<string, string>(StringComparer.Ordinal);
        public bool I18nDone;
        public int I18nTries;
        public string I18nNote;

        // ---- 表 ----
        public readonly Dictionary<string, string> GlobalExact = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Translate and SlotExact consult this table in every pass, but TranslateGlobal and
        /// ChainPiece consult it only when InAttributedPass is set.
        /// </summary>
        public readonly Dictionary<string, string> LocalExact = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Tried before GlobalRegexes in both ApplyRules and AllRules, and SortTemplateRuns never
        /// reorders it, so its file order stands.
        /// </summary>
        public readonly List<RegexRule> Regexes = new List<RegexRule>();
        public readonly List<RegexRule> GlobalRegexes = new List<RegexRule>();
        public readonly List<RegexRule> LocalRegexes = new List<RegexRule>();
        /// <summary>
        /// Rebuilt by BuildAnchors from GlobalExact and kept longest key first; it stays empty
        /// until that call, so TranslateAnchors returns null before then.
        /// </summary>
        public readonly List<AnchorRule> GlobalAnchors = new List<AnchorRule>();
        public readonly Dictionary<string, string> DeclaredTokens = new Dictionary<string, string>(StringComparer.Ordinal);
        public readonly HashSet<string> OfficialKeys = new HashSet<string>(StringComparer.Ordinal);
        public readonly Dictionary<string, string[]> FacesByText = new Dictionary<string, string[]>(StringComparer.Ordinal);
        public readonly Dictionary<string, string> ConfigSections = new Dictionary<string, string>(StringComparer.Ordinal);
        public readonly Dictionary<string, string> ConfigNames = new Dictionary<string, string>(StringComparer.Ordinal);
        public readonly Dictionary<string, string> ConfigDescriptions = new Dictionary<string, string>(StringComparer.Ordinal);
        public readonly Dictionary<string, string> ConfigValues = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Section keys ignore case, and PathTablePut makes each inner name table ignore case as
        /// well.
        /// </summary>
        public readonly Dictionary<string, Dictionary<string, string>> ConfigNamesByPath = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, Dictionary<string, string>> ConfigDescByPath = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        public readonly HashSet<string> Reserved = new HashSet<string>(StringComparer.Ordinal);
        public readonly List<Regex> ReservedPatterns = new List<Regex>();
        public readonly List<string> LoadingTips = new List<string>();
        /// <summary>RegexRule.ApplyTemplate 的输出槽（键 = 整串输入），读出即删。</summary>
        public readonly Dictionary<string, string> TemplateResults = new Dictionary<string, string>(StringComparer.Ordinal);

        // 空白归一的整串查表，与去掉同步尾巴后的说明原文表；BuildAnchors 时建。
        private DictFormat.SrcLookup _exactNorm = new DictFormat.SrcLookup();
        /// <summary>
        /// Keyed by description text with the sync tail removed, so lookups must strip the tail in
        /// the same way.
        /// </summary>
        private DictFormat.SrcLookup _descNorm = new DictFormat.SrcLookup();

        /// <summary>
        /// A GlobalExact key shorter than this never becomes an anchor: "Go on" (5 characters)
        /// stays whole-string only, while "Open Map" (8) qualifies.
        /// </summary>
        private const int AnchorMinLen = 6;
        /// <summary>
        /// Caps both the rounds in ApplySubArms and the chain recursion depth in ChainPiece;
        /// TranslateSlot starts ApplyRules at this depth so a chain rule inside a slot does not
        /// recurse.
        /// </summary>
        private const int MaxSubRounds = 8;
        /// <summary>
        /// Three or more ASCII letters in a row: "OK" and "x2" do not count as translatable
        /// English, "Max" does.
        /// </summary>
        private static readonly Regex AsciiWord = new Regex("[A-Za-z]{3,}", RegexOptions.Compiled);
        /// <summary>
        /// Matches one trailing bracketed sync marker in ASCII or full-width brackets, e.g. "Speed
        /// [Synced with Server]" or "Speed【已与服务器同步】", together with the spaces before it.
        /// </summary>
        private static readonly Regex SyncTail = new Regex(
            @"\s*[\[［【(（]\s*(?:Not Synced with Server|Synced with Server|已与服务器同步|未与服务器同步)\s*[\]］】)）]\s*$",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        // ---- 装载后一次性整理 ----

        /// <summary>
        /// Runs once after parsing: orders the template runs (inside each run of non-chain
        /// templates, longest literal anchor first, then longest skeleton; chain and pattern rules
        /// keep their place), builds the substring anchors and the normalised lookups.
        /// </summary>
        public void BuildAnchors()
        {
            // Only the global and local lists are sorted; rules in Regexes keep their file order.
            SortTemplateRuns(GlobalRegexes);
            SortTemplateRuns(LocalRegexes);
            // Clearing and recreating here makes a repeated call rebuild from the current tables
            // instead of adding duplicate anchors.
            GlobalAnchors.Clear();
            _exactNorm = new DictFormat.SrcLookup();
            foreach (KeyValuePair<string, string> kv in GlobalExact)
            {
                _exactNorm.Add(kv.Key, kv.Value);
                // Anchors are known multi-word entries that may stand inside a longer text.
                string k = kv.Key;
                // Skips short keys, single words (no space), multi-line keys and keys containing
                // '{'; "Open Map" becomes an anchor, "Inventory" does not.
                if (k.Length < AnchorMinLen || k.IndexOf(' ') < 0 || k.IndexOf('\n') >= 0 || k.IndexOf('{') >= 0) continue;
                GlobalAnchors.Add(new AnchorRule
                {
                    Re = new Regex("(?<![A-Za-z0-9_])" + Regex.Escape(k) + "(?![A-Za-z0-9_])", RegexOptions.CultureInvariant),
                    Value = kv.Value,
                    KeyLen = k.Length
                });
            }
            // Longest first so that a longer entry is replaced before a shorter entry inside it
            // can break it up; List.Sort is not stable, so anchors of equal length may come in any
            // order.
            GlobalAnchors.Sort((a, b) => b.KeyLen.CompareTo(a.KeyLen));
            _descNorm = new DictFormat.SrcLookup();
            foreach (KeyValuePair<string, string> kv in ConfigDescriptions) _descNorm.Add(StripSyncTail(kv.Key), kv.Value);
        }

        /// <summary>
        /// A run is a stretch of consecutive rules that have a Template and are not Chain; e.g. [P,
        /// T1, T2, C, T3] sorts T1 and T2 between themselves, T3 alone, and leaves P and C where
        /// they are.
        /// </summary>
        private static void SortTemplateRuns(List<RegexRule> rules)
        {
            int i = 0;
            while (i < rules.Count)
            {
                if (rules[i].Template == null || rules[i].Chain) { i++; continue; }
                int j = i;
                while (j < rules.Count && rules[j].Template != null && !rules[j].Chain) j++;
                // OrderBy is stable, so equal rules keep their file order.
                List<RegexRule> run = rules.GetRange(i, j - i)
                    .OrderByDescending(r => r.AnchorLen).ThenByDescending(r => r.SkeletonLen).ToList();
                // The sorted run is written back into the same slots, so every rule outside the
                // run keeps its index.
                for (int k = 0; k < run.Count; k++) rules[i + k] = run[k];
                i = j;
            }
        }

        // ---- 串层查找 ----

        /// <summary>出口面直译：整串表，再本词典的规则与锚点。</summary>
        public string Translate(string text)
        {
            // Unlike TranslateGlobal, this checks LocalExact in every pass and falls back to the
            // anchors when the rule pipeline gives nothing.
            if (string.IsNullOrEmpty(text)) return null;
            string r;
            if (GlobalExact.TryGetValue(text, out r) || LocalExact.TryGetValue(text, out r)) return r;
            return TranslateGlobal(text) ?? TranslateAnchors(text);
        }

        /// <summary>
        /// The owner's string layer: whole-string table, then the rules in order, then the
        /// substring arms for long or multi-line texts. Local entries and local rules take part
        /// only in the attributed pass, where the owner is known.
        /// </summary>
        public string TranslateGlobal(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            string r;
            if (GlobalExact.TryGetValue(text, out r)) return r;
            if (InAttributedPass && LocalExact.TryGetValue(text, out r)) return r;
            // Depth 0 gives chain rules the full recursion budget of MaxSubRounds levels.
            r = ApplyRules(text, 0);
            if (r != null) return r;
            // ApplySubArms returns null when it changed nothing, so cur falls back to the
            // untouched text.
            string cur = ApplySubArms(text) ?? text;
            if (cur.IndexOf('\n') >= 0)
            {
                // Then line by line; the whole is taken only when no line that looks
                // translatable stays English.
                string[] lines = cur.Split('\n');
                bool left = false;
                for (int i = 0; i < lines.Length; i++)
                {
                    // Each non-empty line goes through the whole pipeline again, sub-arms
                    // included; empty lines are kept as they are.
                    string t = lines[i].Length > 0 ? TranslateGlobal(lines[i]) : null;
                    if (t != null) lines[i] = t;
                    else if (IsExpectedTranslatableLine(lines[i])) left = true;
                }
                // If any line still holds translatable English, all line results are dropped: with
                // "Open Map\nFoo bar" and only the first line known, cur stays as it was and the
                // call returns null unless the sub-arms changed it.
                if (!left) cur = string.Join("\n", lines);
            }
            // Text that comes out unchanged counts as a miss, so callers can go on with ?? to the
            // next lookup.
            return cur == text ? null : cur;
        }

        private string ApplyRules(string text, int depth)
        {
            // First hit wins: Regexes, then GlobalRegexes, then LocalRegexes only in the
            // attributed pass.
            string r = ApplyRules(Regexes, text, depth) ?? ApplyRules(GlobalRegexes, text, depth);
            if (r == null && InAttributedPass) r = ApplyRules(LocalRegexes, text, depth);
            return r;
        }

        private string ApplyRules(List<RegexRule> rules, string text, int depth)
        {
            for (int i = 0; i < rules.Count; i++)
            {
                RegexRule rule = rules[i];
                if (rule.Template != null)
                {
                    // A template rule reports only whether it matched; its output is read from
                    // TemplateResults under the whole input text.
                    if (!rule.ApplyTemplate(text)) continue;
                    string res;
                    // The entry is removed on read so a later call with the same text cannot pick
                    // up a stale result; an empty result counts as a miss and the loop moves on to
                    // the next rule.
                    if (TemplateResults.TryGetValue(text, out res)) TemplateResults.Remove(text);
                    if (!string.IsNullOrEmpty(res)) return res;
                    continue;
                }
                if (rule.Re == null) continue;
                Match m = rule.Re.Match(text);
                // A zero-length match is ignored, so a pattern that can match nothing never counts
                // as a hit.
                if (!m.Success || m.Length == 0) continue;
                if (rule.Homes != null && rule.Homes.Length > 0 && !HostScope.Matches(rule.Homes, text, InAttributedPass)) continue;
                string rep = rule.CleanReplacement();
                if (!rule.Chain)
                {
                    // A plain rule replaces every match; if that leaves the text identical, the
                    // next rule is tried instead of returning.
                    string outText = rule.Re.Replace(text, rep);
                    if (outText != text) return outText;
                    continue;
                }
                // A chain rule translates its own match and hands the text around it on to the
                // whole pipeline, e.g. "[1/3] Open Map" → "【1/3】" + "打开地图".
                string head = text.Substring(0, m.Index), tail = text.Substring(m.Index + m.Length);
                // Only the first match is translated; head and tail are handed to ChainPiece, and
                // m.Result expands the group references of the replacement for that single match.
                return ChainPiece(head, depth) + m.Result(rep) + ChainPiece(tail, depth);
            }
            return null;
        }

        private string ChainPiece(string piece, int depth)
        {
            // Whitespace-only pieces come back unchanged, and so does every piece once depth
            // reaches MaxSubRounds, which bounds the recursion to eight levels.
            if (piece.Trim().Length == 0 || depth >= MaxSubRounds) return piece;
            string r;
            // A piece goes through the exact tables and the rules only, never through the sub-arms
            // or the anchors.
            if (GlobalExact.TryGetValue(piece, out r) || (InAttributedPass && LocalExact.TryGetValue(piece, out r))) return r;
            return ApplyRules(piece, depth + 1) ?? piece;
        }

        /// <summary>子串通道：多行块（ApplyTemplateSub）与长文本中的片段（ApplyFragmentSub，取覆盖字母最多者）。</summary>
        private string ApplySubArms(string text)
        {
            string cur = text;
            // Each round applies at most one rewrite and feeds it to the next round, so several
            // blocks or fragments in one text are handled over successive rounds.
            for (int round = 0; round < MaxSubRounds; round++)
            {
                string best = null;
                int bestLetters = -1;
                foreach (RegexRule rule in AllRules())
                {
                    if (rule.Template == null) continue;
                    string rebuilt;
                    // The first rule whose multi-line block rewrite succeeds wins at once, even
                    // over a fragment candidate already collected in this round.
                    if (rule.SubCapable && rule.ApplyTemplateSub(cur, out rebuilt)) { best = rebuilt; break; }
                    int letters;
                    // Among fragment rewrites, the one covering the most letters wins; because the
                    // comparison is strict, a tie keeps the earlier rule.
                    if (rule.FragCapable && rule.ApplyFragmentSub(cur, out rebuilt, out letters) && letters > bestLetters)
                    {
                        best = rebuilt;
                        bestLetters = letters;
                    }
                }
                // Stops when no rule changed anything; the round cap means rewrites that keep
                // producing new text still end after eight rounds.
                if (best == null || best == cur) break;
                cur = best;
            }
            return cur == text ? null : cur;
        }

        /// <summary>
        /// Same order as ApplyRules; being lazy, it reads InAttributedPass at the moment the
        /// enumeration reaches the local rules.
        /// </summary>
        private IEnumerable<RegexRule> AllRules()
        {
            foreach (RegexRule r in Regexes) yield return r;
            foreach (RegexRule r in GlobalRegexes) yield return r;
            if (!InAttributedPass) yield break;
            foreach (RegexRule r in LocalRegexes) yield return r;
        }

        /// <summary>
        /// Known multi-word entries inside a longer text. Null when nothing was replaced, or when
        /// English that looks translatable is left over (no half-translated lines).
        /// </summary>
        public string TranslateAnchors(string text)
        {
            if (string.IsNullOrEmpty(text) || GlobalAnchors.Count == 0) return null;
            string cur = text;
            for (int i = 0; i < GlobalAnchors.Count; i++)
            {
                AnchorRule a = GlobalAnchors[i];
                // An anchor longer than the current text cannot match, so its regex is not run.
                if (cur.Length < a.KeyLen) continue;
                // The evaluator form inserts Value literally, so a '$' in a translation is not
                // read as a substitution.
                cur = a.Re.Replace(cur, m => a.Value);
            }
            if (cur == text) return null;
            // A leftover English word on any line discards everything: "Open Map now please"
            // becomes "打开地图 now please", where "now" and "please" remain, so the result is null.
            foreach (string line in cur.Split('\n'))
                if (IsExpectedTranslatableLine(line)) return null;
            return cur;
        }

        /// <summary>无归属整串：只查 GlobalExact（含空白归一），不走模板与 LocalExact。</summary>
        public string TranslateWholeUnattributed(string text)
        {
            string r;
            // Goes through _exactNorm only, so before BuildAnchors this returns null for every
            // text.
            return !string.IsNullOrEmpty(text) && _exactNorm.TryGet(text, out r) ? r : null;
        }

        /// <summary>配置表整串：条目名 / 分组 / 候选值 / 说明。</summary>
        public string TranslateWholeConfigMaps(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            string r;
            // Names, sections, values, then descriptions; the first table that holds the exact
            // text supplies the answer.
            if (ConfigNames.TryGetValue(text, out r) || ConfigSections.TryGetValue(text, out r)
                || ConfigValues.TryGetValue(text, out r) || ConfigDescriptions.TryGetValue(text, out r)) return r;
            return null;
        }

        /// <summary>
        /// A template slot's capture: the exact tables (raw, trimmed, whitespace-normalised), the
        /// game's own names, then nested templates one level down, then a ", " list whose every
        /// item translates. Null keeps the raw capture.
        /// </summary>
        public string TranslateSlot(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return null;
            // Lookups use the trimmed text, and the padding is put back at the end.
            string core = raw.Trim();
            if (core.Length == 0) return null;
            string r = SlotExact(core);
            if (r == null)
            {
                // PushSlotDepth and PopSlotDepth bracket the nested pass; the finally keeps them
                // balanced even if a rule throws.
                RegexRule.PushSlotDepth();
                // Starting at MaxSubRounds means a chain rule that matches here leaves its head
                // and tail as they are, so templates nest only one level.
                try { r = ApplyRules(core, MaxSubRounds); }
                finally { RegexRule.PopSlotDepth(); }
            }
            // A list is tried only when the rules gave nothing and ", " does not open the text;
            // every item must resolve through SlotExact alone, not through the rules.
            if (r == null && core.IndexOf(", ", StringComparison.Ordinal) > 0)
            {
                string[] parts = core.Split(new[] { ", " }, StringSplitOptions.None);
                bool all = true;
                // Each item is overwritten with its translation, and the loop stops at the first
                // item that has none, so a partial list is never returned.
                for (int i = 0; i < parts.Length && all; i++) all = (parts[i] = SlotExact(parts[i])) != null;
                if (all) r = string.Join(", ", parts);
            }
            // A result equal to the trimmed input is treated as a miss so the raw capture is kept.
            if (r == null || r == core) return null;
            // Puts the original padding back: " Wood " translated as "木头" gives " 木头 ".
            return core.Length == raw.Length ? r : raw.Replace(core, r);
        }

        private string SlotExact(string s)
        {
            string r;
            // LocalExact is consulted here in every pass; after the three tables come the official
            // keys, then the game's resources, where an empty bridge result counts as a miss.
            if (GlobalExact.TryGetValue(s, out r) || LocalExact.TryGetValue(s, out r) || _exactNorm.TryGet(s, out r)) return r;
            r = OfficialKeysBridge.ResolveWholeString(this, s);
            if (r != null) return r;
            return GameResourceBridge.TryBridge(s, out r) && !string.IsNullOrEmpty(r) ? r : null;
        }

        // ---- 配置界面查找（未命中一律 null） ----

        public bool HasConfigText => ConfigDescriptions.Count > 0 || ConfigDescByPath.Count > 0;

        /// <summary>
        /// These three return null for a null or empty key as well as for a miss.
        /// </summary>
        public string TranslateConfigName(string key) => Lookup(ConfigNames, key);

        public string TranslateConfigSection(string section) => Lookup(ConfigSections, section);

        public string TranslateConfigValue(string value) => Lookup(ConfigValues, value);

        /// <summary>说明原文：精确，再按空白归一并忽略同步尾巴。</summary>
        public string TranslateConfigDescription(string desc)
        {
            if (string.IsNullOrEmpty(desc)) return null;
            string r;
            // The exact key comes first; the fallback strips the sync tail on both sides, so
            // "Speed [Synced with Server]" finds an entry stored as "Speed【已与服务器同步】".
            if (ConfigDescriptions.TryGetValue(desc, out r)) return r;
            return _descNorm.TryGet(StripSyncTail(desc), out r) ? r : null;
        }

        public string TranslateConfigNameAtPath(string section, string key) => PathLookup(ConfigNamesByPath, section, key);

        public string TranslateConfigDescriptionAtPath(string section, string key) => PathLookup(ConfigDescByPath, section, key);

        /// <summary>
        /// The window may hand over a section or a name it already shows in Chinese, and names may
        /// carry ConfigurationManager's leading '!'; both are mapped back to the English keys.
        /// </summary>
        private string PathLookup(Dictionary<string, Dictionary<string, string>> table, string section, string key)
        {
            // Both parts are required; an empty section or name never matches.
            if (string.IsNullOrEmpty(section) || string.IsNullOrEmpty(key)) return null;
            Dictionary<string, string> inner;
            // The section is looked up first as given and, failing that, as its English original
            // found through ConfigSections; the ?? "" keeps a null key away from TryGetValue,
            // which would throw on it.
            if (!table.TryGetValue(section, out inner) && !table.TryGetValue(Reverse(ConfigSections, section) ?? "", out inner)) return null;
            // Every leading '!' is removed before the name is looked up.
            key = key.TrimStart('!');
            string r;
            if (inner.TryGetValue(key, out r)) return r;
            // A Chinese name is mapped back to its English key; if two English names share one
            // Chinese value, whichever Reverse meets first is used.
            string en = Reverse(ConfigNames, key);
            return en != null && inner.TryGetValue(en, out r) ? r : null;
        }

        private static string Lookup(Dictionary<string, string> t, string k)
        {
            string r;
            return !string.IsNullOrEmpty(k) && t.TryGetValue(k, out r) ? r : null;
        }

        /// <summary>
        /// A linear scan over the values, taking the first key whose value equals zh exactly; null
        /// when none does.
        /// </summary>
        private static string Reverse(Dictionary<string, string> t, string zh)
        {
            foreach (KeyValuePair<string, string> kv in t)
                if (string.Equals(kv.Value, zh, StringComparison.Ordinal)) return kv.Key;
            return null;
        }

        /// <summary>
        /// In a Chinese description, English value names that the drop-down now shows in Chinese
        /// become "中文（English）", so both readings stay visible. Idempotent.
        /// </summary>
        public string BilingualizeValueNames(string cnDesc)
        {
            // Text that is empty or has no CJK comes back as it is, so English descriptions are
            // never touched.
            if (string.IsNullOrEmpty(cnDesc) || ConfigValues.Count == 0 || !ExportFilters.HasCjk(cnDesc)) return cnDesc;
            string cur = cnDesc;
            foreach (KeyValuePair<string, string> kv in ConfigValues)
            {
                string en = kv.Key;
                // Values of one or two characters and hex colour values are never rewritten.
                if (en.Length <= 2 || DictFormat.IsHexColorValue(en)) continue;
                string both = kv.Value + "（" + en + "）";
                // If the combined form already appears anywhere, this value is skipped entirely,
                // which keeps repeated calls from nesting it but also leaves any other bare
                // mention of it unchanged.
                if (cur.IndexOf(both, StringComparison.Ordinal) >= 0) continue;
                // Word edges keep "On" from matching inside "Online"; the evaluator inserts the
                // combined form literally.
                cur = Regex.Replace(cur, "(?<![A-Za-z0-9_])" + Regex.Escape(en) + "(?![A-Za-z0-9_])", m => both);
            }
            return cur;
        }

        // ---- 目标插件 ----

        public bool AnyPluginLoaded() => FirstLoadedGuid() != null;

        public string FirstLoadedGuid()
        {
            for (int i = 0; i < TargetGuids.Length; i++)
                if (LocEngine.IsPluginLoaded(TargetGuids[i])) return TargetGuids[i];
            return null;
        }

        /// <summary>Also accepts the raw, possibly multi-GUID targetGuid, which some callers pass.</summary>
        public bool MatchesGuid(string guid)
        {
            if (string.IsNullOrEmpty(guid)) return false;
            // Both comparisons ignore case, so "Author.Mod" matches "author.mod".
            if (string.Equals(guid, TargetGuid, StringComparison.OrdinalIgnoreCase)) return true;
            for (int i = 0; i < TargetGuids.Length; i++)
                if (string.Equals(guid, TargetGuids[i], StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // ---- 静态工具 ----

        internal static void PathTablePut(Dictionary<string, Dictionary<string, string>> table, string path, string key, string value)
        {
            Dictionary<string, string> inner;
            // A new inner table ignores case, and putting the same key again overwrites its
            // earlier value.
            if (!table.TryGetValue(path, out inner)) table[path] = inner = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            inner[key] = value;
        }

        internal static int CountAsciiLetters(string s)
        {
            int n = 0;
            // Counts only A–Z and a–z, and null gives 0; "Ab-1c" gives 3, and letters with accents
            // are not counted.
            if (s != null) foreach (char c in s) if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z')) n++;
            return n;
        }

        /// <summary>一行是否像待译英文：去掉富文本标签后仍有 3 个以上连续 ASCII 字母的词。</summary>
        internal static bool IsExpectedTranslatableLine(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return false;
            return AsciiWord.IsMatch(LocEngine.StripRichTags(line));
        }

        /// <summary>去掉末尾的服务器同步标记（[Synced with Server] / 【已与服务器同步】 等）。</summary>
        internal static string StripSyncTail(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            Match m = SyncTail.Match(s);
            // Keeps the text before the marker, trimmed at both ends; "Max speed 【已与服务器同步】" gives
            // "Max speed", and text without a marker is returned unchanged.
            return m.Success ? s.Substring(0, m.Index).Trim() : s;
        }
    }
}
