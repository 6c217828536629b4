// Stand-in for Valheim's assembly_valheim: Localization, the game's $token translation table.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

public class Localization
{
    // A token is "$" followed by word characters; "$1", "$2"... are argument slots, not tokens.
    private static readonly Regex s_token = new Regex(@"\$([A-Za-z0-9_]+)");
    private static readonly Regex s_slot = new Regex(@"\$([0-9]+)");

    // Built-in words: key (without "$"), English, Chinese.
    private static readonly string[] s_languages = { "English", "Chinese" };
    private static readonly string[][] s_words =
    {
        new[] { "item_wood", "Wood", "木材" },
        new[] { "item_wood_description", "A good sturdy piece of wood.", "一块结实的好木头。" },
        new[] { "item_stone", "Stone", "石头" },
        new[] { "item_stone_description", "A piece of rock.", "一块石头。" },
        new[] { "item_coins", "Coins", "金币" },
        new[] { "item_coins_description", "Shiny coins, traders like them.", "闪亮的金币，商人很喜欢。" },
        new[] { "item_weight", "Weight", "重量" },
        new[] { "inventory_pickup", "Pick up", "拾取" },
        new[] { "biome_meadows", "Meadows", "草原" },
        new[] { "biome_blackforest", "Black Forest", "黑森林" },
        new[] { "biome_swamp", "Swamp", "沼泽" },
        new[] { "biome_mountain", "Mountain", "山脉" },
        new[] { "biome_plains", "Plains", "平原" },
        new[] { "biome_mistlands", "Mistlands", "迷雾之地" },
        new[] { "biome_ashlands", "Ashlands", "灰烬之地" },
        new[] { "biome_deepnorth", "Deep North", "极北之地" },
        new[] { "biome_ocean", "Ocean", "海洋" },
        new[] { "menu_start", "Start Game", "开始游戏" },
        new[] { "menu_settings", "Settings", "设置" },
        new[] { "menu_exit", "Quit", "退出" },
    };

    private static Localization m_instance;

    // Keys are stored without the leading "$", e.g. "item_wood".
    private Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private string m_language;

    public static Localization instance
    {
        get
        {
            if (m_instance == null)
            {
                m_instance = new Localization();
            }
            return m_instance;
        }
    }

    private Localization()
    {
        SetLanguage("English");
    }

    public string GetSelectedLanguage()
    {
        return m_language;
    }

    // Selects a language and reloads the table: English first, then the language's own words on
    // top, so a word missing in that language falls back to English. Words added with AddWord are
    // dropped, as on a reload of the game's tables.
    public void SetLanguage(string language)
    {
        m_language = language;
        m_translations.Clear();
        LoadColumn(0);
        int column = System.Array.IndexOf(s_languages, language);
        if (column > 0)
        {
            LoadColumn(column);
        }
    }

    private void LoadColumn(int column)
    {
        foreach (string[] row in s_words)
        {
            m_translations[row[0]] = row[column + 1];
        }
    }

    // Replaces every known $token in the text; unknown tokens and $1-style slots stay as they are.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0)
        {
            return text;
        }
        return s_token.Replace(text, m =>
        {
            string key = m.Groups[1].Value;
            string value;
            if (char.IsDigit(key[0]) || !m_translations.TryGetValue(key, out value))
            {
                return m.Value;
            }
            return value;
        });
    }

    // Localizes the text, then fills $1, $2... with the words, each localized too.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string Localize(string text, params string[] words)
    {
        string result = Localize(text);
        if (string.IsNullOrEmpty(result) || words == null || words.Length == 0)
        {
            return result;
        }
        return s_slot.Replace(result, m =>
        {
            int n;
            if (!int.TryParse(m.Groups[1].Value, out n) || n < 1 || n > words.Length)
            {
                return m.Value;
            }
            return Localize(words[n - 1]) ?? "";
        });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddWord(string key, string value)
    {
        m_translations[key] = value;
    }
}
