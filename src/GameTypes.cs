/*
 * Resolves types by short name across loaded assemblies whose names start with "assembly_" or
 * contain "valheim", caching every result including null. Find first tries the name as given and
 * with a "Valheim." prefix in each such assembly. If that fails and the name has no '+', it scans
 * all types for a nested type with that simple name. Both scans return null when two different
 * types match, so ambiguous names resolve to nothing. FindQualified instead searches every loaded
 * assembly by full name, returns the first hit and does not cache.
 */
using System;
using System.Reflection;

namespace ValheimCN
{
    // 类型解析：优先按短名扫已加载程序集；常会 miss 的嵌套类型做一次全量短名匹配兜底。
    internal static class GameTypes
    {
        /// <summary>
        /// Null results are cached too, so a name that failed once stays null even if a matching
        /// assembly loads later.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, Type> _cache =
            new System.Collections.Generic.Dictionary<string, Type>(StringComparer.Ordinal);

        internal static Type Find(string shortName)
        {
            if (string.IsNullOrEmpty(shortName)) return null;
            Type cached;
            if (_cache.TryGetValue(shortName, out cached)) return cached;
            Type resolved = FindDirect(shortName);
            // A '+' means the caller already gave the nested form, which the direct lookup
            // handles; only bare names get the nested scan.
            if (resolved == null && shortName.IndexOf('+') < 0)
                resolved = FindNestedByShortName(shortName);
            _cache[shortName] = resolved;
            return resolved;
        }

        private static Type FindDirect(string shortName)
        {
            Type found = null;
            try
            {
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    string an = null;
                    // Assemblies whose name cannot be read are skipped.
                    try { an = asm.GetName().Name; } catch (Exception) { continue; }
                    if (!IsGameAssembly(an)) continue;
                    Type t = null;
                    try { t = asm.GetType(shortName, false); } catch (Exception) { }
                    if (t == null)
                    {
                        try { t = asm.GetType("Valheim." + shortName, false); } catch (Exception) { }
                    }
                    if (t == null) continue;
                    // The same type seen twice is fine; two different types named Foo in two game
                    // assemblies make the result null.
                    if (found != null && found != t) return null;
                    found = t;
                }
            }
            catch (Exception) { }
            return found;
        }

        private static Type FindNestedByShortName(string shortName)
        {
            Type found = null;
            try
            {
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    string an = null;
                    try { an = asm.GetName().Name; } catch (Exception) { continue; }
                    if (!IsGameAssembly(an)) continue;
                    Type[] all;
                    // If GetTypes throws, that whole assembly is skipped, including any of its
                    // types that did load.
                    try { all = asm.GetTypes(); } catch (Exception) { continue; }
                    for (int i = 0; i < all.Length; i++)
                    {
                        Type t = all[i];
                        // Type.Name of a nested type is just its simple name, so "Inner" matches
                        // Outer+Inner.
                        if (t == null || t.Name != shortName || !t.IsNested) continue;
                        if (found != null && found != t) return null;
                        found = t;
                    }
                }
            }
            catch (Exception) { }
            return found;
        }

        internal static Type FindQualified(string fullName)
        {
            if (string.IsNullOrEmpty(fullName)) return null;
            try
            {
                Assembly[] asms = AppDomain.CurrentDomain.GetAssemblies();
                for (int i = 0; i < asms.Length; i++)
                {
                    try
                    {
                        // No game-assembly filter here; the first assembly in load order that
                        // knows the full name wins.
                        Type t = asms[i].GetType(fullName, false);
                        if (t != null) return t;
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
            return null;
        }

        // 游戏域 = assembly_ 前缀或名中含 valheim 的程序集
        private static bool IsGameAssembly(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            // "assembly_valheim" passes on the prefix; "ValheimLib" passes on the substring,
            // ignoring case.
            if (name.StartsWith("assembly_", StringComparison.OrdinalIgnoreCase)) return true;
            return name.IndexOf("valheim", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
