// A third-party mod for the tests (GUID Example.CoolMod, the target of data/Example.CoolMod.zh-cn.json).
// Each method is one way a mod puts text on screen; NoInlining keeps the mod's frame on the call
// stack that ValheimCN walks to find the text's owner.
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CoolMod
{
    [BepInPlugin("Example.CoolMod", "Cool Mod", "1.2.4")]
    [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.SoftDependency)]
    public class CoolModPlugin : BaseUnityPlugin
    {
        public static CoolModPlugin Instance;
        public Text Label;
        public TextMeshProUGUI Tmp;
        public TextMesh Mesh;
        public Dropdown Drop;
        /// <summary>Drawn with GUILayout.Label and GUI.Button on every OnGUI while set.</summary>
        public string ImguiText;

        void Awake()
        {
            Instance = this;
            Config.Bind("1 - General", "Enabled", true, "Enable or disable the mod. [Synced with Server]");
            Config.Bind("2 - Clock", "Clock Style", "Digital Clock", new ConfigDescription(
                "Which clock to show: Digital Clock or Analog Clock.", new AcceptableValueList<string>("Digital Clock", "Analog Clock")));
            Config.Bind("3 - Colors", "Clock Color", "#FFAA00", "Colour of the clock hands.");
            Config.Bind("4 - Map", "Marker Style", "Map markers", new ConfigDescription("", new AcceptableValueList<string>("Map markers", "Pins")));
            GameObject ui = new GameObject("CoolModUI", typeof(RectTransform));
            Label = ui.AddComponent<Text>();
            Tmp = new GameObject("CoolModTmp", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            Mesh = new GameObject("CoolModMesh").AddComponent<TextMesh>();
            Drop = new GameObject("CoolModDrop", typeof(RectTransform)).AddComponent<Dropdown>();
        }

        void OnGUI()
        {
            if (ImguiText == null) return;
            GUILayout.Label(ImguiText);
            GUI.Button(new Rect(10f, 10f, 200f, 30f), new GUIContent(ImguiText));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetLabel(string text) { Label.text = text; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetTmp(string text) { Tmp.text = text; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetTmpText(string text) { Tmp.SetText(text); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetMesh(string text) { Mesh.text = text; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetOptions(params string[] options)
        {
            var list = new System.Collections.Generic.List<Dropdown.OptionData>();
            foreach (string o in options) list.Add(new Dropdown.OptionData(o));
            Drop.options = list;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShowMessage(string text) { MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShowTooltip(string topic, string text) { Object.FindObjectOfType<UITooltip>().Set(topic, text); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string Localize(string text) { return Localization.instance.Localize(text); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string Localize(string text, params string[] words) { return Localization.instance.Localize(text, words); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Banner(string text) { CoolHud.ShowBanner(text); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string EnchantName(string affix, string item) { return Enchanting.EnchantNamer.BuildName(affix, item); }

        /// <summary>Registers the CoolSword item: its words with the game, its prefab with Jotunn.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public GameObject RegisterItem()
        {
            Localization.instance.AddWord("item_coolsword", "Cool Sword");
            Localization.instance.AddWord("item_coolsword_desc", "A sword forged from pure coolness.");
            GameObject prefab = GameBootstrap.CreateItem("CoolSword", "$item_coolsword", "$item_coolsword_desc", 3f);
            PrefabManager.Instance.AddPrefab(prefab);
            return prefab;
        }

        /// <summary>Registers the CoolShield item with the game alone: words through AddWord, the prefab straight into ObjectDB.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public GameObject RegisterWordItem()
        {
            Localization.instance.AddWord("item_coolshield", "Cool Shield");
            Localization.instance.AddWord("item_coolshield_desc", "A shield of cool.");
            GameObject prefab = GameBootstrap.CreateItem("CoolShield", "$item_coolshield", "$item_coolshield_desc", 5f);
            ObjectDB.instance.m_items.Add(prefab);
            return prefab;
        }

        /// <summary>Texts registered through Jotunn's AddToken and AddLocalization.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddOwnedTexts()
        {
            LocalizationManager.Instance.AddToken("cm_owned_token", "Owned token text");
            LocalizationManager.Instance.AddLocalization("English", new System.Collections.Generic.Dictionary<string, string> { { "cm_owned_loc", "Owned localization text" } });
        }

        /// <summary>The mod's own Jotunn language table, English and Chinese.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddLanguageTable(string english, string chinese)
        {
            var loc = LocalizationManager.Instance.GetLocalization();
            loc.AddJsonFile("English", english);
            if (chinese != null) loc.AddJsonFile("Chinese", chinese);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string JotunnTranslate(string word) { return LocalizationManager.Instance.GetLocalization().TryTranslate(word); }
    }

    /// <summary>The mod's own HUD banner: an outlet ValheimCN only knows from a dictionary face.</summary>
    public static class CoolHud
    {
        public static string Shown;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ShowBanner(string text) { Shown = text; }
    }

    /// <summary>Read by the dictionary's slotSrc "field:Dash.m_cooldown".</summary>
    public class Dash
    {
        public float m_cooldown;
    }
}

namespace CoolMod.Enchanting
{
    public static class EnchantNamer
    {
        /// <summary>The host method of the dictionary's "method:" home: builds "X of Y".</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string BuildName(string affix, string item) { return affix + " of " + item; }
    }
}
