// Stand-in for Jotunn (Jötunn, the Valheim modding library): Jotunn.Managers.LocalizationManager, which holds every mod's language table and writes them into the game's.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Entities;

namespace Jotunn.Managers;

public class LocalizationManager
{
    private static LocalizationManager _instance;
    private static int _version;

    private static readonly FieldInfo TranslationsField = typeof(Localization).GetField("m_translations", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

    // Each mod's table, keyed by the mod's GUID.
    internal readonly Dictionary<string, CustomLocalization> Localizations = new Dictionary<string, CustomLocalization>();

    private readonly Dictionary<Assembly, BepInPlugin> _modOf = new Dictionary<Assembly, BepInPlugin>();

    // What the last LoadAndSetupModLanguages wrote to: game object, language, table version, and
    // one written key whose absence shows the game reloaded its table.
    private Localization _setupFor;
    private string _setupLanguage;
    private int _setupVersion = -1;
    private string _sentinel;

    public static LocalizationManager Instance
    {
        get { return _instance ??= new LocalizationManager(); }
    }

    internal static void Changed()
    {
        _version++;
    }

    // The calling mod's table, created on first use.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public CustomLocalization GetLocalization()
    {
        BepInPlugin mod = CallingMod();
        CustomLocalization loc;
        if (!Localizations.TryGetValue(mod.GUID, out loc))
        {
            loc = new CustomLocalization(mod);
            Localizations[mod.GUID] = loc;
            Changed();
        }
        return loc;
    }

    // Adds an English text to the calling mod's table; an existing one stays unless forceReplace.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddToken(string token, string value, bool forceReplace = false)
    {
        CustomLocalization loc = GetLocalization();
        string existing;
        if (!forceReplace && !string.IsNullOrEmpty(token) && loc.Lookup("English", CustomLocalization.Bare(token), out existing))
        {
            return;
        }
        loc.AddTranslation("English", token, value);
    }

    // Adds a whole language table to the calling mod's table.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddLocalization(string language, Dictionary<string, string> localization)
    {
        CustomLocalization loc = GetLocalization();
        if (localization == null)
        {
            return;
        }
        foreach (KeyValuePair<string, string> kv in localization)
        {
            loc.AddTranslation(language, kv.Key, kv.Value);
        }
    }

    // Writes every mod table into the game's table: English first, then the selected language,
    // whose texts are refused where English already took the token (the shortcoming
    // ValheimCN's "接管 Jotunn MOD 语言表" describes: first come, first served).
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void LoadAndSetupModLanguages(Localization localization)
    {
        if (localization == null)
        {
            return;
        }
        string language = localization.GetSelectedLanguage();
        _sentinel = null;
        foreach (CustomLocalization loc in Localizations.Values)
        {
            Dictionary<string, string> english, own;
            loc.Map.TryGetValue("English", out english);
            if (language == null || !loc.Map.TryGetValue(language, out own))
            {
                own = null;
            }
            if (english != null)
            {
                foreach (KeyValuePair<string, string> kv in english)
                {
                    localization.AddWord(kv.Key, kv.Value);
                    _sentinel ??= kv.Key;
                }
            }
            if (own != null && own != english)
            {
                foreach (KeyValuePair<string, string> kv in own)
                {
                    if (!string.IsNullOrEmpty(kv.Value) && (english == null || !english.ContainsKey(kv.Key)))
                    {
                        localization.AddWord(kv.Key, kv.Value);
                        _sentinel ??= kv.Key;
                    }
                }
            }
        }
    }

    // Called by Main each frame: sets the game's table up again once the game's Localization
    // exists, when its language or table was changed, and when a mod table changed.
    internal void Update()
    {
        Localization game = Localization.instance;
        if (game == null)
        {
            return;
        }
        string language = game.GetSelectedLanguage();
        if (game == _setupFor && language == _setupLanguage && _version == _setupVersion && !Reloaded(game))
        {
            return;
        }
        _setupFor = game;
        _setupLanguage = language;
        _setupVersion = _version;
        LoadAndSetupModLanguages(game);
    }

    private bool Reloaded(Localization game)
    {
        if (_sentinel == null || TranslationsField == null)
        {
            return false;
        }
        Dictionary<string, string> table = TranslationsField.GetValue(game) as Dictionary<string, string>;
        return table != null && !table.ContainsKey(_sentinel);
    }

    // The plugin of the first caller outside this assembly whose assembly holds a [BepInPlugin]
    // type; Jotunn itself when there is none.
    private BepInPlugin CallingMod()
    {
        Assembly self = typeof(LocalizationManager).Assembly;
        foreach (StackFrame frame in new StackTrace(1, false).GetFrames())
        {
            MethodBase m = frame.GetMethod();
            Assembly asm = m != null && m.DeclaringType != null ? m.DeclaringType.Assembly : null;
            if (asm == null || asm == self)
            {
                continue;
            }
            BepInPlugin mod = PluginOf(asm);
            if (mod != null)
            {
                return mod;
            }
        }
        return PluginOf(self);
    }

    private BepInPlugin PluginOf(Assembly asm)
    {
        BepInPlugin mod;
        if (_modOf.TryGetValue(asm, out mod))
        {
            return mod;
        }
        Type[] types;
        try
        {
            types = asm.GetTypes();
        }
        catch (ReflectionTypeLoadException e)
        {
            types = e.Types;
        }
        foreach (Type t in types)
        {
            BepInPlugin attr = t != null ? t.GetCustomAttribute<BepInPlugin>() : null;
            if (attr == null)
            {
                continue;
            }
            PluginInfo info;
            mod = Chainloader.PluginInfos.TryGetValue(attr.GUID, out info) && info.Metadata != null ? info.Metadata : attr;
            break;
        }
        _modOf[asm] = mod;
        return mod;
    }
}
