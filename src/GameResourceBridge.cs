/*
 * Builds a lazily filled table from normalized English names to the game's own localized names,
 * and TryBridge answers from it when the config toggle is on. EnsureBuilt rebuilds on first use,
 * when the selected language changes, or when the table is still empty but ObjectDB or ZoneSystem
 * now holds entries. Build clears the table and runs three scans in a fixed order: item prefabs,
 * then locations, which reuse prefab entries already in the table, then biomes from a fixed token
 * list. Every key passes through Norm, and Add keeps the first value per key. Game fields are read
 * by reflection, with failures turned into null.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;

// GameResourceBridge — 借用游戏自有 $资源 的本地化名作兜底。
//
// 数据源
//   预制物品（ObjectDB m_items）：ItemDrop ▸ m_itemData ▸ m_shared ▸ m_name("$item_xxx")
//                                    → Localization.Localize("$item_xxx")
//   地点（ZoneSystem m_locations）：m_prefabName / m_prefab.Name 查已入表的预制名 → 以 m_name 为键
//   生物群系：固定英文名 → "$biome_xxx"
//
// 键统一经 Norm 规范化（去空白/下划线/连字符并转小写）。

namespace ValheimCN
{
    internal static class GameResourceBridge
    {
        // 规范化名 → 本地化名
        private static readonly Dictionary<string, string> _map =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static bool _built;
        /// <summary>
        /// Language reported by SafeLang at the last build; "?" means Localization was unavailable,
        /// so a later real language name differs and triggers a rebuild.
        /// </summary>
        private static string _langAtBuild;

        // 生物群系英文名 → 本地化 token
        private static readonly Dictionary<string, string> _biomeToken =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "Meadows",      "$biome_meadows" },
                { "Black Forest", "$biome_blackforest" },
                { "Swamp",        "$biome_swamp" },
                { "Mountain",     "$biome_mountain" },
                { "Plains",       "$biome_plains" },
                { "Mistlands",    "$biome_mistlands" },
                { "Ashlands",     "$biome_ashlands" },
                { "Deep North",   "$biome_deepnorth" },
                { "Ocean",        "$biome_ocean" }
            };

        /// <summary>
        /// Unlike BridgeActive, this reads state only and never starts a build.
        /// </summary>
        internal static bool Built => _built && _map.Count > 0;

        // 借用是否会产生实际效果（启用且表非空）
        internal static bool BridgeActive
        {
            get
            {
                // Reading BridgeActive can run a full Build as a side effect.
                if (!Enabled) return false;
                EnsureBuilt();
                return _built && _map.Count > 0;
            }
        }

        public static bool Enabled =>
            ValheimCNPlugin.CfgBridgeGameResources != null
            && ValheimCNPlugin.CfgBridgeGameResources.Value;

        // 延迟构建：首次使用时（游戏资源可能尚未就绪）
        public static void EnsureBuilt()
        {
            string lang = SafeLang();
            if (_built && (_langAtBuild == lang))
            {
                // 已构建且语言未变 → 复用
                if (_map.Count > 0) return;          // 表非空 → 真复用
                if (!HasDataSource()) return;        // 表空但数据源未就绪 → 未来再试
                // 表空 + 数据源已就绪 → 落入下方重建
            }
            // 首次构建 / 语言变更 / 表空且数据源已就绪 → 重建
            Build();
            _built = true;
            _langAtBuild = lang;
        }

        // 数据源是否已就绪（决定空表是"没得构建"还是"该补建"）
        private static bool HasDataSource()
        {
            try
            {
                if (ObjectDB.instance != null)
                {
                    System.Collections.IEnumerable items = GetField(ObjectDB.instance, "m_items") as System.Collections.IEnumerable;
                    // Returns on the first element, so this is only an existence test; an empty
                    // item list falls through to the location check.
                    if (items != null) { foreach (object _ in items) return true; }   // IEnumerable 无 Count
                }
            }
            catch { }
            try
            {
                if (ZoneSystem.instance != null)
                {
                    System.Collections.IEnumerable locs = GetField(ZoneSystem.instance, "m_locations") as System.Collections.IEnumerable;
                    if (locs != null) { foreach (object _ in locs) return true; }
                }
            }
            catch { }
            return false;
        }

        private static string SafeLang()
        {
            try { return Localization.instance != null ? Localization.instance.GetSelectedLanguage() : "?"; }
            catch { return "?"; }
        }

        private static void Build()
        {
            // Clearing first means a language change drops every name in the previous language
            // before rescanning.
            _map.Clear();
            // 先预制：同名先到先得，地点扫描依赖已入表的预制
            try { ScanPrefabs(); } catch (Exception e) { ValheimCNPlugin.Warn("[GameResourceBridge] prefabs scan failed: " + e.Message); }
            try { ScanLocations(); } catch (Exception e) { ValheimCNPlugin.Warn("[GameResourceBridge] locations scan failed: " + e.Message); }
            try { ScanBiomes(); } catch (Exception e) { ValheimCNPlugin.Warn("[GameResourceBridge] biomes scan failed: " + e.Message); }
        }

        private static void ScanBiomes()
        {
            foreach (KeyValuePair<string,string> kv in _biomeToken)
            {
                string cn = LocalizeSafe(kv.Value);
                if (!string.IsNullOrEmpty(cn))
                {
                    // The biome key is normalized, e.g. "Black Forest" becomes "blackforest", so
                    // "black_forest" or "BLACK-FOREST" hit the same entry.
                    Add(Norm(kv.Key), cn);
                }
            }
        }

        private static void ScanPrefabs()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null) return;
            System.Collections.IEnumerable items = GetField(db, "m_items") as System.Collections.IEnumerable;
            if (items == null) return;
            foreach (object o in items)
            {
                GameObject go = o as GameObject;
                if (go == null) continue;
                string cn = PrefabChinese(go);
                if (string.IsNullOrEmpty(cn)) continue;
                // Keyed by the prefab object's name, not by the $ token.
                Add(Norm(go.name), cn);
            }
        }

        private static string PrefabChinese(GameObject go)
        {
            ItemDrop id = go.GetComponent<ItemDrop>();
            if (id == null) return null;
            object data = GetField(id, "m_itemData");
            if (data == null) return null;
            object shared = GetField(data, "m_shared");
            if (shared == null) return null;
            string tok = GetField(shared, "m_name") as string;
            // Only $ tokens are localized; anything else yields no entry.
            if (string.IsNullOrEmpty(tok) || !tok.StartsWith("$")) return null;
            return LocalizeSafe(tok);
        }

        // 地点：键 = m_name，值 = 所用 prefab 的本地化名
        private static void ScanLocations()
        {
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null) return;
            System.Collections.IEnumerable list = GetField(zs, "m_locations") as System.Collections.IEnumerable;
            if (list == null) return;
            foreach (object o in list)
            {
                if (o == null) continue;
                string nm = GetField(o, "m_name") as string;
                // prefab 的本地化名：从已入表的预制查（Build 顺序保证 prefabs 已先入表）
                string prefabZh = null;
                string pref = GetField(o, "m_prefabName") as string;
                if (!string.IsNullOrEmpty(pref))
                {
                    // A location is named only when its prefab's normalized name matches an entry
                    // already added, which at this point can come only from the item scan.
                    prefabZh = Lookup(Norm(pref));
                }
                if (prefabZh == null)
                {
                    // Fallback: the Name property of the m_prefab object, tried when m_prefabName
                    // is empty or unmatched.
                    object prefabRef = GetField(o, "m_prefab");
                    string alt = prefabRef != null ? GetProp(prefabRef, "Name") as string : null;
                    if (!string.IsNullOrEmpty(alt)) prefabZh = Lookup(Norm(alt));
                }
                // Locations without an m_name or without a matched prefab name are skipped.
                if (string.IsNullOrEmpty(prefabZh) || string.IsNullOrEmpty(nm)) continue;
                Add(Norm(nm), prefabZh);
            }
        }

        private static string Lookup(string k)
        {
            string cn;
            // Expects a key already passed through Norm.
            return _map.TryGetValue(k, out cn) ? cn : null;
        }

        private static void Add(string key, string cn)
        {
            // First value wins, so a prefab name blocks a location or biome with the same
            // normalized key; empty keys from Norm are dropped.
            if (string.IsNullOrEmpty(key) || _map.ContainsKey(key)) return;
            _map[key] = cn;
        }

        // ---- API ----

        // 返回是否转换成功；按 Norm 后的键命中
        public static bool TryBridge(string text, out string cn)
        {
            cn = null;
            if (!Enabled) return false;
            EnsureBuilt();
            // Disabled or empty text returns false without a lookup; "Black_Forest" normalizes to
            // "blackforest" and hits the biome entry.
            return !string.IsNullOrEmpty(text) && _map.TryGetValue(Norm(text), out cn);
        }

        // 规范化：去空白/下划线/连字符并转小写
        private static string Norm(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Removes whitespace, underscores and hyphens: "Deep-North Ship" becomes
            // "deepnorthship".
            return System.Text.RegularExpressions.Regex.Replace(s, @"[\s_\-]", "").ToLowerInvariant();
        }

        // 本地化 token；未翻译（原样返回）时返回 null
        private static string LocalizeSafe(string tok)
        {
            try
            {
                if (Localization.instance == null) return null;
                string cn = Localization.instance.Localize(tok);
                // Localize returning the token unchanged counts as untranslated, so such tokens
                // never enter the table.
                return (cn == tok) ? null : cn;
            }
            catch { return null; }
        }

        // 通过反射读字段/属性，避免直接引用可能变动的游戏内部类型
        private static object GetField(object obj, string name)
        {
            if (obj == null) return null;
            // Looks the name up on the object's runtime type, public or not; a missing field or a
            // failed read gives null, which every caller treats as skip.
            FieldInfo f = obj.GetType().GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (f == null) return null;
            try { return f.GetValue(obj); } catch { return null; }
        }

        private static object GetProp(object obj, string name)
        {
            if (obj == null) return null;
            // Property counterpart of GetField, with the same null-on-failure rule.
            System.Reflection.PropertyInfo p = obj.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (p == null) return null;
            try { return p.GetValue(obj); } catch { return null; }
        }
    }
}
