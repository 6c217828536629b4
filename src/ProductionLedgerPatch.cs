using System;
using System.Reflection;
using HarmonyLib;

namespace ValheimCN
{
    /// <summary>
    /// 产出端台账：游戏代码为 MOD 物品产出的显示文本（物品提示、悬停名/悬停文字）记到该物品所属 MOD。
    /// The game writes these texts itself, so the call stack cannot name the mod; the ledger lets
    /// the attributed tier find the owner's dictionary when the text reaches a Text or TMP setter.
    /// </summary>
    internal static class ProductionLedgerPatch
    {
        /// <summary>
        /// Installs the postfixes and returns the number of methods patched. Types are looked up
        /// by name, so a missing one just adds nothing.
        /// </summary>
        internal static int Install(Harmony harmony)
        {
            int patched = PatchAll(harmony, GameTypes.Find("ItemData"), "GetTooltip")
                + PatchAll(harmony, GameTypes.Find("ItemDrop"), "GetHoverText")
                + PatchAll(harmony, GameTypes.Find("ItemDrop"), "GetHoverName");
            ValheimCNPlugin.Log("产出端台账：已拦截 " + patched + " 个物品文本产出方法。");
            return patched;
        }

        private static int PatchAll(Harmony harmony, Type type, string name)
        {
            if (type == null) return 0;
            int patched = 0;
            const BindingFlags flags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static
                | BindingFlags.Public | BindingFlags.NonPublic;
            foreach (MethodInfo method in type.GetMethods(flags))
            {
                if (method.Name != name || method.ReturnType != typeof(string) || method.ContainsGenericParameters)
                    continue;
                try
                {
                    harmony.Patch(method, postfix: new HarmonyMethod(typeof(ProductionLedgerPatch), nameof(Postfix)));
                    patched++;
                }
                catch (Exception e)
                {
                    ValheimCNPlugin.Warn("产出端台账：挂 " + type.Name + "." + name + " 失败：" + e.Message);
                }
            }
            return patched;
        }

        /// <summary>
        /// The producer is the instance, or for static overloads the first argument that is an
        /// object (the ItemData). The text itself is never changed here.
        /// </summary>
        private static void Postfix(object __instance, object[] __args, string __result)
        {
            try
            {
                if (string.IsNullOrEmpty(__result)) return;
                object producer = __instance;
                for (int i = 0; producer == null && __args != null && i < __args.Length; i++)
                    if (__args[i] != null && !(__args[i] is string) && !__args[i].GetType().IsPrimitive) producer = __args[i];
                string guid = OwnerLedger.GuidOfProducer(producer);
                if (guid != null) OwnerLedger.NoteText(guid, __result);
            }
            catch (Exception)
            {
            }
        }
    }
}
