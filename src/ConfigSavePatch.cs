/*
 * Restores localized config descriptions just before BepInEx writes a cfg file. Apply attaches a
 * Harmony prefix to ConfigFile.Save, and the prefix hands the file to
 * ConfigLocalizer.OnConfigSaved before the write. Failures in either step are caught, so saving
 * goes ahead.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;

namespace ValheimCN;

/// <summary>
/// 拦截 ConfigFile.Save()，在文件落盘前把被汉化覆盖的配置说明恢复为英文原文。
/// </summary>
internal static class ConfigSavePatch
{
    internal static void Apply(Harmony? harmony)
    {
        if (harmony is null)
        {
            return;
        }

        try
        {
            // If Save cannot be resolved, a warning is logged and no patch is applied.
            MethodInfo? save = AccessTools.Method(typeof(ConfigFile), nameof(ConfigFile.Save));
            if (save is null)
            {
                ValheimCNPlugin.Warn("未找到 ConfigFile.Save，cfg 注释保存后置补丁未挂载。");
                return;
            }

            // A prefix, so the restored English descriptions are what Save writes to the file.
            harmony.Patch(save,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(ConfigSavePatch), nameof(Prefix))));
            ValheimCNPlugin.Log("已拦截 ConfigFile.Save（保存前恢复 cfg 英文说明）。");
        }
        catch (Exception e)
        {
            ValheimCNPlugin.Warn("cfg 补丁挂载失败：" + e.Message);
        }
    }

    /// <summary>
    /// Exceptions are swallowed so that an error in the restore step never stops the file from
    /// being saved.
    /// </summary>
    private static void Prefix(ConfigFile __instance)
    {
        try
        {
            ConfigLocalizer.OnConfigSaved(__instance);
        }
        catch (Exception)
        {
        }
    }
}
