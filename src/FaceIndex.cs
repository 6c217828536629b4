/*
 * Maps a face key plus an exact English string to the GUID of the first active dictionary that
 * lists that string under that face. EnsureBuilt rebuilds only when the dictionary count differs
 * from the count recorded at the last build. Rebuild fills fresh local containers and then swaps
 * their contents into the shared maps under one lock. Regex rules add face names to the face set
 * but no strings, so AllFaces can report faces that Lookup never resolves. Clear empties both maps
 * and forces the next EnsureBuilt to rebuild.
 */
using System;
using System.Collections.Generic;

// FaceIndex — 按 face 查 {英文 → GUID} 的索引。
//
//   - face 键名大小写不敏感，面内英文串按原样精确匹配。
//   - 数据来自各模组词典的 FacesByText 与正则规则的 Faces。

namespace ValheimCN
{
    internal static class FaceIndex
    {
        internal const string ApiPrefix = "api:";

        // 建图：face → (EN → GUID)。词典数变化时重建。
        private static readonly Dictionary<string, Dictionary<string, string>> _byFace =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        // 反向：face 键名集(便于枚举/调试)
        private static readonly HashSet<string> _faces =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Guards _byFace, _faces and the write of _builtForCount; Lookup, AllFaces, Summary,
        /// Rebuild and Clear all take it.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// -1 means never built or just cleared, so it can never equal a real list count, including
        /// zero.
        /// </summary>
        private static volatile int _builtForCount = -1;

        // ---- 诊断计数 ----
        public static long Hits;    // Lookup 命中次数
        /// <summary>
        /// Hits rises only when Lookup returns a GUID; Looks rises on every Lookup with non-empty
        /// arguments. Summary prints both.
        /// </summary>
        public static long Looks;   // Lookup 总次数

        /// 惰性建图：按词典数判变化.
        internal static void EnsureBuilt(IList<ModDictionary> dicts)
        {
            // A null list leaves the current index untouched, whereas Rebuild(null) empties it.
            if (dicts == null) return;
            // Only the list length is compared, so edits that keep the count the same, such as
            // toggling Active, are not picked up here; call Rebuild or Clear for those.
            if (dicts.Count == _builtForCount) return;
            Rebuild(dicts);
        }

        internal static void Rebuild(IList<ModDictionary> dicts)
        {
            // 构建写到本地容器, 再在锁内交换。
            var facesBuild = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var byFaceBuild = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            if (dicts != null)
            {
                for (int i = 0; i < dicts.Count; i++)
                {
                    ModDictionary d = dicts[i];
                    // Null and inactive dictionaries are skipped, so their strings neither appear
                    // nor block the same string in later dictionaries.
                    if (d == null || !d.Active) continue;

                    string guid = FirstGuid(d);
                    // A dictionary with no target GUID contributes nothing at all, not even its
                    // regex faces.
                    if (guid == null) continue;

                    if (d.FacesByText != null && d.FacesByText.Count > 0)
                    {
                        // A text key may list several faces; the same text is added under each of
                        // them with this dictionary's GUID.
                        foreach (KeyValuePair<string, string[]> kv in d.FacesByText)
                        {
                            string[] faces = kv.Value;
                            if (faces == null || faces.Length == 0) continue;
                            for (int k = 0; k < faces.Length; k++)
                                Add(byFaceBuild, facesBuild, faces[k], kv.Key, guid);
                        }
                    }

                    // 正则没有 exact-value → translation 的直达映射, 它的 faces 只计入 AllFaces(供上层判断用)。
                    List<RegexRule> rxs = d.GlobalRegexes;
                    if (rxs != null)
                        for (int r = 0; r < rxs.Count; r++)
                        {
                            string[] rf = rxs[r] != null ? rxs[r].Faces : null;
                            if (rf == null) continue;
                            for (int f = 0; f < rf.Length; f++)
                                if (!string.IsNullOrEmpty(rf[f])) facesBuild.Add(rf[f]);
                        }
                    rxs = d.LocalRegexes;
                    if (rxs != null)
                        for (int r = 0; r < rxs.Count; r++)
                        {
                            string[] rf = rxs[r] != null ? rxs[r].Faces : null;
                            if (rf == null) continue;
                            for (int f = 0; f < rf.Length; f++)
                                if (!string.IsNullOrEmpty(rf[f])) facesBuild.Add(rf[f]);
                        }
                }
            }
            // The maps are built outside the lock, so readers wait only for the copy. Each rebuild
            // installs new inner dictionaries and never edits them afterwards, which is what lets
            // Lookup use one after releasing the lock.
            lock (_lock)
            {
                _byFace.Clear();
                foreach (KeyValuePair<string, Dictionary<string, string>> kv in byFaceBuild) _byFace[kv.Key] = kv.Value;
                _faces.Clear();
                foreach (string f in facesBuild) _faces.Add(f);
                // Records the count this build was for; a null list records 0.
                _builtForCount = dicts != null ? dicts.Count : 0;
            }
        }

