/*
 * Installs Harmony prefixes that translate text just before it reaches two kinds of outlet: the
 * setter of UnityEngine.TextMesh.text for world-space text, and string-taking methods of the
 * game's MessageHud and UITooltip types. Each installer catches its own failures and reports zero,
 * so one missing target does not stop the others, and Apply logs and returns the sum. Both
 * prefixes build a "face" from the patched method, pass the text through
 * LocEngine.TranslateViaFaceTracked and SanitizeOutput, and hand strings whose outcome is "miss"
 * or "fallback" to StringCapturer before replacing the argument. Every prefix swallows its
 * exceptions, so the original method still runs.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimCN
{
    internal static class TextApiPatches
    {
        /// <summary>
        /// Returns how many methods were hooked; 0 is a normal result when neither target resolves.
        /// </summary>
        internal static int Apply(Harmony harmony)
        {
            int count = 0;
            count += PatchTextMesh(harmony);
            count += PatchGameUi(harmony);
            ValheimCNPlugin.Log("读端 hook 补全（world3d + game_ui）：新增 " + count + " 个拦截点。");
            return count;
        }

        private static int PatchTextMesh(Harmony harmony)
        {
            try
            {
                // AccessTools.PropertySetter yields the set_text method, or null when the property
                // or its setter is absent.
                MethodInfo setter = AccessTools.PropertySetter(typeof(TextMesh), "text");
                if (setter == null)
                {
                    ValheimCNPlugin.Warn("未能定位 UnityEngine.TextMesh.text 的赋值方法，3D 世界文字不会被汉化。");
                    return 0;
                }
                harmony.Patch(setter, prefix: new HarmonyMethod(typeof(TextApiPatches), nameof(World3DPrefix)));
                ValheimCNPlugin.Log("已拦截 UnityEngine.TextMesh.text 赋值（3D 世界文字出口）。");
                return 1;
            }
            catch (Exception ex)
            {
                ValheimCNPlugin.Warn("拦截 UnityEngine.TextMesh.text 失败：" + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Harmony fills __instance, the setter's own parameter (bound by its name, value) and
        /// __originalMethod; because value is by ref, reassigning it changes what the setter
        /// stores. A null instance or empty text leaves the assignment untouched, and on any
        /// exception value keeps whatever it held at that moment.
        /// </summary>
        private static void World3DPrefix(object __instance, ref string value, MethodBase __originalMethod)
        {
            try
            {
                if (__instance == null || string.IsNullOrEmpty(value))
                    return;
                // Owner is null when the instance is not a Component; the engine still receives
                // the call with a null owner.
                Component owner = __instance as Component;
                string outcome;
                string translated = LocEngine.SanitizeOutput(value,
                    LocEngine.TranslateViaFaceTracked(value, owner, FaceOf(__originalMethod), out outcome));
                // Only untranslated outcomes are captured; translated text is not recorded.
                if (outcome == "miss" || outcome == "fallback")
                    StringCapturer.Record(value, owner, outcome);
                value = translated;
            }
            catch (Exception)
            {
            }
        }

        private static int PatchGameUi(Harmony harmony)
        {
            // Each call returns its own overload count, so the sum can exceed five: for example,
            // two string overloads of ShowMessage and one for each other name gives 6.
            return PatchAllOverloads(harmony, "MessageHud", "ShowMessage")
                + PatchAllOverloads(harmony, "MessageHud", "MessageAll")
                + PatchAllOverloads(harmony, "MessageHud", "QueueUnlockMsg")
                + PatchAllOverloads(harmony, "MessageHud", "ShowBiomeFoundMsg")
                + PatchAllOverloads(harmony, "UITooltip", "Set");
        }

        private static int PatchAllOverloads(Harmony harmony, string typeName, string methodName)
        {
            int patched = 0;
            try
            {
                Type type = FindGameType(typeName);
                if (type == null)
                {
                    ValheimCNPlugin.Warn("未能解析游戏类型 " + typeName + "（" + methodName + " 不会被汉化）。");
                    return 0;
                }
                // DeclaredOnly leaves out inherited methods, while both instance and static
                // methods of any visibility are considered.
                const BindingFlags flags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static
                    | BindingFlags.Public | BindingFlags.NonPublic;
                foreach (MethodInfo method in type.GetMethods(flags))
                {
                    if (method.Name != methodName)
                        continue;
                    bool hasStringParam = false;
                    foreach (ParameterInfo parameter in method.GetParameters())
                    {
                        if (parameter.ParameterType == typeof(string))
                        {
                            hasStringParam = true;
                            break;
                        }
                    }
                    // Overloads with no string parameter are skipped, since ArgsPrefix can only
                    // rewrite strings.
                    if (!hasStringParam)
                        continue;
                    // A per-overload try lets the remaining overloads still be hooked when one
                    // patch throws.
                    try
                    {
                        harmony.Patch(method, prefix: new HarmonyMethod(typeof(TextApiPatches), nameof(ArgsPrefix)));
                        patched++;
                    }
                    catch (Exception ex)
                    {
                        ValheimCNPlugin.Warn("挂 " + typeName + "." + methodName + " 失败：" + ex.Message);
                    }
                }
                if (patched > 0)
                    ValheimCNPlugin.Log("已拦截 " + typeName + "." + methodName + "（" + patched + " 个重载）。");
            }
            catch (Exception ex)
            {
                ValheimCNPlugin.Warn("处理 " + typeName + "." + methodName + " 失败：" + ex.Message);
            }
            return patched;
        }

        /// <summary>
        /// Walks the arguments in order and translates only the first non-empty string, then stops;
        /// later strings are left as given. ObserveOutlet runs once per call even when no string is
        /// found. The replacement is written into __args, which Harmony passes on to the original
        /// method.
        /// </summary>
        internal static void ArgsPrefix(object __instance, object[] __args, MethodBase __originalMethod)
        {
            try
            {
                if (__args == null || __args.Length == 0)
                    return;
                Component owner = __instance as Component;
                string face = FaceOf(__originalMethod);
                LocEngine.ObserveOutlet(owner, face);
                for (int i = 0; i < __args.Length; i++)
                {
                    string text = __args[i] as string;
                    if (string.IsNullOrEmpty(text))
                        continue;
                    string outcome;
                    string translated = LocEngine.SanitizeOutput(text,
                        LocEngine.TranslateViaFaceTracked(text, owner, face, out outcome));
                    if (outcome == "miss" || outcome == "fallback")
                        StringCapturer.Record(text, owner, outcome);
                    // The argument slot is only replaced when translation changed the text.
                    if (translated != text)
                        __args[i] = translated;
                    break;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds the face from the declaring type's short name and the method name: a
        /// MessageHud.ShowMessage call gives FaceIndex.ApiPrefix + "MessageHud.ShowMessage", and
        /// the TextMesh setter gives FaceIndex.ApiPrefix + "TextMesh.set_text". Returns null when
        /// either is unavailable.
        /// </summary>
        internal static string FaceOf(MethodBase method)
        {
            if (method == null || method.DeclaringType == null)
                return null;
            string typeName = method.DeclaringType.Name;
            if (string.IsNullOrEmpty(typeName))
                return null;
            return FaceIndex.ApiPrefix + typeName + "." + method.Name;
        }

        private static Type FindGameType(string name)
        {
            return GameTypes.Find(name);
        }
    }
}
