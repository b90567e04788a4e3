/*
 * Carries this plugin's custom item data across a crafting-station upgrade. A prefix on
 * InventoryGui.DoCrafting records the item being upgraded, the target prefab name and the matching
 * custom data. A postfix on Inventory.AddItem catches the first add of that prefab to the same
 * inventory and copies the data to the new item. A finalizer on DoCrafting clears the record and
 * warns if the data was lost. Only one upgrade is tracked at a time.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace JallaFen
{
    internal static class UpgradeKeep
    {
        private sealed class Upgrade
        {
            internal Inventory Inventory;
            internal ItemDrop.ItemData Old;
            internal string Prefab;
            internal List<KeyValuePair<string,string>> Values;
            /// <summary>
            /// Upgrader means the station had m_upgrader set. Added means a matching AddItem was
            /// seen, and Carried means the data moved to a new item.
            /// </summary>
            internal bool Upgrader,Added,Carried;
        }

        private static Upgrade pending;
        internal static bool Pending{get{return pending!=null;}}

        internal static void Begin(Player player,ItemDrop.ItemData item,Recipe recipe)
        {
            // Cleared first so that a record from an earlier craft never survives one of the early
            // returns.
            pending=null;
            if(item?.m_customData==null||!player||!recipe||!recipe.m_item)return;
            var values=new List<KeyValuePair<string,string>>();
            foreach(var value in item.m_customData)if(ItemNames.Ours(value.Key))values.Add(value);
            var station=player.GetCurrentCraftingStation();
            // Set even when no custom data matched, so cosmetic and illusion state can still
            // follow the new item.
            pending=new Upgrade{Inventory=player.GetInventory(),Old=item,Prefab=recipe.m_item.gameObject.name,Values=values,Upgrader=station&&station.m_upgrader};
        }

        internal static void Added(Inventory inventory,string name,ItemDrop.ItemData item)
        {
            var upgrade=pending;
            if(upgrade==null||upgrade.Added||inventory!=upgrade.Inventory||name!=upgrade.Prefab)return;
            upgrade.Added=true;
            // Only the first matching add counts. If that result is the old item itself, or is not
            // in the inventory, nothing is carried.
            if(item?.m_customData==null||item==upgrade.Old||!inventory.ContainsItem(item))return;
            upgrade.Carried=true;
            var carriedName=upgrade.Values.Count>0&&ItemNames.Carry(upgrade.Values,item.m_customData);
            CosmeticChanges.Follow(upgrade.Old,item);
            IllusionWindow.Follow(upgrade.Old,item);
            if(carriedName)Illusions.NotifyChanged(false);
        }

        internal static void End()
        {
            var upgrade=pending;
            pending=null;
            if(upgrade==null||upgrade.Carried||upgrade.Values.Count==0)return;
            // Warns only when there was data to carry and the old item has left the inventory. It
            // also stays quiet at an upgrader station where no add happened.
            if(upgrade.Inventory.ContainsItem(upgrade.Old)||(upgrade.Upgrader&&!upgrade.Added))return;
            Plugin.WarnOnce("Upgrade carry-over",new InvalidOperationException("The upgraded "+upgrade.Prefab+" was not found, so its look and name were not carried over."));
        }

        /// <summary>
        /// Checks the members used by name. A missing CraftingStation.m_upgrader throws
        /// MissingFieldException.
        /// </summary>
        internal static void CheckContracts()
        {
            Native.Method(typeof(Player),"GetCurrentCraftingStation");
            Native.Method(typeof(Inventory),"ContainsItem",typeof(ItemDrop.ItemData));
            if(AccessTools.Field(typeof(CraftingStation),"m_upgrader")==null)throw new MissingFieldException("CraftingStation","m_upgrader");
        }
    }

    [HarmonyPatch(typeof(InventoryGui),"DoCrafting",typeof(Player))]
    internal static class UpgradeSnapshotPatch
    {
        [HarmonyPriority(Priority.First)]
        [HarmonyPrefix]
        private static void Prefix(Player player,ItemDrop.ItemData ___m_craftUpgradeItem,Recipe ___m_craftRecipe)
        {
            try{UpgradeKeep.Begin(player,___m_craftUpgradeItem,___m_craftRecipe);}catch(Exception error){Plugin.WarnOnce("Upgrade carry-over error",error);}
        }

        /// <summary>
        /// Runs whether DoCrafting returns or throws, so the record is always cleared. Because it
        /// returns void, an exception from DoCrafting is not swallowed.
        /// </summary>
        [HarmonyFinalizer]
        private static void Finalizer(Exception __exception)
        {
            try{UpgradeKeep.End();}catch(Exception error){Plugin.WarnOnce("Upgrade carry-over error",error);}
        }
    }

    [HarmonyPatch(typeof(Inventory),"AddItem",typeof(string),typeof(int),typeof(int),typeof(int),typeof(long),typeof(string),typeof(Vector2i),typeof(bool),typeof(bool),typeof(bool))]
    internal static class UpgradeCarryPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Inventory __instance,string name,ItemDrop.ItemData __result)
        {
            try{UpgradeKeep.Added(__instance,name,__result);}catch(Exception error){Plugin.WarnOnce("Upgrade carry-over error",error);}
        }
    }
}
