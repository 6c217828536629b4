// A second third-party mod for the tests (GUID Example.OtherMod): its dictionary
// data/Example.OtherMod.zh-cn.json overlaps CoolMod's.
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;

namespace OtherMod
{
    [BepInPlugin("Example.OtherMod", "Other Mod", "0.9.0")]
    public class OtherModPlugin : BaseUnityPlugin
    {
        public static OtherModPlugin Instance;
        public Text Label;

        void Awake()
        {
            Instance = this;
            Label = new GameObject("OtherModUI", typeof(RectTransform)).AddComponent<Text>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetLabel(string text) { Label.text = text; }
    }
}
