/*
 * Checks that ConfigurationManager's window draws the mods' settings in Chinese and that the saved
 * .cfg keeps English descriptions. The window is checked three times: as first drawn, after its
 * setting list is rebuilt, and after a dictionary reload from the panel.
 */
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using CoolMod;
using UnityEngine;
using Xunit;
using CM = ConfigurationManager.ConfigurationManager;

namespace ValheimCN.Tests
{
    /// <summary>Jobs 13 and 14: the ConfigurationManager window and the mods' .cfg files.</summary>
    [Collection("game")]
    public class ConfigTests
    {
        readonly Game _game;
        public ConfigTests(Game game) { _game = game; }

        static readonly string[] Shown =
        {
            "1 - 常规", "启用", "启用或禁用本模组。[已与服务器同步]",
            "2 - 时钟", "时钟样式", "显示哪种时钟：数字时钟（Digital Clock） 或 指针时钟（Analog Clock）。", "数字时钟",
            "3 - 颜色", "时钟颜色", "#FFAA00",
        };

        static void AssertWindowChinese()
        {
            Game.Frames();
            foreach (string s in Shown) Assert.Contains(s, GUI.Drawn);
            // The English section name must be gone, so a window that drew both languages side by
            // side fails here.
            Assert.DoesNotContain("1 - General", GUI.Drawn);
        }

        [Fact]
        public void Window_shows_names_sections_descriptions_and_values_in_Chinese_across_rebuilds()
        {
            CM.Instance.DisplayingWindow = true;
            try
            {
                AssertWindowChinese();
                // The private list rebuild is invoked by reflection; the Chinese must survive the
                // freshly built list.
                typeof(CM).GetMethod("RebuildFilteredSettingList", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(CM.Instance, null);
                AssertWindowChinese();
                Game.Button(_game.Menu.m_mainMenu, "英灵汉化").onClick.Invoke();
                Game.Button(Game.PanelObject(), "重载词典").onClick.Invoke();
                AssertWindowChinese();
            }
            finally
            {
                CM.Instance.DisplayingWindow = false;
                Game.ClosePanel();
            }
        }

        [Fact]
        public void Chinese_description_is_restored_to_English_in_the_cfg_also_after_the_mod_saves()
        {
            ConfigFile config = CoolModPlugin.Instance.Config;
            ConfigEntryBase entry = config[new ConfigDefinition("1 - General", "Enabled")];
            // Description has no public setter, so the auto-property's backing field is
            // overwritten to act like a mod writing Chinese into its own entry.
            FieldInfo backing = typeof(ConfigEntryBase).GetField("<Description>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
            backing.SetValue(entry, new ConfigDescription("启用或禁用本模组。"));
            config.Save();
            // The Chinese body alone, without the sync tail, is put back as the full English text
            // with the tail included.
            Assert.Equal("Enable or disable the mod. [Synced with Server]", entry.Description.Description);
            Assert.Contains("## Enable or disable the mod. [Synced with Server]", File.ReadAllText(config.ConfigFilePath));
            // No English was ever seen for this entry: it is found by its Chinese body, sync tail and all.
            ConfigEntryBase tailed = config.Bind("1 - General", "Tailed", true, "启用或禁用本模组。[已与服务器同步]");
            config.Save();
            Assert.Equal("Enable or disable the mod. [Synced with Server]", tailed.Description.Description);
            // Nothing of the Chinese sync tail may reach the saved file.
            Assert.DoesNotContain("已与服务器同步", File.ReadAllText(config.ConfigFilePath));
        }
    }
}
