// Stand-in for Valheim (assembly_valheim), written for JallaFen: Localization, $token replacement from a small English table. Not the game's code.
using System;
using System.Collections.Generic;
using System.Text;

public class Localization
{
    private static Localization m_instance;

    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>(StringComparer.Ordinal);

    public static event Action OnLanguageChange;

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
        string[] english =
        {
            "inventory_craftbutton", "Craft",
            "inventory_upgradebutton", "Upgrade",
            "inventory_maxquality", "Max quality",
            "inventory_upgrade", "Upgrade $1 to level $2",
            "inventory_full", "Inventory full",
            "inventory_split", "Split",
            "hud_crafting", "Crafting",
            "msg_repaired", "$1 repaired",
            "msg_missingrequirement", "Missing requirements",
            "msg_missingitem", "$1 is missing",
            "msg_cantupgrade", "$1 can't be upgraded further",
            "msg_upgraded", "$1 upgraded",
            "msg_noroom", "Not enough room",
            "msg_added", "Added",
            "msg_dropped", "Dropped",
            "msg_cantdrop", "Can't drop that",
            "msg_newitem", "New item",
            "msg_newmaterial", "New material",
            "msg_newtrophy", "New trophy",
            "hud_equipping", "Equipping",
            "hud_unequipping", "Unequipping",
            "hud_reloading", "Reloading",
            "inventory_pickup", "Pick up",
            "item_crafter", "Crafted by",
            "item_durability", "Durability",
            "item_parts", "Parts",
            "item_quality", "Quality",
            "item_seteffect", "Set effect",
            "item_stack", "Stack",
            "item_weight", "Weight",
            "piece_armorstand", "Armor stand",
            "piece_armorstand_cantattach", "Can't attach that here",
            "piece_itemstand_attach", "Attach",
            "piece_itemstand_take", "Take",
            "item_sword_iron", "Iron sword",
            "item_sword_bronze", "Bronze sword",
            "item_axe_stone", "Stone axe",
            "item_axe_bronze", "Bronze axe",
            "item_club", "Club",
            "item_bow", "Crude bow",
            "item_helmet_leather", "Leather helmet",
            "item_helmet_bronze", "Bronze helmet",
            "item_cape_deerhide", "Deer hide cape",
            "item_trophy_boar", "Boar trophy",
            "item_trophy_deer", "Deer trophy",
            "item_wood", "Wood",
            "item_stone", "Stone",
        };
        for (int i = 0; i + 1 < english.Length; i += 2)
        {
            m_translations[english[i]] = english[i + 1];
        }
    }

    /// <summary>
    /// The language argument is ignored in this stub, and no strings are loaded or changed before
    /// the event fires, unlike Valheim, which switches to and loads the chosen language first.
    /// </summary>
    public void SetLanguage(string language)
    {
        OnLanguageChange?.Invoke();
    }

    // Each $word becomes its translation; a word with none shows as [word], as in the game.
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }
        StringBuilder result = new StringBuilder();
        int from = 0;
        while (FindNextWord(text, from, out string word, out int start, out int end))
        {
            result.Append(text, from, start - from);
            result.Append(Translate(word));
            from = end;
        }
        result.Append(text, from, text.Length - from);
        return result.ToString();
    }

    public string Localize(string text, params string[] words)
    {
        string localized = Localize(text);
        for (int i = 0; i < words.Length; i++)
        {
            localized = localized.Replace("$" + (i + 1), Localize(words[i]));
        }
        return localized;
    }

    // $KEY_Name shows the key bound to the input Name.
    public string Translate(string word)
    {
        if (word.StartsWith("KEY_", StringComparison.Ordinal))
        {
            return ZInput.instance != null ? ZInput.instance.GetBoundKeyString(word.Substring(4), true) : word.Substring(4);
        }
        if (m_translations.TryGetValue(word, out string value))
        {
            return value;
        }
        return "[" + word + "]";
    }

    private static bool FindNextWord(string text, int from, out string word, out int start, out int end)
    {
        word = null;
        start = -1;
        end = -1;
        for (int i = from; i < text.Length - 1; i++)
        {
            // $1, $2... are placeholders for inserted words, not tokens.
            if (text[i] != '$' || !(char.IsLetter(text[i + 1]) || text[i + 1] == '_'))
            {
                continue;
            }
            int j = i + 1;
            while (j < text.Length && (char.IsLetterOrDigit(text[j]) || text[j] == '_'))
            {
                j++;
            }
            word = text.Substring(i + 1, j - i - 1);
            start = i;
            end = j;
            return true;
        }
        return false;
    }
}
