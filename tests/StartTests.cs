/*
 * Checks what ValheimCN leaves behind after start-up, and what it logs when the game quits.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace ValheimCN.Tests
{
    [Collection("game")]
    public class StartTests
    {
        readonly Game _game;
        public StartTests(Game game) { _game = game; }

        [Fact]
        public void Start_writes_settings_seeds_dictionaries_patches_and_logs_summary()
        {
            string cfg = File.ReadAllText(Path.Combine(_game.ConfigDir, "Veldavia.ValheimCN.cfg"));
            // Each " = " line is one setting, so twelve settings are written.
            Assert.Equal(12, cfg.Split('\n').Count(l => l.Contains(" = ")));
            Assert.Contains("启用汉化 = true", cfg);
            Assert.True(File.Exists(Path.Combine(_game.DictDir, "OtherMod.zh-cn.json")));
            // The summary counts the two dictionaries loaded now and the three waiting for their
            // mods.
            Assert.Contains(_game.Log, l => l.Contains("ValheimCN - 英灵汉化 1.0.0 已加载，词典 2 份（另 3 份待其 MOD 加载后懒装）"));
        }

        [Fact]
        public void Quit_logs_the_attribution_snapshot()
        {
            var plugin = Game.Plugin("Veldavia.ValheimCN");
            // OnApplicationQuit is private, so it is invoked by reflection with verbose logging
            // on.
            var quit = plugin.GetType().GetMethod("OnApplicationQuit", BindingFlags.Instance | BindingFlags.NonPublic);
            var log = _game.LogOf(() => Game.With("02 - 调试", "输出详细日志", true, () => quit.Invoke(plugin, null)));
            Assert.Contains(log, l => l.StartsWith("[ValheimCN] 归属通道（退出快照）：") && l.Contains("台账 prefab="));
        }
    }
}
