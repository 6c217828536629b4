/*
 * Records, for the mod identified as the caller, what that mod registers: localization words
 * through Localization.AddWord, config section and key pairs through the ConfigDefinition
 * constructor, and, when Jotunn's manager types resolve, prefab and token registrations. Every
 * hook is a postfix, so it observes a completed registration and does not alter it. Each postfix
 * asks LocEngine.WalkEmittingMod for the mod, skips the call when none is found, and writes
 * entries to OwnerLedger, swallowing any exception. Install returns the total number of hooked
 * methods; without Jotunn the Jotunn part adds zero.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimCN
{
    internal static class WriteSideLedgerPatch
    {
        internal static int Install(Harmony harmony)
        {
            return PatchConfigSink(harmony) + PatchJotunnSinks(harmony) + PatchGameLocalizationSink(harmony);
        }

        private static int PatchGameLocalizationSink(Harmony harmony)
        {
            try
            {
                // Only the exact (string, string) overload is looked up.
                MethodBase addWord = AccessTools.Method(typeof(Localization), "AddWord", new[] { typeof(string), typeof(string) });
                if (addWord == null)
                {
                    ValheimCNPlugin.Warn("写端台账：未找到 Localization.AddWord(string,string)，token 写端记账停用。");
                    return 0;
                }
                harmony.Patch(addWord, postfix: new HarmonyMethod(typeof(WriteSideLedgerPatch), nameof(AddWordPostfix)));
                ValheimCNPlugin.Log("写端台账：已拦截 Localization.AddWord（token 键值记账）。");
                return 1;
            }
            catch (Exception ex)
            {
                ValheimCNPlugin.Warn("挂 Localization.AddWord 失败：" + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Harmony binds key and value to the original method's parameters by their names.
        /// </summary>
        private static void AddWordPostfix(string key, string value)
        {
            try
            {
                if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(value))
                    return;
                string mod = LocEngine.WalkEmittingMod();
                // Registrations for which no mod is found are not recorded at all.
                if (string.IsNullOrEmpty(mod))
                    return;
                OwnerLedger.NoteWord(mod, key, value);
                // The key is the item's $token, which the production ledger looks up.
                OwnerLedger.NoteToken(mod, key);
            }
            catch (Exception)
            {
            }
        }

        private static int PatchConfigSink(Harmony harmony)
        {
            int patched = 0;
            try
            {
                // Hooks the (section, key) constructor; Section and Key are read in the postfix,
                // after the constructor has set them.
                MethodBase ctor = typeof(ConfigDefinition).GetConstructor(new[] { typeof(string), typeof(string) });
                if (ctor != null)
                {
                    harmony.Patch(ctor, postfix: new HarmonyMethod(typeof(WriteSideLedgerPatch), nameof(ConfigDefinitionPostfix)));
                    patched++;
                }
                else
                {
                    ValheimCNPlugin.Warn("未能定位 ConfigDefinition(string,string) 构造器，cfg 台账不可用。");
                }
            }
            catch (Exception ex)
            {
                ValheimCNPlugin.Warn("挂 ConfigDefinition 构造器失败：" + ex.Message);
            }
            if (patched > 0)
                ValheimCNPlugin.Log("写端台账：已拦截 ConfigDefinition 构造器（cfg 节/键记账）。");
            return patched;
        }

        private static void ConfigDefinitionPostfix(object __instance)
        {
            try
            {
                ConfigDefinition definition = __instance as ConfigDefinition;
                if (definition == null)
                    return;
                string mod = LocEngine.WalkEmittingMod();
                if (string.IsNullOrEmpty(mod))
                    return;
                OwnerLedger.NoteCfg(mod, definition.Section, definition.Key);
            }
            catch (Exception)
            {
            }
        }

        private static int PatchJotunnSinks(Harmony harmony)
        {
            int patched = 0;
            try
            {
                // FindQualified resolves by full name and returns null when Jotunn is not loaded,
                // in which case that block is skipped.
                Type prefabManager = GameTypes.FindQualified("Jotunn.Managers.PrefabManager");
                if (prefabManager != null)
                {
                    patched += PatchMethod(harmony, prefabManager, "AddPrefab", new[] { typeof(GameObject) }, nameof(AddPrefabPostfix));
                    // With a null signature, every non-generic AddPrefab overload gets
                    // AddPrefabAnyPostfix, including the GameObject overload hooked on the line
                    // above.
                    patched += PatchMethod(harmony, prefabManager, "AddPrefab", null, nameof(AddPrefabAnyPostfix));
                }
                Type localizationManager = GameTypes.FindQualified("Jotunn.Managers.LocalizationManager");
                if (localizationManager != null)
                {
                    patched += PatchMethod(harmony, localizationManager, "AddToken", null, nameof(AddTokenPostfix));
                    patched += PatchMethod(harmony, localizationManager, "AddLocalization", null, nameof(AddLocalizationPostfix));
                }
            }
            catch (Exception ex)
            {
                ValheimCNPlugin.Warn("挂 Jotunn 注册 sink 失败：" + ex.Message);
            }
            if (patched > 0)
                ValheimCNPlugin.Log("写端台账：已拦截 " + patched + " 个 Jotunn 注册方法（prefab / token）。");
            else
                ValheimCNPlugin.Log("写端台账：未发现 Jotunn 注册 API（未装 Jotunn 或版本不同），不影响既有功能。");
            return patched;
        }

        /// <summary>
        /// With paramTypes null any overload with the given name matches; otherwise the parameter
        /// count and every type must match exactly. Methods that still have open generic parameters
        /// are skipped. Failures are swallowed and simply leave the count lower.
        /// </summary>
        private static int PatchMethod(Harmony harmony, Type type, string name, Type[] paramTypes, string postfixName)
        {
            int patched = 0;
            try
            {
                const BindingFlags flags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static
                    | BindingFlags.Public | BindingFlags.NonPublic;
                foreach (MethodInfo method in type.GetMethods(flags))
                {
                    if (method.Name != name || method.ContainsGenericParameters)
                        continue;
                    if (paramTypes != null)
                    {
                        ParameterInfo[] parameters = method.GetParameters();
                        if (parameters.Length != paramTypes.Length)
                            continue;
                        bool matches = true;
                        for (int i = 0; i < parameters.Length; i++)
                        {
                            if (parameters[i].ParameterType != paramTypes[i])
                            {
                                matches = false;
                                break;
                            }
                        }
                        if (!matches)
                            continue;
                    }
                    try
                    {
                        harmony.Patch(method, postfix: new HarmonyMethod(typeof(WriteSideLedgerPatch), postfixName));
                        patched++;
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
            return patched;
        }

        /// <summary>
        /// The "as" cast plus Unity's null check leaves out null arguments, arguments that are not
        /// GameObjects, and destroyed objects.
        /// </summary>
        private static void AddPrefabPostfix(object[] __args)
        {
            try
            {
                if (__args == null || __args.Length == 0)
                    return;
                GameObject prefab = __args[0] as GameObject;
                if (prefab == null)
                    return;
                RecordPrefab(prefab.name);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Tries three sources for a name in order: the argument as a GameObject, then a string
        /// member called Name, then the name of a GameObject member called Prefab. Example: an
        /// argument with an empty Name and a Prefab named "X" records "X".
        /// </summary>
        private static void AddPrefabAnyPostfix(object[] __args)
        {
            try
            {
                if (__args == null || __args.Length == 0)
                    return;
                object arg = __args[0];
                if (arg == null)
                    return;
                GameObject gameObject = arg as GameObject;
                // ReferenceEquals checks only the cast result and not Unity's overloaded null
                // test.
                if (!ReferenceEquals(gameObject, null))
                {
                    RecordPrefab(gameObject.name);
                    return;
                }
                string name = ReadStringMember(arg, "Name");
                if (string.IsNullOrEmpty(name))
                {
                    GameObject prefab = ReadMember(arg, "Prefab") as GameObject;
                    if (!ReferenceEquals(prefab, null))
                        name = prefab.name;
                }
                RecordPrefab(name);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Assumes the first two arguments are the token and its text; whichever of them is not a
        /// non-empty string is skipped on its own.
        /// </summary>
        private static void AddTokenPostfix(object[] __args)
        {
            try
            {
                if (__args == null || __args.Length < 2)
                    return;
                string token = __args[0] as string;
                string text = __args[1] as string;
                string mod = LocEngine.WalkEmittingMod();
                if (string.IsNullOrEmpty(mod))
                    return;
                if (!string.IsNullOrEmpty(token))
                    OwnerLedger.NoteToken(mod, token);
                if (!string.IsNullOrEmpty(text))
                    OwnerLedger.NoteText(mod, text);
            }
            catch (Exception)
            {
            }
        }

        private static void AddLocalizationPostfix(object[] __args)
        {
            try
            {
                if (__args == null || __args.Length < 2)
                    return;
                // Only the second argument, a string dictionary, is used; each key is noted as a
                // token and each value as text.
                IDictionary<string, string> entries = __args[1] as IDictionary<string, string>;
                if (entries == null)
                    return;
                string mod = LocEngine.WalkEmittingMod();
                if (string.IsNullOrEmpty(mod))
                    return;
                foreach (KeyValuePair<string, string> entry in entries)
                {
                    if (!string.IsNullOrEmpty(entry.Key))
                        OwnerLedger.NoteToken(mod, entry.Key);
                    if (!string.IsNullOrEmpty(entry.Value))
                        OwnerLedger.NoteText(mod, entry.Value);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Shared guard: empty names and calls without an identified mod are dropped.
        /// </summary>
        private static void RecordPrefab(string name)
        {
            if (string.IsNullOrEmpty(name))
                return;
            string mod = LocEngine.WalkEmittingMod();
            if (string.IsNullOrEmpty(mod))
                return;
            OwnerLedger.NotePrefab(mod, name);
        }

        /// <summary>
        /// Prefers a readable property over a field, including non-public ones; a missing member or
        /// any reflection exception, such as an ambiguous match, yields null.
        /// </summary>
        private static object ReadMember(object target, string member)
        {
            try
            {
                Type type = target.GetType();
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                PropertyInfo property = type.GetProperty(member, flags);
                if (property != null && property.CanRead)
                    return property.GetValue(target, null);
                FieldInfo field = type.GetField(member, flags);
                if (field != null)
                    return field.GetValue(target);
            }
            catch (Exception)
            {
            }
            return null;
        }

        private static string ReadStringMember(object target, string member)
        {
            return ReadMember(target, member) as string;
        }
    }
}
