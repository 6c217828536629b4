/*
 * Localizes the ConfigurationManager settings panel by finding its types by name through
 * reflection and patching them with Harmony. Install looks up SettingEntryBase and the drawer
 * types and caches three property getters. It then attaches postfixes to the name, category and
 * description getters, and a prefix, postfix and finalizer chain around value drawing.
 * TryLateInstall keeps calling Install until the DispName patch lands. The getter postfixes
 * translate through LocEngine, keyed by the owning plugin's GUID and, where CmStaticLocalizer
 * supplies the untranslated section and name, by cfg path. Value text depends on shared static
 * state: drawing prefixes record a GUID in _currentGuid, ValuePostfix reads it, and finalizers
 * clear it.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ValheimCN;

/// <summary>
/// ConfigurationManager 设置面板汉化挂载。插件被 ConfigurationManager 收集时，其 ConfigFile 上会出现
/// 一条 SettingEntryBase 类型的条目，字段 DispName 是 ConfigurationManager 的 UI 直接显示的那串字符
/// （形如「！条目键名」）。靠 *.cfg 注释走的翻译路子够不着它 —— 注释根本到不了那里。
/// 这里挂一道 Harmony 后置钩子在 get_DispName 返回前把它本地化。
///
/// 零硬依赖：ConfigurationManager 可能被服主换版本或者压根没装。运行期按名字反射拿到它的类型、
/// 属性和绘制器 —— 版本对不上只会少翻译，绝不会炸游戏。
/// </summary>
internal static class ConfigManagerPatches
{
    /// <summary>
    /// Set only after the get_DispName patch succeeds. It stops both Install and TryLateInstall, so
    /// CmStaticLocalizer.Install runs after one successful install.
    /// </summary>
    private static bool _applied;

    /// <summary>
    /// Filled on each Install attempt by GetProperty, which gives null when a property is missing.
    /// GuidOf and the postfixes check for null and then skip that lookup.
    /// </summary>
    private static PropertyInfo? _pluginInfoGetter;
    private static PropertyInfo? _categoryGetter;
    private static PropertyInfo? _dispNameGetter;

    // 插件有可能被 ConfigurationManager 收集得比本插件晚（目录顺序不定），Awake 那一次拿不到它的类型。
    // 之后每隔几秒补挂一次，免去「换个布局顺序就全军覆没」的隐藏条件。
    private static float _nextInstallTry;
    /// <summary>
    /// Counts the Install attempts made by TryLateInstall, including ones that find nothing to
    /// patch.
    /// </summary>
    private static int _installTries;

    internal static bool Applied => _applied;

    /// <summary>
    /// Polled repeatedly. It makes at most 30 attempts, each at least 2 seconds of real time after
    /// the previous one, so it stops after about a minute. Example: a call at t=10.5 runs Install
    /// and blocks further calls until t=12.5.
    /// </summary>
    internal static void TryLateInstall()
    {
        if (_applied)
        {
            return;
        }

        if (_installTries >= 30)
        {
            return;
        }

        float now = Time.realtimeSinceStartup;
        if (now < _nextInstallTry)
        {
            return;
        }

        _nextInstallTry = now + 2f;
        _installTries++;
        Install(ValheimCNPlugin.HarmonyInstance);
    }

    /// <summary>
    /// Safe to call more than once, because it returns at once after a successful install. Any
    /// exception is reported as a warning and leaves _applied false, so a later call can try again.
    /// </summary>
    internal static void Install(Harmony? harmony)
    {
        if (_applied || harmony is null)
        {
            return;
        }

        try
        {
            // When ConfigurationManager is absent or not loaded yet, this returns without patching
            // anything, and TryLateInstall retries later.
            Type? settingEntryBase = AccessTools.TypeByName("ConfigurationManager.SettingEntryBase");
            if (settingEntryBase is null)
            {
                return;
            }

            Type? settingFieldDrawer = AccessTools.TypeByName("ConfigurationManager.SettingFieldDrawer");
            Type? cmType = AccessTools.TypeByName("ConfigurationManager.ConfigurationManager");

            _pluginInfoGetter = settingEntryBase.GetProperty("PluginInfo", BindingFlags.Instance | BindingFlags.Public);
            _categoryGetter = settingEntryBase.GetProperty("Category", BindingFlags.Instance | BindingFlags.Public);
            _dispNameGetter = settingEntryBase.GetProperty("DispName", BindingFlags.Instance | BindingFlags.Public);

            // 条目名 / 分组标题 / 悬停提示：UI 文字全走这几个 getter 绘制，改返回值就等于改了显示面。
            // 这几条是核心，必须成功；DispName 失败就是没挂上，下面依据它的结果决定是否重试。
            bool dispNamePatched = Patch(harmony, AccessTools.Method(settingEntryBase, "get_DispName"),
                null, nameof(DispNamePostfix));
            Patch(harmony, AccessTools.Method(settingEntryBase, "get_Category"),
                null, nameof(CategoryPostfix));
            Patch(harmony, AccessTools.Method(settingEntryBase, "get_Description"),
                null, nameof(DescriptionPostfix));

            // 条目值文本：ObjectToGuiContent 拿不到条目本身，先在绘制入口记下条目所属插件，
            // 再在值文本的后置钩子里按 (guid, 值) 查词典。
            if (settingFieldDrawer is not null)
            {
                // Whether the value-drawing scope got a context prefix and clearing finalizer. If
                // not, DrawSingleSetting is patched below instead.
                bool scoped = Patch(harmony, AccessTools.Method(settingFieldDrawer, "DrawSettingValue"),
                    nameof(ContextPrefix), null, nameof(ValueScopeFinalizer));
                // DrawComboboxField is patched twice. The first call records the GUID context. The
                // second sets SuppressImgui, and its finalizer clears both the flag and the GUID
                // when the combobox draw ends, even if it throws.
                Patch(harmony, AccessTools.Method(settingFieldDrawer, "DrawComboboxField"),
                    nameof(ContextPrefix), null);
                Patch(harmony, AccessTools.Method(settingFieldDrawer, "DrawComboboxField"),
                    nameof(ComboboxSuppressPrefix), null, nameof(ComboboxSuppressFinalizer));
                Patch(harmony, AccessTools.Method(settingFieldDrawer, "ObjectToGuiContent"),
                    null, nameof(ValuePostfix));
                // DrawSettingValue 挂不上时，退而在 DrawSingleSetting 上记上下文。
                if (!scoped && cmType is not null)
                {
                    Patch(harmony, AccessTools.Method(cmType, "DrawSingleSetting"),
                        nameof(ContextPrefix), null, nameof(ValueScopeFinalizer));
                }
            }

            // Only the DispName patch decides success. Category, description and value patches may
            // already be in place while _applied stays false.
            if (!dispNamePatched)
            {
                return;
            }

            _applied = true;
            // Runs once, after the core getter patch is confirmed.
            CmStaticLocalizer.Install(harmony);
            ValheimCNPlugin.Log("已挂载配置界面汉化补丁（条目名 / 分组标题 / 悬停提示；下拉框值不翻）。");
        }
        catch (Exception e)
        {
            ValheimCNPlugin.Warn("配置界面补丁挂载失败：" + e.Message);
        }
    }

    /// <summary>
    /// Resolves the named hook methods on this class and applies them to target. It returns false
    /// when target is null, when none of the named hooks exist, or when Harmony throws. Only the
    /// exception case logs a warning.
    /// </summary>
    private static bool Patch(Harmony harmony, MethodBase? target, string? prefix, string? postfix, string? finalizer = null)
    {
        if (target is null)
        {
            return false;
        }

        try
        {
            MethodInfo? prefixMethod = prefix is null ? null : AccessTools.Method(typeof(ConfigManagerPatches), prefix);
            MethodInfo? postfixMethod = postfix is null ? null : AccessTools.Method(typeof(ConfigManagerPatches), postfix);
            MethodInfo? finalizerMethod = finalizer is null ? null : AccessTools.Method(typeof(ConfigManagerPatches), finalizer);
            if (prefixMethod is null && postfixMethod is null && finalizerMethod is null)
            {
                return false;
            }

            harmony.Patch(
                target,
                prefix: prefixMethod is null ? null : new HarmonyMethod(prefixMethod),
                postfix: postfixMethod is null ? null : new HarmonyMethod(postfixMethod),
                transpiler: null,
                finalizer: finalizerMethod is null ? null : new HarmonyMethod(finalizerMethod));
            return true;
        }
        catch (Exception e)
        {
            ValheimCNPlugin.Warn("配置界面补丁跳过 " + target.Name + "：" + e.Message);
            return false;
        }
    }

    // ------------------------------------------------------------------
    // 钩子
    // ------------------------------------------------------------------

    private static void DispNamePostfix(object __instance, ref string __result)
    {
        // 已落定且结果已是中文时不再处理：get_DispName 会被界面反复取值。
        bool settled = CmStaticLocalizer.IsSettled(__instance);
        // While CmStaticLocalizer reads the entry's own name, or once settled and already showing
        // CJK text, the string is left as is, which also avoids costly lookups every frame.
        if (CmStaticLocalizer.ReadingOriginal || settled && HasCjk(__result))
        {
            return;
        }

        // Nothing to translate for a null or empty name; this also keeps __result[0] below in
        // range.
        if (string.IsNullOrEmpty(__result))
        {
            return;
        }

        // Example: "!Enabled" gives body "Enabled". If body translates to cn, the result becomes
        // "!" + cn, so the leading mark survives.
        bool hasBang = __result[0] == '!';
        string body = hasBang ? __result.Substring(1) : __result;
        string? guid = GuidOf(__instance);
        // 按 cfg 三段式精确判：分组名 == 条目名属常态，整串字典会把分组的译文误配给同名的
        // 条目键名；先试三段式，未收录再退整串查。
        string? section = _categoryGetter is not null ? CmStaticLocalizer.Original(_categoryGetter.GetMethod!, __instance) : null;
        // The path lookup uses the original, untranslated section from the Category getter, so it
        // matches cfg keys even after CategoryPostfix has rewritten the category.
        string? cn = LocEngine.ConfigNameAtPath(guid, section, body)
                     ?? LocEngine.ConfigName(guid, body);
        // 已落定但仍未收录：按条目缓存的探测结果兜底，免得每帧重复探测。
        if (string.IsNullOrEmpty(cn) & settled)
        {
            // Only settled entries use the per-entry probe cache. Unsettled ones keep retrying the
            // dictionary lookups.
            cn = ProbeCached(__instance, body);
        }

        if (!string.IsNullOrEmpty(cn))
        {
            __result = hasBang ? "!" + cn : cn;
        }
    }

    /// <summary>
    /// Returns true as soon as any character is CJK-like. Null or empty input returns false.
    /// </summary>
    private static bool HasCjk(string? s)
    {
        if (string.IsNullOrEmpty(s))
        {
            return false;
        }

        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            // The ranges are U+2E80 to U+9FFF (CJK radicals, kana and unified ideographs), U+F900
            // to U+FAFF (compatibility ideographs) and U+FF01 to U+FF60 (fullwidth forms).
            if (c is >= (char)0x2e80 and <= (char)0x9fff or >= (char)0xf900 and <= (char)0xfaff
                or >= (char)0xff01 and <= (char)0xff60)
            {
                return true;
            }
        }

        return false;
    }

    // 记忆绑在条目对象自身：条目常驻，无清理可做；ConfigFile 重建出新对象则自然换挡。
    private static readonly ConditionalWeakTable<object, ProbeCacheEntry> ProbeCache = new();

    /// <summary>
    /// Remembers one probe result per entry object, together with the cfg epoch and body it was
    /// computed for.
    /// </summary>
    private sealed class ProbeCacheEntry
    {
        public int Epoch = -1;

        public string? Body;

        public string? Cn;
    }

    private static string? ProbeCached(object entry, string body)
    {
        ProbeCacheEntry c = ProbeCache.GetOrCreateValue(entry);
        // Probes again only when LocEngine.CfgEpoch has changed or the body text differs. A null
        // result is cached as well, so a failed probe is not repeated every frame.
        if (c.Epoch != LocEngine.CfgEpoch || !string.Equals(c.Body, body, StringComparison.Ordinal))
        {
            c.Epoch = LocEngine.CfgEpoch;
            c.Body = body;
            c.Cn = LocEngine.ProbeUnattributedForCm(body);
        }

        return c.Cn;
    }

    /// <summary>
    /// Unlike DispNamePostfix, a settled entry is skipped even when its category is not CJK.
    /// </summary>
    private static void CategoryPostfix(object __instance, ref string __result)
    {
        // 落定后不再处理。
        if (CmStaticLocalizer.ReadingOriginal || CmStaticLocalizer.IsSettled(__instance))
        {
            return;
        }

        if (string.IsNullOrEmpty(__result))
        {
            return;
        }

        // The category is translated as a whole string, keyed by GUID, with no path form.
        string? cn = LocEngine.ConfigSection(GuidOf(__instance), __result);
        if (!string.IsNullOrEmpty(cn))
        {
            __result = cn;
        }
    }

    private static void DescriptionPostfix(object __instance, ref string __result)
    {
        // 已落定不再重试。
        if (CmStaticLocalizer.ReadingOriginal || CmStaticLocalizer.IsSettled(__instance))
        {
            return;
        }

        if (string.IsNullOrEmpty(__result))
        {
            return;
        }

        string? guid = GuidOf(__instance);
        // 三段式：按 (分组, 条目名) 精确查，未收录再退整串描述查。
        string? section = _categoryGetter is not null ? CmStaticLocalizer.Original(_categoryGetter.GetMethod!, __instance) : null;
        // Section and name are read untranslated, so the path lookup starts from the English keys.
        string? dispName = _dispNameGetter is not null ? CmStaticLocalizer.Original(_dispNameGetter.GetMethod!, __instance) : null;
        // The path lookup uses the untranslated section and name. If nothing is found, the
        // description text itself is looked up.
        string? cn = LocEngine.ConfigDescriptionAtPath(guid, section, dispName)
                     ?? LocEngine.ConfigDescription(guid, __result);
        if (!string.IsNullOrEmpty(cn))
        {
            __result = cn;
        }

        // Runs whether or not a translation was found, so every description that reaches here
        // passes through BilingualizeDescription.
        __result = LocEngine.BilingualizeDescription(guid, __result);
    }

    // —— 条目值的上下文 ——
    // ObjectToGuiContent 拿不到 SettingEntryBase 参数，值文本本身歧义太大不能裸白名单。先记下
    // 渲染实例的 PluginInfo.GUID，按 (guid, 值) 精确查词典。
    private static string? _currentGuid;

    /// <summary>
    /// Exposes the GUID of the plugin whose setting is being drawn. It is null outside a drawing
    /// scope.
    /// </summary>
    internal static string? CurrentGuid => _currentGuid;

    /// <summary>
    /// 正在绘制下拉框时为 true。
    /// </summary>
    internal static bool SuppressImgui;

    /// <summary>
    /// __0 is the first argument of the patched draw method and is taken to be the setting entry. A
    /// null argument clears the context.
    /// </summary>
    private static void ContextPrefix(object? __0)
    {
        _currentGuid = __0 is null ? null : GuidOf(__0);
    }

    private static void ComboboxSuppressPrefix()
    {
        SuppressImgui = true;
    }

    /// <summary>
    /// A finalizer runs even when DrawComboboxField throws, so the flag and context cannot stay set
    /// after an error.
    /// </summary>
    private static void ComboboxSuppressFinalizer()
    {
        SuppressImgui = false;
        _currentGuid = null;
    }

    // 只在渲染外框上清上下文。
    private static void ValueScopeFinalizer()
    {
        _currentGuid = null;
    }

    /// <summary>
    /// Translates only while a drawing scope has set _currentGuid, so the same value text elsewhere
    /// in the UI is left unchanged.
    /// </summary>
    private static void ValuePostfix(object __0, ref GUIContent? __result)
    {
        if (__result is null || string.IsNullOrEmpty(_currentGuid))
        {
            return;
        }

        string text = __result.text;
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        string? cn = LocEngine.ConfigValue(_currentGuid, text);
        // 枚举值的显示文本未收录时，再按枚举名查一次。
        if (cn is null && __0 is System.Enum)
        {
            // Example: if the display text of an enum value is not in the dictionary, its enum
            // name from ToString is looked up under the same GUID.
            cn = LocEngine.ConfigValue(_currentGuid, __0.ToString());
        }

        if (!string.IsNullOrEmpty(cn))
        {
            __result.text = cn;
        }
    }

    /// <summary>
    /// Reads PluginInfo through the cached getter. It returns null when the getter is missing, the
    /// value is not a BepInPlugin, or reflection throws.
    /// </summary>
    private static string? GuidOf(object? entry)
    {
        if (entry is null || _pluginInfoGetter is null)
        {
            return null;
        }

        try
        {
            BepInPlugin? plugin = _pluginInfoGetter.GetValue(entry, null) as BepInPlugin;
            return plugin is null ? null : plugin.GUID;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
