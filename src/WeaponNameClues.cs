/*
 * Reads weapon family and handedness hints out of an item's prefab name and display name, then
 * checks them against the item's own type data to pick a GearKind. Read splits both strings into
 * lowercase words, sets flags from the words it recognises, and memoises the result per name pair.
 * Resolve rejects combinations where the name and the item disagree. The name picks the family and
 * the paired variant, while the one- or two-handed form of the result comes from the shared item
 * data.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace JallaFen;

internal sealed class WeaponNameClues
{
    private enum Family { Sword, Axe, Mace, Knife, Spear, Fists, Polearm, Bow, Crossbow, Staff, Pickaxe, Buckler, RoundShield, TowerShield }
    /// <summary>
    /// Splits at a lowercase-or-digit to capital change, before the last capital of a run followed
    /// by a lowercase letter, and at runs of non-alphanumerics: "TwoHandedSword_2H" gives Two,
    /// Handed, Sword, 2, H. A leading separator yields an empty first word, which matches no case.
    /// </summary>
    private static readonly Regex Boundary = new("(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])|[^a-zA-Z0-9]+", RegexOptions.CultureInvariant);
    /// <summary>
    /// Read hands out these instances shared; Add runs on an instance only before it is stored
    /// here.
    /// </summary>
    private static readonly Dictionary<string, WeaponNameClues> Cache = new(StringComparer.Ordinal);

    private readonly HashSet<Family> families = new();
    private bool oneHanded;
    private bool twoHanded;
    private bool paired;

    /// <summary>
    /// True when the names point at two families, or mark the item one-handed while also marking it
    /// two-handed or paired; Resolve turns this into Unsupported.
    /// </summary>
    internal bool Conflict => families.Count > 1 || (oneHanded && (twoHanded || paired));
    internal bool HasFamily => families.Count > 0;

    internal static WeaponNameClues Read(string prefab, string rawName)
    {
        prefab ??= "";
        rawName ??= "";
        // Overlong input gets an empty, uncached instance, which Resolve always reports as
        // UnknownWeapon.
        if (prefab.Length > 512 || rawName.Length > 512) return new();
        // The newline keeps pairs like ("ab","c") and ("a","bc") on separate keys.
        string key = prefab + "\n" + rawName;
        if (Cache.TryGetValue(key, out WeaponNameClues clues)) return clues;
        clues = new();
        clues.Add(prefab);
        clues.Add(rawName);
        // The whole cache is dropped once it holds 2048 entries, rather than single entries being
        // evicted.
        if (Cache.Count >= 2048) Cache.Clear();
        Cache[key] = clues;
        return clues;
    }

    private void Add(string value)
    {
        string[] words = Boundary.Split(value);
        for (int i = 0; i < words.Length; i++) words[i] = words[i].ToLowerInvariant();
        for (int i = 0; i < words.Length; i++)
        {
            // A one-word lookahead lets two-word phrases such as "round shield" or "two handed"
            // match on their first word; the last word sees an empty string.
            string next = i + 1 < words.Length ? words[i + 1] : "";
            switch (words[i])
            {
            case "sword": case "swords": families.Add(Family.Sword); break;
            case "greatsword": families.Add(Family.Sword); twoHanded = true; break;
            case "axe": case "axes": families.Add(Family.Axe); break;
            case "battleaxe": families.Add(Family.Axe); twoHanded = true; break;
            case "club": case "clubs": case "mace": case "maces": families.Add(Family.Mace); break;
            case "sledge": families.Add(Family.Mace); twoHanded = true; break;
            case "knife": case "knives": case "dagger": case "daggers": families.Add(Family.Knife); break;
            case "spear": case "spears": families.Add(Family.Spear); break;
            case "fist": case "fists": families.Add(Family.Fists); break;
            case "atgeir": case "polearm": case "polearms": families.Add(Family.Polearm); break;
            case "bow": case "bows": families.Add(Family.Bow); break;
            case "crossbow": case "crossbows": families.Add(Family.Crossbow); break;
            case "staff": case "staves": families.Add(Family.Staff); break;
            case "pickaxe": case "pickaxes": families.Add(Family.Pickaxe); break;
            case "buckler": families.Add(Family.Buckler); break;
            case "roundshield": families.Add(Family.RoundShield); break;
            case "towershield": families.Add(Family.TowerShield); break;
            case "round" when next == "shield": families.Add(Family.RoundShield); break;
            case "tower" when next == "shield": families.Add(Family.TowerShield); break;
            // Covers the reversed order, as in "ShieldRound".
            case "shield": if (next == "round") families.Add(Family.RoundShield); if (next == "tower") families.Add(Family.TowerShield); break;
            case "paired": case "dual": paired = true; break;
            case "one" when next is "handed" or "h": oneHanded = true; break;
            case "two" when next is "handed" or "h": twoHanded = true; break;
            case "onehanded" or "1h": oneHanded = true; break;
            case "twohanded" or "2h": twoHanded = true; break;
            // Digits and "h" arrive as separate words because the regex splits "2H"; a lowercase
            // "2h" is not split and matches the "2h" case above instead.
            case "1" when next is "handed" or "h": oneHanded = true; break;
            case "2" when next is "handed" or "h": twoHanded = true; break;
            }
        }
    }

    internal GearKind Resolve(ItemDrop.ItemData.SharedData shared)
    {
        if (Conflict) return GearKind.Unsupported;
        // Any item that is neither a two-handed type nor in one of these animation states gets the
        // one-handed kind below, even when its name says two-handed.
        bool twoHand = shared.m_itemType is ItemDrop.ItemData.ItemType.TwoHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
            || shared.m_animationState is ItemDrop.ItemData.AnimationState.Greatsword or ItemDrop.ItemData.AnimationState.TwoHandedClub or ItemDrop.ItemData.AnimationState.Atgeir or ItemDrop.ItemData.AnimationState.DualAxes or ItemDrop.ItemData.AnimationState.Knives;
        bool oneHand = shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon;
        // Name flags only reject mismatches: a name saying one-handed on a TwoHandedWeapon, or
        // two-handed or paired on a OneHandedWeapon, gives Unsupported.
        if ((twoHand && oneHanded) || (oneHand && (twoHanded || paired))) return GearKind.Unsupported;
        if (!HasFamily) return GearKind.UnknownWeapon;
        // Conflict has already ruled out more than one family, so this loop sees exactly one and
        // returns from it.
        foreach (Family family in families)
        {
            switch (family)
            {
            case Family.Sword: return paired ? GearKind.Unsupported : twoHand ? GearKind.Sword2H : GearKind.Sword1H;
            // "DualAxe" on a TwoHandedWeapon gives DualAxes; the same name on a OneHandedWeapon
            // was already turned into Unsupported above.
            case Family.Axe: return paired ? GearKind.DualAxes : twoHand ? GearKind.Axe2H : GearKind.Axe1H;
            case Family.Mace: return paired ? GearKind.Unsupported : twoHand ? GearKind.Sledge : GearKind.Mace1H;
            case Family.Knife: return paired ? GearKind.DualKnives : twoHand ? GearKind.Unsupported : GearKind.Knife;
            case Family.Spear: return GearKind.Spear;
            case Family.Fists: return GearKind.Fists;
            case Family.Polearm: return GearKind.Atgeir;
            case Family.Bow: return GearKind.Bow;
            case Family.Crossbow: return GearKind.Crossbow;
            case Family.Pickaxe: return GearKind.Pickaxe;
            case Family.Buckler: return GearKind.Buckler;
            case Family.RoundShield: return GearKind.RoundShield;
            case Family.TowerShield: return GearKind.TowerShield;
            case Family.Staff: return GearKind.Unsupported;
            }
        }
        return GearKind.UnknownWeapon;
    }
}
