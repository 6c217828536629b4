/*
 * Drives ValheimCN's panel as a player would: the main-menu button opens it, each tab's buttons
 * are clicked by their Chinese label, and the texts, clipboard, opened pages and files they change
 * are checked. The panel is looked up again on every access, so a closed panel reads as null;
 * ClosePanel in finally keeps a failed assertion from leaving it open for the next test.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ValheimCN.Tests
{
    /// <summary>Job 15: the main-menu button, CNPanel's tabs and buttons.</summary>
    [Collection("game")]
    public class PanelTests
    {
        readonly Game _game;
        public PanelTests(Game game) { _game = game; }

        static GameObject Panel => Game.PanelObject();

        static void Click(GameObject root, string label) => Game.Button(root, label).onClick.Invoke();

        void OpenFromMainMenu()
        {
            Click(_game.Menu.m_mainMenu, "英灵汉化");
            Assert.NotNull(Panel);
        }

        [Fact]
        public void Main_menu_button_opens_the_panel_with_its_tabs_and_buttons()
        {
            OpenFromMainMenu();
            try
            {
                var localized = Game.Texts(Panel);
                Assert.Contains("酷炫模组（CoolMod）", localized);
                Assert.Contains("已生效·有新版", localized);
                // The statistics line must give both the template count, 8, and the config
                // description count, 10.
                Assert.Contains(localized, t => t.StartsWith("词条 ") && t.Contains("模板 8") && t.Contains("配置说明 10"));
                Assert.Contains(localized, t => t.Contains("「MOD 有新版」：酷炫模组（CoolMod） 出了新版本"));
                // Missing's dictionary was read; LateMod's waits unread for its mod.
                Assert.Contains(localized, t => t.StartsWith("另有 2 份词典未生效"));

                Click(Panel, "未生效");
                var inactive = Game.Texts(Panel);
                Assert.Contains("缺席的模组", inactive);
                Assert.Contains("Example.LateMod", inactive);

                Click(Panel, "请求汉化");
                var request = Game.Texts(Panel);
                Assert.Contains("Configuration Manager", request);
                // The request tab lists only mods without a dictionary, so ValheimCN itself and
                // CoolMod, which has one, must be absent.
                Assert.DoesNotContain("ValheimCN - 英灵汉化", request);
                Assert.DoesNotContain("Cool Mod", request);
                Click(Panel, "请求");
                // Requesting copies the mod's name and GUID, opens the request form, appends the
                // GUID to requested.txt and marks the row as requested.
                Assert.Equal("Configuration Manager (com.bepis.bepinex.configurationmanager)", GUIUtility.systemCopyBuffer);
                Assert.StartsWith("https://docs.qq.com/form/", Application.OpenedUrls.Last());
                Assert.Contains("com.bepis.bepinex.configurationmanager", File.ReadAllLines(Path.Combine(_game.DictDir, "requested.txt")));
                Assert.Contains("已请求", Game.Texts(Panel));

                Click(Panel, "支持打赏");
                // Both QR images of the support tab must have a sprite loaded.
                Assert.Equal(2, Qrs(Panel).Count(i => i.sprite != null));

                Click(Panel, "重载词典");
                Assert.Contains(Game.Texts(Panel), t => t.StartsWith("已重载 3 份词典 / "));
                Click(Panel, "点赞支持");
                Assert.Contains("thunderstore.io", Application.OpenedUrls.Last());

                Click(Panel, "关闭");
                Game.Frames();
                Assert.Null(Panel);
            }
            finally { Game.ClosePanel(); }
        }

        static System.Collections.Generic.IEnumerable<Image> Qrs(GameObject root)
        {
            // Walks the hierarchy depth-first, yielding the Image of every object named Qr, the
            // root included.
            if (root.name == "Qr") yield return root.GetComponent<Image>();
            for (int i = 0; i < root.transform.childCount; i++)
                foreach (Image q in Qrs(root.transform.GetChild(i).gameObject)) yield return q;
        }

        [Fact]
        public void Panel_closes_with_Esc_and_with_the_menu_button_again()
        {
            OpenFromMainMenu();
            Input.PressKey(KeyCode.Escape);
            Game.Frames();
            Assert.Null(Panel);
            OpenFromMainMenu();
            // The menu button toggles: a second click closes the open panel.
            Click(_game.Menu.m_mainMenu, "英灵汉化");
            Game.Frames();
            Assert.Null(Panel);
        }

        [Fact]
        public void No_menu_button_with_the_setting_off()
        {
            Game.With("03 - 汉化界面", "主菜单显示汉化按钮", false, () =>
            {
                FejdStartup menu = GameBootstrap.ShowMainMenu();
                Game.Frames();
                // A main menu built while the setting is off gets no button.
                Assert.Null(Game.Button(menu.m_mainMenu, "英灵汉化"));
                Object.Destroy(menu.gameObject);
            });
            Game.Frames();
            // The menu built at start-up still has its button once the setting is back on.
            Assert.NotNull(Game.Button(_game.Menu.m_mainMenu, "英灵汉化"));
        }
    }
}
