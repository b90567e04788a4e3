using System;
using HarmonyLib;
using UnityEngine;

namespace JallaFen;

/// <summary>The donor-owned ZDO that Valheim sends to every observer of the actual
/// wearer. FashionBetter intentionally refuses to replicate these strings; this
/// bridge preserves its owner/observer contract without republishing caches.</summary>
internal static class EquipmentNetwork
{
    /// <summary>Valheim's EQ fields in their core ZDO order.</summary>
    private static readonly string[] ItemFields =
    {
        "m_rightItem", "m_leftItem", "m_hiddenRightItem", "m_hiddenLeftItem",
        "m_chestItem", "m_legItem", "m_helmetItem", "m_shoulderItem"
    };
    /// <summary>
    /// Indexed by (int)GearSlot, so ItemFields must list slots in GearSlot's order.
    /// </summary>
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData>[]
        Fields = BuildFields();
    /// <summary>
    /// A stable hash gives every peer the same key.
    /// </summary>
    private static readonly int WearerKey =
        "lansaza.JallaFen.wearer".GetStableHashCode();
    private static readonly int[] Keys = BuildKeys();

    private static AccessTools.FieldRef<Humanoid, ItemDrop.ItemData>[] BuildFields()
    {
        var fields = new AccessTools.FieldRef<Humanoid, ItemDrop.ItemData>[
            ItemFields.Length];
        for (int i = 0; i < fields.Length; i++)
        {
            // A missing field throws during static initialization, making every later use of this
            // class fail.
            var field = AccessTools.Field(typeof(Humanoid), ItemFields[i]) ??
                        throw new MissingFieldException(ItemFields[i]);
            fields[i] = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>(field);
        }
        return fields;
    }

    private static int[] BuildKeys()
    {
        var keys = new int[ItemFields.Length];
        for (int i = 0; i < keys.Length; i++)
            keys[i] = ("lansaza.JallaFen.slot." + (GearSlot)i).GetStableHashCode();
        return keys;
    }

    internal static string Read(VisEquipment visual, GearSlot slot)
    {
        if (visual.m_isArmorStand) return ArmorStandLooks.Read(visual, slot);
        // The local player and the character-select preview read their own fields directly instead
        // of the ZDO.
        if (visual.m_playerComponent &&
            (visual.m_playerComponent == Player.m_localPlayer ||
             (FejdStartup.instance &&
              visual.m_playerComponent == FejdStartup.instance.GetPreviewPlayer())))
            return Illusions.Raw(Fields[(int)slot](visual.m_playerComponent));

        var view = Native.Equipment.View(visual);
        if (!view || !view.IsValid()) return "";
        var data = view.GetZDO();
        var raw = data.GetString(Keys[(int)slot], "");
        // The ZDO is observer-visible. Never take another player's private
        // custom appearance unless the explicit privacy override allows it.
        // Core equipment remains visible, because observers always see it.
        if (raw.Length > 0 && !Plugin.SeeOthers.Value && !Own(data))
            return "";
        return raw;
    }

    private static bool Own(ZDO data)
    {
        // With no local player the id is 0, so nothing is ever treated as own.
        var id = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0L;
        return id != 0 && data.GetLong(WearerKey, 0L) == id;
    }

    internal static void Publish(Humanoid humanoid, VisEquipment visual)
    {
        if (!Features.Has(Feature.Equipment)) return;
        if (humanoid is not Player player || !visual) return;
        // Monster clones and portraits must never replace their source player's
        // replicated equipment.
        var view = Native.Equipment.View(visual);
        // Only the ZDO owner writes.
        if (!view || !view.IsValid() || !view.IsOwner()) return;
        var data = view.GetZDO();
        var id = player.GetPlayerID();
        if (data.GetLong(WearerKey, 0L) != id) data.Set(WearerKey, id);
        for (int i = 0; i < Fields.Length; i++)
        {
            // A procedural morph is deliberately not a transmissible appearance
            // identity. Observers must resolve their own local ObjectDB clone.
            var raw = Illusions.Raw(Fields[i](humanoid));
            // Oversized appearances are published as empty rather than truncated.
            if (raw.Length > Appearance.MaxLength) raw = "";
            // Setting only on change keeps an unchanged ZDO from being marked modified again.
            if (data.GetString(Keys[i], "") != raw) data.Set(Keys[i], raw);
        }
    }
}

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.SetupVisEquipment),
    typeof(VisEquipment), typeof(bool))]
internal static class PublishEquipmentPatch
{
    [HarmonyPostfix]
    private static void Postfix(Humanoid __instance, VisEquipment visEq)
    {
        // A failure here is logged once and never escapes into the game's own equipment setup.
        try { EquipmentNetwork.Publish(__instance, visEq); }
        catch (Exception error) { Plugin.WarnOnce("Cosmetic equipment publication", error); }
    }
}
