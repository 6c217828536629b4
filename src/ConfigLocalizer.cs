/*
 * Restores config-entry descriptions that were overwritten with Chinese text back to their English
 * wording, and records untranslated English descriptions so later restores can use them.
 * Dictionaries are queued in Pending with the tick they were requested. Drain polls each one
 * through LocalizeOne, which finds the target plugin's ConfigFile, runs RestoreDescriptions and
 * saves only if something changed. OnConfigSaved runs the same restore on a file that is about to
 * be saved. PristineDescByPath and the queue are shared static state with no locking, so calls are
 * expected to come from one thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;

namespace ValheimCN
{
    /// <summary>
    /// 把目标 mod 配置项里被我方中文翻译覆盖的说明文本恢复为英文原文。
    /// 尚未被覆盖的英文说明会被记下，供日后恢复时比对。
    /// </summary>
    internal static class ConfigLocalizer
    {
        // 目标 mod 的配置暂时查不到时挂起，到点重查；超时即放弃。
        private const int PendingTimeoutMs = 60 * 1000;

        // 判断文本是否含有中文。
        internal static readonly Regex Cjk = new Regex("[\u4e00-\u9fff]", RegexOptions.Compiled);

        /// <summary>
        /// Value is Environment.TickCount at the latest request, so requesting the same dictionary
        /// again restarts its timeout.
        /// </summary>
        private static readonly Dictionary<ModDictionary, int> Pending = new Dictionary<ModDictionary, int>();
        /// <summary>
        /// Reused scratch list that holds a copy of the queued dictionaries, so Drain can remove
        /// entries from Pending while it walks them.
        /// </summary>
        private static readonly List<ModDictionary> Buffer = new List<ModDictionary>(8);

        /// <summary>取记下的某个配置项的英文原文；没有记录时返回 null。</summary>
        internal static string PristineDescriptionFor(string guid, string section, string key)
        {
            // The "section::key" lookup matches the key format Snapshot writes; both dictionary
            // levels ignore case.
            if (string.IsNullOrEmpty(guid) || string.IsNullOrEmpty(section) || string.IsNullOrEmpty(key))
                return null;
            try
            {
                Dictionary<string, string> dict;
                if (!PristineDescByPath.TryGetValue(guid, out dict) || dict == null) return null;
                string english;
                return dict.TryGetValue(section + "::" + key, out english) ? english : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        internal static bool Enabled
        {
            get { return LocEngine.ConfigUiEnabled; }
        }

        /// <summary>
        /// 把所有字典都加入待处理队列。
        /// </summary>
        internal static void RequestAll()
        {
            IList<ModDictionary> dicts = LocEngine.Dictionaries;
            for (int i = 0; i < dicts.Count; i++) RequestFor(dicts[i]);
        }

        internal static void RequestFor(ModDictionary d)
        {
            if (d == null || !Enabled) return;
            // Rather than growing without bound, the whole queue is dropped once it holds more
            // than 128 dictionaries, and then this one is added.
            if (Pending.Count > 128) Pending.Clear();
            Pending[d] = Environment.TickCount;
        }

        /// <summary>
        /// 处理待处理队列：处理完成的字典移出队列，超时未完成的也移出。
        /// </summary>
        internal static void Drain()
        {
            if (Pending.Count == 0) return;
            if (!Enabled)
            {
                Pending.Clear();
                return;
            }
            Buffer.Clear();
            // Removing from a Dictionary while enumerating it throws InvalidOperationException, so
            // the keys are copied first.
            foreach (KeyValuePair<ModDictionary, int> kv in Pending) Buffer.Add(kv.Key);
            for (int i = 0; i < Buffer.Count; i++)
            {
                ModDictionary d = Buffer[i];
                if (LocalizeOne(d)) { Pending.Remove(d); continue; }
                int born;
                // The int subtraction stays correct across a TickCount wrap; for example, born
                // 60000 and now 130000 gives 70000 > 60000, so the dictionary is dropped.
                if (Pending.TryGetValue(d, out born) && Environment.TickCount - born > PendingTimeoutMs)
                    Pending.Remove(d);
            }
        }

        private static bool LocalizeOne(ModDictionary d)
        {
            // Returning true means the dictionary is finished and Drain removes it from the queue.
            if (d == null || d.TargetGuids.Length == 0) return true; // 不是针对某个 mod 的字典，不存在“配置文件的说明表”
            if (!d.HasConfigText) return true;                        // 这个 mod 在我们这里没有说明要翻

            ConfigFile cfg = null;
            bool guidLoaded = false; // 目标 mod 已经加载却没有它的 ConfigFile：属于插件侧
            // The first loaded target GUID whose plugin exposes a Config wins.
            for (int i = 0; i < d.TargetGuids.Length; i++)
            {
                if (!LocEngine.IsPluginLoaded(d.TargetGuids[i])) continue;
                PluginInfo pi;
                if (Chainloader.PluginInfos.TryGetValue(d.TargetGuids[i], out pi) &&
                    pi != null && pi.Instance != null && pi.Instance.Config != null)
                {
                    cfg = pi.Instance.Config;
                    break;
                }
                // 插件已加载但其 ConfigFile 尚不可用，稍后重查。
                guidLoaded = true;
            }

            if (cfg == null)
            {
                // It keeps waiting (returns false) only when a target was loaded without a usable
                // Config and AnyPluginLoaded is true; otherwise it gives up.
                return !guidLoaded || !d.AnyPluginLoaded(); // 没有可等待的目标 mod 时不再重查
            }

            // This GUID keys the snapshots in PristineDescByPath, so it must match what
            // OnConfigSaved derives from the file name.
            string      guid = d.FirstLoadedGuid() ?? d.TargetGuids[0];
            int restored = RestoreDescriptions(cfg, d, guid);
            if (restored > 0)
            {
                // The file is rewritten only when at least one description changed.
                cfg.Save();
                ValheimCNPlugin.Log(string.Format(
                    "已把 {0} 的 {1} 条被我方污染的配置说明恢复为英文原文。",
                    d.TargetName, restored));
            }

            return true;
        }

        /// <summary>
        /// 把配置中含中文的说明恢复为英文原文，返回被恢复的条数；不保存文件。
        /// 英文原文优先取自 PristineDescByPath 的记录，取不到时用 ConfigDescriptions 反查。
        /// 不含中文的说明会被记下。
        /// </summary>
        private static int RestoreDescriptions(ConfigFile cfg, ModDictionary d, string activeGuid)
        {
            int n = 0;
            Dictionary<string, string> reverse = null; // 惰性构造
            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> pair in cfg)
            {
                ConfigEntryBase entry = pair.Value;
                if (entry == null) continue;
                ConfigDescription desc = entry.Description;
                if (desc == null || string.IsNullOrEmpty(desc.Description)) continue;
                // A description with no CJK is taken to be English and recorded; Snapshot keeps
                // only the first value seen per key.
                if (!Cjk.IsMatch(desc.Description))
                {
                    Snapshot(activeGuid, pair.Key.Section, pair.Key.Key, desc.Description);
                    continue;
                }

                string original = null;
                Dictionary<string, string> originals;
                string o;
                if (PristineDescByPath.TryGetValue(activeGuid, out originals) && originals != null &&
                    originals.TryGetValue(pair.Key.Section + "::" + pair.Key.Key, out o))
                    original = o;

                // A recorded original that itself contains CJK is not trusted, so the reverse
                // lookup is used instead.
                if (string.IsNullOrEmpty(original) || Cjk.IsMatch(original))
                {
                    // 没有可用的记录，用译文反查英文原文；同一译文对应多条原文时不采用。
                    if (reverse == null)
                    {
                        reverse = new Dictionary<string, string>(StringComparer.Ordinal);
                        foreach (KeyValuePair<string, string> e in d.ConfigDescriptions)
                        {
                            string stripped = ModDictionary.StripSyncTail(e.Value);
                            if (string.IsNullOrEmpty(stripped) || !Cjk.IsMatch(stripped)) continue;
                            // ConfigDescriptions maps English to translation. If two English keys
                            // share one translation T, reverse[T] becomes null, and entries
                            // showing T are skipped because the original is ambiguous.
                            reverse[stripped] = reverse.ContainsKey(stripped) ? null : e.Key;
                        }
                    }
                    // An exact ordinal match of the body without its sync tail is required, so a
                    // description edited in any other way is left untouched.
                    if (!reverse.TryGetValue(ModDictionary.StripSyncTail(desc.Description), out string hit) || string.IsNullOrEmpty(hit))
                        continue; // 这一条不是我们的译文，不归我们管
                    original = hit;
                }

                // Final guard, so a CJK or empty value is never written back as the "English"
                // text.
                if (string.IsNullOrEmpty(original) || Cjk.IsMatch(original)) continue;

                // 把换行压成空格。
                original = original.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ');
                // After newlines are flattened, any remaining character below 32 (a tab, for
                // example) makes the entry be skipped.
                bool hasControlChar = false;
                for (int c = 0; c < original.Length; c++)
                {
                    if (original[c] < 32) { hasControlChar = true; break; }
                }
                if (hasControlChar) continue; // 清洗后还有控制字符，不写入
                // Only entries whose description was actually replaced are counted; that count
                // decides whether LocalizeOne saves.
                if (TrySetDescription(entry, original)) n++;
            }
            return n;
        }

        /// <summary>记下配置项尚未被翻译覆盖的英文原文，日后恢复时使用。</summary>
        private static void Snapshot(string guid, string section, string key, string english)
        {
            // Incomplete keys are ignored so that no "::" path is stored with an empty part.
            if (string.IsNullOrEmpty(guid) || string.IsNullOrEmpty(english)) return;
            if (string.IsNullOrEmpty(section) || string.IsNullOrEmpty(key)) return;
            try
            {
                Dictionary<string, string> dict;
                if (!PristineDescByPath.TryGetValue(guid, out dict) || dict == null)
                {
                    dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    PristineDescByPath[guid] = dict;
                }
                string k = section + "::" + key;
                // The first English text per key is kept, and at most 8000 keys are stored per
                // GUID.
                if (!dict.ContainsKey(k) && dict.Count < 8000) dict[k] = english;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// 把条目的说明文本换掉：先找条目类型上可写的字符串 Description 属性，
        /// 再找 ConfigEntryBase.Description 的私有 setter，最后找其后备字段。
        /// </summary>
        private static bool TrySetDescription(ConfigEntryBase entry, string text)
        {
            try
            {
                // First route: an entry type that exposes its own writable string Description
                // takes the text directly.
                PropertyInfo p = entry.GetType().GetProperty(
                    "Description", BindingFlags.Public | BindingFlags.Instance);
                if (p != null && p.PropertyType == typeof(string))
                {
                    MethodInfo s = p.GetSetMethod(false);
                    if (s != null)
                    {
                        s.Invoke(entry, new object[] { text });
                        return true;
                    }
                }

                ConfigDescription old = entry.Description;
                // Only the text changes; the acceptable-value range and the tags are carried over.
                ConfigDescription repl = new ConfigDescription(text, old.AcceptableValues, old.Tags);
                PropertyInfo prop = typeof(ConfigEntryBase).GetProperty(
                    "Description", BindingFlags.Public | BindingFlags.Instance);
                if (prop != null)
                {
                    // Passing true allows a non-public setter to be returned.
                    MethodInfo set = prop.GetSetMethod(true);
                    if (set != null)
                    {
                        set.Invoke(entry, new object[] { repl });
                        return true;
                    }
                }
                // Last route: the field is written directly when no setter can be found.
                FieldInfo f = typeof(ConfigEntryBase).GetField(
                    "<Description>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance);
                if (f != null)
                {
                    f.SetValue(entry, repl);
                    return true;
                }
            }
            catch (Exception) { }
            // Returns false when no route applies or reflection throws, so the caller does not
            // count the entry.
            return false;
        }

        /// <summary>
        /// 配置文件保存时，按文件名对应的 GUID 找到字典，恢复被翻译覆盖的说明。
        /// </summary>
        internal static void OnConfigSaved(ConfigFile file)
        {
            if (file == null || !Enabled) return;
            string path = file.ConfigFilePath;
            if (string.IsNullOrEmpty(path)) return;
            // The GUID comes from the file name, e.g. "some.mod.guid.cfg" gives "some.mod.guid",
            // which only works when the config file is named after the plugin GUID.
            string guid = Path.GetFileNameWithoutExtension(path);
            ModDictionary d = LocEngine.Get(guid);
            // Only active dictionaries that carry config descriptions are handled.
            if (d == null || !d.Active || !d.HasConfigText) return;
            try
            {
                // Not saved here: this runs just before the save that writes the result.
                RestoreDescriptions(file, d, guid);
            }
            catch (Exception)
            {
                // 不影响配置保存。
            }
        }

        // 按 GUID 记下各配置项（"节::键"）的英文原文。
        private static readonly
            Dictionary<string, Dictionary<string, string>> PristineDescByPath =
                new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
    }
}
