// Stand-in for BepInEx.ConfigurationManager: ConfigurationManager.ConfigSettingEntry, a setting read from a plugin's ConfigFile.
using System;
using System.Collections;
using BepInEx;
using BepInEx.Configuration;

namespace ConfigurationManager;

public class ConfigSettingEntry : SettingEntryBase
{
    public ConfigSettingEntry(ConfigEntryBase entry, BaseUnityPlugin owner)
    {
        Entry = entry;
        // Name and category come straight from the config key and section. The real entry also
        // reads ConfigurationManagerAttributes from the description's tags, which can override
        // them; this stub ignores those tags.
        DispName = entry.Definition.Key;
        Category = entry.Definition.Section;
        Description = entry.Description != null ? entry.Description.Description : null;
        SettingType = entry.SettingType;
        PluginInfo = owner.Info.Metadata;
        AcceptableValues = ValuesOf(entry);
    }

    public ConfigEntryBase Entry { get; }

    public override object Get()
    {
        return Entry.BoxedValue;
    }

    public override void Set(object newValue)
    {
        Entry.BoxedValue = newValue;
    }

    // An AcceptableValueList's values; an enum's values when the setting has no list.
    private static object[] ValuesOf(ConfigEntryBase entry)
    {
        AcceptableValueBase acceptable = entry.Description != null ? entry.Description.AcceptableValues : null;
        if (acceptable != null && acceptable.GetType().IsGenericType && acceptable.GetType().GetGenericTypeDefinition() == typeof(AcceptableValueList<>))
        {
            IEnumerable values = acceptable.GetType().GetProperty("AcceptableValues").GetValue(acceptable) as IEnumerable;
            return values != null ? ToArray(values) : null;
        }
        return entry.SettingType != null && entry.SettingType.IsEnum ? ToArray(Enum.GetValues(entry.SettingType)) : null;
    }

    private static object[] ToArray(IEnumerable values)
    {
        ArrayList list = new ArrayList();
        foreach (object v in values)
        {
            list.Add(v);
        }
        return list.ToArray();
    }
}
