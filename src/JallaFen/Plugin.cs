using System;

namespace JallaFen
{
    /// <summary>Keeps a thrown spear's look in step with its projectile visual.</summary>
    [HarmonyLib.HarmonyPatch(typeof(Projectile), "UpdateVisual")]
    internal static class SpearVisualPatch
    {
        [HarmonyLib.HarmonyPostfix]
        static void Postfix(Projectile __instance)
        {
            long work = DebugLog.Begin();
            try { WorldVisuals.RefreshProjectile(__instance); }
            catch (Exception exception) { Plugin.WarnOnce("Spear appearance", exception); }
            finally { DebugLog.End(DebugLog.Hook.Spears, work); }
        }
    }

    /// <summary>Refreshes a drop's appearance after it loads its item.</summary>
    [HarmonyLib.HarmonyPatch(typeof(ItemDrop), "Load", new Type[0])]
    internal static class DropLoadPatch
    {
        [HarmonyLib.HarmonyPostfix]
        static void Postfix(ItemDrop __instance)
        {
            try { WorldVisuals.RefreshDrop(__instance); }
            catch (Exception exception) { Plugin.WarnOnce("Dropped appearance", exception); }
        }
    }

    /// <summary>Refreshes a drop's appearance when it starts.</summary>
    [HarmonyLib.HarmonyPatch(typeof(ItemDrop), "Start")]
    internal static class DropStartPatch
    {
        [HarmonyLib.HarmonyPostfix]
        static void Postfix(ItemDrop __instance)
        {
            try { WorldVisuals.RefreshDrop(__instance); }
            catch (Exception exception) { Plugin.WarnOnce("Dropped appearance", exception); }
        }
    }

    /// <summary>Forgets a drop when it is destroyed.</summary>
    [HarmonyLib.HarmonyPatch(typeof(ItemDrop), "OnDestroy")]
    internal static class DropDestroyPatch
    {
        [HarmonyLib.HarmonyPrefix]
        static void Prefix(ItemDrop __instance) { WorldVisuals.Forget(__instance); }
    }

    internal enum Feature
    {
        Core,
        Equipment,
        Icons,
        Names,
        Drops,
        Spears,
        EpicLootNames,
        EpicLootEffects,
        ExternalUi,
        Diagnostics,
        Collection,
        Back,
        Controller,
        ControllerHints,
        ItemMoves,
        TypedBinds,
        GroundNames,
        CraftingNames,
        NameMessages,
        UpgraderNames,
        StandNames,
        UpgradeKeep,
        ParticleMotion,
        MonsterProjectiles,
        MonsterExplosions
    }

    public enum GearKind
    {
        Unsupported,
        Sword1H,
        Axe1H,
        Mace1H,
        Knife,
        Spear,
        Fists,
        Sword2H,
        Axe2H,
        Sledge,
        Atgeir,
        DualAxes,
        DualKnives,
        Bow,
        Crossbow,
        ElementalStaff,
        BloodStaff,
        Pickaxe,
        Buckler,
        RoundShield,
        TowerShield,
        Chest,
        Legs,
        Cape,
        Helmet,
        UnknownWeapon
    }

    internal enum GearSlot
    {
        Right,
        Left,
        RightBack,
        LeftBack,
        Chest,
        Legs,
        Helmet,
        Cape
    }

    internal enum TrophyWear { Head, Hat, Helmet }

    internal enum IconLayout { Diagonal, Bow, Upright, Helmet, Knife, Atgeir, Sledge, Pickaxe }

    internal enum ItemParticleMode { Donor, Original, None, Selected }

    public enum ModelPurpose { Equipped, Dropped, Thrown }

    public enum NameColorPreset { Purple, Violet, Blue, Cyan, Green, Gold, Orange, Red, Pink, White }

    /// <summary>How a changed item shows that its name is borrowed.</summary>
    public enum IllusionIndicator { NameColor, Marker, Both }

    public enum ControllerButton { None, Back, RightStick, LeftStick, Start }

    internal enum ChangeKind
    {
        Look,
        Removal,
        Name
    }

    /// <summary>The source of a weapon name. Own keeps the item's own displayed name.</summary>
    internal enum NameChoice { Own, Text, Look }

}
