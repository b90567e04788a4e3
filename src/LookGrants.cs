/*
 * Moves an old boolean config entry into the UI preference store, and lists the appearance records
 * a prefab can grant. Migration reads the value from the raw config text, hands it to
 * UiPreferences, then drops the entry. Grant listing filters prefabs with Accepted, then expands
 * each item into normalized variant and quality pairs.
 */
namespace JallaFen;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

internal static class LegacyIconSetting
{
    private const string Section = "Appearance", Key = "Use donor icons";

    internal static void Migrate(ConfigFile config)
    {
        bool save = config.SaveOnConfigSet;
        ConfigEntry<bool> setting = null;

        try
        {
            bool? choice = Read(config.ConfigFilePath);
            // Stops when the file holds no value, or when no preference is saved yet and storing
            // it fails; an already saved preference is kept and only the old entry is removed.
            if (choice == null || !UiPreferences.HasSavedDonorIcons && !UiPreferences.SetDonorIcons(choice.Value))
                return;

            // Auto-save is paused so Bind does not write the file; Bind then Remove drops the
            // entry so Save writes the file without it, and finally removes it if an exception
            // came between.
            config.SaveOnConfigSet = false;
            setting = config.Bind(Section, Key, false, "Migrated to the illusion window.");
            config.Remove(setting.Definition);
            setting = null;
            if (save)
                config.Save();
        }
        catch (Exception e)
        {
            Plugin.WarnOnce("Migrate icon preference", e);
        }
        finally
        {
            if (setting != null)
                config.Remove(setting.Definition);
            config.SaveOnConfigSet = save;
        }
    }

    /// <summary>
    /// The key is no longer bound, so the file is scanned as INI text; the last matching line wins
    /// and a value that is not a bool reads as false.
    /// </summary>
    private static bool? Read(string path)
    {
        if (!File.Exists(path))
            return null;
        string section = "";
        bool? value = null;
        foreach (string raw in File.ReadLines(path))
        {
            string line = raw.Trim();
            if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
            {
                section = line.Substring(1, line.Length - 2);
                continue;
            }
            int split = line.IndexOf('=');
            if (section == Section && split > 0 && line.Substring(0, split).Trim() == Key)
                value = bool.TryParse(line.Substring(split + 1).Trim(), out bool parsed) && parsed;
        }
        return value;
    }
}

internal static class LookGrants
{
    internal const int MaxQuality = 10;

    internal static bool Accepted(GameObject prefab)
    {
        if (!prefab)
            return false;
        if (MobLooks.TryGet(prefab.name, out _))
            return true;
        var shared = prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
        if (shared == null)
            return false;
        // Items pass when they stack only to one and have a supported gear kind, or when they have
        // a particle plan.
        return shared.m_maxStackSize == 1 && Classification.Of(prefab).Kind != GearKind.Unsupported
            || ParticleSources.Plan(prefab) != null;
    }

    internal static List<CollectedAppearance> Looks(GameObject prefab)
    {
        var result = new List<CollectedAppearance>();
        if (!Accepted(prefab))
            return result;

        if (MobLooks.TryGet(prefab.name, out _) || AppearanceCollection.IsFree(prefab.name))
        {
            result.Add(AppearanceCollection.Normalize(new CollectedAppearance(prefab.name, 0, 1)));
            return result;
        }

        var shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
        // With m_variants 5 and 3 icons this gives 3 variants; quality 0 becomes 1 and 15 becomes
        // 10.
        int variants = Math.Max(1, shared.m_variants);
        if (shared.m_icons != null && shared.m_icons.Length > 0)
            variants = Math.Min(variants, shared.m_icons.Length);
        int quality = Math.Max(1, Math.Min(shared.m_maxQuality, MaxQuality));
        // Normalize may map different pairs to one look, so the set keeps only its first
        // appearance.
        var seen = new HashSet<CollectedAppearance>();
        for (int variant = 0; variant < variants; variant++)
        for (int q = 1; q <= quality; q++)
        {
            var look = AppearanceCollection.Normalize(new CollectedAppearance(prefab.name, variant, q));
            if (seen.Add(look))
                result.Add(look);
        }
        return result;
    }
}
