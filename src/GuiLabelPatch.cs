using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimCN
{
    /// <summary>
    /// IMGUI 出口：MOD 在 OnGUI 里用 GUI / GUILayout 画的标签、按钮、开关文字。
    /// Applied by hand, like TextSetTextPatch, so it carries no [HarmonyPatch] attribute.
    /// </summary>
    internal static class GuiLabelPatch
    {
        private static readonly string[] Names = { "Label", "Button", "Toggle", "Box" };

        internal static int Apply(Harmony harmony)
        {
            int n = 0;
            HarmonyMethod prefix = new HarmonyMethod(typeof(GuiLabelPatch), nameof(ArgsPrefix));
            foreach (Type t in new[] { typeof(GUI), typeof(GUILayout) })
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly))
                {
                    // Only the overloads that take their text as a string or a GUIContent.
                    if (Array.IndexOf(Names, m.Name) < 0 || !TakesText(m)) continue;
                    try { harmony.Patch(m, prefix: prefix); n++; }
                    catch (Exception e) { ValheimCNPlugin.Warn("IMGUI 补丁跳过 " + t.Name + "." + m.Name + "：" + e.Message); }
                }
            }
            ValheimCNPlugin.Log("IMGUI 出口补丁：" + n + " 个重载。");
            return n;
        }

        private static bool TakesText(MethodInfo m)
        {
            foreach (ParameterInfo p in m.GetParameters())
                if (p.ParameterType == typeof(string) || p.ParameterType == typeof(GUIContent)) return true;
            return false;
        }

        /// <summary>
        /// Rewrites the first text argument. A GUIContent is replaced by a new one, never changed in
        /// place, because the caller may own and reuse it.
        /// </summary>
        private static void ArgsPrefix(object[] __args)
        {
            // A ConfigurationManager drop-down is being drawn: its values stay as they are.
            if (ConfigManagerPatches.SuppressImgui) return;
            try
            {
                for (int i = 0; i < __args.Length; i++)
                {
                    if (__args[i] is string s)
                    {
                        string t = TranslateText(s);
                        if (t != null) __args[i] = t;
                        return;
                    }
                    if (__args[i] is GUIContent c)
                    {
                        string t = TranslateText(c.text);
                        if (t != null) __args[i] = new GUIContent(t);
                        return;
                    }
                }
            }
            catch (Exception) { LocEngine.NoteSilent("GuiLabelPatch.ArgsPrefix"); }
        }

        // null = 不改。值作用域（ConfigurationManager 正在画某条设置的值）只走归属层，不兜底。
        private static string TranslateText(string text)
        {
            if (string.IsNullOrEmpty(text) || !LocEngine.HasAsciiLetter(text)) return null;
            string t = ConfigManagerPatches.CurrentGuid != null
                ? LocEngine.TranslateAttributedOnly(text)
                : LocEngine.TranslateGlobalOnly(text);
            t = LocEngine.SanitizeOutput(text, t);
            return string.IsNullOrEmpty(t) || t == text ? null : t;
        }
    }
}
