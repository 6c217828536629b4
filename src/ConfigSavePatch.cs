using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;

namespace ValheimCN;

/// <summary>
/// 拦截 ConfigFile.Save()，在文件落盘后同步 cfg 注释汉化。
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
            MethodInfo? save = AccessTools.Method(typeof(ConfigFile), nameof(ConfigFile.Save));
            if (save is null)
            {
                ValheimCNPlugin.Warn("未找到 ConfigFile.Save，cfg 注释保存后置补丁未挂载。");
                return;
            }

            // A postfix, so it runs only after Save has written the file and returned normally.
            harmony.Patch(save,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(ConfigSavePatch), nameof(Postfix))));
            ValheimCNPlugin.Log("已拦截 ConfigFile.Save（保存后同步汉化 cfg 注释）。");
        }
        catch (Exception e)
        {
            ValheimCNPlugin.Warn("cfg 补丁挂载失败：" + e.Message);
        }
    }

    private static void Postfix(ConfigFile __instance)
    {
        try
        {
            // Errors are swallowed so a failed comment sync can never break the host plugin's
            // save.
            ConfigLocalizer.OnConfigSaved(__instance);
        }
        catch (Exception)
        {
        }
    }
}