        private static void Add(Dictionary<string, Dictionary<string, string>> build, HashSet<string> faces,
                                string face, string text, string guid)
        {
            // Empty face or text is dropped and does not register the face either.
            if (string.IsNullOrEmpty(face) || string.IsNullOrEmpty(text)) return;
            faces.Add(face);
            Dictionary<string, string> d;
            if (!build.TryGetValue(face, out d))
            {
                // Face keys ignore case but text does not: "Tooltip" and "tooltip" share one inner
                // map, while "Sword" and "sword" are separate entries.
                d = new Dictionary<string, string>(StringComparer.Ordinal);
                build[face] = d;
            }
            // 第一优先先入为主
            if (!d.ContainsKey(text))
                d[text] = guid;
        }

        // ---- 查询 ----
        internal static string Lookup(string face, string text)
        {
            // Empty arguments return null without counting toward Looks.
            if (string.IsNullOrEmpty(face) || string.IsNullOrEmpty(text)) return null;
            Looks++;
            Dictionary<string, string> d;
            lock (_lock)
            {
                if (!_byFace.TryGetValue(face, out d)) return null;
            }
            // 精确匹配原串
            string hit;
            // Case-sensitive match on the whole string; no trimming or normalization is applied.
            if (d.TryGetValue(text, out hit)) { Hits++; return hit; }
            return null;
        }

        // ---- 诊断 / UI 摘要 ----
        internal static List<string> AllFaces()
        {
            // Returns a copy so callers can enumerate it while a rebuild runs.
            lock (_lock) { return new List<string>(_faces); }
        }

        // 返回"面 X 个 / 面内可查串 Y 条"供 UI 行展示
        internal static string Summary()
        {
            // entries sums the inner maps, so one string listed under two faces counts twice.
            int faces, entries;
            lock (_lock)
            {
                faces = _faces.Count;
                entries = 0;
                foreach (KeyValuePair<string, Dictionary<string, string>> kv in _byFace) entries += kv.Value.Count;
            }
            return "面 " + faces + " 个 / 面内可查串 " + entries + " 条（查 " + Looks + " / 命中 " + Hits + "）";
        }

        private static string FirstGuid(ModDictionary d)
        {
            if (!string.IsNullOrEmpty(d.TargetGuid)) return d.TargetGuid;
            // TargetGuid wins when set; otherwise only the first element of TargetGuids is used.
            if (d.TargetGuids != null && d.TargetGuids.Length > 0) return d.TargetGuids[0];
            return null;
        }

        internal static void Clear()
        {
            lock (_lock)
            {
                _byFace.Clear();
                _faces.Clear();
                // Resetting to -1 makes the next EnsureBuilt rebuild even for an empty list, since
                // 0 differs from -1.
                _builtForCount = -1;
            }
        }
    }
}
