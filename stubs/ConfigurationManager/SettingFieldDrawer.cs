// Stand-in for BepInEx.ConfigurationManager: ConfigurationManager.SettingFieldDrawer, which draws a setting's value field.
using System;
using System.Collections;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ConfigurationManager;

public class SettingFieldDrawer
{
    // The setting whose drop-down is open; its options are drawn below its value.
    private SettingEntryBase _expanded;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DrawSettingValue(SettingEntryBase setting)
    {
        object value = setting.Get();
        if (setting.AcceptableValues != null && setting.AcceptableValues.Length > 0)
        {
            DrawComboboxField(setting, setting.AcceptableValues);
        }
        else if (setting.SettingType == typeof(bool))
        {
            bool current = value is bool b && b;
            bool changed = GUILayout.Toggle(current, ObjectToGuiContent(current));
            if (changed != current)
            {
                setting.Set(changed);
            }
        }
        else
        {
            string text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
            string edited = GUILayout.TextField(text);
            if (edited != text)
            {
                TrySet(setting, edited);
            }
        }
    }

    // The current value as a button; clicked, the options drop down, and a clicked option is set.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DrawComboboxField(SettingEntryBase setting, IList list)
    {
        if (GUILayout.Button(ObjectToGuiContent(setting.Get())))
        {
            _expanded = _expanded == setting ? null : setting;
        }
        if (_expanded != setting)
        {
            return;
        }
        foreach (object option in list)
        {
            if (GUILayout.Button(ObjectToGuiContent(option)))
            {
                setting.Set(option);
                _expanded = null;
            }
        }
    }

    // Enums by name, anything else by its invariant text.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static GUIContent ObjectToGuiContent(object x)
    {
        return new GUIContent(Convert.ToString(x, CultureInfo.InvariantCulture) ?? "");
    }

    private static void TrySet(SettingEntryBase setting, string text)
    {
        try
        {
            Type type = setting.SettingType;
            setting.Set(type == typeof(string) ? text : Convert.ChangeType(text, type, CultureInfo.InvariantCulture));
        }
        catch (Exception)
        {
            // Not a value of the setting's type (yet): keep the old one.
        }
    }
}
