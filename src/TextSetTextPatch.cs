/*
 * Hooks the text setters of uGUI Text and TextMeshPro TMP_Text, the TMP_Text.SetText overloads
 * taking a string or a StringBuilder, and the options setters of both dropdown types, translating
 * text before it is stored. A per-component cache keeps the last original string and its
 * translation, so assigning the same string to the same component again skips the translation
 * engine, the outlet report and the capture. String prefixes report the outlet face, translate
 * with LocEngine, capture misses and then update the cache; dropdown options instead go through
 * TranslateGlobalOnly without owner or face. All prefixes swallow exceptions, so the original
 * setter always runs.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace ValheimCN
{
    internal static class TextSetTextPatch
    {
        /// <summary>
        /// Maps each option type to its "text" property, computed once per type; a null result is
        /// cached too, so types without that property are skipped without a repeat lookup.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, PropertyInfo> OptionTextProp =
            new ConcurrentDictionary<Type, PropertyInfo>();

        /// <summary>
        /// Keys are the component objects themselves and the table does not keep them alive, so
        /// entries disappear with their components; the field is not readonly so ClearLastTextCache
        /// can swap in an empty table.
        /// </summary>
        private static ConditionalWeakTable<object, LastText> LastTextCache =
            new ConditionalWeakTable<object, LastText>();

        /// <summary>
        /// One remembered pair per component: the string last assigned and what it was turned into.
        /// </summary>
        private sealed class LastText
        {
            public string Original;
            public string Translated;
        }

        internal static int Apply(Harmony harmony)
        {
            // With every target found the total is 8: one each for the two text setters, up to
            // four SetText overloads, and one for each dropdown.
            return Patch(harmony, typeof(UnityEngine.UI.Text), "UnityEngine.UI.Text")
                + Patch(harmony, typeof(TMPro.TMP_Text), "TMPro.TMP_Text")
                + PatchSetText(harmony, typeof(TMPro.TMP_Text))
                + PatchDropdown(harmony, typeof(UnityEngine.UI.Dropdown), "UnityEngine.UI.Dropdown")
                + PatchDropdown(harmony, typeof(TMPro.TMP_Dropdown), "TMPro.TMP_Dropdown");
        }

        private static int PatchDropdown(Harmony harmony, Type owner, string display)
        {
            try
            {
                MethodInfo setter = AccessTools.PropertySetter(owner, "options");
                if (setter == null)
                {
                    ValheimCNPlugin.Warn("未能定位 " + display + ".options 的赋值方法，该下拉框选项不会被汉化。");
                    return 0;
                }
                harmony.Patch(setter, prefix: new HarmonyMethod(typeof(TextSetTextPatch), nameof(OptionsPrefix)));
                ValheimCNPlugin.Log("已拦截 " + display + ".options 赋值（含其 AddOptions 路径）。");
                return 1;
            }
            catch (Exception ex)
            {
                ValheimCNPlugin.Warn("拦截 " + display + ".options 失败：" + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Value is the list passed to the options setter; its items are translated in place
        /// through their text property, so the list object itself is left unchanged. Resolving the
        /// property by reflection lets Dropdown and TMP_Dropdown option types share this code.
        /// </summary>
        private static void OptionsPrefix(object value)
        {
            try
            {
                IEnumerable options = value as IEnumerable;
                if (options == null)
                    return;
                foreach (object option in options)
                {
                    if (option == null)
                        continue;
                    PropertyInfo textProp = OptionTextProp.GetOrAdd(option.GetType(), type =>
                    {
                        try
                        {
                            return AccessTools.Property(type, "text");
                        }
                        catch
                        {
                            return null;
                        }
                    });
                    // The property must be both readable and writable, because the translated text
                    // is written back into the same option.
                    if (textProp == null || !textProp.CanRead || !textProp.CanWrite)
                        continue;
                    string text = textProp.GetValue(option, null) as string;
                    if (string.IsNullOrEmpty(text))
                        continue;
                    string translated = LocEngine.SanitizeOutput(text, LocEngine.TranslateGlobalOnly(text));
                    // Empty or unchanged results are captured with no owner and no outcome; any
                    // other result replaces the option's text.
                    if (string.IsNullOrEmpty(translated) || translated == text)
                        StringCapturer.Record(text, null);
                    else
                        textProp.SetValue(option, translated, null);
                }
            }
            catch (Exception)
            {
            }
        }

        private static int Patch(Harmony harmony, Type owner, string display)
        {
            try
            {
                MethodInfo setter = AccessTools.PropertySetter(owner, "text");
                if (setter == null)
                {
                    ValheimCNPlugin.Warn("未能定位 " + display + ".text 的赋值方法，该类型文本不会被汉化。");
                    return 0;
                }
                harmony.Patch(setter, prefix: new HarmonyMethod(typeof(TextSetTextPatch), nameof(Prefix)));
                ValheimCNPlugin.Log("已拦截 " + display + ".text 赋值。");
                return 1;
            }
            catch (Exception ex)
            {
                ValheimCNPlugin.Warn("拦截 " + display + ".text 失败：" + ex.Message);
                return 0;
            }
        }

        private static int PatchSetText(Harmony harmony, Type owner)
        {
            int patched = 0;
            // Each signature is looked up exactly, so an overload that does not exist only logs a
            // warning while the others are still patched.
            Type[][] overloads =
            {
                new[] { typeof(string) },
                new[] { typeof(string), typeof(bool) },
                new[] { typeof(string), typeof(bool), typeof(bool) }
            };
            foreach (Type[] signature in overloads)
            {
                try
                {
                    MethodInfo method = AccessTools.Method(owner, "SetText", signature);
                    if (method == null)
                    {
                        ValheimCNPlugin.Warn("未能定位 TMPro.TMP_Text.SetText(" + Describe(signature) + ")，该重载文本不会被汉化。");
                        continue;
                    }
                    harmony.Patch(method, prefix: new HarmonyMethod(typeof(TextSetTextPatch), nameof(SetTextPrefix)));
                    ValheimCNPlugin.Log("已拦截 TMPro.TMP_Text.SetText(" + Describe(signature) + ")。");
                    patched++;
                }
                catch (Exception ex)
                {
                    ValheimCNPlugin.Warn("拦截 TMPro.TMP_Text.SetText(" + Describe(signature) + ") 失败：" + ex.Message);
                }
            }
            // The StringBuilder overload gets its own prefix because its argument is not a string.
            try
            {
                MethodInfo builderMethod = AccessTools.Method(owner, "SetText", new[] { typeof(System.Text.StringBuilder) });
                if (builderMethod == null)
                {
                    ValheimCNPlugin.Warn("未能定位 TMPro.TMP_Text.SetText(StringBuilder)，该重载文本不会被汉化。");
                }
                else
                {
                    harmony.Patch(builderMethod, prefix: new HarmonyMethod(typeof(TextSetTextPatch), nameof(SetTextBuilderPrefix)));
                    ValheimCNPlugin.Log("已拦截 TMPro.TMP_Text.SetText(StringBuilder)。");
                    patched++;
                }
            }
            catch (Exception ex)
            {
                ValheimCNPlugin.Warn("拦截 TMPro.TMP_Text.SetText(StringBuilder) 失败：" + ex.Message);
            }
            return patched;
        }

        /// <summary>
        /// Joins short type names: the signature (string, bool) becomes "String, Boolean".
        /// </summary>
        private static string Describe(Type[] types)
        {
            string result = string.Empty;
            for (int i = 0; i < types.Length; i++)
            {
                if (i > 0)
                    result += ", ";
                result += types[i].Name;
            }
            return result;
        }

        /// <summary>
        /// Replacing the table drops every cached pair at once; the next assignment to any
        /// component starts from an empty cache.
        /// </summary>
        internal static void ClearLastTextCache()
        {
            LastTextCache = new ConditionalWeakTable<object, LastText>();
        }

        /// <summary>
        /// A hit requires the same component to receive the exact same string (ordinal comparison)
        /// as its last assignment. Example: setting "Wood" stores the pair ("Wood", T); setting
        /// "Wood" again returns T; setting "Stone" misses and later replaces the pair.
        /// </summary>
        private static bool TryGetLast(object inst, string value, out string translated)
        {
            translated = null;
            // With translation off (switch or English game) the cache is neither read nor written,
            // so no text translated earlier comes back.
            if (inst == null || value == null || !LocEngine.ShouldTranslate())
                return false;
            LastText last;
            // A missing entry or a stored null translation counts as a miss.
            if (!LastTextCache.TryGetValue(inst, out last) || last == null)
                return false;
            if (!string.Equals(last.Original, value, StringComparison.Ordinal))
                return false;
            translated = last.Translated;
            return translated != null;
        }

        private static void RememberLast(object inst, string original, string translated)
        {
            if (inst == null || !LocEngine.ShouldTranslate())
                return;
            // Remove comes first because ConditionalWeakTable.Add throws when the key is already
            // present.
            LastTextCache.Remove(inst);
            LastTextCache.Add(inst, new LastText { Original = original, Translated = translated });
        }

        /// <summary>
        /// On a cache hit the method returns before ObserveOutlet and StringCapturer, so both run
        /// only the first time a component receives a given string in a row.
        /// </summary>
        private static void Prefix(object __instance, ref string value, MethodBase __originalMethod)
        {
            try
            {
                if (__instance == null || string.IsNullOrEmpty(value))
                    return;
                string cached;
                if (TryGetLast(__instance, value, out cached))
                {
                    value = cached;
                    return;
                }
                Component owner = __instance as Component;
                LocEngine.ObserveOutlet(owner, TextApiPatches.FaceOf(__originalMethod));
                string outcome;
                string translated = LocEngine.SanitizeOutput(value,
                    LocEngine.TranslateViaFaceTracked(value, owner, TextApiPatches.FaceOf(__originalMethod), out outcome));
                if (outcome == "miss" || outcome == "fallback")
                    StringCapturer.Record(value, owner, outcome);
                // The pair is cached even when the translation equals the input, so unchanged
                // strings are also answered from the cache afterwards.
                RememberLast(__instance, value, translated);
                value = translated;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Only the first argument is treated as text; the bool arguments of the longer overloads
        /// pass through untouched.
        /// </summary>
        private static void SetTextPrefix(object __instance, object[] __args, MethodBase __originalMethod)
        {
            try
            {
                if (__instance == null || __args == null || __args.Length == 0)
                    return;
                string text = __args[0] as string;
                if (string.IsNullOrEmpty(text))
                    return;
                string cached;
                if (TryGetLast(__instance, text, out cached))
                {
                    __args[0] = cached;
                    return;
                }
                Component owner = __instance as Component;
                LocEngine.ObserveOutlet(owner, TextApiPatches.FaceOf(__originalMethod));
                string outcome;
                string translated = LocEngine.SanitizeOutput(text,
                    LocEngine.TranslateViaFaceTracked(text, owner, TextApiPatches.FaceOf(__originalMethod), out outcome));
                if (outcome == "miss" || outcome == "fallback")
                    StringCapturer.Record(text, owner, outcome);
                RememberLast(__instance, text, translated);
                __args[0] = translated;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The caller's StringBuilder is rewritten in place with Clear and Append, so after the
        /// call the caller's builder holds the translated text as well. This path uses
        /// TranslateTracked without a face and does not call ObserveOutlet.
        /// </summary>
        private static void SetTextBuilderPrefix(object __instance, object[] __args)
        {
            try
            {
                if (__instance == null || __args == null || __args.Length == 0)
                    return;
                System.Text.StringBuilder builder = __args[0] as System.Text.StringBuilder;
                if (builder == null || builder.Length == 0)
                    return;
                string text = builder.ToString();
                Component owner = __instance as Component;
                string translated;
                // Outcome stays null on a cache hit, so the capture check below only fires after a
                // fresh translation.
                string outcome = null;
                if (!TryGetLast(__instance, text, out translated))
                {
                    translated = LocEngine.SanitizeOutput(text, LocEngine.TranslateTracked(text, owner, out outcome));
                    RememberLast(__instance, text, translated);
                }
                if (outcome == "miss" || outcome == "fallback")
                    StringCapturer.Record(text, owner, outcome);
                // Leaving the builder untouched when nothing changed avoids needless rewriting.
                if (translated == text)
                    return;
                builder.Clear();
                builder.Append(translated);
            }
            catch (Exception)
            {
            }
        }
    }
}
