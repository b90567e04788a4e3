using System;
using HarmonyLib;
using UnityEngine;

namespace JallaFen
{
    // How an item that wears an illusion is named, everywhere a name appears: the color,
    // and the indicator that marks it.
    internal static class Presentation
    {
        internal const string RealHex = "A6A6A6";
        internal const string IllusionKey = "lansaza.JallaFen.illusion.v1";
        internal const string NameKey = ItemNames.Key;
        internal const string LegacyNameKey = ItemNames.LegacyKey;

        // The rename color the owner chose.
        internal static string Hex
        {
            get
            {
                // Any value not listed falls back to C586F5.
                switch (Plugin.NameColor.Value)
                {
                    case NameColorPreset.Violet: return "B18CFF";
                    case NameColorPreset.Blue: return "70A7FF";
                    case NameColorPreset.Cyan: return "62DDEA";
                    case NameColorPreset.Green: return "7BDB92";
                    case NameColorPreset.Gold: return "F2C86D";
                    case NameColorPreset.Orange: return "FFA366";
                    case NameColorPreset.Red: return "FF7C85";
                    case NameColorPreset.Pink: return "F29BCF";
                    case NameColorPreset.White: return "EEEEEE";
                    default: return "C586F5";
                }
            }
        }

        // The name in the chosen color.
        internal static string ColorName(string name)
        {
            return NameIndicator.Color(name, Hex);
        }

        // What a plain name becomes wherever an item with an illusion is named: the
        // Illusion indicator setting's marker.
        internal static string MarkName(string name)
        {
            // With the Names feature unavailable, the name passes through unchanged and the
            // indicator setting is ignored.
            if (!Features.Has(Feature.Names))
            {
                return name;
            }
            return NameIndicator.Apply(name, Plugin.Indicator.Value, Hex);
        }

        // The tooltip and panel title: the shown name, marked when the item wears an illusion.
        // `own` is null when the item has no manual name of its own.
        internal static string Title(ItemDrop.ItemData item, string own)
        {
            // The name ItemNames shows takes precedence over own. When both are null, shown is
            // null.
            string shown = ItemNames.Shown(item) ?? own;
            if (!ItemNames.Wears(item))
            {
                return shown;
            }
            return MarkName(shown);
        }

        // The grey line naming what the item really is.
        internal static string RealLine(ItemDrop.ItemData item, bool token)
        {
            // MagicName takes precedence over both. Otherwise token picks m_shared.m_name over
            // ItemNames.RealName.
            return "<color=#" + RealHex + ">" +
                (ItemNames.MagicName(item) ?? (token ? item.m_shared.m_name : ItemNames.RealName(item))) +
                "</color>";
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetIcon))]
    static class InventoryIconPatch
    {
        /// <summary>
        /// Priority.Last runs this after the other GetIcon postfixes, so the donor icon is the
        /// final result.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        static void Postfix(ItemDrop.ItemData __instance, ref Sprite __result)
        {
            // The donor appearance's icon replaces whatever icon was returned.
            long hookStart = DebugLog.Begin();
            try
            {
                Sprite donor = ItemIcons.Donor(__instance);
                // A null or destroyed sprite fails the Unity bool test, and the icon already
                // returned stays.
                if (donor) __result = donor;
            }
            catch (Exception e)
            {
                // The exception is swallowed so GetIcon still returns an icon; WarnOnce reports
                // it.
                Plugin.WarnOnce("Illusion icon", e);
            }
            finally
            {
                DebugLog.End(DebugLog.Hook.Icons, hookStart);
            }
        }
    }
}
