/*
 * Lets mod text reuse the game's own localization. The Localize patches rewrite declared tokens
 * and translate results, and until collection runs they also note which plugin first passes each
 * "$" token, found by walking the call stack. The first EnsureCollected call freezes that
 * recording for good. It then maps tokens to display names from ObjectDB items, ZoneSystem
 * locations and the biome table, and groups those names per plugin. OfficialKeysBridge translates
 * a mod dictionary's OfficialKeys entries only when the whole string matches. It looks each one up
 * through GameResourceBridge, the biome table or the game's Localize, and caches the results.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace ValheimCN
{
    internal static class OfficialKeyBridge
    {
        /// <summary>
        /// True only when the bridge setting exists and is on; a missing setting counts as off.
        /// </summary>
        public static bool Enabled
        {
            get { return ValheimCNPlugin.CfgBridgeGameResources != null && ValheimCNPlugin.CfgBridgeGameResources.Value; }
        }

        /// <summary>
        /// Plugin guid → display names (case-insensitive) derived from the tokens that plugin was
        /// seen localizing; filled once by Collect.
        /// </summary>
        private static readonly Dictionary<string, HashSet<string>> _perMod =
            new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        /// <summary>
        /// Plugin guid → raw "$" tokens attributed by RecordLocalize; it only grows until
        /// _collected is set.
        /// </summary>
        private static readonly Dictionary<string, HashSet<string>> _usedTokens =
            new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        /// <summary>
        /// Token → display name: an item prefab name, a location name or an English biome name.
        /// </summary>
        private static readonly Dictionary<string, string> _tokenToDisplay =
            new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Every display name stored in _tokenToDisplay, compared ignoring case, so IsOfficial can
        /// match names as well as tokens.
        /// </summary>
        private static readonly HashSet<string> _displayIndex =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set after the first collection attempt even when it threw, and never reset, so
        /// collection runs once per process.
        /// </summary>
        private static bool _collected;
        private static readonly object _lock = new object();

        /// <summary>
        /// Counts recording attempts; ProbeCap caps the stack walks before collection at 4000.
        /// </summary>
        private static int _probeCount;
        private const int ProbeCap = 4000;

        /// <summary>
        /// Double-checked: a fast unlocked exit, then a re-check under the lock. A failure is
        /// logged and still marks collection done, so it is not retried and the tables stay
        /// partial.
        /// </summary>
        public static void EnsureCollected()
        {
            if (_collected) return;
            lock (_lock)
            {
                if (_collected) return;
                try { Collect(); }
                catch (Exception e) { ValheimCNPlugin.Warn("[OfficialKeyBridge] 采集失败：" + e.Message); }
                _collected = true;
            }
        }

        /// <summary>
        /// The order matters: the game resource table is built first, then the token map, then the
        /// per-plugin sets. Each loaded plugin except this one gets an entry, which is empty if no
        /// tokens were recorded for it. Example: a mod that localized "$item_x", whose ItemDrop
        /// prefab is "X", gets _perMod[guid] = {"X"}.
        /// </summary>
        private static void Collect()
        {
            GameResourceBridge.EnsureBuilt();
            BuildTokenToDisplay();

            foreach (KeyValuePair<string, PluginInfo> kv in Chainloader.PluginInfos)
            {
                string guid = kv.Key;
                if (string.Equals(guid, ValheimCNPlugin.GUID, StringComparison.OrdinalIgnoreCase))
                    continue;
                HashSet<string> union = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                HashSet<string> toks;
                if (_usedTokens.TryGetValue(guid, out toks))
                {
                    foreach (string tok in toks)
                    {
                        string disp;
                        if (_tokenToDisplay.TryGetValue(tok, out disp) && !string.IsNullOrEmpty(disp))
                            union.Add(disp);
                    }
                }

                _perMod[guid] = union;
            }
        }

        /// <summary>
        /// True if the string bridges through GameResourceBridge, is an English biome name, a
        /// collected token or a collected display name. It does not trigger collection, so before
        /// it runs only the first two checks can match.
        /// </summary>
        internal static bool IsOfficial(string s)
        {
            string cn;
            if (GameResourceBridge.TryBridge(s, out cn) && !string.IsNullOrEmpty(cn)) return true;
            if (OfficialKeysBridge.BiomeToken.ContainsKey(s)) return true;
            if (_tokenToDisplay.ContainsKey(s)) return true;
            if (_displayIndex.Contains(s)) return true;
            return false;
        }

        /// <summary>
        /// Game fields are read by name through reflection; a missing field yields null and that
        /// source is skipped. Each source has its own try, so one failing does not stop the others,
        /// and a later source overwrites an earlier one on the same token.
        /// </summary>
        private static void BuildTokenToDisplay()
        {
            // A：ObjectDB.m_items → token$ ↔ prefab
            try
            {
                // If ObjectDB has no instance yet, no item tokens are gathered, and because
                // collection runs once they are never added later.
                ObjectDB odb = ObjectDB.instance;
                if (odb != null)
                {
                    System.Collections.IEnumerable items = GetField(odb, "m_items") as System.Collections.IEnumerable;
                    if (items != null)
                    {
                        foreach (object it in items)
                        {
                            GameObject go = it as GameObject;
                            if (go == null) continue;
                            ItemDrop drop = go.GetComponent<ItemDrop>();
                            if (drop == null) continue;
                            object data = GetField(drop, "m_itemData");
                            if (data == null) continue;
                            object shared = GetField(data, "m_shared");
                            if (shared == null) continue;
                            string token = GetField(shared, "m_name") as string;
                            // Only "$" tokens are kept, keyed to the prefab name; e.g. m_name
                            // "$item_wood" on prefab "Wood" stores "$item_wood" → "Wood".
                            if (string.IsNullOrEmpty(token) || token[0] != '$') continue;
                            if (string.IsNullOrEmpty(go.name)) continue;
                            _tokenToDisplay[token] = go.name;
                            _displayIndex.Add(go.name);
                        }
                    }
                }
            }
            catch (Exception e) { ValheimCNPlugin.Warn("[OfficialKeyBridge] 物品 token 反推失败：" + e.Message); }

            // B：ZoneSystem.m_locations → prefabToken$ ↔ locationName
            try
            {
                ZoneSystem zs = ZoneSystem.instance;
                if (zs != null)
                {
                    System.Collections.IEnumerable locs = GetField(zs, "m_locations") as System.Collections.IEnumerable;
                    if (locs != null)
                    {
                        foreach (object lc in locs)
                        {
                            if (lc == null) continue;
                            string pref = GetField(lc, "m_prefabName") as string;
                            string name = GetField(lc, "m_name") as string;
                            // Same rule for locations: the "$" prefab token maps to the location's
                            // m_name.
                            if (string.IsNullOrEmpty(pref) || pref[0] != '$') continue;
                            if (string.IsNullOrEmpty(name)) continue;
                            _tokenToDisplay[pref] = name;
                            _displayIndex.Add(name);
                        }
                    }
                }
            }
            catch (Exception e) { ValheimCNPlugin.Warn("[OfficialKeyBridge] 地点 token 反推失败：" + e.Message); }

            // The biome table maps English → token, so it is inverted here ("$biome_swamp" →
            // "Swamp"); it runs last, outside any try, so biome entries win.
            foreach (KeyValuePair<string, string> kv in OfficialKeysBridge.BiomeToken)
            {
                _tokenToDisplay[kv.Value] = kv.Key;
                _displayIndex.Add(kv.Key);
            }
        }

        /// <summary>
        /// Gives the game's translation only for collected tokens, read straight from
        /// Localization.m_translations rather than through Localize, so the patches below are not
        /// re-entered. The result must contain CJK; otherwise, or on any exception, it returns
        /// false with zh null. Calling it triggers collection, which ends token recording.
        /// </summary>
        internal static bool TryBridgeOfficialToken(string token, out string zh)
        {
            zh = null;
            try
            {
                if (string.IsNullOrEmpty(token) || token[0] != '$') return false;
                EnsureCollected();
                if (!_tokenToDisplay.ContainsKey(token)) return false;
                Localization loc = Localization.instance;
                if (loc == null) return false;
                FieldInfo fi = typeof(Localization).GetField("m_translations",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                Dictionary<string, string> dict = fi != null ? fi.GetValue(loc) as Dictionary<string, string> : null;
                if (dict == null || !dict.TryGetValue(token, out zh)) return false;
                if (string.IsNullOrEmpty(zh) || !LocalizeCapture.ContainsCJK(zh)) { zh = null; return false; }
                return true;
            }
            catch { zh = null; return false; }
        }

        public static string Resolve(string guid, string text)
        {
            // Null when the bridge is off, an argument is empty, or the guid has no active
            // dictionary; otherwise the dictionary-level Resolve decides.
            if (!Enabled || string.IsNullOrEmpty(text) || string.IsNullOrEmpty(guid)) return null;
            ModDictionary d = LocEngine.Get(guid);
            if (d == null || !d.Active) return null;
            return OfficialKeysBridge.Resolve(d, text);
        }

        public static string ResolveWholeString(string guid, string text)
        {
            // Same guards as Resolve, but only an exact OfficialKeys match counts, with no verbose
            // diagnosis.
            if (!Enabled || string.IsNullOrEmpty(text) || string.IsNullOrEmpty(guid)) return null;
            ModDictionary d = LocEngine.Get(guid);
            if (d == null || !d.Active) return null;
            return OfficialKeysBridge.ResolveWholeString(d, text);
        }

        /// <summary>
        /// Union of the guid's raw tokens and its display names, compared ignoring case; an unknown
        /// guid gives an empty set. Forces collection first.
        /// </summary>
        internal static IEnumerable<string> CollectedOfficialKeys(string guid)
        {
            EnsureCollected();
            HashSet<string> u = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> toks;
            if (_usedTokens.TryGetValue(guid, out toks))
                foreach (string t in toks) u.Add(t);
            HashSet<string> per;
            if (_perMod.TryGetValue(guid, out per))
                foreach (string t in per) u.Add(t);
            return u;
        }

        /// <summary>
        /// Attributes a "$" token to the nearest plugin on the call stack. Cheap checks run before
        /// the lock, and the lock only reserves a probe slot. Frames from this plugin's assemblies
        /// and frames whose assembly maps to no plugin guid, such as game code, are skipped. The
        /// first remaining frame gets the token. Any failure is swallowed.
        /// </summary>
        internal static void RecordLocalize(string text)
        {
            if (_collected) return;
            if (!Enabled) return;
            if (string.IsNullOrEmpty(text) || text[0] != '$') return;

            lock (_lock)
            {
                // The slot is used up even if no owning frame is found afterwards.
                if (_collected || _probeCount >= ProbeCap) return;
                _probeCount++;
            }

            try
            {
                // Skips this method's own frame and gathers no file or line info.
                StackFrame[] frames = new StackTrace(1, false).GetFrames();
                foreach (StackFrame f in frames)
                {
                    MethodBase m = f.GetMethod();
                    if (m == null) continue;
                    Assembly asm = m.DeclaringType != null ? m.DeclaringType.Assembly : null;
                    if (asm == null || asm == typeof(OfficialKeyBridge).Assembly ||
                        asm == typeof(LocEngine).Assembly)
                        continue;
                    string guid = LocEngine.PluginAssemblyGuid(asm);
                    if (guid == null) continue;
                    if (string.Equals(guid, ValheimCNPlugin.GUID, StringComparison.OrdinalIgnoreCase))
                        continue;
                    HashSet<string> set;
                    if (!_usedTokens.TryGetValue(guid, out set))
                    {
                        set = new HashSet<string>(StringComparer.Ordinal);
                        _usedTokens[guid] = set;
                    }
                    set.Add(text);
                    // Only the nearest plugin frame is credited.
                    break;
                }
            }
            catch { }
        }

        /// <summary>
        /// Reads an instance field, public or not; returns null for a null object, a missing field
        /// or a failed read.
        /// </summary>
        private static object GetField(object obj, string name)
        {
            if (obj == null) return null;
            FieldInfo fi = obj.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (fi == null) return null;
            try { return fi.GetValue(obj); }
            catch { return null; }
        }
    }

    [HarmonyPatch(typeof(Localization), "Localize", new Type[] { typeof(string) })]
    internal static class LocalizationLocalizePatch
    {
        // Rewrites declared tokens before the game looks the text up; any failure leaves the text
        // unchanged.
        static void Prefix(ref string text)
        {
            try { text = LocEngine.ReplaceDeclaredTokens(text); }
            catch { }
        }

        // 不动游戏原生的前缀通路：官方 key 桥监听入参 $ 键，命中字典后改写返回值。
        static void Postfix(string text, ref string __result)
        {
            // Both sides are unmasked first so recording and translation see real "$" characters.
            // If translation leaves the result unchanged, a non-token input whose result has no
            // CJK goes to LocalizeCapture.
            text = LocEngine.UnmaskDollarSlots(text);
            __result = LocEngine.UnmaskDollarSlots(__result);
            try { OfficialKeyBridge.RecordLocalize(text); }
            catch { }
            // Records whether translation replaced the result; capture runs only when it did not.
            bool applied = false;
            try
            {
                string newV = LocEngine.TranslateLocalizeOutput(text, __result);
                if (newV != __result)
                {
                    __result = newV;
                    applied = true;
                }
            }
            catch { }
            if (!applied)
            {
                try
                {
                    if (!text.StartsWith("$")
                        && !LocalizeCapture.ContainsCJK(__result))
                        LocalizeCapture.Guarded(__result);
                }
                catch { }
            }
        }
    }

    [HarmonyPatch(typeof(Localization), "Localize", new Type[] { typeof(string), typeof(string[]) })]
    internal static class LocalizationLocalizeParamsPatch
    {
        static void Prefix(string text, ref string[] words)
        {
            // Works in place on the caller's argument array. Each word that is not empty, not a
            // "$" token and not already CJK is tried as a whole translation, then as a joined
            // identifier list, and otherwise is captured.
            if (words == null || words.Length == 0) return;
            try
            {
                for (int i = 0; i < words.Length; i++)
                {
                    string w = words[i];
                    if (string.IsNullOrEmpty(w) || w.StartsWith("$") || LocalizeCapture.ContainsCJK(w))
                        continue;
                    string tr = LocEngine.TranslateLocalizeOutput(w, w);
                    if (tr != w) { words[i] = tr; continue; }
                    string lst = LocEngine.TranslateJoinedIdentList(w);
                    if (lst != null) { words[i] = lst; continue; }
                    LocalizeCapture.Guarded(w);
                }
            }
            catch { }
        }
    }

    internal static class OfficialKeysBridge
    {
        /// <summary>
        /// Same setting check as OfficialKeyBridge.Enabled.
        /// </summary>
        public static bool Enabled
        {
            get { return ValheimCNPlugin.CfgBridgeGameResources != null && ValheimCNPlugin.CfgBridgeGameResources.Value; }
        }

        // 生物群系名的英文 → token 对应表（OfficialKeys 校验用）。
        internal static readonly Dictionary<string, string> BiomeToken =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "Meadows", "$biome_meadows" },
                { "Black Forest", "$biome_blackforest" },
                { "Swamp", "$biome_swamp" },
                { "Mountain", "$biome_mountain" },
                { "Plains", "$biome_plains" },
                { "Mistlands", "$biome_mistlands" },
                { "Ashlands", "$biome_ashlands" },
                { "Deep North", "$biome_deepnorth" },
                { "Ocean", "$biome_ocean" },
            };

        /// <summary>
        /// Substitutes only whole-string OfficialKeys matches. A miss returns null after an
        /// optional verbose diagnosis; key fragments inside longer text are never replaced.
        /// </summary>
        public static string Resolve(ModDictionary d, string text)
        {
            if (d == null || d.OfficialKeys.Count == 0) return null;
            if (!Enabled || string.IsNullOrEmpty(text)) return null;
            string whole = ResolveWholeString(d, text);
            if (whole != null) return whole;
            DiagnoseStoppedFragments(d, text);
            return null;
        }

        /// <summary>
        /// Only in verbose mode: logs the first non-token OfficialKeys entry of at least 4
        /// characters that occurs inside the text (ignoring case) and would bridge to a different
        /// value, then stops, so each call logs at most one line.
        /// </summary>
        private static void DiagnoseStoppedFragments(ModDictionary d, string text)
        {
            if (ValheimCNPlugin.CfgVerbose == null || !ValheimCNPlugin.CfgVerbose.Value) return;
            foreach (string k in d.OfficialKeys)
            {
                if (k.Length < 4 || k[0] == '$') continue;
                if (text.IndexOf(k, StringComparison.OrdinalIgnoreCase) < 0) continue;
                string cn = BridgeKey(k);
                if (string.IsNullOrEmpty(cn) || string.Equals(cn, k, StringComparison.OrdinalIgnoreCase)) continue;
                ValheimCNPlugin.Log("[ValheimCN] (officialKeys 片段已停用) \"" + text + "\" 含 KEY「" + k + "」→「" + cn + "」；如需请改写为 strings/patterns 条目");
                return;
            }
        }

        /// <summary>
        /// The text must itself be an OfficialKeys entry. A bridge result that is empty, or equals
        /// the key ignoring case, is not a translation and gives null.
        /// </summary>
        public static string ResolveWholeString(ModDictionary d, string text)
        {
            if (d == null || d.OfficialKeys.Count == 0) return null;
            if (!Enabled || string.IsNullOrEmpty(text)) return null;
            if (!d.OfficialKeys.Contains(text)) return null;
            GameResourceBridge.EnsureBuilt();
            string v = BridgeKey(text);
            if (string.IsNullOrEmpty(v) || string.Equals(v, text, StringComparison.OrdinalIgnoreCase)) return null;
            return v;
        }

        /// <summary>
        /// Not tied to any dictionary or to the _cn cache: tries the game resource table, then the
        /// biome table via the game's Localize.
        /// </summary>
        public static string ConfigValue(string value)
        {
            if (!Enabled || string.IsNullOrEmpty(value)) return null;
            GameResourceBridge.EnsureBuilt();
            string g;
            if (GameResourceBridge.TryBridge(value, out g) && !string.IsNullOrEmpty(g)) return g;
            string tok;
            if (BiomeToken.TryGetValue(value, out tok)) return LocalizeSafe(tok);
            return null;
        }

        /// <summary>
        /// Public entry to the cached lookup; it makes sure the resource table is built first.
        /// </summary>
        internal static string BridgeKeyFor(string key)
        {
            if (!Enabled || string.IsNullOrEmpty(key)) return null;
            GameResourceBridge.EnsureBuilt();
            return BridgeKey(key);
        }

        /// <summary>
        /// Key → bridged value, ignoring case; "" records a known miss.
        /// </summary>
        private static readonly Dictionary<string, string> _cn =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A cached "" returns null. A plain key that misses while GameResourceBridge is not yet
        /// Built is not cached, so it is retried later; "$" keys and misses after the build are
        /// cached. Example: "Wood" before the build → null, uncached; after the build the table
        /// value is cached.
        /// </summary>
        private static string BridgeKey(string key)
        {
            string cached;
            if (_cn.TryGetValue(key, out cached))
                return cached.Length == 0 ? null : cached;
            string real = BridgeOne(key);
            if (real == null && key.Length > 0 && key[0] != '$' && !GameResourceBridge.Built)
                return null;
            _cn[key] = real ?? "";
            return real;
        }

        /// <summary>
        /// Expects a non-empty key. "$" keys go straight to the game's Localize; plain keys try the
        /// resource table, then the biome table.
        /// </summary>
        private static string BridgeOne(string key)
        {
            if (key[0] == '$')
                return LocalizeSafe(key);
            string fromTable;
            if (GameResourceBridge.TryBridge(key, out fromTable) && !string.IsNullOrEmpty(fromTable))
                return fromTable;
            string token;
            if (BiomeToken.TryGetValue(key, out token))
                return LocalizeSafe(token);
            return null;
        }

        /// <summary>
        /// Calls the game's single-argument Localize, so the patches above run on it too; a result
        /// equal to the token means the game has no entry and gives null.
        /// </summary>
        private static string LocalizeSafe(string tok)
        {
            try
            {
                if (Localization.instance == null) return null;
                string zh = Localization.instance.Localize(tok);
                return string.Equals(zh, tok, StringComparison.Ordinal) ? null : zh;
            }
            catch { return null; }
        }
    }
}
