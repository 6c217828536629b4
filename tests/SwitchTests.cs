/*
 * Checks that with the master switch off, or with the game in English, no outlet changes any text,
 * and that everything translates again once that condition ends. Also checks the verbose log and
 * the debug string that traces one text in and out.
 */
using System.Linq;
using CoolMod;
using UnityEngine;
using Xunit;
using CM = ConfigurationManager.ConfigurationManager;

namespace ValheimCN.Tests
{
    /// <summary>Job 16: 启用汉化 off or an English game leave every text alone; the two logging switches.</summary>
    [Collection("game")]
    public class SwitchTests
    {
        readonly Game _game;
        public SwitchTests(Game game) { _game = game; }

        static CoolModPlugin Cool => CoolModPlugin.Instance;

        /// <summary>Every outlet while translation is off, then the same texts once it is on again.</summary>
        static void AllStayEnglishThenTranslate(System.Action<System.Action> off, string token)
        {
            Cool.SetLabel("Open Map");   // translated and remembered while on
            // The token differs per caller, so the two runs add Jotunn keys that don't clash; off
            // wraps the checks in whatever stops translation.
            Cool.AddLanguageTable("{ \"" + token + "_on\": \"Hello from Jotunn\" }", null);
            Game.Frames(3);
            // Before switching off, the key of a table added while on already resolves to
            // dictionary Chinese.
            Assert.Equal("来自 Jotunn 的问候", Localization.instance.Localize("$" + token + "_on"));
            off(() =>
            {
                Game.Frames();
                // Once off, even that earlier key shows its English again.
                Assert.Equal("Hello from Jotunn", Localization.instance.Localize("$" + token + "_on"));
                Cool.SetLabel("Open Map");
                Assert.Equal("Open Map", Cool.Label.text);
                Cool.SetTmp("Deals 12 damage to Cool Sword");
                Assert.Equal("Deals 12 damage to Cool Sword", Cool.Tmp.text);
                Cool.Banner("Shrine of Coolness");
                Assert.Equal("Shrine of Coolness", CoolHud.Shown);
                Cool.ImguiText = "Open Map";
                Game.Frames();
                Assert.Contains("Open Map", GUI.Drawn);
                Cool.ImguiText = null;
                // A table added while off must stay English in both the game's table and Jotunn's
                // lookup.
                Cool.AddLanguageTable("{ \"" + token + "\": \"Map markers\" }", null);
                Game.Frames(3);
                Assert.Equal("Map markers", Localization.instance.Localize("$" + token));
                Assert.Equal("Map markers", Cool.JotunnTranslate("$" + token));
                CM.Instance.DisplayingWindow = true;
                Game.Frames();
                // ConfigurationManager's window keeps its English section name and draws no
                // Chinese.
                Assert.Contains("1 - General", GUI.Drawn);
                Assert.DoesNotContain("启用", GUI.Drawn);
                CM.Instance.DisplayingWindow = false;
            });
            // Back on, texts set again translate, and the key added while off gets its dictionary
            // Chinese after a few frames.
            Cool.SetLabel("Open Map");
            Assert.Equal("打开地图", Cool.Label.text);
            Cool.Banner("Shrine of Coolness");
            Assert.Equal("酷炫神龛", CoolHud.Shown);
            Game.Frames(3);
            Assert.Equal("地图标记", Localization.instance.Localize("$" + token));
            Assert.Equal("来自 Jotunn 的问候", Localization.instance.Localize("$" + token + "_on"));
        }

        [Fact]
        public void Switched_off_nothing_changes_and_on_again_everything_translates()
        {
            AllStayEnglishThenTranslate(a => Game.With("00 - 总开关", "启用汉化", false, a), "cm_switch_off");
        }

        [Fact]
        public void English_game_is_left_alone()
        {
            AllStayEnglishThenTranslate(a => Game.InLanguage("English", a), "cm_english_game");
        }

        [Fact]
        public void Verbose_log_shows_replacements_and_debug_strings_trace_their_texts()
        {
            var log = _game.LogOf(() => Game.With("02 - 调试", "输出详细日志", true, () => Cool.SetLabel("Open Map")));
            Assert.Contains(log, l => l.Contains("(归属) CoolModUI: \"Open Map\" -> \"打开地图\""));
            // Without verbose logging, a translated TMP write leaves no line with the Chinese.
            Assert.DoesNotContain(_game.LogOf(() => Cool.SetTmp("Open Map")), l => l.Contains("打开地图"));

            var debug = Game.Setting<string>("02 - 调试", "调试串");
            // The debug string only has to be part of the text, so "Welcome to" traces the whole
            // sentence.
            debug.Value = "Welcome to";
            try
            {
                log = _game.LogOf(() => Cool.SetTmp("Welcome to the Cool Realm!"));
                // The bracketed numbers are lengths: "Welcome to the Cool Realm!" has 26
                // characters and "欢迎来到酷炫领域！" has 9.
                Assert.Contains(log, l => l.Contains("[调试] 进入 [26]\"Welcome to the Cool Realm!\""));
                Assert.Contains(log, l => l.Contains("[调试] 返回 [9]\"欢迎来到酷炫领域！\""));
            }
            finally { debug.Value = ""; }
        }
    }
}
