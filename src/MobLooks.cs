/*
 * Holds a fixed registry of looks taken from creatures (weapon looks, recolours, helmets and
 * trophies), filled once when the static constructor runs Build and then queried by prefab name.
 * Add keeps three structures in step: the ordered catalog, the byPrefab lookup and the set of
 * items that unlock looks. Build's later setters (GuardAt, LengthOf, LongestOf, Shoots, Backed,
 * Wear) change entries that must already be added. The class also holds pure sizing functions that
 * return a scale factor for fitting a look's length to the item it is worn over. Model rules are
 * built lazily and cached per prefab.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JallaFen
{
    internal static class MobLooks
    {
        // How far a look may differ in size from what it is worn over.
        internal const float SizeTolerance = 0.3f;

        /// <summary>
        /// Names used both as catalogue data and as the key a projectile swap is limited to.
        /// </summary>
        internal const string EmbersStaff = "StaffFireball";
        internal const string FallenWarrior = "Fallen Warrior";
        internal const string Shadow = "Shadow";

        /// <summary>
        /// Unlock items given to every recolour that is not clothing.
        /// </summary>
        private static readonly string[] Orbs = new string[] { "OrbFrostFire", "OrbThunderBlood" };

        /// <summary>
        /// Keeps insertion order for listing; byPrefab holds the same objects for lookup by name.
        /// </summary>
        private static readonly List<MobLook> catalog = new List<MobLook>();
        /// <summary>
        /// Ordinal keys, so prefab names match only with exact case.
        /// </summary>
        private static readonly Dictionary<string, MobLook> byPrefab = new Dictionary<string, MobLook>(StringComparer.Ordinal);
        /// <summary>
        /// One set for all looks: an item shared by several looks, such as the Dvergr trophy, is
        /// stored once.
        /// </summary>
        private static readonly HashSet<string> unlockItems = new HashSet<string>(StringComparer.Ordinal);

        // What a look changes about the model, one rule per prefab.
        private static readonly Dictionary<string, Compatibility.ModelRule> rules
            = new Dictionary<string, Compatibility.ModelRule>(StringComparer.Ordinal);

        // How much longer than the target a melee look may stay.
        internal const float MeleeMargin = 0.1f;

        // Distance from the hand to the guard of a blade.
        internal const float HandToGuard = 0.07f;

        /// <summary>
        /// Reference item that LengthOf points the two troll logs at when they are worn as sledges.
        /// </summary>
        internal const string KromSword = "THSwordKrom";

        /// <summary>
        /// C# runs every static field initializer before this body, so Clothes, None, Orbs, lengths
        /// and longestOf all exist by the time Build uses them. An exception from Build, such as a
        /// duplicate prefab, makes the type unusable for the rest of the run.
        /// </summary>
        static MobLooks()
        {
            Build();
        }

        /// <summary>
        /// Returns the live list, not a copy, so callers also see trophies added later through
        /// AddModdedTrophy.
        /// </summary>
        internal static IList<MobLook> Catalog { get { return catalog; } }

        /// <summary>
        /// The null check comes first because Dictionary.TryGetValue throws on a null key; a null
        /// prefab just gives false with look set to null.
        /// </summary>
        internal static bool TryGet(string prefab, out MobLook look)
        {
            look = null;
            return prefab != null && byPrefab.TryGetValue(prefab, out look);
        }

        /// <summary>
        /// A weapon look here is any catalogued entry that is neither a recolour nor a trophy.
        /// </summary>
        internal static bool IsWeaponLook(string prefab)
        {
            MobLook look;
            return TryGet(prefab, out look) && !look.Recolor && !look.Trophy;
        }

        internal static bool IsTrophy(string prefab)
        {
            MobLook look;
            return TryGet(prefab, out look) && look.Trophy;
        }

        // Trophies added from other mods.
        internal static bool IsModdedTrophy(string prefab)
        {
            // Needs both flags: a trophy that is not Modded, or a Modded entry that is not a
            // trophy, gives false.
            MobLook look;
            return TryGet(prefab, out look) && look.Trophy && look.Modded;
        }

        // A trophy from another mod. It joins the catalogue like a vanilla one;
        // anything already in the catalogue keeps the entry that was there.
        internal static bool AddModdedTrophy(MobLook look)
        {
            // Refused, with false, when the entry is null, not a modded trophy, has no prefab,
            // arrives before the vanilla snapshot exists, names a vanilla prefab, or is already
            // catalogued. The last check also keeps byPrefab.Add in Add from throwing.
            if (look == null || !look.Trophy || !look.Modded
                || string.IsNullOrEmpty(look.Prefab) || !AppearanceOrder.HasVanillaSnapshot || AppearanceOrder.IsVanilla(look.Prefab) || byPrefab.ContainsKey(look.Prefab))
            {
                return false;
            }

            Add(look);
            return true;
        }

        internal static bool IsUnlockItem(string prefab)
        {
            return prefab != null && unlockItems.Contains(prefab);
        }

        /// <summary>
        /// Gives the item a recolour copies, or null when the prefab is unknown or its entry has no
        /// Original, as with the weapon looks Weapon builds.
        /// </summary>
        internal static string RecolorOf(string prefab)
        {
            MobLook look;
            return TryGet(prefab, out look) ? look.Original : null;
        }

        // Bows and casting weapons aim where the player looks. Their shots
        // have to stay on the appearance, their size does not.
        internal static bool Tolerant(GearKind family)
        {
            // Only these three families are size-tolerant; every other family is scaled by the
            // melee or range rules.
            return family == GearKind.Bow || family == GearKind.ElementalStaff
                || family == GearKind.BloodStaff;
        }

        // Blade versus blade: the look keeps what the target had (up to 1.1x),
        // and where the look is longer the grip slides forward so it still
        // meets the hand. Returns the scale and the slide.
        internal static float MeleeScale(float reach, float target, float guard, out float slide)
        {
            // slide stays 0 on every path except the two that move the grip.
            slide = 0f;
            // A missing measurement on either side leaves the look at its own size.
            if (reach <= 0f || target <= 0f)
            {
                return 1f;
            }

            // Example: target 1.0 gives max 1.1.
            float max = target * (1f + MeleeMargin);
            if (reach <= max)
            {
                // Short looks grow to the target (reach 0.8, target 1.0 gives 1.25). Looks between
                // target and max keep their size.
                return reach < target ? target / reach : 1f;
            }

            // How far the grip may move forward before the hand would pass the guard. A guard of
            // HandToGuard or less, including 0, allows no slide.
            float slideMax = guard - HandToGuard;
            if (slideMax <= 0f || max <= HandToGuard)
            {
                // No room to slide: shrink the whole look to max (reach 1.5, max 1.1 gives about
                // 0.733).
                return max / reach;
            }
            // Example: reach 1.2, max 1.1, guard 0.24 gives slideMax 0.17; the extra 0.1 fits, so
            // slide is 0.1 and scale 1.
            if (reach - max <= slideMax)
            {
                slide = reach - max;
                return 1f;
            }

            // Shrink and slide together. The scale is picked so that (reach - slide) * scale = max
            // and (guard - slide) * scale = HandToGuard; subtracting the two gives this formula.
            float scale = (max - HandToGuard) / (reach - guard);
            // Example: reach 1.5, max 1.1, guard 0.24 gives scale 1.03 / 1.26 ≈ 0.8175 and slide ≈
            // 0.24 - 0.0856 ≈ 0.154. The scaled length past the hand is then 1.1, and the guard
            // sits 0.07 from the hand.
            slide = guard - HandToGuard / scale;
            if (slide > 0f)
            {
                return scale;
            }

            // A slide of 0 or less would move the grip backwards, so drop the slide and shrink to
            // max as on the no-room path.
            slide = 0f;
            return max / reach;
        }

        // Two-handed against two-handed members of different families.
        internal static bool ToLongest(GearKind family)
        {
            // Only the two-handed axe family is matched to the longest item.
            return family == GearKind.Axe2H;
        }

        /// <summary>
        /// Clamps to the larger of longest and target, never past it. Example: reach 2.0, target
        /// 1.5, longest 1.8 gives 0.9; reach 1.0 grows to the target with 1.5.
        /// </summary>
        internal static float LongestScale(float reach, float target, float longest)
        {
            if (reach <= 0f || target <= 0f)
            {
                return 1f;
            }

            float length = longest > target ? longest : target;
            if (reach > length)
            {
                return length / reach;
            }

            return reach < target ? target / reach : 1f;
        }

        // Looks whose length is matched to a named reference item, per family.
        private static readonly Dictionary<string, string> lengths = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// The key joins prefab and family name with a colon; LengthReference and LongestReference
        /// must build the same format or they miss.
        /// </summary>
        private static void LengthOf(string prefab, GearKind family, string reference)
        {
            lengths[prefab + ":" + family.ToString()] = reference;
        }

        /// <summary>
        /// Null for a null look or when no reference item was registered for that prefab and
        /// family.
        /// </summary>
        internal static string LengthReference(MobLook look, GearKind family)
        {
            string reference;
            return look != null && lengths.TryGetValue(look.Prefab + ":" + family.ToString(), out reference) ? reference : null;
        }

        /// <summary>
        /// Stretches or shrinks to the reference exactly, unlike the clamped scales. Example:
        /// length 2.0, reference 1.5 gives 0.75. A missing measurement gives 1.
        /// </summary>
        internal static float MatchScale(float length, float reference)
        {
            return length > 0f && reference > 0f ? reference / length : 1f;
        }

        // Looks measured against the longest item of another family.
        private static readonly Dictionary<string, GearKind> longestOf = new Dictionary<string, GearKind>(StringComparer.Ordinal);

        private static void LongestOf(string prefab, GearKind family, GearKind reference)
        {
            longestOf[prefab + ":" + family.ToString()] = reference;
        }

        internal static bool LongestReference(MobLook look, GearKind family, out GearKind reference)
        {
            // When there is no entry, reference is left as Unsupported and the method returns
            // false.
            reference = GearKind.Unsupported;
            return look != null && longestOf.TryGetValue(look.Prefab + ":" + family.ToString(), out reference);
        }

        /// <summary>
        /// Allowed band: from shortest up to 30% above longest. Example: longest 1.0 and length 1.6
        /// gives 1.3 / 1.6 = 0.8125, or 1.0 / 1.6 = 0.625 with toLongest. Length 0.5 with shortest
        /// 0.7 gives 1.4.
        /// </summary>
        internal static float RangeScale(float length, float shortest, float longest, bool toLongest = false)
        {
            if (length <= 0f || longest <= 0f)
            {
                return 1f;
            }

            float max = longest * 1.3f;
            if (length > max)
            {
                return (toLongest ? longest : max) / length;
            }

            // A shortest of 0 or less means no lower limit, so short looks stay as they are.
            if (shortest > 0f && length < shortest)
            {
                return shortest / length;
            }

            return 1f;
        }

        /// <summary>
        /// Only shrinks: length 1.5 against longest 1.2 gives 0.8, while anything at or under
        /// longest gives 1.
        /// </summary>
        internal static float FitScale(float length, float longest)
        {
            return length > 0f && longest > 0f && length > longest ? longest / length : 1f;
        }

        // Effects shrink along with a smaller piece but never grow.
        internal static float EffectScale(float scale)
        {
            return scale < 1f ? scale : 1f;
        }

        // The model rule of a weapon or trophy look, built once per prefab.
        // Null for recolours and helmets.
        internal static Compatibility.ModelRule ModelRule(string prefab)
        {
            MobLook look;
            // Unknown prefabs, recolours and looks flagged Helmet all give null.
            if (!TryGet(prefab, out look) || look.Recolor || look.Helmet)
            {
                return null;
            }

            Compatibility.ModelRule rule;
            // Built on first request and cached, so every caller gets the same object and a change
            // made through one reference shows in all later calls.
            if (!rules.TryGetValue(prefab, out rule))
            {
                // Scale starts at one; the look's own path, offset and rotation are copied in.
                rule = new Compatibility.ModelRule { Path = look.ModelPath, Offset = look.Offset, Rotation = look.Rotation, Scale = Vector3.one };
                rules.Add(prefab, rule);
            }
            return rule;
        }

        /// <summary>
        /// Defaults are the "attach" point and zero vectors, so most weapon rows give only names,
        /// stage, unlocks and families.
        /// </summary>
        private static void Weapon(string prefab, string name, string source, int stage,
            string[] unlocks, GearKind[] families, string path = "attach",
            Vector3 rotation = default(Vector3), Vector3 offset = default(Vector3))
        {
            Add(new MobLook(prefab, name, source, stage, unlocks, families, path, rotation, offset, null));
        }

        private static void Trophy(string prefab, string source, int stage, Vector3 position, float[] rotation, float scale)
        {
            Add(new MobLook(prefab, source, stage, position, rotation, scale, false, "attach"));
        }

        // Trophies that are worn as a hood.
        private static void Backed(params string[] prefabs)
        {
            // Each named prefab must already be catalogued, or the indexer throws
            // KeyNotFoundException.
            foreach (string prefab in prefabs)
            {
                byPrefab[prefab].Hood = true;
            }
        }

        // Named children to leave out of a look.
        private static void LeaveOut(string prefab, params string[] paths)
        {
            // Replaces any earlier list for the prefab rather than adding to it; the prefab must
            // already be catalogued.
            byPrefab[prefab].LeftOut = paths;
        }

        /// <summary>
        /// byPrefab.Add throws on a duplicate prefab, so each catalogue name may be added only
        /// once.
        /// </summary>
        private static void Add(MobLook look)
        {
            catalog.Add(look);
            byPrefab.Add(look.Prefab, look);
            // Every unlock item of the look joins the shared set; duplicates are ignored by the
            // HashSet.
            foreach (string item in look.Unlocks)
            {
                unlockItems.Add(item);
            }
        }

        /// <summary>
        /// Lets Build rows name their unlock items inline; a call with no arguments gives an empty
        /// array.
        /// </summary>
        private static string[] By(params string[] items)
        {
            return items;
        }

        // How far the guard of a sword look is from its grip.
        private static void GuardAt(string prefab, float guard)
        {
            // MeleeScale's sliding needs a guard larger than HandToGuard.
            byPrefab[prefab].Guard = guard;
        }

        // The weapon families a look can be worn over.
        private static GearKind[] Fits(params GearKind[] families)
        {
            return families;
        }

        /// <summary>
        /// Order matters inside this method: every GuardAt, LengthOf target, Shoots, Wear and
        /// Backed call comes after the Add that creates its prefab.
        /// </summary>
        private static void Build()
        {
            // Rows take prefab, display name, source creature, stage number, unlock items and the
            // families the look fits, then optionally an attach point, rotation and offset.
            Weapon("skeleton_bow", "Skeleton bow", "Skeleton and Draugr archers", 2, By("TrophySkeleton", "TrophyDraugr"),
                Fits(GearKind.Bow), "attach", new Vector3(-45f, 1.6f, 38.3f));

            // One look may fit more than one family; here both one- and two-handed swords.
            Weapon("skeleton_sword_hildir", "Brenna's flaming sword", "Brenna", 2, By("TrophySkeletonHildir"), Fits(GearKind.Sword1H, GearKind.Sword2H));

            Weapon("skeleton_mace", "Rancid mace", "Rancid Remains", 3, By("TrophySkeletonPoison"),
                Fits(GearKind.Mace1H));

            // Either of two trophies unlocks this look, and it fits three families.
            Weapon("GoblinBrute_Attack", "Berserker mace", "Fuling Berserker and Thungr", 5, By("TrophyGoblinBrute", "TrophyGoblinBruteBrosBrute"),
                Fits(GearKind.Mace1H, GearKind.Sledge, GearKind.Axe2H));

            // Held in the left hand, turned round to face forward.
            Weapon("GoblinShaman_Staff_Bones", "Fuling shaman bone staff", "Fuling Shaman", 5,
                By("TrophyGoblinShaman"), Fits(GearKind.ElementalStaff), "attach_L_Hand", new Vector3(0f, 180f, 0f), new Vector3(0f, -0.06f, 0f));
            // Shares one unlock item with the bone staff above; the set keeps it once.
            Weapon("GoblinShaman_Staff_Feathers", "Fuling shaman feather staff", "Fuling Shaman and Zil", 5,
                By("TrophyGoblinShaman", "TrophyGoblinBruteBrosShaman"), Fits(GearKind.ElementalStaff), "attach_L_Hand", new Vector3(0f, 180f, 0f), new Vector3(0f, -0.06f, 0f));

            // Dvergr weapons sit on the right hand, turned so they lie along the grip.
            Weapon("DvergerArbalest", "Dvergr arbalest", "Dvergr rogue", 6,
                By("TrophyDvergr"), Fits(GearKind.Crossbow), "attach_r.hand", new Vector3(0f, -90f, 0f), new Vector3(0f, -0.05f, -0.5f));
            // The four mage staffs share attach point, rotation and offset and differ only in
            // prefab and name.
            Weapon("DvergerStaffFire", "Dvergr fire staff", "Dvergr mage", 6,
                By("TrophyDvergr"), Fits(GearKind.ElementalStaff), "attach_r.hand", new Vector3(0f, -90f, 0f), new Vector3(0f, -0.12f, 0f));
            Weapon("DvergerStaffIce", "Dvergr frost staff", "Dvergr mage", 6,
                By("TrophyDvergr"), Fits(GearKind.ElementalStaff), "attach_r.hand", new Vector3(0f, -90f, 0f), new Vector3(0f, -0.12f, 0f));
            Weapon("DvergerStaffHeal", "Dvergr healing staff", "Dvergr mage", 6,
                By("TrophyDvergr"), Fits(GearKind.ElementalStaff), "attach_r.hand", new Vector3(0f, -90f, 0f), new Vector3(0f, -0.12f, 0f));
            Weapon("DvergerStaffSupport", "Dvergr support staff", "Dvergr", 6,
                By("TrophyDvergr"), Fits(GearKind.ElementalStaff), "attach_r.hand", new Vector3(0f, -90f, 0f), new Vector3(0f, -0.12f, 0f));

            // From here to the Jotun rows, looks use the default attach point with no rotation or
            // offset unless one is given.
            Weapon("charred_greatsword_swing", "Charred greatsword", "Charred Warrior", 7,
                By("TrophyCharredMelee"), Fits(GearKind.Sword2H));
            Weapon("charred_dyrnwyn_greatsword_swing", "Lord Reto's blade", "Lord Reto", 7,
                By("DyrnwynHiltFragment"), Fits(GearKind.Sword2H));
            Weapon("charred_bow", "Charred bow", "Charred Marksman", 7,
                By("TrophyCharredArcher"), Fits(GearKind.Bow));
            Weapon("charred_magestaff_fire", "Charred staff", "Charred Warlock", 7,
                By("TrophyCharredMage"), Fits(GearKind.ElementalStaff));

            Weapon("Sword2h_JotunWarrior", "Jotun greatsword", "Jotun warrior", 8, By("TrophyJotunWarrior"), Fits(GearKind.Sword2H));
            Weapon("Axe2h_JotunWarrior", "Jotun battleaxe", "Jotun warrior", 8, By("TrophyJotunWarrior"), Fits(GearKind.Axe2H));
            // Turned 180 degrees about Z, unlike the other Jotun weapons.
            Weapon("Axe1h_JotunWarrior", "Jotun axe", "Jotun warrior", 8, By("TrophyJotunWarrior"), Fits(GearKind.Axe1H), "attach", new Vector3(0f, 0f, 180f));

            // Each original becomes a catalogue entry named prefix plus item, so "FW_" and "SP_"
            // entries never clash with each other or with plain item names in byPrefab.
            Recolors("FW_", FallenWarrior,
                "ArmorBronzeChest", "ArmorBronzeLegs", "HelmetBronze",
                "AxeBronze", "ArmorFenringChest", "ArmorFenringLegs",
                "CapeWolf", "KnifeSkollAndHati", "ArmorMageChest_Ashlands",
                "ArmorMageLegs_Ashlands", "StaffLightning", "BattleaxeCrystal",
                "ShieldBlackmetalTower", "SwordBlackmetal", "ArmorPaddedCuirass",
                "ArmorPaddedGreaves", "CapeLinen", "ArmorTrollLeatherChest",
                "CapeTrollHide", "BowDraugrFang", "KnifeSilver", EmbersStaff, "ArmorMageChest");
            // This list has four items the first one lacks, so some recolours exist only with this
            // prefix.
            Recolors("SP_", Shadow,
                "ArmorBronzeChest", "ArmorBronzeLegs", "HelmetBronze",
                "AxeBronze", "ArmorFenringChest", "ArmorFenringLegs",
                "CapeWolf", "KnifeSkollAndHati", "ArmorMageChest_Ashlands",
                "ArmorMageLegs_Ashlands", "StaffLightning", "BattleaxeCrystal",
                "ShieldBlackmetalTower", "SwordBlackmetal", "ArmorPaddedCuirass",
                "ArmorPaddedGreaves", "CapeLinen", "ArmorTrollLeatherChest",
                "ArmorTrollLeatherLegs", "CapeTrollHide", "BowDraugrFang",
                "KnifeSilver", EmbersStaff, "ArmorMageChest", "ArmorMageLegs", "ArmorDress1", "ArmorTunic5");

            // Helmet looks use another MobLook constructor that takes a position, a four-float
            // rotation and a scale instead of fitting families.
            Add(new MobLook("Charred_Helmet", "Charred helmet", "Charred", 7,
                By("TrophyCharredMelee", "TrophyCharredArcher", "TrophyCharredMage"),
                new Vector3(-0.00954f, -2.07219f, -0.39353f),
                new float[] { -0.642786f, 0.001754f, -0.001473f, 0.766043f },
                86.2106f));
            // By() with no arguments, so this helmet adds no unlock items.
            Add(new MobLook("GoblinHelmet", "Fuling helmet", "Fuling", 5, By(),
                new Vector3(-0.00025f, -0.15807f, 0.0344f),
                new float[] { -0.038786f, -0.751448f, -0.658636f, -0.004445f },
                144.7368f));

            Weapon("GoblinSword", "Fuling sword", "Fuling", 5, By("TrophyGoblin"), Fits(GearKind.Sword1H));

            // The two logs fit the same families and rotation but use different offsets.
            Weapon("troll_log_swing_v", "Troll log", "Troll", 2, By("TrophyFrostTroll"),
                Fits(GearKind.Mace1H, GearKind.Sledge), "attach", new Vector3(0f, -90f, 0f), new Vector3(-0.283f, -0.535f, 0.963f));
            Weapon("troll_summoned_log_swing_v", "Burning troll log", "Summoned troll", 7, By("StaffRedTroll"),
                Fits(GearKind.Mace1H, GearKind.Sledge), "attach", new Vector3(0f, -90f, 0f), new Vector3(-0.3355f, -0.5875f, 0.794f));
            // Both logs, worn as sledges, are sized against Krom's sword.
            LengthOf("troll_log_swing_v", GearKind.Sledge, KromSword);
            LengthOf("troll_summoned_log_swing_v", GearKind.Sledge, KromSword);
            // When worn as a sledge, the berserker mace is measured against the longest two-handed
            // axe, not a named item.
            LongestOf("GoblinBrute_Attack", GearKind.Sledge, GearKind.Axe2H);

            // Only these four sword looks get a guard distance; all four values are above
            // HandToGuard, so MeleeScale can slide them.
            GuardAt("skeleton_sword_hildir", 0.24f);
            GuardAt("charred_greatsword_swing", 0.21f);
            GuardAt("charred_dyrnwyn_greatsword_swing", 0.19f);
            GuardAt("Sword2h_JotunWarrior", 0.34f);

            // The projectiles a look fires in place of the item's own.
            Shoots("charred_bow", "charred_bow_projectile", null, false);
            // Both shaman staffs swap shots only when the original, or the item it recolours, is
            // the Embers staff.
            Shoots("GoblinShaman_Staff_Bones", "GoblinShaman_projectile_fireball", EmbersStaff, true);
            Shoots("GoblinShaman_Staff_Feathers", "GoblinShaman_projectile_fireball", EmbersStaff, true);

            // Each trophy row gives the source creature, stage, a placement position, a four-float
            // rotation and a scale, passed unchanged to MobLook.
            Trophy("TrophyBoar", "Boar", 1, new Vector3(0.00491f, 0.03106f, -0.02703f), new float[] { 0.06758f, 0f, 0f, 0.997714f }, 0.74293f);
            Trophy("TrophyDeer", "Deer", 1, new Vector3(0.01475f, -0.04631f, -0.0624f), new float[] { 0f, 0.68677f, 0.726874f, 0f }, 0.82624f);
            Trophy("TrophyNeck", "Neck", 1, new Vector3(-6E-05f, 0.03345f, 0.04047f), new float[] { 0.008727f, 0f, 0f, 0.999962f }, 0.87667f);
            Trophy("TrophyEikthyr", "Eikthyr", 1, new Vector3(0.00056f, -0.08827f, -0.03722f), new float[] { -0.01309f, 0f, 0f, 0.999914f }, 0.40246f);
            Trophy("TrophyGreydwarf", "Greydwarf", 2, new Vector3(-0.00024f, -0.00117f, -0.0868f), new float[] { -0.061048f, 0f, 0f, 0.998135f }, 0.6475f);
            Trophy("TrophyGreydwarfBrute", "Greydwarf Brute", 2, new Vector3(-0.00296f, -0.0375f, -0.08778f), new float[] { -0.167199f, 0f, 0f, 0.985923f }, 0.43098f);
            Trophy("TrophySkeleton", "Skeleton", 2, new Vector3(0f, 0.02253f, -0.0427f), new float[] { 0.113203f, 0f, 0f, 0.993572f }, 0.83231f);
            Trophy("TrophyGhost", "Ghost", 2, new Vector3(0f, -0.13837f, 0.01977f), new float[] { 0f, 0.782608f, -0.622515f, 0f }, 1.11144f);
            Trophy("TrophyBjorn", "Bear", 2, new Vector3(0f, 0.01009f, 0.11816f), new float[] { 0.76464f, 0f, 0f, 0.644457f }, 0.39931f);
            Trophy("TrophyFrostTroll", "Troll", 2, new Vector3(0.01113f, -0.08143f, 0.0831f), new float[] { -0.699352f, 0f, 0f, 0.714778f }, 0.17066f);
            // Shares position, rotation and scale with TrophySkeleton.
            Trophy("TrophySkeletonHildir", "Brenna", 2, new Vector3(0f, 0.02253f, -0.0427f), new float[] { 0.113203f, 0f, 0f, 0.993572f }, 0.83231f);
            Trophy("TrophyTheElder", "The Elder", 2, new Vector3(-0.00474f, 0.01601f, -0.03986f), new float[] { 0.115371f, 0f, 0f, 0.993322f }, 0.25144f);
            Trophy("TrophyDraugr", "Draugr", 3, new Vector3(0f, 0.02376f, -0.00455f), new float[] { -0.018325f, 0f, 0f, 0.999832f }, 0.6213f);
            Trophy("TrophyDraugrElite", "Draugr Elite", 3, new Vector3(-0.00738f, 0.00999f, -0.03234f), new float[] { -0.043619f, 0f, 0f, 0.999048f }, 0.82886f);
            Trophy("TrophyLeech", "Leech", 3, new Vector3(-0.01161f, 0.09523f, -0.03386f), new float[] { -0.026177f, 0f, 0f, 0.999657f }, 0.45516f);
            Trophy("TrophySkeletonPoison", "Rancid Remains", 3, new Vector3(0f, 0.02754f, -0.05863f), new float[] { 0.113203f, 0f, 0f, 0.993572f }, 0.69359f);
            Trophy("TrophySurtling", "Surtling", 3, new Vector3(0f, 0.00582f, -0.03392f), new float[] { -0.084982f, 0f, 0f, 0.996382f }, 0.86759f);
            Trophy("TrophySerpent", "Serpent", 3, new Vector3(-0.00474f, 0.01264f, -0.16348f), new float[] { -0.043619f, 0f, 0f, 0.999048f }, 0.19394f);
            Trophy("TrophyWolf", "Wolf", 4, new Vector3(0.0187f, -0.05854f, -0.04837f), new float[] { -0.171499f, 0f, 0f, 0.985184f }, 0.71887f);
            Trophy("TrophyHatchling", "Drake", 4, new Vector3(0.01279f, -0.11135f, -0.06918f), new float[] { -0.052336f, 0f, 0f, 0.99863f }, 1.06614f);
            Trophy("TrophySGolem", "Stone Golem", 4, new Vector3(0.01292f, 0.03488f, -0.1765f), new float[] { 0f, 0.642788f, 0.766044f, 0f }, 0.18845f);
            Trophy("TrophyCultist", "Cultist", 4, new Vector3(0f, 0.01863f, -0.11855f), new float[] { -0.173648f, 0f, 0f, 0.984808f }, 0.3889f);
            // Placement values identical to TrophyCultist.
            Trophy("TrophyCultist_Hildir", "Geirrhafa", 4, new Vector3(0f, 0.01863f, -0.11855f), new float[] { -0.173648f, 0f, 0f, 0.984808f }, 0.3889f);
            Trophy("TrophyDragonQueen", "Moder", 4, new Vector3(0f, -0.10692f, 5E-05f), new float[] { -0.515038f, 0f, 0f, 0.857167f }, 0.33673f);
            Trophy("TrophyGoblin", "Fuling", 5, new Vector3(0f, 0.0079f, -0.04046f), new float[] { 0.113203f, 0f, 0f, 0.993572f }, 0.90774f);
            Trophy("TrophyGoblinBrute", "Fuling Berserker", 5, new Vector3(-0.00124f, 0.02867f, -0.06083f), new float[] { -0.267238f, 0f, 0f, 0.96363f }, 0.21231f);
            Trophy("TrophyLox", "Lox", 5, new Vector3(-0.00957f, -0.15811f, -0.1223f), new float[] { 0.002182f, 0f, 0f, 0.999998f }, 0.21803f);
            Trophy("TrophyBjornUndead", "Vile", 5, new Vector3(0f, 0.11774f, 0.018f), new float[] { 0f, 0f, 0f, 1f }, 0.49606f);
            Trophy("TrophyGoblinBruteBrosBrute", "Thungr", 5, new Vector3(0.0002f, 0.02458f, -0.05862f), new float[] { -0.284015f, 0f, 0f, 0.95882f }, 0.21377f);
            Trophy("TrophyGoblinBruteBrosShaman", "Zil", 5, new Vector3(-0.00227f, 0.00213f, -0.04644f), new float[] { -0.302786f, 0f, 0f, 0.953059f }, 0.70054f);
            Trophy("TrophyGoblinKing", "Yagluth", 5, new Vector3(0.00022f, -0.0249f, -0.06226f), new float[] { -0.47332f, 0f, 0f, 0.880891f }, 0.10325f);
            Trophy("TrophyGjall", "Gjall", 6, new Vector3(-0.00863f, 0.07776f, 0.19796f), new float[] { 0.743145f, 0f, 0f, 0.669131f }, 0.32554f);
            Trophy("TrophySeekerBrute", "Seeker Soldier", 6, new Vector3(0.00299f, -0.01235f, 0.04347f), new float[] { 0.594823f, 0f, 0f, 0.803857f }, 0.37382f);
            Trophy("TrophySeekerQueen", "The Queen", 6, new Vector3(-0.004f, -0.01245f, -0.1155f), new float[] { 0f, -0.275637f, 0.961262f, 0f }, 0.17535f);
            Trophy("TrophyAsksvin", "Asksvin", 7, new Vector3(0f, 0.01859f, 0.1143f), new float[] { 0.737277f, 0f, 0f, 0.67559f }, 0.58578f);
            Trophy("TrophyCharredMelee", "Charred Warrior", 7, new Vector3(0f, 0.02194f, -0.04609f), new float[] { 0.130526f, 0f, 0f, 0.991445f }, 0.83503f);
            Trophy("TrophyFallenValkyrie", "Fallen Valkyrie", 7, new Vector3(-0.00733f, -0.03234f, -0.05494f), new float[] { -0.524358f, 0f, 0f, 0.851498f }, 0.25765f);
            Trophy("TrophyFader", "Fader", 7, new Vector3(-0.00567f, 0.10387f, -0.19442f), new float[] { 0f, 0.34202f, -0.939693f, 0f }, 0.21806f);
            Trophy("TrophySeal", "Seal", 8, new Vector3(-0.00014f, 0.02271f, 0.12842f), new float[] { 0.656059f, 0f, 0f, 0.75471f }, 0.73212f);
            Trophy("TrophyMoose", "Moose", 8, new Vector3(0f, 0.11022f, -0.10224f), new float[] { 0.707107f, 0f, 0f, 0.707107f }, 0.45337f);
            Trophy("TrophyElaking", "Elaking", 8, new Vector3(0f, -0.00125f, 0.09499f), new float[] { 0.716302f, 0f, 0f, 0.69779f }, 0.86347f);
            Trophy("TrophyJotunWitch", "Hexen", 8, new Vector3(0f, -0.00941f, 0.06268f), new float[] { 0.513167f, 0f, 0f, 0.858289f }, 0.46421f);
            Trophy("TrophyJotunWarrior", "Krigen", 8, new Vector3(-0.00252f, 0.04116f, 0.05125f), new float[] { 0.366501f, 0f, 0f, 0.930418f }, 0.45756f);
            Trophy("TrophyBarka", "Barka", 8, new Vector3(0.00563f, 0.075f, -0.01902f), new float[] { 0.461749f, 0f, 0f, 0.887011f }, 0.25896f);

            // A second group added after the main list; the Wear overrides below need these
            // entries to exist already.
            Trophy("TrophyGreydwarfShaman", "Greydwarf Shaman", 2, new Vector3(0f, 0.00193f, -0.01672f), new float[] { -0.113203f, 0f, 0f, 0.993572f }, 0.31958f);
            Trophy("TrophyBonemass", "Bonemass", 3, new Vector3(0.00214f, 0.09692f, -0.05949f), new float[] { -0.043619f, 0f, 0f, 0.999048f }, 0.10342f);
            Trophy("TrophyGoblinShaman", "Fuling Shaman", 5, new Vector3(0f, 0.17054f, -0.05811f), new float[] { -0.173648f, 0f, 0f, 0.984808f }, 1.07841f);
            Trophy("TrophyBonemawSerpent", "Bonemaw", 7, new Vector3(-0.00452f, 0.00969f, -0.19898f), new float[] { -0.21644f, 0f, 0f, 0.976296f }, 0.10217f);
            // Wear is changed after construction; every other trophy keeps whatever value
            // MobLook's constructor gives.
            byPrefab["TrophyGoblinShaman"].Wear = TrophyWear.Hat;
            byPrefab["TrophyBonemawSerpent"].Wear = TrophyWear.Helmet;

            // Must run after all Trophy rows, since Backed reads each prefab from byPrefab.
            Backed("TrophyGreydwarfShaman", "TrophyBonemass", "TrophyGjall");
        }

        // The projectile a look fires, optionally only when worn over one item.
        private static void Shoots(string prefab, string projectile, string onlyFor, bool explosion)
        {
            // Throws KeyNotFoundException for a prefab that was not added first.
            MobLook look = byPrefab[prefab];
            look.Projectile = projectile;
            look.ProjectileFor = onlyFor;
            look.Explosion = explosion;
        }

        // The look whose projectile replaces the shot of `original`, an item or
        // a recolour of one.
        internal static bool ProjectileLook(string donor, string original, out MobLook look)
        {
            // The original is first turned into the item it recolours, so "FW_StaffFireball"
            // matches the EmbersStaff limit. Items that are not catalogued, or have no Original,
            // are compared as given.
            if (TryGet(donor, out look) && look.Projectile != null && (look.ProjectileFor == null
                || string.Equals(look.ProjectileFor, RecolorOf(original) ?? original, StringComparison.Ordinal)))
            {
                return true;
            }

            // look is set to null on failure even when TryGet found an entry without a matching
            // projectile.
            look = null;
            return false;
        }

        // Whether a spawned projectile is the weapon's shot: the ammo's
        // projectile when there is ammo, else one of the attack projectiles.
        internal static bool Fires(string fired, string ammoProjectile, string primary, string secondary)
        {
            // An empty or null name is never a weapon shot, even when an attack projectile is also
            // empty.
            if (string.IsNullOrEmpty(fired))
            {
                return false;
            }

            // Ammo wins: once set, only the ammo projectile counts, and a match with the primary
            // or secondary attack gives false.
            if (!string.IsNullOrEmpty(ammoProjectile))
            {
                return fired == ammoProjectile;
            }

            return fired == primary || fired == secondary;
        }

        private static void Recolors(string prefix, string source, params string[] originals)
        {
            // Every recolour is stage 8, has no families, path or offsets, and keeps its original
            // in the last constructor argument.
            foreach (string original in originals)
            {
                // Clothing recolours unlock through no items; all others unlock through the two
                // orbs.
                Add(new MobLook(prefix + original, null, source, 8,
                    Clothes.Contains(original) ? new string[0] : Orbs,
                    new GearKind[0], null, None, None, original));
            }
        }

        /// <summary>
        /// Zero vector passed for both rotation and offset of recolours.
        /// </summary>
        private static readonly Vector3 None = Vector3.zero;

        /// <summary>
        /// Decides only which recolours carry orb unlocks; items missing here, such as weapons and
        /// shields, get the orbs.
        /// </summary>
        private static readonly HashSet<string> Clothes = new HashSet<string>(StringComparer.Ordinal) {
            "ArmorBronzeChest", "ArmorBronzeLegs", "HelmetBronze",
            "ArmorFenringChest", "ArmorFenringLegs", "CapeWolf",
            "ArmorMageChest_Ashlands", "ArmorMageLegs_Ashlands", "ArmorPaddedCuirass",
            "ArmorPaddedGreaves", "CapeLinen", "ArmorTrollLeatherChest",
            "ArmorTrollLeatherLegs", "CapeTrollHide", "ArmorMageChest",
            "ArmorMageLegs", "ArmorDress1", "ArmorTunic5"
        };
    }
}
