/*
 * Detects Epic Loot and hooks its naming and item-effect code through Harmony. Once InstallNames
 * succeeds, Epic Loot's display name feeds ItemNames as an item's own name, and its display-name
 * postfix then substitutes ItemNames.Shown. Decorated names of worn items are marked and cached,
 * except while a hover name or action progress is being read. The thread-static readingOwn flag
 * and plain counter carry that state between the patched calls. InstallEffects gates Epic Loot's
 * texture overrides and item effects on the current Visuals state and hides ambient effects
 * afterwards when the appearance wants no particles.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace JallaFen;

/// <summary>
/// Bridges to Epic Loot: its item names and its item effects.
/// </summary>
internal static class EpicLootBridge
{
    internal const string EpicLootGuid = "randyknapp.mods.epicloot";
    /// <summary>
    /// Uses the value frozen by KeepPresence when there is one; otherwise it asks the Chainloader
    /// on every read, which is also what ForgetPresence returns it to.
    /// </summary>
    internal static bool Present => kept ?? Chainloader.PluginInfos.ContainsKey(EpicLootGuid);
    private static bool? kept;

    internal static void KeepPresence() => kept = Chainloader.PluginInfos.ContainsKey(EpicLootGuid);

    internal static void ForgetPresence() => kept = default;
    private static Func<ItemDrop.ItemData, string> displayName;
    /// <summary>
    /// True only while OwnName is calling Epic Loot's display name, so DisplayNamePostfix leaves
    /// that result alone instead of feeding an item's shown name back into its own name.
    /// </summary>
    [ThreadStatic] private static bool readingOwn;
    /// <summary>
    /// Nesting depth of hover-name and action-progress reads on this thread; while above zero,
    /// decorated names are left unmarked.
    /// </summary>
    [ThreadStatic] private static int plain;
    private static readonly NameCache Decorated = new NameCache();

    /// <summary>
    /// Patches Epic Loot's display and decorated names and makes its
    /// display name the source of an item's own name.
    /// </summary>
    internal static void InstallNames(Harmony harmony)
    {
        // Cleared before the presence check and the lookups, so an absent plugin or a thrown
        // lookup leaves no source from an earlier install behind.
        ItemNames.OwnNameSource = null;
        displayName = null;
        if (!Present) return;
        Type lootItemExtensions = AccessTools.TypeByName("EpicLoot.ItemDataExtensions");
        MethodInfo lootDisplayName = lootItemExtensions == null ? null :
            AccessTools.Method(lootItemExtensions, "GetDisplayName", new[] { typeof(ItemDrop.ItemData) });
        MethodInfo lootDecoratedName = lootItemExtensions == null ? null :
            AccessTools.Method(lootItemExtensions, "GetDecoratedName",
                new[] { typeof(ItemDrop.ItemData), typeof(string) });
        // Static with a string return is required because the method is later bound as a
        // Func<ItemData, string> through Delegate.CreateDelegate.
        if (lootDisplayName == null || lootDisplayName.ReturnType != typeof(string) ||
            !lootDisplayName.IsStatic)
            throw new MissingMethodException("Epic Loot display-name method is unavailable.");
        if (lootDecoratedName == null)
            throw new MissingMethodException("Epic Loot decorated-name method is unavailable.");
        MethodInfo hoverName = AccessTools.Method(typeof(ItemDrop), "GetHoverName") ??
            throw new MissingMethodException("ItemDrop", "GetHoverName");
        harmony.Patch(lootDisplayName,
            postfix: new HarmonyMethod(typeof(EpicLootBridge), nameof(DisplayNamePostfix)) { priority = Priority.Last });
        harmony.Patch(lootDecoratedName,
            postfix: new HarmonyMethod(typeof(EpicLootBridge), nameof(DecoratedNamePostfix)) { priority = Priority.Last });
        // While a hover name is read, decorated names stay plain.
        harmony.Patch(hoverName,
            prefix: new HarmonyMethod(typeof(EpicLootBridge), nameof(PlainEnter)) { priority = Priority.First },
            finalizer: new HarmonyMethod(typeof(EpicLootBridge), nameof(PlainLeave)));
        // Optional: when this overload is absent, only hover names keep decorated names plain.
        MethodInfo actionProgress = AccessTools.Method(typeof(Player), "GetActionProgress",
            new[] { typeof(string).MakeByRefType(), typeof(float).MakeByRefType() });
        if (actionProgress != null)
            harmony.Patch(actionProgress,
                prefix: new HarmonyMethod(typeof(EpicLootBridge), nameof(PlainEnter)) { priority = Priority.First },
                finalizer: new HarmonyMethod(typeof(EpicLootBridge), nameof(PlainLeave)));
        displayName = (Func<ItemDrop.ItemData, string>)Delegate.CreateDelegate(
            typeof(Func<ItemDrop.ItemData, string>), lootDisplayName);
        ItemNames.OwnNameSource = OwnName;
    }

    private static string OwnName(ItemDrop.ItemData item)
    {
        // A null result means no own name is offered, which is also the case while the feature is
        // off.
        if (displayName == null || !Features.Has(Feature.EpicLootNames)) return null;
        readingOwn = true;
        string name;
        // The finally block clears the flag even if Epic Loot throws, so later display-name calls
        // are substituted again.
        try { name = displayName(item); }
        finally { readingOwn = false; }
        return name == null || Localization.instance == null ? name : Localization.instance.Localize(name);
    }

    private static void PlainEnter() => plain++;

    /// <summary>
    /// The guard keeps the counter from going negative if a finalizer runs without a matching
    /// prefix.
    /// </summary>
    private static void PlainLeave() { if (plain > 0) plain--; }

    // ------------------------------------------------------------------
    // Effects
    // ------------------------------------------------------------------
    // Epic Loot's texture overrides and item effects are let through only
    // while no particles are being built and the current appearance allows
    // them.

    internal static void InstallEffects(Harmony harmony)
    {
        if (!Present) return;
        Type type = AccessTools.TypeByName("EpicLoot.VisEquipment_Patch")
            ?? throw new TypeLoadException("Epic Loot equipment presentation type is unavailable.");

        PatchEffectGate(harmony, type, "SetTextureOverrides", nameof(AllowTextureOverride));
        MethodInfo method = AccessTools.Method(type, "SetItemFx")
            ?? throw new MissingMethodException(type.FullName, "SetItemFx");
        // AllowItemFx returns bool, so a false result makes Harmony skip SetItemFx entirely.
        harmony.Patch(method,
            prefix: new HarmonyMethod(typeof(EpicLootBridge), nameof(AllowItemFx)),
            postfix: new HarmonyMethod(typeof(EpicLootBridge), nameof(SuppressItemParticles))
                { priority = Priority.Last });
    }

    private static void PatchEffectGate(Harmony harmony, Type type, string method, string prefix)
    {
        MethodInfo target = AccessTools.Method(type, method)
            ?? throw new MissingMethodException(type.FullName, method);
        harmony.Patch(target,
            prefix: new HarmonyMethod(typeof(EpicLootBridge), prefix));
    }

    // ------------------------------------------------------------------
    // Naming
    // ------------------------------------------------------------------

    private static void DisplayNamePostfix(ItemDrop.ItemData __0, ref string __result)
    {
        if (readingOwn) return;
        string name = ItemNames.Shown(__0);
        if (name != null) __result = name;
    }

    /// <summary>
    /// Marks Epic Loot's decorated name of a worn item, caching the result.
    /// </summary>
    private static void DecoratedNamePostfix(ItemDrop.ItemData __0, ref string __result)
    {
        // Leaves the name untouched during plain reads, for items NameCache treats as plain, and
        // for items that are not worn.
        if (plain > 0 || NameCache.Plain(__0) || !ItemNames.Wears(__0)) return;
        // A cache hit returns the stored marked name, so an already decorated string is not marked
        // a second time.
        if (Decorated.Hit(__result, __0, out string cached)) { __result = cached; return; }
        __result = Decorated.Store(__result, __0,
            Presentation.MarkName(__result));
    }

    private static bool AllowTextureOverride()
    {
        // Texture overrides run only while no particles are being built and either no appearance
        // is active or its donor is its original.
        return Visuals.BuildingParticles == 0 && (Visuals.Current == null
            || Visuals.Current.Appearance.Donor == Visuals.Current.Appearance.Original);
    }

    private static bool AllowItemFx()
    {
        return Visuals.BuildingParticles == 0 && (Visuals.Current == null ||
            Visuals.Current.Appearance.PreserveParticles ||
            Visuals.Current.Appearance.NoParticles);
    }

    /// <summary>
    /// After Epic Loot has applied its item effects, hides the ambient
    /// effects when the current appearance asks for no particles.
    /// </summary>
    private static void SuppressItemParticles(GameObject __0)
    {
        // Ambient effects are hidden only outside particle building, and only when an active
        // appearance asks for no particles.
        if (__0 && Visuals.BuildingParticles == 0 && Visuals.Current != null &&
            Visuals.Current.Appearance.NoParticles)
            ParticleLayers.HideAmbientEffects(__0);
    }
}
