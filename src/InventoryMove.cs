/*
 * When a whole stack moves within the local player's inventory into an empty slot, carries the
 * item's cosmetic changes and illusion window state to the object that now fills that slot. The
 * prefix records whether the move qualifies, before the move changes the slot. The postfix then
 * acts only on that recorded answer.
 */
using System;
using HarmonyLib;

namespace JallaFen
{
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis),
        new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) })]
    internal static class InventoryMovePatch
    {
        // A whole stack moved into an empty slot of the player's own inventory can arrive as a
        // different item object; its cosmetic changes follow it there.
        [HarmonyPrefix]
        private static void Prefix(Inventory __instance, Inventory fromInventory, int x, int y, out bool __state)
        {
            __state = false;
            try
            {
                __state = Player.m_localPlayer
                    && ReferenceEquals(fromInventory, __instance)
                    && ReferenceEquals(__instance, Player.m_localPlayer.GetInventory())
                    && __instance.GetItemAt(x, y) == null;
            }
            catch (Exception error) { Plugin.WarnOnce("Follow moved item", error); }
        }

        [HarmonyPostfix]
        private static void Postfix(Inventory __instance, ItemDrop.ItemData item, int x, int y, bool __state)
        {
            if (!__state) return;
            try
            {
                // A stack of 0 on the moved item means it all left the original object.
                if (item == null || item.m_stack != 0) return;
                ItemDrop.ItemData now = __instance.GetItemAt(x, y);
                // When the same object sits in the slot, it moved as is and there is nothing to
                // carry.
                if (now == null || now == item) return;
                CosmeticChanges.Follow(item, now);
                IllusionWindow.Follow(item, now);
            }
            catch (Exception error) { Plugin.WarnOnce("Follow moved item", error); }
        }
    }
}
