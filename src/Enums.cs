/*
 * Declares the value sets for the JallaFen namespace: feature switches, gear kinds and slots,
 * trophy wear, icon layouts, particle modes, model purposes, name colours, controller buttons and
 * change kinds; each enum numbers its members from zero in declaration order, so inserting or
 * reordering members shifts the integer value behind every later name.
 */
namespace JallaFen
{
    /// <summary>
    /// Core is value 0, so a default Feature reads as Core.
    /// </summary>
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

    /// <summary>
    /// Unsupported is value 0, so an unset GearKind reads as Unsupported rather than any real gear
    /// type.
    /// </summary>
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

    /// <summary>
    /// Right is value 0, so a default GearSlot reads as Right.
    /// </summary>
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

    /// <summary>
    /// None is value 0, so a default ControllerButton means no button.
    /// </summary>
    public enum ControllerButton { None, Back, RightStick, LeftStick, Start }

    /// <summary>
    /// Look is value 0, so a default ChangeKind reads as Look.
    /// </summary>
    internal enum ChangeKind
    {
        Look,
        Removal,
        Name
    }

    /// <summary>The source of a weapon name. Own keeps the item's own displayed name.</summary>
    internal enum NameChoice { Own, Text, Look }

}
