/*
 * Reads the stored appearance string for each gear slot of the armor stand that owns a
 * VisEquipment. Per-visual state lives in a ConditionalWeakTable, so it goes away with the visual.
 * Read finds and keeps the stand and its network view, and Refresh reloads every slot from the ZDO
 * only when the ZDO object or its DataRevision changes.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace JallaFen
{
    static class ArmorStandLooks
    {
        static readonly ConditionalWeakTable<VisEquipment, StandState> States =
            new ConditionalWeakTable<VisEquipment, StandState>();

        /// <summary>
        /// Raw is indexed by position in this array in Refresh, and by (int)GearSlot in Read.
        /// </summary>
        static readonly VisSlot[] Slots =
        {
            VisSlot.RightHand, VisSlot.LeftHand, VisSlot.Utility, VisSlot.Shield,
            VisSlot.Chest, VisSlot.Legs, VisSlot.Helmet, VisSlot.Shoulder
        };

        // Reads the stand's stored items again only when its data revision changes.
        internal static string Read(VisEquipment visual, GearSlot slot)
        {
            // The stand is looked up only when the state is created; if none is found, every later
            // call returns an empty string.
            var state = States.GetValue(visual, equipment => new StandState
            {
                Stand = equipment.GetComponentInParent<ArmorStand>()
            });
            var stand = state.Stand;
            if (!stand) return string.Empty;

            // The view is kept once found, preferring the stand's override view.
            if (!state.View) state.View = stand.m_netViewOverride
                ? stand.m_netViewOverride : stand.GetComponent<ZNetView>();
            var view = state.View;
            if (!view || !view.IsValid()) return string.Empty;

            var zdo = view.GetZDO();
            if (!ReferenceEquals(zdo, state.Zdo) || zdo.DataRevision != state.DataRevision)
                Refresh(state, zdo);
            return state.Raw[(int)slot];
        }

        static void Refresh(StandState state, ZDO zdo)
        {
            state.Zdo = zdo;
            state.DataRevision = zdo.DataRevision;
            // All slots are emptied first so an item taken off the stand leaves no stale string.
            for (int index = 0; index < state.Raw.Length; index++) state.Raw[index] = string.Empty;
            var slots = state.Stand.m_slots;
            if (slots == null) return;

            for (int index = 0; index < slots.Count; index++)
            {
                // The stand draws its Shield slot in the left hand, which reads LeftHand's index.
                var slot = slots[index] == null ? -1 : Array.IndexOf(Slots,
                    slots[index].m_slot == VisSlot.Shield ? VisSlot.LeftHand : slots[index].m_slot);
                // Slots outside the array are skipped, and the first non-empty string for an index
                // wins, so a Shield entry and a LeftHand entry cannot overwrite each other.
                if (slot < 0 || state.Raw[slot].Length > 0) continue;
                try
                {
                    var holder = new ItemDrop.ItemData();
                    ItemDrop.LoadFromZDO(holder, zdo, index);
                    var raw = Illusions.Raw(holder);
                    // Strings longer than Appearance.MaxLength are dropped as empty.
                    state.Raw[slot] = raw.Length > Appearance.MaxLength ? string.Empty : raw;
                }
                catch (Exception error) { Plugin.WarnOnce("Armor stand appearance", error); }
            }
        }

        sealed class StandState
        {
            internal ArmorStand Stand;
            internal ZNetView View;
            internal ZDO Zdo;
            internal uint DataRevision;
            internal readonly string[] Raw = { "", "", "", "", "", "", "", "" };
        }
    }
}
