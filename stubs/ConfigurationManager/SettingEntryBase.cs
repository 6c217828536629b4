// Stand-in for BepInEx.ConfigurationManager: ConfigurationManager.SettingEntryBase, one setting as the window shows it.
using System;
using System.Runtime.CompilerServices;
using BepInEx;

namespace ConfigurationManager;

public abstract class SettingEntryBase
{
    // Shown texts: copied from the setting when the list is built, so they can be rewritten here.
    public string DispName
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get;
        protected set;
    }

    public string Category
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get;
        protected set;
    }

    public string Description
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get;
        protected set;
    }

    // The plugin the setting belongs to.
    public BepInPlugin PluginInfo { get; protected set; }

    public Type SettingType { get; protected set; }

    // The values to choose from; null when any value of SettingType goes.
    public object[] AcceptableValues { get; protected set; }

    public abstract object Get();

    public abstract void Set(object newValue);
}
