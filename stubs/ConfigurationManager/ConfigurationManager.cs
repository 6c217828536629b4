// Stand-in for BepInEx.ConfigurationManager: ConfigurationManager.ConfigurationManager, the plugin and its settings window.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace ConfigurationManager;

[BepInPlugin(GUID, "Configuration Manager", Version)]
public class ConfigurationManager : BaseUnityPlugin
{
    public const string GUID = "com.bepis.bepinex.configurationmanager";
    public const string Version = "18.4";

    private readonly SettingFieldDrawer _fieldDrawer = new SettingFieldDrawer();
    private bool _displayingWindow;

    // Every setting of every loaded plugin, built when the window opens.
    private List<SettingEntryBase> _allSettings = new List<SettingEntryBase>();

    // What the window draws: _allSettings filtered by searchText, grouped by plugin then category.
    private List<PluginSettings> _filteredSettings = new List<PluginSettings>();

    private string searchText = "";
    private string _filteredFor = "";

    // Stand-in only: the loaded instance.
    public static ConfigurationManager Instance { get; private set; }

    /// <summary>
    /// The stub's window opens only when this is set from outside. The real plugin also toggles it
    /// from Update with a configurable hotkey, F1 by default.
    /// </summary>
    public bool DisplayingWindow
    {
        get { return _displayingWindow; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
            _displayingWindow = value;
            if (value)
            {
                BuildSettingList();
            }
        }
    }

    private void Awake()
    {
        Instance = this;
    }

    private void BuildSettingList()
    {
        _allSettings = new List<SettingEntryBase>();
        foreach (PluginInfo info in Chainloader.PluginInfos.Values)
        {
            if (info == null || info.Instance == null || info.Instance.Config == null)
            {
                continue;
            }
            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> kv in info.Instance.Config)
            {
                if (kv.Value != null)
                {
                    _allSettings.Add(new ConfigSettingEntry(kv.Value, info.Instance));
                }
            }
        }
        RebuildFilteredSettingList();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RebuildFilteredSettingList()
    {
        // The whole trimmed text is matched as one term against name, description and category
        // only. The real plugin splits the search on spaces and requires every word to match, also
        // checking plugin name, GUID and values.
        _filteredFor = searchText ?? "";
        string term = _filteredFor.Trim();
        IEnumerable<SettingEntryBase> hits = _allSettings;
        if (term.Length > 0)
        {
            hits = hits.Where(s => Contains(s.DispName, term) || Contains(s.Description, term) || Contains(s.Category, term));
        }
        _filteredSettings = hits
            .GroupBy(s => s.PluginInfo)
            .OrderBy(g => g.Key.Name, StringComparer.OrdinalIgnoreCase)
            .Select(g => new PluginSettings(g.Key, g.GroupBy(s => s.Category ?? "").OrderBy(c => c.Key, StringComparer.Ordinal).Select(c => c.ToList()).ToList()))
            .ToList();
    }

    private static bool Contains(string text, string term)
    {
        return text != null && text.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Draws straight into the screen layout, with no window frame, scrolling or dragging. The real
    /// plugin draws its list inside a GUILayout.Window.
    /// </summary>
    private void OnGUI()
    {
        if (!DisplayingWindow)
        {
            return;
        }
        if ((searchText ?? "") != _filteredFor)
        {
            RebuildFilteredSettingList();
        }
        GUILayout.BeginVertical();
        GUILayout.BeginHorizontal();
        GUILayout.Label("Search: ");
        searchText = GUILayout.TextField(searchText ?? "");
        GUILayout.EndHorizontal();
        foreach (PluginSettings plugin in _filteredSettings)
        {
            GUILayout.Label(plugin.Info.Name);
            foreach (List<SettingEntryBase> category in plugin.Categories)
            {
                GUILayout.Label(category[0].Category);
                foreach (SettingEntryBase setting in category)
                {
                    DrawSingleSetting(setting);
                }
            }
        }
        GUILayout.EndVertical();
    }

    // The name, the value field, then the description (a tooltip in the real window).
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DrawSingleSetting(SettingEntryBase setting)
    {
        GUILayout.BeginHorizontal();
        GUILayout.Label(new GUIContent(setting.DispName));
        _fieldDrawer.DrawSettingValue(setting);
        GUILayout.EndHorizontal();
        string description = setting.Description;
        if (!string.IsNullOrEmpty(description))
        {
            GUILayout.Label(description);
        }
    }

    private sealed class PluginSettings
    {
        public PluginSettings(BepInPlugin info, List<List<SettingEntryBase>> categories)
        {
            Info = info;
            Categories = categories;
        }

        public BepInPlugin Info { get; }

        public List<List<SettingEntryBase>> Categories { get; }
    }
}
