// A second third-party mod for the tests (GUID io.example.othermod, loaded after ValheimCN): its
// dictionary data/OtherMod.zh-cn.json, named after its DLL, overlaps CoolMod's.
using System.Runtime.CompilerServices;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace OtherMod
{
    [BepInPlugin("io.example.othermod", "Other Mod", "0.9.0")]
    [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.SoftDependency)]
    public class OtherModPlugin : BaseUnityPlugin
    {
        public static OtherModPlugin Instance;
        public Text Label;

        void Awake()
        {
            Instance = this;
            Label = new GameObject("OtherModUI", typeof(RectTransform)).AddComponent<Text>();
            Config.Bind("General", "Volume", 5, "How loud the other mod is.");
            LocalizationManager.Instance.GetLocalization().AddJsonFile("English", "{ \"om_greeting\": \"Other greeting\" }");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetLabel(string text) { Label.text = text; }
    }
}
