using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValheimCN.Tests
{
    /// <summary>
    /// One game per test run, the way players run the plugin: a game folder with BepInEx/plugins
    /// (ValheimCN, Jotunn, ConfigurationManager and the two test mods) and the dictionaries under
    /// BepInEx/config/ValheimCN, the game booted in Chinese, the stand-in BepInEx loader started,
    /// the main menu shown. The plugin's state and patches are process-wide, so every test shares it.
    /// </summary>
    public sealed class Game : ILogListener
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "valheimcn-tests-" + Guid.NewGuid().ToString("N"));
        public readonly List<string> Log = new List<string>();
        public string ConfigDir => Path.Combine(Root, "BepInEx", "config");
        public string DictDir => Path.Combine(ConfigDir, "ValheimCN");

        public Game()
        {
            string bin = AppContext.BaseDirectory;
            string plugins = Path.Combine(Root, "BepInEx", "plugins");
            string own = Path.Combine(plugins, "ValheimCN");
            Directory.CreateDirectory(Path.Combine(own, "Localization"));
            Directory.CreateDirectory(DictDir);
            foreach (string dll in new[] { "ValheimCN", "0Harmony", "Newtonsoft.Json" })
                File.Copy(Path.Combine(bin, "plugin", dll + ".dll"), Path.Combine(own, dll + ".dll"));
            foreach (string dll in new[] { "Jotunn", "ConfigurationManager", "CoolMod", "OtherMod" })
                File.Copy(Path.Combine(bin, dll + ".dll"), Path.Combine(plugins, dll + ".dll"));
            // OtherMod's dictionary ships inside the plugin folder; the others are the player's.
            foreach (string f in Directory.GetFiles(Path.Combine(bin, "data")))
                File.Copy(f, Path.Combine(Path.GetFileName(f).StartsWith("OtherMod") ? Path.Combine(own, "Localization") : DictDir, Path.GetFileName(f)));

            BepInEx.Logging.Logger.Listeners.Add(this);
            GameBootstrap.Boot("Chinese");
            Chainloader.Initialize(Root);
            Chainloader.Start();
            Menu = GameBootstrap.ShowMainMenu();
            // One second of frames: dictionaries of mods loaded after ValheimCN load on its timer.
            Frames(60);
            OtherGreetingAfterStart = Localization.instance.Localize("$om_greeting");
        }

        /// <summary>The game's main menu shown at start.</summary>
        public readonly FejdStartup Menu;

        /// <summary>OtherMod's Jotunn token as the game shows it right after start-up, before any test adds tables.</summary>
        public readonly string OtherGreetingAfterStart;

        public void LogEvent(object sender, LogEventArgs e)
        {
            lock (Log) Log.Add(e.Data?.ToString() ?? "");
        }

        public static void Frames(int n = 1)
        {
            for (int i = 0; i < n; i++) PlayerLoop.Frame();
        }

        /// <summary>Lines logged while the action ran.</summary>
        public List<string> LogOf(Action action)
        {
            int from;
            lock (Log) from = Log.Count;
            action();
            lock (Log) return Log.Skip(from).ToList();
        }

        public static BaseUnityPlugin Plugin(string guid) => Chainloader.PluginInfos[guid].Instance;

        public static ConfigEntry<T> Setting<T>(string section, string key)
            => (ConfigEntry<T>)Plugin("Veldavia.ValheimCN").Config[new ConfigDefinition(section, key)];

        /// <summary>Flips one of ValheimCN's switches for the duration of the action.</summary>
        public static void With(string section, string key, bool value, Action action)
        {
            ConfigEntry<bool> e = Setting<bool>(section, key);
            bool old = e.Value;
            e.Value = value;
            try { action(); }
            finally { e.Value = old; }
        }

        /// <summary>The game's language for the duration of the action (the plugin re-reads it every 2 s).</summary>
        public static void InLanguage(string language, Action action)
        {
            GameBootstrap.Boot(language);
            PlayerLoop.Frame(2.5f);
            try { action(); }
            finally { GameBootstrap.Boot("Chinese"); PlayerLoop.Frame(2.5f); Frames(2); }
        }

        /// <summary>An internal member of the loaded ValheimCN assembly, for what no outlet shows.</summary>
        public static object Internal(string type, string member, params object[] args)
        {
            Type t = PluginType(type);
            const BindingFlags all = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            PropertyInfo p = t.GetProperty(member, all);
            if (p != null) return p.GetValue(null);
            FieldInfo f = t.GetField(member, all);
            if (f != null) return f.GetValue(null);
            return t.GetMethods(all).First(m => m.Name == member && m.GetParameters().Length == args.Length).Invoke(null, args);
        }

        static Type PluginType(string name) => Plugin("Veldavia.ValheimCN").GetType().Assembly.GetType("ValheimCN." + name, true);

        /// <summary>The open CNPanel's GameObject, or null.</summary>
        public static GameObject PanelObject()
        {
            Component panel = (Component)UnityEngine.Object.FindObjectOfType(PluginType("CNPanel"));
            return panel != null ? panel.gameObject : null;
        }

        public static void ClosePanel()
        {
            if (PanelObject() == null) return;
            Input.PressKey(KeyCode.Escape);
            Frames();
        }

        /// <summary>The Button under root whose label reads exactly label, or null.</summary>
        public static Button Button(GameObject root, string label)
        {
            Button b = root.GetComponent<Button>();
            if (b != null && Texts(root).Contains(label)) return b;
            for (int i = 0; i < root.transform.childCount; i++)
            {
                b = Button(root.transform.GetChild(i).gameObject, label);
                if (b != null) return b;
            }
            return null;
        }

        /// <summary>Every Text under a GameObject, for reading what a uGUI panel shows.</summary>
        public static List<string> Texts(GameObject root)
        {
            var texts = new List<string>();
            Text t = root.GetComponent<Text>();
            if (t != null) texts.Add(t.text);
            for (int i = 0; i < root.transform.childCount; i++) texts.AddRange(Texts(root.transform.GetChild(i).gameObject));
            return texts;
        }
    }

    [CollectionDefinition("game")]
    public sealed class GameCollection : ICollectionFixture<Game>
    {
    }
}
