/*
 * Turns an item or its prefab into a GearSignature that records its gear family, the native data
 * that family was judged from, and why it was accepted or blocked. It then uses those signatures
 * to decide whether one item may take another's appearance. Of finds a memo for each prefab and
 * follows a mob look's recolor to the prefab whose data should be judged. It reclassifies through
 * OfPrefab only when the Definitions revision or the compared native fields changed. OfPrefab
 * tries native fields, then a registration, then shield or weapon name clues, and Fits checks each
 * choice.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace JallaFen
{
    /// <summary>Identifies game equipment.</summary>
    internal static class Classification
    {
        /// <summary>
        /// Exact, case-sensitive prefab names that Kind maps to the buckler, tower and round
        /// families, using this set and the two below, when the item sits in the shield slot. A
        /// shield named in none of the three sets gets no native family and falls through to name
        /// clues in OfPrefab.
        /// </summary>
        private static readonly HashSet<string> Bucklers = new HashSet<string>(StringComparer.Ordinal)
        {
            "ShieldBronzeBuckler", "ShieldIronBuckler", "ShieldCarapaceBuckler", "ShieldGoldBuckler"
        };

        private static readonly HashSet<string> Towers = new HashSet<string>(StringComparer.Ordinal)
        {
            "ShieldWoodTower", "ShieldBoneTower", "ShieldIronTower", "ShieldSerpentscale",
            "ShieldBlackmetalTower", "ShieldFlametalTower", "ShieldGoldTower"
        };

        private static readonly HashSet<string> Rounds = new HashSet<string>(StringComparer.Ordinal)
        {
            "ShieldWood", "ShieldBanded", "ShieldSilver", "ShieldBlackmetal",
            "ShieldCarapace", "ShieldFlametal", "ShieldGold"
        };

        /// <summary>
        /// Shared result for a missing item or prefab; the -1 slot and stance mark both as unknown,
        /// the same values OfPrefab leaves when it cannot read them.
        /// </summary>
        private static readonly GearSignature Unclassified = new GearSignature(GearKind.Unsupported,
            0, 0, 0, "", "", 0, 0, 0, 0, -1, -1, "Unsupported item", "");

        /// <summary>
        /// One memo per prefab; the weak table lets an entry go away with its prefab instead of
        /// keeping that prefab alive.
        /// </summary>
        private static readonly ConditionalWeakTable<GameObject, Remembered> Memos =
            new ConditionalWeakTable<GameObject, Remembered>();

        /// <summary>
        /// Holds one prefab's cached look and signature, together with a field-by-field copy of the
        /// native data that signature was computed from.
        /// </summary>
        private sealed class Remembered
        {
            /// <summary>
            /// Starts at -1, so the first Remember call always treats the entry as stale;
            /// Definitions only returns values of 0 or more.
            /// </summary>
            internal int Definitions = -1;
            internal MobLook Look;
            /// <summary>
            /// Name of the item prefab a recolor look points at; Of judges that prefab's data
            /// instead of the original prefab's.
            /// </summary>
            internal string Recolor;
            internal GearSignature Signature;

            // The source game data. Comparing this content makes exact
            // replacements safe without memoizing a temporarily invalid result.
            private GameObject source;
            private ItemDrop.ItemData.SharedData shared;
            private int maxStack, stance, skill, itemType;
            private string name;
            /// <summary>
            /// Attacks are kept by reference as well as by content, so both a swapped Attack object
            /// and an edited one invalidate the signature.
            /// </summary>
            private Attack primary, secondary;
            private string primaryAnimation, secondaryAnimation;
            private int primaryChain, secondaryChain, primaryType, secondaryType;

            /// <summary>
            /// True only when a signature exists, the same prefab and SharedData objects are passed
            /// again, and the kept fields are unchanged. A null Signature, which Remember sets on
            /// every revision change, forces recomputation.
            /// </summary>
            internal bool Matches(GameObject prefab, ItemDrop.ItemData.SharedData data)
            {
                if (Signature == null || !ReferenceEquals(prefab, source) ||
                    !ReferenceEquals(data, shared))
                {
                    return false;
                }

                // With no SharedData, the reference test above is the whole check, because Keep
                // stored no fields in that case.
                return data == null ||
                    data.m_maxStackSize == maxStack && (int)data.m_animationState == stance &&
                    (int)data.m_skillType == skill && (int)data.m_itemType == itemType &&
                    string.Equals(data.m_name, name) &&
                    Same(data.m_attack, primary, primaryAnimation, primaryChain, primaryType) &&
                    Same(data.m_secondaryAttack, secondary, secondaryAnimation, secondaryChain,
                        secondaryType);
            }

            /// <summary>
            /// The attack must be the same object and, unless it is null, its animation, chain
            /// level count and attack type must still equal the kept copies. Example: the same
            /// Attack whose animation was edited after Keep fails here.
            /// </summary>
            private static bool Same(Attack attack, Attack kept, string animation, int chain,
                int type)
            {
                return ReferenceEquals(attack, kept) && (attack == null ||
                    string.Equals(attack.m_attackAnimation, animation) &&
                    attack.m_attackChainLevels == chain && (int)attack.m_attackType == type);
            }

            /// <summary>
            /// Records the signature and the inputs it came from. With null data, older field
            /// copies remain but are never read, because Matches stops once the data is null.
            /// </summary>
            internal void Keep(GameObject prefab, ItemDrop.ItemData.SharedData data,
                GearSignature signature)
            {
                Signature = signature;
                source = prefab;
                shared = data;
                if (data == null) return;

                maxStack = data.m_maxStackSize;
                stance = (int)data.m_animationState;
                skill = (int)data.m_skillType;
                itemType = (int)data.m_itemType;
                name = data.m_name;
                primary = data.m_attack;
                secondary = data.m_secondaryAttack;
                primaryAnimation = primary?.m_attackAnimation;
                primaryChain = primary?.m_attackChainLevels ?? 0;
                primaryType = primary == null ? 0 : (int)primary.m_attackType;
                secondaryAnimation = secondary?.m_attackAnimation;
                secondaryChain = secondary?.m_attackChainLevels ?? 0;
                secondaryType = secondary == null ? 0 : (int)secondary.m_attackType;
            }
        }

        /// <summary>
        /// Inputs from the last Definitions read, compared against the current state on each read;
        /// any mismatch raises the revision.
        /// </summary>
        private static int revision = -1, registrations = -1;
        private static int items = -1, recipes = -1, scenePrefabs = -1;
        private static ObjectDB database;
        private static ZNetScene scene;
        /// <summary>
        /// Revision counter handed out by Definitions; it starts at 0 and only grows.
        /// </summary>
        private static int definitions;
        private static bool allowUnknown;

        /// <summary>
        /// A null item, or one without a drop prefab, yields Unclassified. Otherwise the item is
        /// judged by its drop prefab, so every item of one prefab shares the same memo.
        /// </summary>
        internal static GearSignature Of(ItemDrop.ItemData item)
        {
            return item?.m_dropPrefab == null ? Unclassified : Of(item.m_dropPrefab);
        }

        /// <summary>
        /// Fetches or creates the prefab's memo. When the revision has moved, it clears the
        /// signature and reads the mob look again. PairPrefabs also calls this for donors, so a
        /// donor's look is refreshed even when the donor is not classified.
        /// </summary>
        private static Remembered Remember(GameObject prefab)
        {
            Remembered remembered = Memos.GetOrCreateValue(prefab);
            int revisionNow = Definitions;
            if (remembered.Definitions == revisionNow) return remembered;

            // All derived data changes when the game or mod definitions change.
            // Reuse is scoped to one revision instead of living indefinitely.
            remembered.Definitions = revisionNow;
            remembered.Signature = null;
            // MobLooks is looked up by the prefab's name; a prefab without an entry gets no look
            // and no recolor.
            remembered.Look = MobLooks.TryGet(prefab.name, out MobLook look) ? look : null;
            remembered.Recolor = remembered.Look?.Original;
            return remembered;
        }

        internal static GearSignature Of(GameObject prefab)
        {
            // Unity's overloaded test treats destroyed objects as missing too; the missing prefab
            // is still passed to Note so diagnostics record it.
            if (!prefab) return Note(prefab, Unclassified);
            Remembered remembered = Remember(prefab);

            // A recolor look is judged by the prefab it copies. If ObjectDB is absent or does not
            // know that name, the prefab's own data is used.
            GameObject effective = remembered.Recolor != null && ObjectDB.instance
                ? ObjectDB.instance.GetItemPrefab(remembered.Recolor) : null;
            if (!effective) effective = prefab;
            // Null when the prefab has no ItemDrop or no item data; OfPrefab then returns an empty
            // draft.
            ItemDrop.ItemData.SharedData shared = effective.GetComponent<ItemDrop>()?.m_itemData?.m_shared;

            // Recomputes only when the cached inputs differ. The memo stays keyed by the original
            // prefab, while its stored inputs describe the effective one.
            if (!remembered.Matches(effective, shared))
                remembered.Keep(effective, shared, OfPrefab(effective, shared).Done());
            return Note(prefab, remembered.Signature);
        }

        /// <summary>A complete, count-bounded snapshot of the native data revision.</summary>
        internal static int Definitions
        {
            // Counts are -1 when the database, the scene or their lists are absent, so a missing
            // list differs from an empty one (0). The number rises once for each differing state
            // seen on a read, so two changes between reads raise it by one.
            get
            {
                ObjectDB db = ObjectDB.instance;
                ZNetScene world = ZNetScene.instance;
                bool hasDb = db;
                bool hasWorld = world;
                int itemCount = hasDb && db.m_items != null ? db.m_items.Count : -1;
                int recipeCount = hasDb && db.m_recipes != null ? db.m_recipes.Count : -1;
                int prefabCount = hasWorld && world.m_prefabs != null
                    ? world.m_prefabs.Count : -1;
                bool unknowns = AllowUnknown;

                // Every input must equal the previous read for the number to be reused. A
                // replacement that keeps the counts the same passes this check, which is why
                // Remembered also compares content.
                if (ReferenceEquals(db, database) && ReferenceEquals(world, scene) &&
                    revision == Plugin.VisualRevision &&
                    registrations == Compatibility.Revision &&
                    items == itemCount && recipes == recipeCount &&
                    scenePrefabs == prefabCount && allowUnknown == unknowns)
                {
                    return definitions;
                }

                database = db;
                scene = world;
                revision = Plugin.VisualRevision;
                registrations = Compatibility.Revision;
                items = itemCount;
                recipes = recipeCount;
                scenePrefabs = prefabCount;
                allowUnknown = unknowns;
                // Pre-increment: the first change seen after startup returns 1.
                return ++definitions;
            }
        }

        /// <summary>
        /// One diagnostic row: the prefab as passed to Of, paired with the signature it received.
        /// </summary>
        internal struct Use
        {
            internal GameObject Prefab;
            internal GearSignature Signature;
        }

        /// <summary>Optional evaluation diagnostics.</summary>
        internal static List<Use> Noted;

        /// <summary>
        /// While Noted is set, records each prefab the first time it is seen. Later results for the
        /// same prefab are returned but not recorded, so each prefab appears once, with its first
        /// signature. The duplicate check scans the whole list.
        /// </summary>
        private static GearSignature Note(GameObject prefab, GearSignature signature)
        {
            if (Noted == null) return signature;
            foreach (Use use in Noted)
                if (ReferenceEquals(use.Prefab, prefab)) return signature;
            Noted.Add(new Use { Prefab = prefab, Signature = signature });
            return signature;
        }

        /// <summary>
        /// Mutable builder for a GearSignature. Its defaults give empty attack names, -1 slot and
        /// stance, and the unsupported evidence text until OfPrefab fills it in.
        /// </summary>
        private sealed class Draft
        {
            internal GearKind Kind;
            internal int Stance, Skill, ItemType;
            internal string Primary = "", Secondary = "";
            internal int PrimaryChain, SecondaryChain, PrimaryType, SecondaryType,
                KnownSlot = -1, KnownStance = -1;
            internal string Evidence = "Unsupported item", Issue = "";
            internal bool IsWeapon => GearSignature.Weapon(Kind);

            internal GearSignature Done()
            {
                return new GearSignature(Kind, Stance, Skill, ItemType, Primary, Secondary,
                    PrimaryChain, SecondaryChain, PrimaryType, SecondaryType, KnownSlot,
                    KnownStance, Evidence, Issue);
            }
        }

        /// <summary>
        /// Decides the family in a fixed order: invalid-look reason, native Kind, registration,
        /// shield name clues, then weapon shape and name clues. Every conflict goes through Block,
        /// which keeps the native snapshot fields.
        /// </summary>
        private static Draft OfPrefab(GameObject prefab, ItemDrop.ItemData.SharedData shared)
        {
            Draft signature = new Draft();
            // Only unstackable items count as gear; missing data or a stackable item leaves the
            // draft untouched.
            if (shared == null || shared.m_maxStackSize != 1) return signature;

            signature.Stance = (int)shared.m_animationState;
            signature.Skill = (int)shared.m_skillType;
            signature.ItemType = (int)shared.m_itemType;
            signature.Primary = shared.m_attack?.m_attackAnimation ?? "";
            signature.Secondary = shared.m_secondaryAttack?.m_attackAnimation ?? "";
            signature.PrimaryChain = shared.m_attack?.m_attackChainLevels ?? 0;
            signature.SecondaryChain = shared.m_secondaryAttack?.m_attackChainLevels ?? 0;
            signature.PrimaryType = (int)(shared.m_attack?.m_attackType ?? Attack.AttackType.None);
            signature.SecondaryType = (int)(shared.m_secondaryAttack?.m_attackType ?? Attack.AttackType.None);
            // The slot is kept only for the four weapon item types, and the stance only for values
            // the game's enum defines, so modded values read as -1.
            signature.KnownSlot = WeaponSlot(shared.m_itemType) ? signature.ItemType : -1;
            signature.KnownStance = Enum.IsDefined(typeof(ItemDrop.ItemData.AnimationState), shared.m_animationState)
                ? signature.Stance : -1;

            // A non-null reason from InvalidLooks blocks the item before any family is considered.
            string contract = InvalidLooks.Reason(prefab);
            if (contract != null) return Block(signature, contract);

            Compatibility.GearRule rule;
            // rule stays null when the prefab name has no registration.
            Compatibility.Gear(prefab.name, out rule);

            GearKind kind = Kind(prefab.name, shared);
            GearKind stanceKind = StanceKind(shared.m_animationState);
            // Rescues modded weapons whose item type lies outside the game's enum. A shaped
            // stance, a primary attack and a standard skill that agrees with that stance decide
            // the kind. Example: an undefined type with Atgeir stance, Polearms skill and a
            // primary animation becomes Atgeir.
            if (kind == GearKind.Unsupported && !Enum.IsDefined(typeof(ItemDrop.ItemData.ItemType), shared.m_itemType) &&
                signature.Primary.Length > 0 && stanceKind != GearKind.Unsupported &&
                KnownWeaponSkill(shared.m_skillType) && SkillFits(stanceKind, shared.m_skillType))
            {
                kind = stanceKind;
            }
            signature.Kind = kind;
            signature.Evidence = "Native equipment data";
            if (kind != GearKind.Unsupported)
            {
                // A native kind must still fit its slot and stance, and a registration may only
                // confirm it within the same family.
                if (!Fits(kind, shared) || rule != null && !FamilyRules.SameFamily(rule.Family, kind))
                {
                    return Block(signature, "Conflicting native equipment data or family registration");
                }
            }
            else if (rule != null)
            {
                // With no native kind, the registered family is used only if it fits the slot. A
                // registered weapon also needs a primary attack and a skill that does not
                // contradict the family; SkillFits lets any nonstandard skill through.
                if (!Fits(rule.Family, shared) ||
                    GearSignature.Weapon(rule.Family) && (signature.Primary.Length == 0 ||
                        !SkillFits(rule.Family, shared.m_skillType)))
                {
                    return Block(signature, "Registration conflicts with equipment data");
                }
                signature.Kind = rule.Family;
                signature.Evidence = "Explicit compatibility registration";
            }
            else if (shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
            {
                // Shields outside the fixed name sets fall back to name clues; anything that does
                // not resolve to one of the three shield families is blocked.
                GearKind shield = WeaponNameClues.Read(prefab.name, shared.m_name).Resolve(shared);
                if (!Shield(shield)) return Block(signature, "Shield category could not be identified");
                signature.Kind = shield;
                signature.Evidence = "Shield slot and name clues";
            }
            else
            {
                // Same value as stanceKind. An item with an undefined item type and a shaped
                // stance is treated as if it had a weapon slot.
                GearKind shapeKind = StanceKind(shared.m_animationState);
                bool shapedStaff = !Enum.IsDefined(typeof(ItemDrop.ItemData.ItemType), shared.m_itemType) &&
                    shapeKind != GearKind.Unsupported;
                if (!WeaponSlot(shared.m_itemType) && !shapedStaff || signature.Primary.Length == 0)
                    return Block(signature, "No supported weapon slot and attack setup");
                // Kind already maps the usual skill and slot pairs, so a standard weapon skill
                // reaching this point means the skill and the other data disagreed.
                if (KnownWeaponSkill(shared.m_skillType))
                    return Block(signature, "Weapon skill conflicts with equipment data");

                GearKind named = WeaponNameClues.Read(prefab.name, shared.m_name).Resolve(shared);
                // UnknownWeapon skips this fit check; the final Fits call below covers it.
                if (named == GearKind.Unsupported ||
                    named != GearKind.UnknownWeapon && !Fits(named, shared))
                {
                    return Block(signature, "Name clues are ambiguous or conflict with equipment data");
                }

                // When the stance names a family, name clues may only agree with it or stay
                // unknown, and the stance then wins.
                if (shapeKind != GearKind.Unsupported && named != GearKind.UnknownWeapon &&
                    shapeKind != named)
                {
                    return Block(signature, "Weapon stance and name clues disagree");
                }
                signature.Kind = shapeKind != GearKind.Unsupported ? shapeKind : named;

                // An unresolved family in the bow slot is settled as Bow.
                if (signature.Kind == GearKind.UnknownWeapon &&
                    shared.m_itemType == ItemDrop.ItemData.ItemType.Bow)
                {
                    signature.Kind = GearKind.Bow;
                }

                // Needed because a stance-derived kind has not yet been passed through Fits on
                // this path.
                if (!Fits(signature.Kind, shared))
                    return Block(signature, "Weapon family conflicts with equipment position");
                signature.Evidence = signature.Kind == GearKind.UnknownWeapon
                    ? "Unresolved weapon family"
                    : shapeKind != GearKind.Unsupported ? "Weapon slot, attack and stance"
                    : "Weapon slot, attack and name clues";
            }

            // Block returns early, so every draft reaching this point has an empty Issue, and any
            // registration relabels the evidence.
            if (rule != null && signature.Issue.Length == 0)
                signature.Evidence = "Explicit compatibility registration; native boundaries checked";
            // A registered moveset replaces the native animation names. Two items with the same
            // moveset therefore carry equal attack strings even when their animations differ.
            // Example: moveset X gives registered:X:primary; the secondary is rewritten only if
            // one exists.
            if (rule != null && rule.Moveset != null && signature.IsWeapon &&
                signature.Primary.Length > 0)
            {
                signature.Primary = "registered:" + rule.Moveset + ":primary";
                if (signature.Secondary.Length > 0)
                    signature.Secondary = "registered:" + rule.Moveset + ":secondary";
            }

            return signature;
        }

        /// <summary>
        /// Marks the draft unsupported with a player-readable issue, leaving the captured slot,
        /// stance and attack fields in place.
        /// </summary>
        private static Draft Block(Draft signature, string issue)
        {
            signature.Kind = GearKind.Unsupported;
            signature.Issue = issue;
            signature.Evidence = "Unresolved or conflicting data";
            return signature;
        }

        private static bool Shield(GearKind kind)
        {
            return kind == GearKind.Buckler || kind == GearKind.RoundShield || kind == GearKind.TowerShield;
        }

        /// <summary>
        /// Only these four item types count as weapon slots.
        /// </summary>
        private static bool WeaponSlot(ItemDrop.ItemData.ItemType type)
        {
            return type == ItemDrop.ItemData.ItemType.OneHandedWeapon ||
                type == ItemDrop.ItemData.ItemType.TwoHandedWeapon ||
                type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft ||
                type == ItemDrop.ItemData.ItemType.Bow;
        }

        /// <summary>
        /// Standard game skills that point to a weapon family; any other value, including modded
        /// skills, is treated as unknown.
        /// </summary>
        private static bool KnownWeaponSkill(Skills.SkillType skill)
        {
            switch (skill)
            {
                case Skills.SkillType.Swords:
                case Skills.SkillType.Knives:
                case Skills.SkillType.Clubs:
                case Skills.SkillType.Polearms:
                case Skills.SkillType.Spears:
                case Skills.SkillType.Axes:
                case Skills.SkillType.Bows:
                case Skills.SkillType.ElementalMagic:
                case Skills.SkillType.BloodMagic:
                case Skills.SkillType.Unarmed:
                case Skills.SkillType.Pickaxes:
                case Skills.SkillType.Crossbows:
                    return true;
                default: return false;
            }
        }

        /// <summary>
        /// Whether a skill is consistent with a family; skills not listed here never rule a family
        /// out. Example: Clubs fits Mace1H or Sledge but not Sword2H.
        /// </summary>
        private static bool SkillFits(GearKind kind, Skills.SkillType skill)
        {
            switch (skill)
            {
                case Skills.SkillType.Swords: return kind == GearKind.Sword1H || kind == GearKind.Sword2H;
                case Skills.SkillType.Axes: return kind == GearKind.Axe1H || kind == GearKind.Axe2H || kind == GearKind.DualAxes;
                case Skills.SkillType.Clubs: return kind == GearKind.Mace1H || kind == GearKind.Sledge;
                case Skills.SkillType.Knives: return kind == GearKind.Knife || kind == GearKind.DualKnives;
                case Skills.SkillType.Spears: return kind == GearKind.Spear;
                case Skills.SkillType.Polearms: return kind == GearKind.Atgeir;
                case Skills.SkillType.Unarmed: return kind == GearKind.Fists;
                case Skills.SkillType.Bows: return kind == GearKind.Bow;
                case Skills.SkillType.Crossbows: return kind == GearKind.Crossbow;
                case Skills.SkillType.ElementalMagic:
                case Skills.SkillType.BloodMagic: return FamilyRules.Staff(kind);
                case Skills.SkillType.Pickaxes: return kind == GearKind.Pickaxe;
                default: return true;
            }
        }

        /// <summary>
        /// Families that a stance alone identifies; the one-handed stance and other generic stances
        /// identify none.
        /// </summary>
        private static GearKind StanceKind(ItemDrop.ItemData.AnimationState stance)
        {
            switch (stance)
            {
                case ItemDrop.ItemData.AnimationState.Greatsword: return GearKind.Sword2H;
                case ItemDrop.ItemData.AnimationState.TwoHandedClub: return GearKind.Sledge;
                case ItemDrop.ItemData.AnimationState.Atgeir: return GearKind.Atgeir;
                case ItemDrop.ItemData.AnimationState.DualAxes: return GearKind.DualAxes;
                case ItemDrop.ItemData.AnimationState.Knives: return GearKind.DualKnives;
                case ItemDrop.ItemData.AnimationState.Bow: return GearKind.Bow;
                case ItemDrop.ItemData.AnimationState.Crossbow: return GearKind.Crossbow;
                default: return GearKind.Unsupported;
            }
        }

        /// <summary>
        /// Checks a family against the item's slot and stance. Armor and shields need their exact
        /// slot. Weapons need a weapon slot or a modded item type, a matching hand count, and a
        /// stance that names or allows the family. Example: Sword2H in OneHandedWeapon fails the
        /// one-hand test.
        /// </summary>
        private static bool Fits(GearKind kind, ItemDrop.ItemData.SharedData shared)
        {
            if (Shield(kind)) return shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;

            switch (kind)
            {
                case GearKind.Chest: return shared.m_itemType == ItemDrop.ItemData.ItemType.Chest;
                case GearKind.Legs: return shared.m_itemType == ItemDrop.ItemData.ItemType.Legs;
                case GearKind.Cape: return shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder;
                case GearKind.Helmet: return shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet;
                default: break;
            }

            if (!GearSignature.Weapon(kind) || !WeaponSlot(shared.m_itemType) &&
                Enum.IsDefined(typeof(ItemDrop.ItemData.ItemType), shared.m_itemType))
                return false;

            bool oneHand = shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon;
            bool twoHand = shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon ||
                shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
            // A one-handed stance on a two-handed slot is contradictory. Otherwise the stance
            // makes an untyped item count as one-handed.
            if (shared.m_animationState == ItemDrop.ItemData.AnimationState.OneHanded && twoHand)
                return false;
            if (shared.m_animationState == ItemDrop.ItemData.AnimationState.OneHanded)
                oneHand = true;
            if (twoHand && (kind == GearKind.Sword1H || kind == GearKind.Axe1H ||
                kind == GearKind.Mace1H || kind == GearKind.Knife))
                return false;
            if (oneHand && (kind == GearKind.Sword2H || kind == GearKind.Axe2H ||
                kind == GearKind.Sledge || kind == GearKind.DualAxes || kind == GearKind.DualKnives))
                return false;
            if (shared.m_itemType == ItemDrop.ItemData.ItemType.Bow &&
                kind != GearKind.Bow && kind != GearKind.Crossbow) return false;
            GearKind shaped = StanceKind(shared.m_animationState);
            // Staff families may use any shaped stance; every other family must match the family
            // the stance names.
            if (shaped != GearKind.Unsupported && shaped != kind && !FamilyRules.Staff(kind))
                return false;

            // Shield, torch and fishing-rod stances never hold a weapon family. The two-handed axe
            // and staff stances admit only their own families or an unresolved weapon.
            switch (shared.m_animationState)
            {
                case ItemDrop.ItemData.AnimationState.Shield:
                case ItemDrop.ItemData.AnimationState.Torch:
                case ItemDrop.ItemData.AnimationState.LeftTorch:
                case ItemDrop.ItemData.AnimationState.FishingRod:
                    return false;
                case ItemDrop.ItemData.AnimationState.TwoHandedAxe:
                    return kind == GearKind.Axe2H || kind == GearKind.Pickaxe ||
                        kind == GearKind.UnknownWeapon;
                case ItemDrop.ItemData.AnimationState.Staves:
                    return FamilyRules.Staff(kind) || kind == GearKind.UnknownWeapon;
                default: return true;
            }
        }

        /// <summary>
        /// Finds the native family from slot, skill and stance, using no names except the fixed
        /// shield sets. Skills that imply a family outright are checked first, then dual stances,
        /// then hand count. Example: Clubs in TwoHandedWeaponLeft gives Sledge; Knives in a
        /// two-handed slot gives Unsupported.
        /// </summary>
        private static GearKind Kind(string prefab, ItemDrop.ItemData.SharedData shared)
        {
            switch (shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Chest: return GearKind.Chest;
                case ItemDrop.ItemData.ItemType.Legs: return GearKind.Legs;
                case ItemDrop.ItemData.ItemType.Helmet: return GearKind.Helmet;
                case ItemDrop.ItemData.ItemType.Shoulder: return GearKind.Cape;
                case ItemDrop.ItemData.ItemType.Shield:
                    if (Bucklers.Contains(prefab)) return GearKind.Buckler;
                    if (Towers.Contains(prefab)) return GearKind.TowerShield;
                    return Rounds.Contains(prefab) ? GearKind.RoundShield : GearKind.Unsupported;
                default:
                    if (shared.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon &&
                        shared.m_itemType != ItemDrop.ItemData.ItemType.TwoHandedWeapon &&
                        shared.m_itemType != ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft &&
                        shared.m_itemType != ItemDrop.ItemData.ItemType.Bow)
                        return GearKind.Unsupported;
                    switch (shared.m_skillType)
                    {
                        case Skills.SkillType.Bows: return GearKind.Bow;
                        case Skills.SkillType.Crossbows: return GearKind.Crossbow;
                        case Skills.SkillType.ElementalMagic: return GearKind.ElementalStaff;
                        case Skills.SkillType.BloodMagic: return GearKind.BloodStaff;
                        case Skills.SkillType.Pickaxes: return GearKind.Pickaxe;
                        default: break;
                    }

                    switch (shared.m_animationState)
                    {
                        // Dual stances need the matching skill; a Knives stance with the Swords
                        // skill yields Unsupported rather than Sword1H.
                        case ItemDrop.ItemData.AnimationState.Knives:
                            return shared.m_skillType == Skills.SkillType.Knives
                                ? GearKind.DualKnives : GearKind.Unsupported;
                        case ItemDrop.ItemData.AnimationState.DualAxes:
                            return shared.m_skillType == Skills.SkillType.Axes
                                ? GearKind.DualAxes : GearKind.Unsupported;
                        default: break;
                    }

                    bool two = shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon ||
                        shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
                    switch (shared.m_skillType)
                    {
                        case Skills.SkillType.Swords: return two ? GearKind.Sword2H : GearKind.Sword1H;
                        case Skills.SkillType.Axes: return two ? GearKind.Axe2H : GearKind.Axe1H;
                        case Skills.SkillType.Clubs: return two ? GearKind.Sledge : GearKind.Mace1H;
                        case Skills.SkillType.Knives: return two ? GearKind.Unsupported : GearKind.Knife;
                        case Skills.SkillType.Spears: return GearKind.Spear;
                        case Skills.SkillType.Polearms: return GearKind.Atgeir;
                        case Skills.SkillType.Unarmed: return GearKind.Fists;
                        default: return GearKind.Unsupported;
                    }
            }
        }

        /// <summary>
        /// Only a single, unstackable item whose signature has a family can act as an original or
        /// an appearance. A null item fails the first test because m_stack is then null.
        /// </summary>
        internal static bool Eligible(ItemDrop.ItemData item)
        {
            if (item?.m_stack != 1 || item.m_shared?.m_maxStackSize != 1) return false;
            return Of(item).Kind != GearKind.Unsupported;
        }

        /// <summary>
        /// Both items must be eligible before their drop prefabs are compared; an ineligible pair
        /// gets one generic reason.
        /// </summary>
        internal static bool Pair(ItemDrop.ItemData original, ItemDrop.ItemData donor, out string reason)
        {
            if (!Eligible(original) || !Eligible(donor))
            {
                reason = "This item can’t be used as an appearance.";
                return false;
            }

            return PairPrefabs(original.m_dropPrefab, donor.m_dropPrefab, out reason);
        }

        /// <summary>Experimental full-family compatibility.</summary>
        internal static bool AllowUnknown => Plugin.AllowUnknownTypes?.Value ?? false;

        /// <summary>
        /// A donor with a mob look that is not a recolor goes to PairMob. Otherwise both signatures
        /// go to FamilyRules.Compatible, loosened for saved appearances or when unknown types are
        /// allowed. An item paired with its own prefab skips that check unless it is unsupported.
        /// </summary>
        internal static bool PairPrefabs(GameObject original, GameObject donor, out string reason,
            bool savedAppearance = false)
        {
            MobLook look = donor ? Remember(donor).Look : null;
            if (look != null && !look.Recolor) return PairMob(original, look, out reason);

            GearSignature first = Of(original);
            GearSignature second = Of(donor);
            if ((!original || original != donor || first.Kind == GearKind.Unsupported) &&
                !FamilyRules.Compatible(first, second, savedAppearance || AllowUnknown))
            {
                // Picks the most specific reason in order: unsupported data, two unknown weapons,
                // different families, a staff held differently, then different attacks as the
                // remaining case.
                reason = first.Kind == GearKind.Unsupported || second.Kind == GearKind.Unsupported
                    ? "This item’s type could not be matched safely. Choose a different appearance."
                    : first.Kind == GearKind.UnknownWeapon && second.Kind == GearKind.UnknownWeapon
                        ? (savedAppearance || AllowUnknown
                            ? "These weapons use different equipment positions. Choose a different appearance."
                            : "These weapon types are unknown. Enable Allow mixing of unknown types in settings to use them together.")
                    : !FamilyRules.SameFamily(first.Kind, second.Kind)
                    ? FamilyRules.Requirement(first.Kind)
                    : FamilyRules.Staff(first.Kind) && (first.ItemType != second.ItemType ||
                        first.Stance != second.Stance)
                    ? "These staffs are held differently. Choose a different appearance."
                    : "These weapons use different attacks. Choose a different appearance.";
                return false;
            }
            reason = "";
            return true;
        }

        /// <summary>
        /// The look must dress the recipient's family. A staff must also be compatible with the
        /// item named in HeldLike, and the pairing fails if ObjectDB cannot supply that item.
        /// </summary>
        private static bool PairMob(GameObject original, MobLook mob, out string reason)
        {
            GearSignature recipient = Of(original);
            if (!mob.Dresses(recipient.Kind))
            {
                List<string> fits = new List<string>();
                // The reason lists every family the look accepts, lowercased, in the order of
                // mob.Families.
                foreach (GearKind family in mob.Families) fits.Add(FamilyRules.Label(family).ToLowerInvariant());
                reason = "This appearance only fits: " + string.Join(", ", fits) + ".";
                return false;
            }

            if (FamilyRules.Staff(recipient.Kind))
            {
                GameObject held = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(mob.HeldLike) : null;
                if (!held || !FamilyRules.Compatible(recipient, Of(held)))
                {
                    reason = "This appearance only fits staffs held like the " +
                        AppearanceCollection.ItemName(mob.HeldLike) + ".";
                    return false;
                }
            }

            reason = "";
            return true;
        }
    }
}
