/*
 * Hooks Jotunn's localization classes through reflection and Harmony so that mod text shows in
 * Chinese. The hooks are a postfix on CustomLocalization.AddJsonFile, a prefix on
 * LocalizationManager.LoadAndSetupModLanguages and a postfix on CustomLocalization.TryTranslate.
 * Tick runs once per frame and retries Install until Probe finds the Jotunn type. It also sweeps
 * Jotunn's localization list into Registered, and calls Flush whenever _dirty is set. Flush writes
 * this plugin's translations and each mod's own Chinese table into Localization.m_translations.
 * Every original value goes into Written, so RestoreWritten can undo the writes when translation
 * is off. Tokens from the official snapshot are left alone, and a separate token-to-owner map is
 * rebuilt whenever the set of registered instances changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace ValheimCN
{
    // ───────────────────────────────────────────────────────────────────
    // Jotunn 兼容层
    //
    // 通过反射挂钩 Jotunn 的 CustomLocalization / LocalizationManager：
    // 登记各 MOD 的语言表实例，把本插件译文与 MOD 自带中文合并进
    // Localization.m_translations，并在 TryTranslate 返回英文时改写为中文。
    //
    // 本类型只在运行期反射探测 Jotunn；未安装 Jotunn 时不加载 Jotunn 类型
    // （不会因缺依赖崩溃），并在有限次数内持续重试。
    internal static class JotunnLocalizationTakeover
    {
        /// <summary>
        /// Resolved CustomLocalization type; non-null means Probe succeeded, and every public
        /// reader checks it before doing any reflection.
        /// </summary>
        private static Type _tCustomLoc;
        /// <summary>
        /// SourceMod is read as a BepInPlugin to get the mod GUID; Map is read as language → (token
        /// → text); either may be null, and readers then fall back or return null.
        /// </summary>
        private static PropertyInfo _pSourceMod, _pMap;
        /// <summary>
        /// GetTranslations is looked up first with a single by-ref string parameter and then by
        /// name alone; GetLanguages is used only when Map is missing or empty.
        /// </summary>
        private static MethodInfo _mGetTranslations, _mGetLanguages;
        private static MethodInfo _mAddJsonFile;
        /// <summary>
        /// _installed becomes true after the patch step finishes without throwing, even if some
        /// hooks were not found; from then on Install returns at once and Tick stops retrying.
        /// </summary>
        private static bool _probed, _installed;

        // 已登记的 CustomLocalization 实例
        private static readonly List<object> Registered = new List<object>();
        /// <summary>
        /// Keys of m_translations at snapshot time, minus every token a registered mod table also
        /// declares (removed in Flush); tokens still listed here are never written by Flush.
        /// </summary>
        private static readonly HashSet<string> OfficialTokens = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Entries are "guid\0token" for tokens already written or rejected; the NUL separator
        /// keeps a guid and a token from running together. Cleared by the Jotunn rebuild prefix and
        /// by RestoreWritten so that everything is written again.
        /// </summary>
        private static readonly HashSet<string> Done = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// token → value before this plugin's first write (null when the key did not exist); later
        /// writes keep the first value, so a restore always returns to the pre-plugin text.
        /// </summary>
        private static readonly Dictionary<string, string> Written = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// token → final TryTranslate answer; an empty or null value records "no translation", and
        /// entries are added only once the mod's dictionary is ready.
        /// </summary>
        private static readonly Dictionary<string, string> ChainZhCache = new Dictionary<string, string>(StringComparer.Ordinal);

        // 官方 token 快照是否已取
        private static bool _officialSnapshotted;

        /// <summary>
        /// Set by new registrations, the rebuild prefix, RestoreWritten and the inactive-dictionary
        /// retry; Tick calls Flush only while it is true.
        /// </summary>
        private static bool _dirty;      // 注册表有增量，下一帧重灌
        /// <summary>
        /// Counts consecutive Flush passes that met an inactive or not-yet-loaded dictionary; reset
        /// to 0 by a pass that met none.
        /// </summary>
        private static int _retries;
        private static int _probeTries;
        /// <summary>
        /// Counts Install attempts made by Tick; after the give-up log it is pushed one past
        /// MaxRetries, so neither retry branch runs again.
        /// </summary>
        private static int _installTries;
        /// <summary>
        /// 3600 frames is about 60 s at 60 fps; the same limit caps install retries and
        /// inactive-dictionary retries.
        /// </summary>
        private const int MaxRetries = 3600; // 每帧一次，约 60 秒

        // 反射引用 + Patch
        private static bool _hookedAddJsonFile, _hookedLmPrefix, _hookedTryTranslate;
        /// <summary>
        /// Set by Install; the sweep and AllModTokenKeys look the type up by name again if it is
        /// still null.
        /// </summary>
        private static Type _tLM;
        /// <summary>
        /// Cached fields. _fTranslations may also be filled by SnapshotOfficial, and RestoreWritten
        /// reads it with ?. because neither may have run yet.
        /// </summary>
        private static FieldInfo _fLocalizations, _fTranslations;
        /// <summary>
        /// True only when the snapshot came from the LoadAndSetupModLanguages prefix; the fallback
        /// snapshot in Flush leaves it false, and IsOfficialToken then answers false for every
        /// token.
        /// </summary>
        private static bool _snapshotClean;     // 干净官方译文已采集（LoadAndSetupModLanguages 前）

        internal static void Install(Harmony harmony, bool quiet)
        {
            if (_installed) return;
            if (!Probe())
            {
                // Only failures are counted, and only the first one is logged, and only on a call
                // with quiet false; Tick always passes quiet true.
                _probeTries++;
                if (!quiet && _probeTries == 1)
                    ValheimCNPlugin.Log("尚未发现 Jotunn，先跳过「Jotunn 语言表接管」并继续重试（Jotunn 可能尚未加载完；确实未装 Jotunn 的整合包属正常现象）。");
                return;
            }
            // Each of the three patches is optional; a missing method is reported in the summary
            // log instead of stopping the rest. An exception here leaves _installed false, so Tick
            // tries again on the next frame.
            try
            {
                // CustomLocalization.AddJsonFile 的后置钩子：在 MOD 加载 JSON 之后登记实例
                _mAddJsonFile = AccessTools.Method(_tCustomLoc, "AddJsonFile", new Type[] { typeof(string), typeof(string) });
                // Without this hook, instances are registered only by SweepLocalizations.
                if (_mAddJsonFile != null)
                {
                    harmony.Patch(_mAddJsonFile, postfix: new HarmonyMethod(
                        AccessTools.Method(typeof(JotunnLocalizationTakeover), "AddJsonFilePostfix")));
                    _hookedAddJsonFile = true;
                }

                // LocalizationManager.LoadAndSetupModLanguages 前置钩子：Jotunn 重建语言表前抄干净官方表
                _tLM = AccessTools.TypeByName("Jotunn.Managers.LocalizationManager");
                // The prefix is the only place a clean snapshot can come from; without it, Flush
                // falls back to a snapshot taken after Jotunn has merged mod tables.
                var mSetup = _tLM != null ? AccessTools.Method(_tLM, "LoadAndSetupModLanguages") : null;
                if (mSetup != null)
                {
                    harmony.Patch(mSetup, prefix: new HarmonyMethod(
                        AccessTools.Method(typeof(JotunnLocalizationTakeover), "LoadAndSetupModLanguagesPrefix")));
                    _hookedLmPrefix = true;
                }

                // CustomLocalization.TryTranslate 后置钩子：Jotunn 返回英文时改写为中文
                var mTry = AccessTools.Method(_tCustomLoc, "TryTranslate", new Type[] { typeof(string) });
                if (mTry != null)
                {
                    harmony.Patch(mTry, postfix: new HarmonyMethod(
                        AccessTools.Method(typeof(JotunnLocalizationTakeover), "TryTranslatePostfix")));
                    _hookedTryTranslate = true;
                }

                _installed = true;
                ValheimCNPlugin.Log("Jotunn 语言表接管已挂载"
                    + (_mAddJsonFile != null ? "" : "（⚠ AddJsonFile 未找到，接管不会生效）")
                    + (mSetup != null ? "" : "（⚠ 未找到 LoadAndSetupModLanguages，官方 token 快照将退化）")
                    + (_hookedTryTranslate ? "" : "（⚠ 未找到 CustomLocalization.TryTranslate，查找链修复不生效）") + "。");
            }
            catch (Exception e) { ValheimCNPlugin.Warn("Jotunn 语言表接管挂载失败：" + e.Message); }
        }

        /// <summary>
        /// The type is resolved once, and later calls return true at once. Individual member
        /// lookups may come back null; only the type decides success. An exception resets the type
        /// to null so that the next call probes again.
        /// </summary>
        private static bool Probe()
        {
            if (_tCustomLoc != null) return true;
            try
            {
                _tCustomLoc = AccessTools.TypeByName("Jotunn.Entities.CustomLocalization");
                if (_tCustomLoc == null) return false;
                _pSourceMod = AccessTools.Property(_tCustomLoc, "SourceMod");
                _pMap = AccessTools.Property(_tCustomLoc, "Map");
                _mGetLanguages = AccessTools.Method(_tCustomLoc, "GetLanguages");
                _mGetTranslations = AccessTools.Method(_tCustomLoc, "GetTranslations",
                    new Type[] { typeof(string).MakeByRefType() }) ?? AccessTools.Method(_tCustomLoc, "GetTranslations");
            }
            catch (Exception e) { ValheimCNPlugin.Warn("探测 Jotunn CustomLocalization 失败：" + e.Message); _tCustomLoc = null; }
            _probed = _tCustomLoc != null;
            return _tCustomLoc != null;
        }

        // CustomLocalization.AddJsonFile 之后：把实例登记进表、打脏，下一帧重灌
        private static void AddJsonFilePostfix(object __instance)
        {
            try
            {
                // The check uses reference equality. An instance that is already known has just
                // loaded another JSON file, so it is marked dirty and the owner stamp is set to
                // -1; otherwise the unchanged count would skip the owner rebuild.
                if (__instance == null) return;
                for (int i = 0; i < Registered.Count; i++)
                    if (Registered[i] == __instance) { _dirty = true; _tokenOwnerStamp = -1; return; }
                // A new instance changes Registered.Count, and that change alone makes
                // RebuildTokenOwners run again.
                Registered.Add(__instance);
                _dirty = true;
            }
            catch { }
        }

        // LoadAndSetupModLanguages 之前：Jotunn 重建语言表前抄干净官方表
        private static void LoadAndSetupModLanguagesPrefix(object __0)
        {
            // __0 is the method's first argument cast to Localization. SnapshotOfficial records
            // only its first call, so this becomes a clean snapshot only if no fallback snapshot
            // was taken earlier.
            try { SnapshotOfficial(__0 as Localization, true); } catch { }
            // Jotunn rewrites the game's table from the mod tables, so everything is written again
            // once it is done.
            Done.Clear();
            Written.Clear();
            _dirty = true;
        }

        // 官方词典快照是否取自 Jotunn 重建语言表之前（干净）
        internal static bool HasCleanOfficialSnapshot { get { return _snapshotClean; } }

        /// <summary>
        /// Diagnostic text checked in order: type not found, type found but install unfinished,
        /// then the state of each hook and the snapshot, plus the instance count.
        /// </summary>
        internal static string StatusLine
        {
            get
            {
                if (_tCustomLoc == null) return _installTries > 0 ? "未探测到 Jötunn（已重试 " + _installTries + " 次；该整合包未装 Jötunn 属正常）" : "未探测（插件未走到 Install）";
                if (!_installed) return "已探测到 Jötunn 但挂载未完成（见启动日志的告警）";
                return "AddJsonFile=" + (_hookedAddJsonFile ? "已挂" : "未找到")
                    + " | LoadAndSetupModLanguages=" + (_hookedLmPrefix ? "已挂" : "未找到")
                    + " | TryTranslate链修复=" + (_hookedTryTranslate ? "已挂" : "未找到")
                    + " | 干净官方快照=" + (_snapshotClean ? "有" : (_officialSnapshotted ? "有但非干净（兜底取的）" : "从未取到"))
                    + " | 已登记语言表实例=" + Registered.Count;
            }
        }

        // ───────── adapter 读源（只读反射枚举）─────────
        // 汇总所有 Jotunn 语言表实例的 token 集合；
        // 优先取英文(English)表，缺失则退化为首个可读语言表。无 Jotunn 时返回 null。
        internal static HashSet<string> AllModTokenKeys()
        {
            // Reads LocalizationManager.Instance's Localizations field. It returns null if any
            // step is missing or throws, and an empty set if no table has keys.
            if (_tCustomLoc == null) return null;
            try
            {
                Type tLM = _tLM ?? AccessTools.TypeByName("Jotunn.Managers.LocalizationManager");
                if (tLM == null) return null;
                object mgr = null;
                try { var p = AccessTools.Property(tLM, "Instance"); if (p != null) mgr = p.GetValue(null, null); } catch { }
                if (mgr == null) return null;
                if (_fLocalizations == null) _fLocalizations = AccessTools.Field(tLM, "Localizations");
                if (_fLocalizations == null) return null;
                var enumerable = _fLocalizations.GetValue(mgr) as IEnumerable;
                if (enumerable == null) return null;
                var keys = new HashSet<string>(StringComparer.Ordinal);
                foreach (var pair in enumerable)
                {
                    if (pair == null) continue;
                    object val = pair;
                    var tp = pair.GetType();
                    // Any generic element with a Value property (such as a KeyValuePair) is
                    // unwrapped; other elements are taken as the instance itself.
                    var pv = tp.IsGenericType ? tp.GetProperty("Value") : null;
                    if (pv != null) val = pv.GetValue(pair, null);
                    if (val == null) continue;
                    // Uses the English table first; failing that, it takes the first language, in
                    // LanguagesOf order, whose table Table returns as non-empty.
                    var table = Table(val, "English");
                    if (table == null)
                        foreach (var lang in LanguagesOf(val))
                        {
                            table = Table(val, lang);
                            if (table != null) break;
                        }
                    if (table != null)
                        foreach (var k in table.Keys) if (!string.IsNullOrEmpty(k)) keys.Add(k);
                }
                return keys;
            }
            catch { return null; }
        }

        // ───────── 官方 token ─────────

        // token 是否属于干净快照中的官方词典
        internal static bool IsOfficialToken(string key)
        {
            // Returns false for every key until a clean snapshot exists, so a fallback snapshot
            // never marks anything as official here.
            return _snapshotClean && !string.IsNullOrEmpty(key) && OfficialTokens.Contains(key);
        }

        // ───────── 驱动（由 ValheimCNPlugin 每帧调用）─────────

        internal static void Tick()
        {
            // Order per frame: install retry, sweep, language switch check, dirty check, config
            // check, then Flush.
            if (!_installed)
            {
                // Jotunn 可能晚于本插件加载，持续重试（有上限）
                if (_installTries < MaxRetries)
                {
                    _installTries++;
                    Install(ValheimCNPlugin.HarmonyInstance, true);
                }
                else if (_installTries == MaxRetries)
                {
                    // Pushing the count past MaxRetries makes both branches false from now on, so
                    // the give-up message prints once.
                    _installTries++; // 只报一次
                    ValheimCNPlugin.Log("Jotunn 等待超过 60 秒仍未出现，放弃「Jotunn 语言表接管」（本次会话 adapter.tokens 将为空）");
                }
                if (!_installed) return;
            }
            // Sweeping every frame registers instances that Jotunn holds but that never passed
            // through the AddJsonFile hook.
            SweepLocalizations();
            // 启用汉化 off or an English game: what was written goes back to the text Jotunn had
            // put there, and the work waits for the switch.
            if (!LocEngine.ShouldTranslate()) { RestoreWritten(); return; }
            if (!_dirty) return;
            // A missing or disabled setting clears the dirty flag without writing anything;
            // turning it on later writes nothing until some other event sets _dirty again.
            if (ValheimCNPlugin.CfgJotunnTakeover == null || !ValheimCNPlugin.CfgJotunnTakeover.Value) { _dirty = false; return; }
            try { Flush(); }
            catch (Exception e) { _dirty = false; ValheimCNPlugin.Warn("Jotunn 语言表接管执行失败：" + e.Message); }
        }

        // 把登记的语言表合并进 Localization.m_translations
        private static void Flush()
        {
            // The flag is cleared up front; each early exit that wants another try on the next
            // frame sets it again.
            _dirty = false;
            // Sweeping again here includes instances that Jotunn added since the last Tick.
            SweepLocalizations();
            if (Registered.Count == 0) return; // 尚无语言表实例

            var loc = Localization.instance;
            // The game's Localization is not there yet, so the flush is retried on the next frame.
            if (loc == null) { _dirty = true; return; }
            if (_fTranslations == null) _fTranslations = AccessTools.Field(typeof(Localization), "m_translations");
            // No retry is set here, so the takeover stays idle until some other event marks it
            // dirty.
            if (_fTranslations == null) { ValheimCNPlugin.Warn("Jotunn 语言表接管：未找到 Localization.m_translations，接管停用。"); return; }
            var dict = _fTranslations.GetValue(loc) as Dictionary<string, string>;
            if (dict == null) { _dirty = true; return; }

            // Only reached when the prefix never ran. This snapshot may include mod tokens that
            // Jotunn already merged, and the removal loop below takes those back out.
            if (!_officialSnapshotted) SnapshotOfficial(loc, false); // 退化快照（兜底）

            int total = 0;
            int patched = 0;
            int reapplied = 0;
            int skippedUnsafe = 0;
            bool sawInactive = false;

            for (int i = 0; i < Registered.Count; i++)
            {
                object inst = Registered[i];
                if (inst == null) continue;
                // Instances without a readable GUID cannot be matched to a dictionary and are
                // skipped.
                string guid = GuidOf(inst);
                if (string.IsNullOrEmpty(guid)) continue;
                ModDictionary d = LocEngine.Get(guid);
                // 无对应词典; while dictionaries still wait for their mods, this one may be among them.
                if (d == null) { if (LocEngine.PendingDictCount > 0) sawInactive = true; continue; }
                // Inactive dictionaries are skipped and counted toward the retry below.
                if (!d.Active) { sawInactive = true; continue; }

                var en = Table(inst, "English");
                var cn = ChineseTable(inst);

                // MOD 自带的 token 不视为官方 token
                if (en != null)
                    foreach (var kv in en) OfficialTokens.Remove(kv.Key);
                if (cn != null)
                    foreach (var kv in cn) OfficialTokens.Remove(kv.Key);

                // Counts only instances that have an active dictionary.
                total++;
                // 1) 用本插件当前生效的译文翻译 MOD 英文条目，按 token 写入引擎表
                if (en != null)
                    foreach (var kv in en)
                    {
                        string token = kv.Key, eng = kv.Value;
                        if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(eng)) continue;
                        if (IsMetaToken(token)) continue; // 元数据键不翻译
                        if (OfficialTokens.Contains(token)) continue;
                        // Done is keyed per mod, but all mods write into the same engine key, so a
                        // later instance in Registered overwrites an earlier one that shares a
                        // token.
                        if (Done.Contains(guid + "\0" + token)) continue;
                        // OurTranslate returns null on a miss; a result equal to the source also
                        // means no rule changed it.
                        string dst = OurTranslate(d, eng);
                        if (dst != null && dst != eng)
                        {
                            // For example, eng "Deals {0} damage" with dst "造成 {1} 伤害" fails
                            // because {1} is not in the source. The token is marked Done so it is
                            // not checked again on every flush.
                            if (!SlotsSafe(eng, dst)) { Done.Add(guid + "\0" + token); skippedUnsafe++; continue; } // {0} 槽保护
                            Write(dict, token, dst); Done.Add(guid + "\0" + token); patched++;
                        }
                    }

                // 2) MOD 自带的中文表直接合并；与英文原文的 {N} 槽不一致则跳过
                if ((ValheimCNPlugin.CfgJotunnOfficialFill == null || ValheimCNPlugin.CfgJotunnOfficialFill.Value) && cn != null)
                    foreach (var kv in cn)
                    {
                        string token = kv.Key, zh = kv.Value;
                        if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(zh)) continue;
                        if (IsMetaToken(token)) continue;
                        if (OfficialTokens.Contains(token)) continue;
                        if (Done.Contains(guid + "\0" + token)) continue;
                        // When the English text is missing or empty, no slot check is made and the
                        // Chinese text is written as it is.
                        string english = null; en?.TryGetValue(token, out english);
                        if (!string.IsNullOrEmpty(english) && !SlotsSafe(english, zh)) { Done.Add(guid + "\0" + token); skippedUnsafe++; continue; }
                        Write(dict, token, zh); Done.Add(guid + "\0" + token); reapplied++;
                    }
            }

            // Retries continue while a dictionary is pending or inactive, up to MaxRetries passes
            // in a row; after that _dirty stays false and a warning is logged.
            if (sawInactive)
            {
                _retries++;
                if (_retries < MaxRetries) _dirty = true; else ValheimCNPlugin.Warn("Jotunn 语言表接管：仍有词典未激活，已停止重试。");
            }
            else _retries = 0;

            if (patched + reapplied > 0 || skippedUnsafe > 0)
                ValheimCNPlugin.Log("Jotunn 语言表接管：" + total + " 个 MOD，写入 " + (patched + reapplied) + " 条"
                    + "（本插件译文 " + patched + " / MOD 自带中文 " + reapplied + "）"
                    + (skippedUnsafe > 0 ? "，跳过占位符不安全 " + skippedUnsafe + " 条" : "") + "。");
        }

        // 写入引擎表，并记下被覆盖的原值（null = 原本没有这个键）
        private static void Write(Dictionary<string, string> dict, string key, string value)
        {
            string was;
            // Only the first overwrite of a key is recorded. For example, a key that was absent
            // stores null, and RestoreWritten then removes it.
            if (!Written.ContainsKey(key)) Written[key] = dict.TryGetValue(key, out was) ? was : null;
            dict[key] = value;
        }

        // 把写过的键还原成写入前的值；之后一旦重新启用，整表重灌
        private static void RestoreWritten()
        {
            if (Written.Count == 0) return;
            // The dictionary is null when there is no Localization instance or the field was never
            // resolved; Written and Done are cleared either way.
            var dict = Localization.instance != null ? _fTranslations?.GetValue(Localization.instance) as Dictionary<string, string> : null;
            if (dict != null)
                foreach (var kv in Written) { if (kv.Value == null) dict.Remove(kv.Key); else dict[kv.Key] = kv.Value; }
            Written.Clear();
            Done.Clear();
            // Since Done is now empty, the next Flush after translation is turned back on rewrites
            // every token; while it stays off, later calls return at the Written.Count check.
            _dirty = true;
        }

        // 发现并登记 Jotunn 本地化表
        private static void SweepLocalizations()
        {
            // Uses the same element unwrapping as AllModTokenKeys; each new instance is appended
            // and marks the flush dirty, and the larger count also triggers the owner rebuild.
            try
            {
                Type tLM = _tLM ?? AccessTools.TypeByName("Jotunn.Managers.LocalizationManager");
                if (tLM == null) return;
                if (_fLocalizations == null) _fLocalizations = AccessTools.Field(tLM, "Localizations");
                if (_fLocalizations == null) return;
                object mgr = null;
                try { var p = AccessTools.Property(tLM, "Instance"); if (p != null) mgr = p.GetValue(null, null); } catch { }
                if (mgr == null) return;
                var enumerable = _fLocalizations.GetValue(mgr) as IEnumerable;
                if (enumerable == null) return;
                foreach (var pair in enumerable)
                {
                    if (pair == null) continue;
                    object inst = pair;
                    var tp = pair.GetType();
                    var pv = tp.IsGenericType ? tp.GetProperty("Value") : null;
                    if (pv != null) inst = pv.GetValue(pair, null);
                    if (inst == null) continue;
                    bool dup = false;
                    for (int i = 0; i < Registered.Count; i++)
                        if (Registered[i] == inst) { dup = true; break; }
                    if (!dup) { Registered.Add(inst); _dirty = true; }
                }
            }
            catch { }
        }

        // ───────── TryTranslate 链修复（读侧兜底）─────────

        // CustomLocalization.TryTranslate 之后：
        // __0 = 传入字符串（常见形如「$token」）；__result = Jotunn 返回值。
        // 返回值仍是英文且对应 MOD 词典有译文时，改写为中文。
        private static void TryTranslatePostfix(object __instance, string __0, ref string __result)
        {
            try
            {
                if (string.IsNullOrEmpty(__result)) return;
                // HasCjk checks only U+4E00–U+9FFF, so a result with any such character is left as
                // Jotunn returned it.
                if (HasCjk(__result)) return;               // 已经是中文，不覆盖
                // A null setting does not stop this path; only an explicit false does.
                if (ValheimCNPlugin.CfgJotunnTakeover != null && !ValheimCNPlugin.CfgJotunnTakeover.Value) return;
                if (!LocEngine.ShouldTranslate()) return;

                // 去掉 token 前的「$」
                string token = (__0 != null && __0.Length > 0 && __0[0] == '$') ? __0.Substring(1) : __0;
                if (string.IsNullOrEmpty(token)) return;

                // 缓存只在词典已就绪时写入，尚无词典时每次重试
                string cached;
                // A cached empty or null value means "no translation" and keeps Jotunn's result
                // without asking the dictionary again.
                if (ChainZhCache.TryGetValue(token, out cached))
                {
                    if (!string.IsNullOrEmpty(cached)) __result = cached;
                    return;
                }
                bool dictReady;
                string zh = ResolveChainZh(__instance, token, __result, out dictReady);
                // Negative answers (null) are cached as well, but only once dictReady is true.
                if (dictReady) ChainZhCache[token] = zh;
                if (!string.IsNullOrEmpty(zh)) __result = zh;
            }
            catch { }
        }

        // 链修复的译文判定
        // out dictReady = true：已可对这一 token 下结论（译文/无译文）；
        //   false：词典尚未就绪，调用方不应缓存
        private static string ResolveChainZh(object inst, string token, string english, out bool dictReady)
        {
            // It starts false, so an exception in the body also keeps the caller from caching.
            dictReady = false;
            try
            {
                // 元数据键不翻译
                if (IsMetaToken(token)) { dictReady = true; return null; }
                string guid = GuidOf(inst);
                ModDictionary d = guid != null ? LocEngine.Get(guid) : null;
                if (d == null) return null; // 词典尚在装载：dictReady 保持 false → 调用方不缓存
                // An inactive dictionary is treated like a missing one: no answer and no caching,
                // so the next call asks again.
                if (!d.Active) return null;

                dictReady = true; // 以下结论均为词典已就绪的最终结论

                // 1) 词典中已声明该 token 的译文 → 直接用
                string mod;
                // A declared translation is used unless it is empty or just repeats the token
                // name.
                if (d.DeclaredTokens.TryGetValue(token, out mod) && !string.IsNullOrEmpty(mod) && mod != token) return mod;

                // 2) 用当前规则表把英文译出中文；{N} 槽不一致则放弃
                if (string.IsNullOrEmpty(english)) return null;
                string zh = OurTranslate(d, english);
                if (string.IsNullOrEmpty(zh) || zh == english) return null;
                if (!SlotsSafe(english, zh)) return null;
                return zh;
            }
            catch { return null; }
        }

        private static bool HasCjk(string s)
        {
            for (int i = 0; i < s.Length; i++) { char c = s[i]; if (c >= 0x4E00 && c <= 0x9FFF) return true; }
            return false;
        }

        // 采集指定 MOD 英文表中的 token，生成 { token: { src, zh } } 模板
        internal static JObject CaptureTokensFor(string guid)
        {
            // Builds a template of { token: { src, zh: "" } } from the English tables of every
            // instance with this GUID; when two tables share a key, the first one wins. It returns
            // an empty object when nothing matches, and null when Jotunn was not found, the GUID
            // is empty, or something throws.
            try
            {
                if (_tCustomLoc == null || string.IsNullOrEmpty(guid)) return null;
                var result = new JObject();
                SweepLocalizations();
                for (int i = 0; i < Registered.Count; i++)
                {
                    object inst = Registered[i];
                    if (inst == null || !string.Equals(GuidOf(inst), guid, StringComparison.Ordinal)) continue;
                    var en = Table(inst, "English");
                    if (en == null) continue;
                    foreach (var kv in en)
                    {
                        string key = kv.Key, src = kv.Value;
                        if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(src) || IsMetaToken(key) || result[key] != null) continue;
                        result[key] = new JObject { ["src"] = src, ["zh"] = "" };
                    }
                }
                return result;
            }
            catch { return null; }
        }

        // token 首次登记时所属 MOD 的 GUID
        internal static string OwnerOfToken(string token)
        {
            // Returns the first registering mod even for tokens that are ambiguous;
            // TryBridgeModToken is the caller that refuses those.
            if (string.IsNullOrEmpty(token)) return null;
            try
            {
                RebuildTokenOwners();
                string guid;
                return _tokenOwner.TryGetValue(token, out guid) ? guid : null;
            }
            catch { return null; }
        }

        // ───────── 跨 MOD token 归属 ─────────

        private static readonly Dictionary<string, string> _tokenOwner = new Dictionary<string, string>(StringComparer.Ordinal); // token → guid
        /// <summary>
        /// -1 never equals a count, so the first call always rebuilds, and resetting to -1 forces a
        /// rebuild.
        /// </summary>
        private static int _tokenOwnerStamp = -1;
        private static readonly Dictionary<string, string> _tokenEn = new Dictionary<string, string>(StringComparer.Ordinal);  // token → 英文(与 _tokenOwner 同批维护)
        /// <summary>
        /// A token lands here when a second English table, from any later instance, declares it
        /// again.
        /// </summary>
        private static readonly HashSet<string> _tokenAmbiguous = new HashSet<string>(StringComparer.Ordinal); // 被多个语言表登记的 token

        // 登记实例数变化时重建 token → 所属 MOD 表；被多处登记的 token 标记为冲突
        private static void RebuildTokenOwners()
        {
            // Registered only grows, so the count works as a change stamp. A new instance, or new
            // tokens in a known one (the stamp is reset), force a full rebuild; otherwise the
            // previous maps are reused.
            if (_tokenOwnerStamp == Registered.Count) return;
            _tokenOwnerStamp = Registered.Count;
            _tokenOwner.Clear();
            _tokenEn.Clear();
            _tokenAmbiguous.Clear();
            for (int i = 0; i < Registered.Count; i++)
            {
                object inst = Registered[i];
                if (inst == null) continue;
                string guid = GuidOf(inst);
                if (string.IsNullOrEmpty(guid)) continue;
                var en = Table(inst, "English");
                if (en == null) continue;
                foreach (var kv in en)
                {
                    // 先到先得；重复出现即记为冲突
                    if (string.IsNullOrEmpty(kv.Key)) continue;
                    // First come, first served in Registered order. For example, if mod A and then
                    // mod B both declare "x", the owner is A and "x" is marked ambiguous.
                    if (!_tokenOwner.ContainsKey(kv.Key)) { _tokenOwner[kv.Key] = guid; _tokenEn[kv.Key] = kv.Value ?? ""; }
                    else _tokenAmbiguous.Add(kv.Key);
                }
            }

        }

        // 查询 token 的唯一所属 MOD 及其英文；冲突 token 不桥接（保持原文）
        internal static bool TryBridgeModToken(string token, out string guid, out string english)
        {
            // Bridging needs a single owner and non-empty English text; the out values are null
            // whenever it returns false.
            guid = null; english = null;
            if (string.IsNullOrEmpty(token)) return false;
            try
            {
                RebuildTokenOwners();
                if (_tokenAmbiguous.Contains(token)) return false;          // 冲突 → 停用
                if (!_tokenOwner.TryGetValue(token, out guid)) return false; // 没有 MOD 自带该 token
                if (!_tokenEn.TryGetValue(token, out english) || string.IsNullOrEmpty(english)) return false;
                return true;
            }
            catch { guid = null; english = null; return false; }
        }
        /// <summary>
        /// Counts distinct tokens, ambiguous ones included; a rebuild failure is ignored and the
        /// current count is returned.
        /// </summary>
        internal static int TokenOwnerCount { get { try { RebuildTokenOwners(); } catch { } return _tokenOwner.Count; } }

        // ───────── 语言表反射读取（全部带反射缓存，无副作用）─────────

        // 取语言表实例所属 MOD 的 GUID
        private static string GuidOf(object inst)
        {
            // SourceMod is cast to BepInPlugin and its GUID is read; any other type or a failure
            // gives null.
            try { if (_pSourceMod == null) return null; var m = _pSourceMod.GetValue(inst, null) as BepInPlugin; return m != null ? m.GUID : null; }
            catch { return null; }
        }

        /// <summary>
        /// Gives null unless Map holds exactly Dictionary&lt;string, Dictionary&lt;string,
        /// string&gt;&gt;.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> MapOf(object inst)
        {
            if (_pMap == null) return null;
            try { return _pMap.GetValue(inst, null) as Dictionary<string, Dictionary<string, string>>; } catch { return null; }
        }

        // 枚举已注册语言。返回可安全迭代的副本
        private static List<string> LanguagesOf(object inst)
        {
            // A new list is returned, so callers can iterate while the underlying tables change.
            var map = MapOf(inst);
            if (map != null && map.Count > 0) return new List<string>(map.Keys);
            var list = new List<string>();
            if (_mGetLanguages == null) return list;
            try
            {
                var langs = _mGetLanguages.Invoke(inst, null) as IEnumerable<string>;
                if (langs != null) foreach (var l in langs) list.Add(l);
            }
            catch { }
            return list;
        }

        // 取指定语言表；优先读 Map，否则调用 GetTranslations
        private static Dictionary<string, string> Table(object inst, string language)
        {
            if (string.IsNullOrEmpty(language)) return null;
            var map = MapOf(inst);
            Dictionary<string, string> found;
            // A Map table counts only if it is non-empty; a missing or empty entry falls back to
            // GetTranslations.
            if (map != null && map.TryGetValue(language, out found) && found != null && found.Count > 0) return found;
            if (_mGetTranslations == null) return null;
            try
            {
                // GetTranslations is invoked with the language as its one argument. A result that
                // already is a Dictionary is returned as that object; any other read-only
                // dictionary is copied with an ordinal comparer.
                var built = _mGetTranslations.Invoke(inst, new object[] { language }) as IReadOnlyDictionary<string, string>;
                if (built == null || built.Count == 0) return null;
                var d = built as Dictionary<string, string>;
                if (d != null) return d;
                d = new Dictionary<string, string>(built.Count, StringComparer.Ordinal);
                foreach (var kv in built) d[kv.Key] = kv.Value;
                return d;
            }
            catch { return null; }
        }

        // 取得译文表(中文)：常见中文语言名都试一遍
        private static Dictionary<string, string> ChineseTable(object inst)
        {
            // Returns the first non-empty table whose lowercase name contains "chin" or starts
            // with "zh". For example, "Chinese_Simplified" matches on "chin" and "zh-CN" matches
            // on its prefix.
            foreach (var lang in LanguagesOf(inst))
            {
                if (string.IsNullOrEmpty(lang)) continue;
                string l = lang.ToLowerInvariant();
                if (l.IndexOf("chin", StringComparison.Ordinal) >= 0 || l.IndexOf("zh", StringComparison.Ordinal) == 0)
                {
                    var t = Table(inst, lang);
                    if (t != null && t.Count > 0) return t;
                }
            }
            return null;
        }

        // 用本插件规则表翻出中文：先走全局规则，再走整句译文；都未命中返回 null
        private static string OurTranslate(ModDictionary d, string src)
        {
            try
            {
                // Global rules are tried first and whole-sentence translation second; an exception
                // in either just moves on to the next step.
                string g = d.TranslateGlobal(src);
                if (!string.IsNullOrEmpty(g)) return g;
            }
            catch { }
            try
            {
                string whole = d.TranslateWholeUnattributed(src);
                if (!string.IsNullOrEmpty(whole)) return whole;
            }
            catch { }
            return null;
        }

        // 语言表元数据键（版本号 / 语言名）不参与翻译
        private static bool IsMetaToken(string token)
        {
            // Empty counts as meta so callers skip it. The match ignores case, so "MyMod_Version"
            // is caught by the "_version" suffix.
            if (string.IsNullOrEmpty(token)) return true;
            string t = token.ToLowerInvariant();
            if (t == "localization_version" || t == "version" || t == "language") return true;
            if (t.EndsWith("_version", StringComparison.Ordinal)) return true;
            if (t.EndsWith("_language", StringComparison.Ordinal)) return true;
            return false;
        }

        // {槽} 安全判定：译文中的每个 {N} 在英文源串里必须同样存在
        private static readonly System.Text.RegularExpressions.Regex SlotRe = new System.Text.RegularExpressions.Regex(@"\{(\d+)\}", System.Text.RegularExpressions.RegexOptions.Compiled);
        /// <summary>
        /// Examples: "Hit {0}" → "击中 {0}" passes; dst "{0}{1}" fails because {1} is missing; dst
        /// with a brace but src without one fails; dst with no brace passes even if it drops slots;
        /// and dst "{x}" passes because only numeric slots are matched.
        /// </summary>
        private static bool SlotsSafe(string src, string dst)
        {
            try
            {
                if (dst.IndexOf('{') < 0) return true;
                if (src.IndexOf('{') < 0) return false;
                foreach (System.Text.RegularExpressions.Match mm in SlotRe.Matches(dst))
                    if (src.IndexOf("{" + mm.Groups[1].Value + "}", StringComparison.Ordinal) < 0) return false;
                return true;
            }
            catch { return false; }
        }

        // 记录 m_translations 的键为官方 token（只取一次）
        private static void SnapshotOfficial(Localization loc, bool clean)
        {
            // Only the first call counts. If Flush takes the fallback snapshot before Jotunn calls
            // the prefix, _snapshotClean stays false for the rest of the session. The flag is set
            // before the read, so a failed read is not retried.
            if (loc == null || _officialSnapshotted) return;
            _officialSnapshotted = true;
            _snapshotClean = clean;
            try
            {
                if (_fTranslations == null) _fTranslations = AccessTools.Field(typeof(Localization), "m_translations");
                var src = _fTranslations?.GetValue(loc) as Dictionary<string, string>;
                if (src == null) return;
                // Any previous contents are cleared before the current keys of m_translations are
                // copied in.
                OfficialTokens.Clear();
                foreach (var kv in src) OfficialTokens.Add(kv.Key);
            }
            catch { }
        }
    }

}
