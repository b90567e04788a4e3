/*
 * Keeps the mod's saved-appearance, favorites and new-monster-look stores in step with the game's
 * player load, player save, item learning and object database setup. On load, the prefix discovers
 * modded trophies and begins each store's load, and a per-call snapshot records which begins
 * completed. The finalizer then ends those loads, tells each store whether the base load threw,
 * and returns the original exception. Before a save, appearances and favorites are written.
 * Learning an item adds its look to the collection, and for the local player's first unlock item
 * it also records fresh monster looks and queues notices. Each store call is wrapped so that its
 * exception goes to Plugin.WarnOnce and does not stop the game's method.
 */
namespace JallaFen;

using System;
using System.Collections.Generic;
using HarmonyLib;

/// Automatic collection guards. Each store is told whether the base game load succeeded.
[HarmonyPatch(typeof(Player), nameof(Player.Load), [typeof(ZPackage)])]
static class CollectionLoadPatch
{
    /// <summary>
    /// Harmony passes this per-call state from Prefix to Finalizer, so concurrent or nested loads
    /// never share it.
    /// </summary>
    internal sealed class Snapshot
    {
        internal AppearanceCollection.LoadState Collection;
        internal string Favorites;
        internal string NewLooks;
        /// <summary>
        /// These flags separate "BeginLoad threw" from "BeginLoad returned null", so EndLoad runs
        /// only for stores whose begin completed.
        /// </summary>
        internal bool FavoritesStarted;
        internal bool NewLooksStarted;
    }

    [HarmonyPrefix]
    static void Prefix(Player __instance, out Snapshot __state)
    {
        __state = new Snapshot();
        // Trophy discovery runs before any store begins loading and sits outside the try blocks.
        ModdedTrophies.Discover(ObjectDB.instance);
        try
        {
            __state.Collection = AppearanceCollection.BeginLoad(__instance);
        }
        catch (Exception ex) { Plugin.WarnOnce("Prepare saved appearances", ex); }
        try
        {
            __state.Favorites = FavoritesStore.BeginLoad(__instance);
            __state.FavoritesStarted = true;
        }
        catch (Exception ex) { Plugin.WarnOnce("Prepare saved favorites", ex); }
        try
        {
            __state.NewLooks = NewLooks.BeginLoad(__instance);
            __state.NewLooksStarted = true;
        }
        catch (Exception ex) { Plugin.WarnOnce("Prepare new monster looks", ex); }
    }

    /// <summary>
    /// A finalizer runs whether or not Player.Load threw, so each store learns the outcome through
    /// __exception == null.
    /// </summary>
    [HarmonyFinalizer]
    static Exception Finalizer(Player __instance, Snapshot __state, Exception __exception)
    {
        // Unlike the other two stores, the appearance collection has no started flag, so EndLoad
        // also runs with a null state when BeginLoad failed.
        try { AppearanceCollection.EndLoad(__instance, __state?.Collection, __exception == null); }
        catch (Exception ex) { Plugin.WarnOnce("Load saved appearances", ex); }
        try
        {
            if (__state != null && __state.FavoritesStarted)
                FavoritesStore.EndLoad(__instance, __state.Favorites, __exception == null);
        }
        catch (Exception ex) { Plugin.WarnOnce("Load saved favorites", ex); }
        try
        {
            if (__state != null && __state.NewLooksStarted)
                NewLooks.EndLoad(__instance, __state.NewLooks, __exception == null);
        }
        catch (Exception ex) { Plugin.WarnOnce("Load new monster looks", ex); }
        // Returning __exception unchanged lets the base game's own exception propagate rather than
        // being swallowed.
        return __exception;
    }
}

/// Write appearances and favorites before the player is saved.
[HarmonyPatch(typeof(Player), nameof(Player.Save), [typeof(ZPackage)])]
static class CollectionSavePatch
{
    [HarmonyPrefix]
    static void Prefix(Player __instance)
    {
        try { AppearanceCollection.Saving(__instance); }
        catch (Exception ex) { Plugin.WarnOnce("Save appearances", ex); }
        try { FavoritesStore.Saving(__instance); }
        catch (Exception ex) { Plugin.WarnOnce("Save favorites", ex); }
    }
}

/// Collect looks from newly known items and announce monster looks unlocked by them.
[HarmonyPatch(typeof(Player), "AddKnownItem", [typeof(ItemDrop.ItemData)])]
static class CollectionObtainPatch
{
    /// <summary>
    /// Harmony carries this from Prefix to Postfix. Fresh stays null unless fresh looks were
    /// detected.
    /// </summary>
    internal struct Pickup
    {
        internal List<MobLook> Fresh;
        internal bool FirstUnlockItem;
    }

    [HarmonyPrefix]
    static void Prefix(Player __instance, ItemDrop.ItemData item, out Pickup __state)
    {
        __state = default;
        try
        {
            // The check runs in the prefix, before the game's own method records the item as
            // known.
            __state.FirstUnlockItem = AppearanceCollection.FirstUnlockItem(__instance, item);
            // Only the local player collects fresh looks and gets notices. Other players still
            // reach ObserveUnlock in the postfix.
            if (__state.FirstUnlockItem && __instance == Player.m_localPlayer)
                __state.Fresh = NewLooks.Unlocking(__instance, item);
        }
        catch (Exception ex) { Plugin.WarnOnce("Detect new monster looks", ex); }
    }

    [HarmonyPostfix]
    static void Postfix(Player __instance, ItemDrop.ItemData item, Pickup __state)
    {
        try { AppearanceCollection.Observe(__instance, item); }
        catch (Exception ex) { Plugin.WarnOnce("Collect appearance", ex); }
        try
        {
            if (__state.FirstUnlockItem)
                AppearanceCollection.ObserveUnlock(__instance, item);
        }
        catch (Exception ex) { Plugin.WarnOnce("Unlock monster appearance", ex); }
        // Fresh is null when the item was not a first unlock item, the player is not local, or the
        // prefix threw.
        if (__state.Fresh == null) return;
        try
        {
            // The looks are stored before the notices are queued for them.
            NewLooks.Add(__instance, __state.Fresh);
            UnlockNotices.Queue(__instance, __state.Fresh);
        }
        catch (Exception ex) { Plugin.WarnOnce("Announce new monster looks", ex); }
    }
}

/// Record the vanilla appearance order first, then discover modded trophies once registration ends.
[HarmonyPatch(typeof(ObjectDB), "Awake")]
static class VanillaAppearanceCatalogPatch
{
    /// <summary>
    /// Priority.First runs this prefix ahead of other prefixes on Awake, so the capture happens
    /// before other patches run.
    /// </summary>
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    static void Prefix(ObjectDB __instance)
    {
        try { AppearanceOrder.CaptureVanilla(__instance); }
        catch (Exception ex) { Plugin.WarnOnce("Vanilla appearance order", ex); }
    }

    /// <summary>
    /// Priority.Last runs discovery after other postfixes on Awake, once they have had their turn.
    /// </summary>
    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    static void Postfix(ObjectDB __instance) => ModdedTrophies.Discover(__instance);
}

/// Rediscover modded trophies when another mod registers content late.
[HarmonyPatch(typeof(ObjectDB), "UpdateRegisters")]
static class ModdedTrophyCatalogPatch
{
    /// <summary>
    /// Runs discovery again after each register update, also at last priority.
    /// </summary>
    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    static void Postfix(ObjectDB __instance) => ModdedTrophies.Discover(__instance);
}
