// Stand-in for Jotunn (Jötunn, the Valheim modding library): Jotunn.Entities.CustomLocalization, one mod's language table.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json;
using BepInEx;
using Jotunn.Managers;

namespace Jotunn.Entities;

public class CustomLocalization
{
    internal CustomLocalization(BepInPlugin sourceMod)
    {
        SourceMod = sourceMod;
    }

    // The mod that owns this table.
    public BepInPlugin SourceMod { get; }

    // Language → token (without "$") → text.
    public Dictionary<string, Dictionary<string, string>> Map { get; } = new Dictionary<string, Dictionary<string, string>>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerable<string> GetLanguages()
    {
        return new List<string>(Map.Keys);
    }

    // The table of one language; null when the mod has none.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IReadOnlyDictionary<string, string> GetTranslations(string language)
    {
        Dictionary<string, string> table;
        return language != null && Map.TryGetValue(language, out table) ? table : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddTranslation(string language, string token, string text)
    {
        if (string.IsNullOrEmpty(language) || string.IsNullOrEmpty(token) || text == null)
        {
            return;
        }
        Dictionary<string, string> table;
        if (!Map.TryGetValue(language, out table))
        {
            table = new Dictionary<string, string>();
            Map[language] = table;
        }
        table[Bare(token)] = text;
        LocalizationManager.Changed();
    }

    // Adds a flat JSON object of token → text to the language's table.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddJsonFile(string language, string fileContent)
    {
        using JsonDocument doc = JsonDocument.Parse(fileContent, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        foreach (JsonProperty p in doc.RootElement.EnumerateObject())
        {
            if (p.Value.ValueKind == JsonValueKind.String)
            {
                AddTranslation(language, p.Name, p.Value.GetString());
            }
        }
    }

    // The text for the game's selected language, else English; the word itself when unknown.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string TryTranslate(string word)
    {
        if (string.IsNullOrEmpty(word))
        {
            return word;
        }
        string token = Bare(word);
        Localization game = Localization.instance;
        string text;
        if (game != null && Lookup(game.GetSelectedLanguage(), token, out text))
        {
            return text;
        }
        return Lookup("English", token, out text) ? text : word;
    }

    internal bool Lookup(string language, string token, out string text)
    {
        Dictionary<string, string> table;
        text = null;
        return language != null && Map.TryGetValue(language, out table) && table.TryGetValue(token, out text) && !string.IsNullOrEmpty(text);
    }

    internal static string Bare(string token)
    {
        return token.Length > 0 && token[0] == '$' ? token.Substring(1) : token;
    }
}
