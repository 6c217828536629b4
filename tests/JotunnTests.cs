/*
 * Checks that a language table a mod hands to Jotunn reaches the game's Localization with the
 * dictionary's Chinese first and the mod's own Chinese for the rest, and that each of these can be
 * switched off.
 */
using System.Linq;
using CoolMod;
using Xunit;

namespace ValheimCN.Tests
{
    /// <summary>Job 8: a Jotunn mod's language table in the game's table and through TryTranslate.</summary>
    [Collection("game")]
    public class JotunnTests
    {
        /// <summary>
        /// The three keys cover three cases: greet has dictionary Chinese, own has only the mod's
        /// Chinese, none has neither.
        /// </summary>
        const string English = "{ \"cm_jt_greet\": \"Hello from Jotunn\", \"cm_jt_own\": \"Only the mod's Chinese\", \"cm_jt_none\": \"Nobody translates me\" }";
        const string Chinese = "{ \"cm_jt_own\": \"模组自带中文\" }";

        readonly Game _game;
        public JotunnTests(Game game) { _game = game; }

        static string Game_(string token) => Localization.instance.Localize(token);

        [Fact]
        public void Jotunn_table_gets_dictionary_Chinese_then_the_mods_own()
        {
            CoolModPlugin.Instance.AddLanguageTable(English, Chinese);
            Game.Frames(3);
            Assert.Equal("来自 Jotunn 的问候", Game_("$cm_jt_greet"));
            Assert.Equal("模组自带中文", Game_("$cm_jt_own"));
            Assert.Equal("Nobody translates me", Game_("$cm_jt_none"));
            // Jotunn's own translate path gives the same dictionary Chinese.
            Assert.Equal("来自 Jotunn 的问候", CoolModPlugin.Instance.JotunnTranslate("$cm_jt_greet"));
        }

        [Fact]
        public void Switched_off_the_mods_own_table_stays()
        {
            Game.With("01 - 汉化范围", "补写 MOD 自带中文（未汉化部分）", false, () =>
            {
                CoolModPlugin.Instance.AddLanguageTable("{ \"cm_fill_off\": \"Only own Chinese\" }", "{ \"cm_fill_off\": \"仅自带中文\" }");
                Game.Frames(3);
                // With filling-in off, the mod's own Chinese is not written, so the English shows.
                Assert.Equal("Only own Chinese", Game_("$cm_fill_off"));
            });
            Game.With("01 - 汉化范围", "接管 Jotunn MOD 语言表", false, () =>
            {
                CoolModPlugin.Instance.AddLanguageTable("{ \"cm_takeover_off\": \"Hello from Jotunn\" }", null);
                Game.Frames(3);
                // With the takeover off, the dictionary's Chinese for this English stays out of
                // both the game's table and Jotunn's lookup.
                Assert.Equal("Hello from Jotunn", Game_("$cm_takeover_off"));
                Assert.Equal("Hello from Jotunn", CoolModPlugin.Instance.JotunnTranslate("$cm_takeover_off"));
            });
        }

        [Fact]
        public void Table_of_a_mod_loaded_after_ValheimCN_is_taken_over_too()
        {
            Assert.Equal("另一个问候", _game.OtherGreetingAfterStart);
        }
    }
}
