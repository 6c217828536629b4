/*
 * Adds output hooks at run time for methods that dictionary faces declare in the "api" form.
 * Install stores the Harmony instance. After that, Tick calls Run at most every 5 seconds. Run
 * reads FaceIndex.AllFaces, splits each api face into type and method, and drops faces that are
 * built in or unsafe by name. It then resolves the type and attaches TextApiPatches.ArgsPrefix to
 * each overload that takes a string. The Done set makes each face finish processing once.
 * _installed counts faces, not overloads, and stops all work at 48. Tick does nothing until
 * Install has received a non-null Harmony.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimCN;

/// <summary>
/// 面板驱动：按词典 faces 声明补挂**出口 hook**。
///
/// 词典每条记录登记了外文所在的构造位置（face）。启动时已知出口静态装好；
/// 其余以「api:类型.方法」声明的出口在这里按声明补挂。
///
/// 安全约束：
/// ① 只补请求方法名带 set_/Set/Show/Write 等输出风格的成员，deny 列入配置路径与解析路径；
/// ② 编译器生成名一律跳过；③ 上限 48。
/// </summary>
internal static class FaceHookInstaller
{
    /// <summary>登记 Harmony，供后续补挂沿用。</summary>
    internal static void Install(Harmony? harmony) => _harmony = harmony;

    /// <summary>
    /// Stays null until Install receives one. Until then Tick returns at once.
    /// </summary>
    private static Harmony? _harmony;

    // 每 5 s 检查一次。
    private static float _next;
    /// <summary>
    /// Measured in real time (Time.realtimeSinceStartup), so scans continue at the same pace while
    /// game time is slowed or paused.
    /// </summary>
    private const float Gap = 5f;
    private const int MaxExtra = 48;

    /// <summary>
    /// Faces already dealt with, whether patched, skipped or given up on. Matching ignores case, so
    /// faces differing only in case are handled once.
    /// </summary>
    private static readonly HashSet<string> Done =
        new(StringComparer.OrdinalIgnoreCase);

    // 类型解析失败的面计数：连续失败后放弃，不再重试。
    private static readonly Dictionary<string, int> _resolveTries = new(StringComparer.Ordinal);

    /// <summary>
    /// Counts faces that got at least one overload patched, not the number of overloads.
    /// </summary>
    private static int _installed;
    private static bool _logged;

    // 启动时已静态装好的出口，不再补挂。
    private static readonly string[] BuiltinFaces = new[]
    {
        "Text.set_text",
        "TMP_Text.set_text",
        "TextMesh.set_text",
        "MessageHud.ShowMessage",
        "MessageHud.MessageAll",
        "MessageHud.QueueUnlockMsg",
        "MessageHud.ShowBiomeFoundMsg",
        "UITooltip.Set",
    };

    #region 结构性剔除
    // 名字片段（OrdinalIgnoreCase 包含比较）：配置路径与解析路径上的成员不补挂。
    private static readonly string[] DenyFragments = new[]
    {
        ".ctor", "Config", ".Bind", "Prefab", "Command", "Parse", "Load", "Save",
        "Register", "RPC", "net_", "TryGet", "TrySet",
    };

    // 输出风格的方法名前缀。
    private static readonly string[] AllowPrefixes = new[]
    {
        "set_", "Set", "Show", "Add", "Append", "WriteLine", "Write", "Print",
        "Display", "Draw", "Update", "Message",
    };
    #endregion

    /// <summary>
    /// Every exception from Run is caught here and recorded through LocEngine.NoteSilent, so a bad
    /// face cannot break the caller's update loop.
    /// </summary>
    internal static void Tick()
    {
        if (_harmony is null)
        {
            return;
        }

        float now = Time.realtimeSinceStartup;
        if (now < _next)
        {
            return;
        }

        _next = now + Gap;
        try
        {
            Run();
        }
        catch (Exception)
        {
            LocEngine.NoteSilent("FaceHookInstaller.Tick");
        }
    }

    /// <summary>
    /// The deny list is checked first, as a case-insensitive substring of "Type.Method". Example:
    /// "Player.SetConfigValue" is rejected by "Config" even though "Set" is an allowed prefix. The
    /// allow prefixes are compared case-sensitively against the method name only.
    /// </summary>
    private static bool IsSafeFace(string typeName, string methodName)
    {
        if (string.IsNullOrEmpty(typeName) || string.IsNullOrEmpty(methodName))
        {
            return false;
        }

        if (methodName[0] == '<')
        {
            return false; // 编译器生成：iterator / lambda 装了要么不生效要么炸运行时
        }

        // Joining the type name means a deny fragment in the type, such as a type named with
        // "Config", rejects all of its methods.
        string whole = typeName + "." + methodName;
       for (int i = 0; i < DenyFragments.Length; i++)
        {
            if (whole.IndexOf(DenyFragments[i], StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return false;
            }
        }

        for (int i = 0; i < AllowPrefixes.Length; i++)
        {
            if (methodName.StartsWith(AllowPrefixes[i], StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Faces later in the list wait for a later tick only when resolution fails. The loop also
    /// stops as soon as the cap is reached.
    /// </summary>
    private static void Run()
    {
        if (_installed >= MaxExtra)
        {
            return;
        }

        List<string> faces = FaceIndex.AllFaces();
        if (faces.Count == 0)
        {
            return;
        }

        for (int i = 0; i < faces.Count && _installed < MaxExtra; i++)
        {
            string face = faces[i];
            if (string.IsNullOrEmpty(face) || Done.Contains(face))
            {
                continue;
            }

            if (!face.StartsWith(FaceIndex.ApiPrefix, StringComparison.Ordinal))
            {
                continue; // 非 api 类别没有类型面可装
            }

            string rest = face.Substring(FaceIndex.ApiPrefix.Length);
            // The split happens at the last dot, so nested or namespaced names stay in the type.
            // Example: rest "A.B.Show" gives type "A.B" and method "Show". A missing dot, a
            // leading dot or a trailing dot marks the face done.
            int dot = rest.LastIndexOf('.');
            if (dot <= 0 || dot >= rest.Length - 1)
            {
                Done.Add(face);
                continue;
            }
            string typeName = rest.Substring(0, dot);
            string methodName = rest.Substring(dot + 1);

            // Faces already hooked at startup are marked done without being patched again.
            if (IsBuiltin(typeName, methodName))
            {
                Done.Add(face); // 已静态装好
                continue;
            }

            if (!IsSafeFace(typeName, methodName))
            {
                Done.Add(face); // 入表前就不安全，不碰
                continue;
            }

            Type? t = ResolveUniqueType(typeName);
            if (t is null)
            {
                // 解析不到或歧义：计数封顶后放弃。
                _resolveTries.TryGetValue(face, out int tries);
                // Failures are counted per face. Attempts return 0 and 1 and record a retry; the
                // third failed attempt, at least 10 seconds after the first, marks the face done.
                if (tries >= 2)
                {
                    Done.Add(face);
                    if (ValheimCNPlugin.CfgVerbose is not null && ValheimCNPlugin.CfgVerbose.Value)
                    {
                        ValheimCNPlugin.Log($"[面驱动] 放弃解析 {face}（类型 {typeName} 解析不到或歧义，已标记不再重试）。");
                    }
                }
                else
                {
                    _resolveTries[face] = tries + 1;
                }
                continue;
            }

            // Marked done before patching, so a face whose overloads all fail to patch is not
            // tried again.
            Done.Add(face);
            int n = PatchStringOverloads(_harmony, t, methodName);
            if (n > 0)
            {
                _installed++;
                ValheimCNPlugin.Log($"[面驱动] 按词典声明补挂出口 {face}（{n} 个重载）。");
            }

        }

        // Logs once, with the count as it stands on the first pass that installs anything.
        if (!_logged && _installed > 0)
        {
            _logged = true;
            ValheimCNPlugin.Log($"[面驱动] 已按词典 faces 补挂 {_installed} 个出口 hook。");
        }
    }

    /// <summary>
    /// The comparison ignores case, like the Done set.
    /// </summary>
    private static bool IsBuiltin(string typeName, string methodName)
    {
        string whole = typeName + "." + methodName;
        for (int i = 0; i < BuiltinFaces.Length; i++)
        {
            if (string.Equals(BuiltinFaces[i], whole, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// 词典 face 类型名 → 程序集内唯一类型。
    /// 先按原名及 Valheim. 前缀查各程序集，查不到再按简名跨程序集找唯一匹配；有歧义则返回 null。
    /// </summary>
    private static Type? ResolveUniqueType(string shortName)
    {
        if (string.IsNullOrEmpty(shortName))
        {
            return null;
        }

        // First pass: exact name, then the name with a "Valheim." prefix, in each assembly. If two
        // assemblies give different types, it returns null right away without trying the wider
        // search.
        Type? byShort = null;
        Assembly[] asms = AppDomain.CurrentDomain.GetAssemblies();
        for (int i = 0; i < asms.Length; i++)
        {
            Type? t = null;
            try
            {
                t = asms[i].GetType(shortName, throwOnError: false);
            }
            catch (Exception)
            {
                continue;
            }

            if (t is null)
            {
                try
                {
                    t = asms[i].GetType("Valheim." + shortName, throwOnError: false);
                }
                catch (Exception)
                {
                }
            }

            if (t is null)
            {
                continue;
            }

            if (byShort is not null && byShort != t)
            {
                return null; // 多程序集撞名：不猜
            }

            byShort = t;
        }

        if (byShort is not null)
        {
            return byShort;
        }

        // Second pass: matches the simple Type.Name across all loaded types. A dotted name never
        // equals a simple Name, so namespaced faces only resolve in the first pass.
        Type? wide = null;
        for (int i = 0; i < asms.Length; i++)
        {
            Type[] ts;
            try
            {
                // Assemblies whose types cannot be listed are skipped instead of stopping the
                // search.
                ts = asms[i].GetTypes();
            }
            catch (Exception)
            {
                continue;
            }

            for (int j = 0; j < ts.Length; j++)
            {
                if (!string.Equals(ts[j].Name, shortName, StringComparison.Ordinal))
                {
                    continue;
                }

                // A second, different type with the same simple name makes the name ambiguous, and
                // null is returned.
                if (wide is not null && wide != ts[j])
                {
                    return null;
                }

                wide = ts[j];
            }
        }

        return wide;
    }

    /// <summary>
    /// 只给声明类型里带 string 参数的同名重载补挂一个前缀。
    /// </summary>
    private static int PatchStringOverloads(Harmony harmony, Type t, string methodName)
    {
        int n = 0;
        try
        {
            // DeclaredOnly leaves out inherited overloads, so only methods declared on the
            // resolved type itself are patched.
            MethodInfo[] ms = t.GetMethods(BindingFlags.Instance | BindingFlags.Static |
                                           BindingFlags.Public | BindingFlags.NonPublic |
                                           BindingFlags.DeclaredOnly);
            MethodInfo? pfx = typeof(TextApiPatches)
                .GetMethod(nameof(TextApiPatches.ArgsPrefix),
                           BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            // Without the shared prefix nothing can be patched, and the caller counts this as zero
            // overloads.
            if (pfx is null)
            {
                return 0;
            }
            // An overload qualifies when any of its parameters is exactly string. Other parameter
            // types, including string arrays or by-ref strings, do not count.
            for (int i = 0; i < ms.Length; i++)
            {
                MethodInfo m = ms[i];
                if (m.Name != methodName)
                {
                    continue;
                }
                bool hasStr = false;
                ParameterInfo[] ps = m.GetParameters();
                for (int j = 0; j < ps.Length; j++)
                {
                    if (ps[j].ParameterType == typeof(string))
                    {
                        hasStr = true;
                        break;
                    }
                }
                if (!hasStr)
                {
                    continue;
                }
                try
                {
                    // A failure on one overload is ignored and only the successful ones are
                    // counted.
                    harmony.Patch(m, prefix: new HarmonyMethod(pfx));
                    n++;
                }
                catch (Exception)
                {
                }
            }
        }
        catch (Exception)
        {
        }
        // Returns the number of overloads patched. Zero means the face is done but is not counted
        // toward MaxExtra.
        return n;
    }
}
