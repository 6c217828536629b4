/*
 * Checks text that reaches the screen through game code rather than a mod's own UI: tokens
 * resolved through Localization, official game names, text tied to the mod that registered it, the
 * whole-string fallback for text no mod owns, a patched mod API method and a translated return
 * value.
 */
using CoolMod;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ValheimCN.Tests
{
    /// <summary>Jobs 6, 7 and 9 to 12: the game's Localization, official names, owners, the fallback, faces and point-direct.</summary>
    [Collection("game")]
    public class GameTests
    {
        static CoolModPlugin Cool => CoolModPlugin.Instance;

        public GameTests(Game game) { }

        /// <summary>A Text that game code (no mod on the call stack) writes to.</summary>
        static string GameWrites(string text)
        {
            // The Text is created and filled from test code, so no mod method is on the stack when
            // its text is set.
            Text t = new GameObject("GameText", typeof(RectTransform)).AddComponent<Text>();
            t.text = text;
            return t.text;
        }

        [Fact]
        public void Declared_tokens_resolve_and_Localize_words_are_translated()
        {
            Assert.Equal("你好，冒险者", Cool.Localize("$cm_hello"));
            Assert.Equal("再见，冒险者", Cool.Localize("$cm_goodbye"));
            Assert.Equal("酷炫菜单", Cool.Localize("$cm_title_alias"));
            // $1 and $2 take the arguments in order: "$item_wood" resolves to the game's 木材 and
            // the plain "Open Map" is translated, giving "木材 / 打开地图".
            Assert.Equal("木材 / 打开地图", Cool.Localize("$1 / $2", "$item_wood", "Open Map"));
            Assert.Equal("打开地图", Cool.Localize("Open Map"));
            // With cross-dictionary token bridging off, the mod's token is left unresolved.
            Game.With("01 - 汉化范围", "跨词典桥接 $token", false, () => Assert.Equal("$cm_hello", Cool.Localize("$cm_hello")));
        }

        [Fact]
        public void Official_keys_and_game_names_map_to_the_games_Chinese()
        {
            Cool.SetLabel("Meadows");
            Assert.Equal("草原", Cool.Label.text);
            Cool.SetLabel("Stone pile");
            Assert.Equal("石头", Cool.Label.text);
            // A template fills in the number and the game's own item name: "Deals 3 damage to
            // Wood" becomes "对木材造成 3 点伤害".
            Cool.SetLabel("Deals 3 damage to Wood");
            Assert.Equal("对木材造成 3 点伤害", Cool.Label.text);
            Game.With("01 - 汉化范围", "桥接游戏原生资源名", false, () =>
            {
                Cool.SetLabel("Meadows");
                Assert.Equal("Meadows", Cool.Label.text);
            });
        }

        /// <summary>The game shows an item's hover name and tooltip on the UITooltip.</summary>
        static UITooltip GameShowsTooltip(string prefab)
        {
            ItemDrop drop = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>();
            UITooltip tip = Object.FindObjectOfType<UITooltip>();
            // Calls Set the way the game does, with the hover name and tooltip of the prefab's
            // item.
            tip.Set(drop.GetHoverName(), drop.m_itemData.GetTooltip());
            return tip;
        }

        [Fact]
        public void Registrations_record_their_mod_so_game_written_text_uses_its_dictionary()
        {
            Cool.RegisterItem();        // AddWord + Jotunn AddPrefab
            Cool.RegisterWordItem();    // AddWord only
            Cool.AddOwnedTexts();       // Jotunn AddToken + AddLocalization
            Game.Frames();
            UITooltip tip = GameShowsTooltip("CoolSword");
            Assert.Equal("酷炫之剑", tip.m_tooltipTopic.text);
            Assert.StartsWith("由纯粹的酷炫锻造而成的剑。\n", tip.m_tooltipText.text);
            tip = GameShowsTooltip("CoolShield");
            Assert.Equal("酷炫之盾", tip.m_tooltipTopic.text);
            Assert.StartsWith("一面酷炫的盾。\n", tip.m_tooltipText.text);
            Assert.Equal("归属的令牌文字", GameWrites("Owned token text"));
            Assert.Equal("归属的本地化文字", GameWrites("Owned localization text"));
            // A config entry registered by the other mod is recorded under that mod's GUID, looked
            // up by section and key.
            Assert.Equal("io.example.othermod", Game.Internal("OwnerLedger", "OwnerOfCfg", "General", "Volume"));
            // An item of the game itself keeps the game's own text.
            Assert.Equal("木材", GameShowsTooltip("Wood").m_tooltipTopic.text);
        }

        [Fact]
        public void Unattributed_fallback_off_keeps_English_on_takes_a_unique_translation()
        {
            Assert.Equal("Welcome to the Cool Realm!", GameWrites("Welcome to the Cool Realm!"));
            // The same string is written twice and must stay English the second time as well.
            Assert.Equal("Welcome to the Cool Realm!", GameWrites("Welcome to the Cool Realm!"));
            Game.With("01 - 汉化范围", "无归属时整串兜底", true, () =>
            {
                Assert.Equal("欢迎来到酷炫领域！", GameWrites("Welcome to the Cool Realm!"));
                // Open Map stays English because CoolMod's and OtherMod's dictionaries give it
                // different Chinese, so no translation is unique.
                Assert.Equal("Open Map", GameWrites("Open Map"));
                // Through the official bridge of a dictionary with two target GUIDs.
                Assert.Equal("草原", GameWrites("Meadows"));
            });
        }

        [Fact]
        public void Api_face_patches_the_mod_method_and_translates_its_argument()
        {
            Cool.Banner("Shrine of Coolness");
            Assert.Equal("酷炫神龛", CoolHud.Shown);
            // A multi-line stat text has each line translated before Banner shows it.
            Cool.Banner("Stamina regen: 5%\nCarry weight: +10");
            Assert.Equal("耐力恢复：5%\n负重：+10", CoolHud.Shown);
        }

        [Fact]
        public void Method_home_translates_the_return_value_unless_switched_off()
        {
            // The translated return value reorders the parts: EnchantName("Fire", "Doom") comes
            // back as "Doom之Fire", with both arguments kept in English.
            Assert.Equal("Doom之Fire", Cool.EnchantName("Fire", "Doom"));
            // With the point-level return-value switch off, the mod's own English, "Ice of Doom",
            // comes back unchanged.
            Game.With("01 - 汉化范围", "点级返回值直取", false, () => Assert.Equal("Ice of Doom", Cool.EnchantName("Ice", "Doom")));
        }
    }
}
