// Stand-in for the game's Localization (its English token table), written from the plug-in's calls.
// Localize replaces each $token found in the table; with words it also fills $1..$n.

using System.Collections.Generic;
using System.Text.RegularExpressions;

public class Localization
{
    public static Localization instance { get; } = new Localization();

    private static readonly Regex s_token = new Regex(@"\$([A-Za-z0-9_]+)");

    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>
    {
        { "item_wood", "Wood" }, { "item_wood_description", "Logs of wood." },
        { "item_stone", "Stone" }, { "item_stone_description", "A grey stone." },
        { "item_resin", "Resin" }, { "item_resin_description", "Sticky resin." },
        { "item_coins", "Coins" }, { "item_coins_description", "Shiny coins." },
        { "item_sword_iron", "Iron sword" }, { "item_sword_iron_description", "A sword of iron." },
        { "item_chest_bronze", "Bronze plate cuirass" }, { "item_chest_bronze_description", "Chest armour of bronze." },
        { "item_knife_flint", "Flint knife" }, { "item_knife_flint_description", "A knife of flint." },
        { "item_quality", "Quality" }, { "item_stack", "Stack" },
        { "piece_chest", "Chest" },
        { "inventory_pickup", "Pick up" }, { "inventory_stackall", "Place stacks" },
        { "msg_added", "Added" }, { "msg_noroom", "Your inventory is full" }, { "msg_cantuse", "You can't use that" },
        { "msg_stackall", "Stacked $1 items" }, { "msg_upgraded", "Upgraded $1 to quality $2" },
        { "msg_cantupgrade", "That can't be upgraded" },
    };

    /// <summary>Adds or replaces a word; the key comes without "$".</summary>
    public void AddWord(string key, string value)
    {
        m_translations[key] = value;
    }

    /// <summary>The text with every known $token replaced by its word.</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        return s_token.Replace(text, m => m_translations.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
    }

    /// <summary>The text localized, then $1..$n replaced by the (localized) words.</summary>
    public string Localize(string text, params string[] words)
    {
        string result = Localize(text);
        for (int i = words.Length; i >= 1; i--)
            result = result.Replace("$" + i, Localize(words[i - 1]));
        return result;
    }
}
