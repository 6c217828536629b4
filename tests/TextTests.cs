/*
 * Checks how text a mod writes is matched against that mod's dictionary: uGUI Text, TextMeshPro,
 * Dropdown options, the game's TextMesh, MessageHud and UITooltip, and IMGUI labels and buttons.
 * The theory walks the dictionary's rules one example at a time, and other tests check that a rule
 * stays within its own mod and that a ConfigurationManager drop-down's IMGUI is not touched.
 */
using System.Linq;
using CoolMod;
using OtherMod;
using UnityEngine;
using Xunit;

namespace ValheimCN.Tests
{
    /// <summary>Jobs 3 to 5: what a mod writes through uGUI, TextMeshPro, the game's outlets and IMGUI.</summary>
    [Collection("game")]
    public class TextTests
    {
        static CoolModPlugin Cool => CoolModPlugin.Instance;

        public TextTests(Game game) { }

        [Fact]
        public void Mod_text_on_uGUI_and_TMP_comes_out_from_its_dictionary()
        {
            Cool.SetLabel("Open Map");
            Assert.Equal("打开地图", Cool.Label.text);
            Cool.SetTmp("Deals 12 damage to Cool Sword");
            Assert.Equal("对酷炫之剑造成 12 点伤害", Cool.Tmp.text);
            Cool.SetTmpText("Cooldown: 3.5s remaining before the next dash");
            Assert.Equal("距离下次冲刺还需冷却 3.5 秒", Cool.Tmp.text);
            Cool.SetOptions("Open Map", "Unknown option");
            // Options are translated one by one, and an option the dictionary doesn't know keeps
            // its English.
            Assert.Equal(new[] { "打开地图", "Unknown option" }, Cool.Drop.options.Select(o => o.text));
        }

        /// <summary>
        /// Rich-text tags are kept around the translated part, "[1/3]" gets full-width brackets
        /// while "[Open Map]" keeps its own, multi-line stats are translated line by line, a known
        /// phrase inside an unknown sentence is left alone, and a string only OtherMod's dictionary
        /// knows stays English for CoolMod.
        /// </summary>
        [Theory]
        [InlineData("<color=yellow>Open Map</color> joined the hunt", "<color=yellow>打开地图</color> 加入了狩猎")]
        [InlineData("[1/3] Open Map", "【1/3】打开地图")]
        [InlineData("Stamina regen: 5%\nCarry weight: +10", "耐力恢复：5%\n负重：+10")]
        [InlineData("Cool Sword\nStamina regen: 5%\nCarry weight: +10", "酷炫之剑\n耐力恢复：5%\n负重：+10")]
        [InlineData("Open Map\n> Health 10 Stamina 20 Eitr 5", "打开地图\n> 生命 10 耐力 20 艾特 5")]
        [InlineData("Recharge in 5 seconds", "5 秒后充能")]
        [InlineData("[Open Map]", "[打开地图]")]
        [InlineData("Level 7", "等级 7")]
        [InlineData("N", "北")]
        [InlineData("Press Open Map to travel", "Press Open Map to travel")]
        [InlineData("Only the other mod knows this", "Only the other mod knows this")]
        [InlineData("Nothing covers this", "Nothing covers this")]
        public void Rules_of_the_owner_dictionary(string english, string shown)
        {
            Cool.SetLabel(english);
            Assert.Equal(shown, Cool.Label.text);
        }

        [Fact]
        public void Local_rule_applies_only_to_its_own_mod()
        {
            OtherModPlugin.Instance.SetLabel("Level 7");
            // CoolMod's rule for "Level 7" does not reach OtherMod, while OtherMod's own
            // dictionary gives "Open Map" a different Chinese from CoolMod's.
            Assert.Equal("Level 7", OtherModPlugin.Instance.Label.text);
            OtherModPlugin.Instance.SetLabel("Open Map");
            Assert.Equal("开启地图", OtherModPlugin.Instance.Label.text);
        }

        [Fact]
        public void Game_outlets_TextMesh_MessageHud_and_UITooltip()
        {
            Cool.SetMesh("Open Map");
            Assert.Equal("打开地图", Cool.Mesh.text);
            Cool.ShowMessage("Welcome to the Cool Realm!");
            // The stub writes m_messageCenterText only for MessageType.Center, so this reads what
            // Cool.ShowMessage sent as a center message.
            Assert.Equal("欢迎来到酷炫领域！", MessageHud.instance.m_messageCenterText.text);
            Cool.ShowTooltip("Cool Sword", "A sword forged from pure coolness.");
            UITooltip tip = Object.FindObjectOfType<UITooltip>();
            Assert.Equal("酷炫之剑", tip.m_tooltipTopic.text);
            Assert.Equal("由纯粹的酷炫锻造而成的剑。", tip.m_tooltipText.text);
        }

        [Fact]
        public void IMGUI_labels_and_buttons_of_a_mod_are_translated()
        {
            Cool.ImguiText = "Open Map";
            try
            {
                Game.Frames();
                // The mod draws the text twice, as a label and as a button, so both copies must
                // come out in Chinese.
                Assert.Equal(2, GUI.Drawn.Count(t => t == "打开地图"));
                Assert.DoesNotContain("Open Map", GUI.Drawn);
                Cool.ImguiText = "Nothing covers this";
                Game.Frames();
                // Text no dictionary covers is drawn unchanged.
                Assert.Contains("Nothing covers this", GUI.Drawn);
            }
            finally { Cool.ImguiText = null; }
        }

        [Fact]
        public void IMGUI_is_left_alone_while_a_ConfigurationManager_drop_down_draws()
        {
            Cool.ImguiText = "Map markers";
            ConfigurationManager.ConfigurationManager.Instance.DisplayingWindow = true;
            try
            {
                // With the whole-string fallback on, the same English is drawn both translated and
                // untranslated in one frame.
                Game.With("01 - 汉化范围", "无归属时整串兜底", true, () =>
                {
                    Game.Frames();
                    Assert.Contains("地图标记", GUI.Drawn);      // the mod's own label
                    Assert.Contains("Map markers", GUI.Drawn);   // the drop-down's current value
                });
            }
            finally
            {
                Cool.ImguiText = null;
                ConfigurationManager.ConfigurationManager.Instance.DisplayingWindow = false;
            }
        }
    }
}
