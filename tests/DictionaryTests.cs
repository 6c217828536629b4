/*
 * Checks the dictionary loader through its internal counters, the BepInEx log and the
 * _diagnostics.txt file in the dictionary folder. One test adds a plugin to
 * Chainloader.PluginInfos after start-up and waits for its pending dictionary to load; the other
 * checks what a bad file or a bad rule leaves behind.
 */
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using Xunit;

namespace ValheimCN.Tests
{
    /// <summary>Job 2: which dictionary files load, when, and what is logged or noted about them.</summary>
    [Collection("game")]
    public class DictionaryTests
    {
        readonly Game _game;
        public DictionaryTests(Game game) { _game = game; }

        [Fact]
        public void Dictionary_waits_for_its_mod_and_loads_when_it_appears()
        {
            int loaded = (int)Game.Internal("LocEngine", "DictCount");
            // Exactly one dictionary is waiting for its mod before the late plugin appears.
            Assert.Equal(1, (int)Game.Internal("LocEngine", "PendingDictCount"));
            // A plugin that registers after start-up, as late-loading mods do.
            var late = new PluginInfo();
            // Metadata is set by reflection because it has no public setter.
            typeof(PluginInfo).GetProperty("Metadata").SetValue(late, new BepInPlugin("Example.LateMod", "Late Mod", "1.0"));
            Chainloader.PluginInfos["Example.LateMod"] = late;
            try
            {
                Game.Frames(10);
                Assert.Equal(loaded + 1, (int)Game.Internal("LocEngine", "DictCount"));
                Assert.Equal(0, (int)Game.Internal("LocEngine", "PendingDictCount"));
                // The late dictionary's invalid regex rule is written to diagnostics, so lazily
                // loaded files are checked too.
                Assert.Contains("正则无效\tLateMod\t([Late", File.ReadAllText(Path.Combine(_game.DictDir, "_diagnostics.txt")));
            }
            finally
            {
                Chainloader.PluginInfos.Remove("Example.LateMod");
                // Removing the plugin and reloading gives back the counts the other tests in the
                // shared collection expect.
                Game.Internal("LocEngine", "Reload");
            }
        }

        [Fact]
        public void Bad_files_are_skipped_with_a_log_line_and_rule_problems_go_to_diagnostics()
        {
            Assert.Contains(_game.Log, l => l.Contains("词典 com.jotunn.jotunn.zh-cn.json 解析失败"));
            // The schema note is looked for in the log of a reload run with verbose logging
            // switched on.
            var log = _game.LogOf(() => Game.With("02 - 调试", "输出详细日志", true, () => Game.Internal("LocEngine", "Reload")));
            Assert.Contains(log, l => l.Contains("com.bepis.bepinex.configurationmanager.zh-cn.json：非 V4 词典（schema≠4）"));
            string diagnostics = File.ReadAllText(Path.Combine(_game.DictDir, "_diagnostics.txt"));
            Assert.Contains("字面量不足\tCoolMod\tDeals {0} damage to {1}", diagnostics);
            Assert.Contains("待翻模板未填译\tCoolMod\t1 条", diagnostics);
        }
    }
}
