/*
 * Orders collected looks for display and tracks which look a tab has selected. CaptureVanilla
 * snapshots the item database's names and recipes once. Sort then computes a label, rank,
 * reachability and trophy flag for each look and orders by them. Ranks come from
 * AppearanceProgression's curated table when a name is listed there, otherwise from the deepest
 * recipe chain above MaterialRank, cached in resolved. Until a snapshot exists, Craftable,
 * IsVanilla and VanillaItems fall back to permissive or live answers. AppearanceSelection
 * separately keeps a tab's native, current and last chosen look.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace JallaFen
{
    // Ordering of collected looks. Known items take their curated rung; everything else is
    // ranked by the deepest ingredient chain found in the database's own recipes.
    static class AppearanceOrder
    {
        /// <summary>
        /// Names of every item in the captured database, filled once by CaptureVanilla.
        /// </summary>
        static readonly HashSet<string> vanilla = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Maps a product name to its ingredient names; only the first recipe seen for a name is
        /// kept.
        /// </summary>
        static readonly Dictionary<string, string[]> recipes = new Dictionary<string, string[]>(StringComparer.Ordinal);
        /// <summary>
        /// Names that have at least one enabled recipe, even if the kept recipe in recipes is a
        /// disabled one.
        /// </summary>
        static readonly HashSet<string> craftable = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Cache of Rank results for names outside the curated table; nothing here clears it.
        /// </summary>
        static readonly Dictionary<string, int> resolved = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Strips anything between angle brackets, so "&lt;b&gt;Axe&lt;/b&gt;" becomes "Axe" before
        /// names are compared.
        /// </summary>
        static readonly Regex Formatting = new Regex("<[^>]*>", RegexOptions.CultureInvariant);
        /// <summary>
        /// Scratch list for TrophiesLast, emptied after each use so it holds no looks between
        /// calls.
        /// </summary>
        static readonly List<CollectedAppearance> trailing = new List<CollectedAppearance>();
        static bool captured;

        internal static void CaptureVanilla(ObjectDB database)
        {
            // Once captured, further calls return at once, so the snapshot reflects the first
            // qualifying database.
            if (captured || !database || database.m_items == null) return;
            var native = false;
            foreach (var item in database.m_items)
                if (item && item.name == "AxeStone") { native = true; break; }
            // A database without an item named "AxeStone" is skipped and captured stays false, so
            // a later call can still take the snapshot.
            if (!native) return;

            foreach (var item in database.m_items) if (item) vanilla.Add(item.name);
            foreach (var recipe in database.m_recipes)
            {
                if (!recipe || !recipe.m_item || recipe.m_resources == null) continue;
                var needs = new List<string>();
                foreach (var requirement in recipe.m_resources)
                    if (requirement != null && requirement.m_resItem) needs.Add(requirement.m_resItem.name);
                var name = recipe.m_item.name;
                // Duplicate recipes for one product keep the first ingredient list.
                if (!recipes.ContainsKey(name)) recipes.Add(name, needs.ToArray());
                if (recipe.m_enabled) craftable.Add(name);
            }
            // Set only after both loops finish.
            captured = true;
        }

        /// <summary>
        /// Before a snapshot exists every name counts as craftable; afterwards only names with an
        /// enabled recipe do.
        /// </summary>
        internal static bool Craftable(string name) { return !captured || craftable.Contains(name); }

        /// <summary>
        /// Base ranks for raw materials in bands of 100, from 100 by default up to 800. They share
        /// a scale with curated ranks (stage * 100 + position), so a crafted item lands near the
        /// stage of its scarcest ingredient.
        /// </summary>
        static int MaterialRank(string name)
        {
            switch (name)
            {
                case "Gold": case "GoldBar": case "GoldOre": case "AncientGemstoneBlack": case "AncientGemstoneGreen": case "AncientGemstoneOrange": case "AncientGemstonePurple": return 800;
                case "AskHide": case "FlametalNew": case "MorgenHeart": case "GemstoneRed": case "FlametalOreNew": case "GemstoneBlue": case "GemstoneGreen": return 700;
                case "Eitr": case "YggdrasilWood": case "Softtissue": case "Carapace": case "Mandible": case "ScaleHide": case "BlackCore": return 600;
                case "LoxPelt": case "LinenThread": case "BlackMetal": case "BlackMetalScrap": return 500;
                case "Crystal": case "FreezeGland": case "FenringHair": case "FenringClaw": case "WolfPelt": case "WolfFang": case "SilverOre": case "Silver": return 400;
                case "Iron": case "Root": case "IronScrap": case "ElderBark": case "Chain": return 300;
                case "SurtlingCore": case "FineWood": case "RoundLog": case "TrollHide": case "Bronze": case "Copper": case "Tin": return 200;
                default: return 100;
            }
        }

        // The deepest chain this database reaches down to. The recursion ends at an item with
        // no recipe, which ranks as a material. The path guard only has to hold against a
        // malformed database.
        static int Rank(string name, HashSet<string> path)
        {
            // Curated names return their table rank without touching recipes or the cache; listed
            // ranks start at 100, so 0 means unlisted.
            var known = AppearanceProgression.Rank(name);
            if (known > 0) return known;
            if (resolved.TryGetValue(name, out var done)) return done;
            var deepest = MaterialRank(name);
            // Past 32 levels, or on meeting a name already on the current path, the material rank
            // is returned and nothing is cached for that call.
            if (path.Count >= 32 || !path.Add(name)) return deepest;
            if (recipes.TryGetValue(name, out var needs))
                foreach (var need in needs)
                    deepest = Math.Max(deepest, Rank(need, path) + 1);
            // Leaving the path lets sibling branches that share an ingredient reach it again
            // without being treated as a cycle.
            path.Remove(name);
            // A result reached while a cycle or the depth limit cut a branch short is cached like
            // any other.
            resolved[name] = deepest;
            return deepest;
        }

        /// <summary>
        /// Decides which looks go to the end.
        /// </summary>
        internal static bool Last(string prefab) { return MobLooks.IsTrophy(prefab); }

        /// <summary>
        /// The rank, label, reachability and trophy flag are computed once per look into
        /// dictionaries, so the comparison, which List.Sort calls many times, does no recursion or
        /// regex work.
        /// </summary>
        internal static void Sort(List<CollectedAppearance> looks)
        {
            var labels = new Dictionary<CollectedAppearance, string>();
            var ranks = new Dictionary<CollectedAppearance, int>();
            var reachable = new Dictionary<CollectedAppearance, bool>();
            var trophies = new Dictionary<CollectedAppearance, bool>();
            foreach (var look in looks)
            {
                labels[look] = Formatting.Replace(AppearanceCollection.Name(look), "");
                // A fresh path per look, since Rank's cycle guard relies on an empty path at the
                // top.
                ranks[look] = Rank(look.Prefab, new HashSet<string>(StringComparer.Ordinal));
                reachable[look] = Obtainable.Item(look.Prefab);
                trophies[look] = Last(look.Prefab);
            }

            looks.Sort((left, right) =>
            {
                // Non-trophies come first.
                if (trophies[left] != trophies[right]) return trophies[left] ? 1 : -1;
                // For trophies, not being mod-added takes the vanilla role, so mod-added trophies
                // follow the rest and are ordered by label only.
                if (trophies[left])
                    return AppearanceProgression.Compare(
                        !MobLooks.IsModdedTrophy(left.Prefab), ranks[left], labels[left], left,
                        !MobLooks.IsModdedTrophy(right.Prefab), ranks[right], labels[right], right);

                // Reachable before unreachable, then vanilla before anything a mod added.
                var order = reachable[right].CompareTo(reachable[left]);
                // CompareTo on bools puts true after false, so reversing the operands puts
                // reachable looks first; equal reachability falls through to the shared chain.
                if (order == 0) return AppearanceProgression.Compare(
                    IsVanilla(left.Prefab), ranks[left], labels[left], left,
                    IsVanilla(right.Prefab), ranks[right], labels[right], right);
                return order;
            });
        }

        // Moves the trophies to the end, keeping the order of everything else.
        internal static void TrophiesLast(List<CollectedAppearance> looks)
        {
            // keep is the write index for looks that stay. For [A, T1, B, T2], A and B are written
            // to slots 0 and 1, trailing gets [T1, T2], the list is cut to 2 and becomes [A, B,
            // T1, T2]. Null entries stay with the non-trophies.
            var keep = 0;
            trailing.Clear();
            for (int index = 0; index < looks.Count; index++)
            {
                var look = looks[index];
                if (look != null && Last(look.Prefab)) trailing.Add(look);
                else looks[keep++] = look;
            }
            // With no trophies the compacted list already equals the original, so nothing is
            // removed.
            if (trailing.Count == 0) return;
            looks.RemoveRange(keep, looks.Count - keep);
            looks.AddRange(trailing);
            trailing.Clear();
        }
        internal static bool HasVanillaSnapshot { get { return captured; } }
        internal static bool IsVanilla(string name)
        {
            // Before a snapshot, membership in the curated table counts as vanilla, which includes
            // the MobLooks.Catalog prefabs added there.
            if (!captured) return AppearanceProgression.Known(name);
            return vanilla.Contains(name);
        }

        internal static IEnumerable<string> VanillaItems()
        {
            // Returns the snapshot set itself rather than a copy.
            if (captured) return vanilla;
            var fallback = new List<string>();
            // Without a snapshot, lists the live database's items, or nothing if there is no
            // instance.
            if (ObjectDB.instance) foreach (var item in ObjectDB.instance.m_items)
                if (item) fallback.Add(item.name);
            return fallback;
        }
    }

    static class AppearanceProgression
    {
        /// <summary>
        /// Built once when the type is first used, so MobLooks.Catalog is read at that moment only.
        /// </summary>
        static readonly Dictionary<string, int> Ranks = Build();

        static void Add(Dictionary<string, int> ranks, int stage, params string[] names)
        {
            // A name's rank is its stage times 100 plus its position: "SwordIron", second in stage
            // 3, gets 301. A name listed twice keeps its later assignment.
            for (int index = 0; index < names.Length; index++) ranks[names[index]] = stage * 100 + index;
        }

        static Dictionary<string, int> Build()
        {
            var ranks = new Dictionary<string, int>(StringComparer.Ordinal);
            Add(ranks, 1, "AxeStone", "AxeFlint", "Club", "KnifeFlint", "SpearFlint", "Bow", "ShieldWood", "ShieldWoodTower", "SledgeStagbreaker", "ArmorRagsChest", "ArmorRagsLegs", "ArmorLeatherChest", "ArmorLeatherLegs", "HelmetLeather", "CapeDeerHide");
            Add(ranks, 2, "PickaxeAntler", "AxeBronze", "SwordBronze", "MaceBronze", "KnifeCopper", "SpearBronze", "AtgeirBronze", "BowFineWood", "ShieldBronzeBuckler", "ShieldBoneTower", "PickaxeBronze", "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs", "HelmetTrollLeather", "CapeTrollHide", "ArmorBronzeChest", "ArmorBronzeLegs", "HelmetBronze", "HelmetDverger", "HelmetYule", "CapeOdin", "HelmetOdin");
            Add(ranks, 3, "AxeIron", "SwordIron", "SwordIronFire", "MaceIron", "Battleaxe", "AtgeirIron", "SpearElderbark", "KnifeChitin", "SpearChitin", "BowHuntsman", "SledgeIron", "PickaxeIron", "ShieldIronBuckler", "ShieldBanded", "ShieldIronTower", "ShieldSerpentscale", "ArmorRootChest", "ArmorRootLegs", "HelmetRoot", "ArmorIronChest", "ArmorIronLegs", "HelmetIron");
            Add(ranks, 4, "SwordSilver", "MaceSilver", "KnifeSilver", "SpearWolfFang", "BowDraugrFang", "BattleaxeCrystal", "FistFenrirClaw", "ShieldSilver", "ArmorWolfChest", "ArmorWolfLegs", "HelmetDrake", "CapeWolf", "ArmorFenringChest", "ArmorFenringLegs", "HelmetFenring");
            Add(ranks, 5, "AxeBlackMetal", "SwordBlackmetal", "MaceNeedle", "KnifeBlackMetal", "AtgeirBlackmetal", "ShieldBlackmetal", "ShieldBlackmetalTower", "ArmorPaddedCuirass", "ArmorPaddedGreaves", "HelmetPadded", "CapeLox", "CapeLinen");
            Add(ranks, 6, "AxeJotunBane", "SwordMistwalker", "THSwordKrom", "SledgeDemolisher", "AtgeirHimminAfl", "SpearCarapace", "KnifeSkollAndHati", "BowSpineSnap", "CrossbowArbalest", "PickaxeBlackMetal", "ShieldCarapaceBuckler", "ShieldCarapace", "StaffFireball", "StaffIceShards", "StaffShield", "StaffSkeleton", "ArmorCarapaceChest", "ArmorCarapaceLegs", "HelmetCarapace", "ArmorMageChest", "ArmorMageLegs", "HelmetMage", "CapeFeather");
            Add(ranks, 7, "AxeBerzerkr", "AxeBerzerkrBlood", "AxeBerzerkrLightning", "AxeBerzerkrNature", "SwordNiedhogg", "SwordNiedhoggBlood", "SwordNiedhoggLightning", "SwordNiedhoggNature", "THSwordSlayer", "THSwordSlayerBlood", "THSwordSlayerLightning", "THSwordSlayerNature", "SpearSplitner", "SpearSplitner_Blood", "SpearSplitner_Lightning", "SpearSplitner_Nature", "BowAshlands", "BowAshlandsBlood", "BowAshlandsStorm", "BowAshlandsRoot", "CrossbowRipper", "CrossbowRipperBlood", "CrossbowRipperLightning", "CrossbowRipperNature", "MaceEldner", "MaceEldnerBlood", "MaceEldnerLightning", "MaceEldnerNature", "SwordDyrnwyn", "ShieldFlametal", "ShieldFlametalTower", "StaffClusterbomb", "StaffLightning", "StaffRedTroll", "StaffGreenRoots", "ArmorFlametalChest", "ArmorFlametalLegs", "HelmetFlametal", "ArmorAshlandsMediumChest", "ArmorAshlandsMediumlegs", "HelmetAshlandsMediumHood", "ArmorMageChest_Ashlands", "ArmorMageLegs_Ashlands", "HelmetMage_Ashlands", "CapeAsksvin", "CapeAsh");
            Add(ranks, 8, "AxeGold", "AxeGold_BloodLightning", "AxeGold_FrostFire", "BattleaxeGold", "BattleaxeGold_BloodLightning", "BattleaxeGold_FrostFire", "SwordGold", "SwordGold_BloodLightning", "SwordGold_FrostFire", "THSwordGold", "THSwordGold_BloodLightning", "THSwordGold_FrostFire", "MaceGold", "MaceGold_BloodLightning", "MaceGold_FrostFire", "SledgeGold", "SledgeGold_BloodLightning", "SledgeGold_FrostFire", "SpearGold", "SpearGold_BloodLightning", "SpearGold_FrostFire", "AtgeirGold", "AtgeirGold_BloodLightning", "AtgeirGold_FrostFire", "KnifeGold", "KnifeGold_BloodLightning", "KnifeGold_FrostFire", "BowGold", "BowGold_BloodLightning", "BowGold_FrostFire", "CrossbowGold", "CrossbowGold_BloodLightning", "CrossbowGold_FrostFire", "ShieldGold", "ShieldGoldTower", "ShieldGoldBuckler", "StaffFrostOrbs", "StaffThunderBlood", "StaffOrbofAhri", "StaffSpiritCaller", "ArmorDeepNorthHeavyChest", "ArmorDeepNorthHeavylegs", "HelmetDNHeavy", "ArmorDeepNorthMediumChest", "ArmorDeepNorthMediumlegs", "HelmetDNMediumHood", "ArmorDeepNorthMageChest", "ArmorDeepNorthMagelegs", "HelmetDNMage");

            // Counts catalog looks per stage so each gets its own slot.
            var unlisted = new Dictionary<int, int>();
            foreach (var look in MobLooks.Catalog)
            {
                // A stage not seen yet leaves index at 0.
                unlisted.TryGetValue(look.Stage, out var index);
                // After the listed items of its stage, but still below the next stage.
                ranks[look.Prefab] = look.Stage * 100 + 80 + index;
                unlisted[look.Stage] = index + 1;
            }
            return ranks;
        }

        internal static bool Known(string name) { return name != null && Ranks.ContainsKey(name); }
        /// <summary>
        /// Null or unlisted names give 0.
        /// </summary>
        internal static int Rank(string name) { return name != null && Ranks.TryGetValue(name, out var rank) ? rank : 0; }

        /// <summary>
        /// Tie-break chain shared by trophies and other looks. Vanilla sorts first; rank is
        /// compared only when both sides are vanilla, so non-vanilla looks go straight to
        /// case-insensitive labels, then ordinal prefab, Variant and Quality, which keeps the order
        /// stable for looks with equal labels.
        /// </summary>
        internal static int Compare(bool leftVanilla, int leftRank, string leftName, CollectedAppearance left,
            bool rightVanilla, int rightRank, string rightName, CollectedAppearance right)
        {
            var order = rightVanilla.CompareTo(leftVanilla);
            if (order == 0 && leftVanilla) order = leftRank.CompareTo(rightRank);
            if (order == 0) order = StringComparer.CurrentCultureIgnoreCase.Compare(leftName, rightName);
            if (order == 0) order = StringComparer.Ordinal.Compare(left.Prefab, right.Prefab);
            if (order == 0) order = left.Variant.CompareTo(right.Variant);
            if (order == 0) order = left.Quality.CompareTo(right.Quality);
            return order;
        }
    }

    // The tab's current look, the native look it started from, and the newest other look
    // selected. SlotLook falls back to the native look while nothing is selected.
    sealed class AppearanceSelection
    {
        /// <summary>
        /// The native look given to Reset.
        /// </summary>
        CollectedAppearance original;
        /// <summary>
        /// Last selected look other than the native one; selecting null or the native look leaves
        /// it, so SetOriginal(false) can bring it back.
        /// </summary>
        CollectedAppearance previous;

        internal CollectedAppearance Current { get; private set; }
        /// <summary>
        /// False when there is no native look, even if Current is null.
        /// </summary>
        internal bool IsOriginal { get { return original != null && original.Equals(Current); } }
        internal CollectedAppearance SlotLook { get { return Current ?? original; } }
        internal bool Dimmed { get { return Current == null || IsOriginal; } }

        /// <summary>
        /// Right after Reset, SetOriginal(false) sets Current to null, and SlotLook then falls back
        /// to the native look.
        /// </summary>
        internal void Reset(CollectedAppearance native) { original = Current = native; previous = null; }
        internal void Select(CollectedAppearance look)
        {
            Current = look;
            if (look != null && !look.Equals(original)) previous = look;
        }
        internal void SetOriginal(bool enabled) { Current = enabled ? original : previous; }
    }
}
