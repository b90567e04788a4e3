using System.Collections.Generic;
using UnityEngine;

namespace JallaFen
{
    /// A <i>particle effect</i>: the ambient particles, glow, light, and slash trail an item wears, shared
    /// across equivalent weapons. A coherent effect (or one weapon's own) applies to any of its siblings
    /// scaled to fit; mixed effects degrade to the weapon they start from rather than applying in pieces.
    /// Effect universes need not align with collections: <see cref="ParticleEffect.Kind"/> points at the
    /// weapon family whose discovery offers them.
    internal static class ParticleEffects
    {
        /// <summary>
        /// Maps every member prefab (from column 2 on) to its row. A prefab listed in two rows ends
        /// up with the later row.
        /// </summary>
        private static Dictionary<string, int> BuildIndex()
        {
            var index = new Dictionary<string, int>(System.StringComparer.Ordinal);
            for (var c = 0; c < Curated.Length; c++)
                for (var i = 2; i < Curated[c].Length; i++)
                    index[Curated[c][i]] = c;
            return index;
        }

        /// Every prefab an effect may name.
        internal static int CuratedCount => Curated.Length;

        /// Whether a prefab lends its effect even though its own look is worn elsewhere.
        internal static bool LendsDespiteLook(string prefab) => prefab != null && LentEffects.ContainsKey(prefab);

        /// A donor whose effect wears as another prefab's, so it shouldn't affect what its weapon looks like.
        private static readonly Dictionary<string, string> LentEffects = new Dictionary<string, string>(System.StringComparer.Ordinal)
        {
            { "KnifeVoid", "KnifeCopper" },
        };

        /// <summary>Where a prefab's own effect <i>wears</i>, which may not be the prefab itself (see
        /// <see cref="LentEffects"/>).</summary>
        internal static GameObject PairsAs(GameObject donor)
        {
            // Falls back to the donor when it lends nothing, when ObjectDB is not ready, or when
            // the target prefab is missing.
            if (!donor || !LentEffects.TryGetValue(donor.name, out var effectOf) || !ObjectDB.instance)
                return donor;
            var paired = ObjectDB.instance.GetItemPrefab(effectOf);
            return paired ? paired : donor;
        }

        /// The <see cref="ParticleEffect.Key"/> of a curated prefab, recoloured or not (favouriting is
        /// palette-blind), or null. Used to match recorded faves between builds.
        internal static string CuratedKey(string prefab) =>
            prefab != null && CuratedIndex.TryGetValue(prefab, out var index) ? Curated[index][0] : null;

        /// <summary>
        /// Both caches hold for one VisualRevision and are cleared together when it changes.
        /// </summary>
        private static void Check()
        {
            if (revision == Plugin.VisualRevision)
                return;
            revision = Plugin.VisualRevision;
            byPrefab.Clear();
            System.Array.Clear(curated, 0, curated.Length);
        }

        /// Whether a prefab carries the props an effect is made of.
        private static bool Source(string prefab) =>
            ObjectDB.instance && ParticleSources.Plan(ObjectDB.instance.GetItemPrefab(prefab)) != null;

        /// A curated effect by its index.
        internal static ParticleEffect CuratedAt(int index) => CuratedEffect(index);

        /// A curated effect with whatever of its siblings the game knows — resolved and cached; weapons
        /// join as their visuals load.
        private static ParticleEffect CuratedEffect(int index)
        {
            Check();
            // Only members that currently carry a particle plan are included. An effect with no
            // such members is cached empty until the revision changes.
            if (curated[index] != null)
                return curated[index];
            var members = new List<string>();
            for (var i = 2; i < Curated[index].Length; i++)
                if (Source(Curated[index][i]))
                    members.Add(Curated[index][i]);
            return curated[index] = new ParticleEffect(Curated[index][0], Curated[index][1], index, members);
        }

        /// The particle effect of a prefab, or null if it carries none. Curated special effects take their
        /// name and identity from the table; any other prefab carrying the props is an effect — and
        /// favouriting namespace — of its own.
        internal static ParticleEffect Of(string prefab)
        {
            if (prefab == null)
                return null;
            Check();
            if (byPrefab.TryGetValue(prefab, out var cached))
                return cached;
            ParticleEffect found = null;
            // A curated prefab that is not a resolved member gets null, and it never falls back to
            // being an effect of its own.
            if (CuratedIndex.TryGetValue(prefab, out var index))
            {
                found = CuratedEffect(index);
                if (!found.Members.Contains(prefab))
                    found = null;
            }
            else if (Source(prefab))
            {
                // Uncurated effects take Curated.Length as their order, so they sort after every
                // curated one.
                found = new ParticleEffect(prefab, AppearanceCollection.Name(
                    new CollectedAppearance(prefab, 0, 1)), Curated.Length, new List<string> { prefab });
            }
            // Null results are cached too, so a prefab without props is not re-examined within the
            // revision.
            byPrefab[prefab] = found;
            return found;
        }

        internal static ParticleEffect Of(CollectedAppearance look) => Of(look?.Prefab);

        /// Whether two looks share a particle effect — they alternate as one cell; everything else pages.
        internal static bool Same(CollectedAppearance a, CollectedAppearance b)
        {
            if (a == null || b == null)
                return false;
            if (a.Equals(b))
                return true;
            var effect = Of(a);
            // Effects are compared by key, so two different members of one effect count as the
            // same.
            return effect != null && Of(b)?.Key == effect.Key;
        }

        internal static string Name(CollectedAppearance look) => Of(look)?.Name ?? AppearanceCollection.Name(look);

        // How well a member suits a weapon: the same visual class first, then another piece of the
        // same weapon's reach, crossing one- and two-handed.
        private const int NoMatch = 0, OtherSword = 1, SameType = 2;

        /// <summary>
        /// SameType outranks OtherSword, which outranks NoMatch. Representative walks down these
        /// levels.
        /// </summary>
        private static int Match(string member, GameObject original, bool savedAppearance)
        {
            var donor = member != null && original && ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(member) : null;
            if (!donor)
                return NoMatch;
            // A lending donor is judged as the prefab it lends to.
            donor = PairsAs(donor);
            if (Classification.PairPrefabs(original, donor, out _, savedAppearance: savedAppearance))
                return SameType;
            return Mixes(original, donor) ? OtherSword : NoMatch;
        }

        /// Whether a prefab can wear an effect member at any level.
        internal static bool Pairs(string member, GameObject original, bool savedAppearance = false) =>
            Match(member, original, savedAppearance) != NoMatch;

        /// Whether donor's particles mix with original's sword — the same weapon type from another line —
        /// at the weakest level: crossing one- and two-handed.
        internal static bool Mixes(GameObject original, GameObject donor)
        {
            if (!original || !donor)
                return false;
            var kind = Classification.Of(original).Kind;
            // Only swords mix, and only across handedness: a two-handed original checks for
            // one-handed donors and the reverse.
            var type = kind == GearKind.Sword2H ? GearKind.Sword1H
                : kind == GearKind.Sword1H ? GearKind.Sword2H
                : GearKind.Unsupported;
            if (type == GearKind.Unsupported)
                return false;
            // A monster look that is not a recolour answers through Dresses instead of its item
            // kind.
            if (MobLooks.TryGet(donor.name, out var mob) && !mob.Recolor)
                return mob.Dresses(type);
            return Classification.Of(donor).Kind == type;
        }

        /// The member an attachment copies its template from: the drawn pick if it pairs at all, then
        /// the saved pick or any member of the same type, then the saved pick or any member of the
        /// other handedness. Null if none pairs.
        internal static string Template(ParticleEffect effect, string drawn, string saved, GameObject original)
        {
            if (effect == null || !original)
                return null;
            // The drawn pick, if any, outranks every preference.
            if (drawn != null && effect.Members.Contains(drawn) && Pairs(drawn, original, savedAppearance: true))
                return drawn;
            // The saved pick is preferred only when it is still a member of the effect.
            var ownArchetype = saved != null && effect.Members.Contains(saved);
            if (ownArchetype && Match(saved, original, true) == SameType)
                return saved;
            foreach (var member in effect.Members)
                if (Match(member, original, true) == SameType)
                    return member;
            if (ownArchetype && Match(saved, original, true) == OtherSword)
                return saved;
            foreach (var member in effect.Members)
                if (Match(member, original, true) == OtherSword)
                    return member;
            return null;
        }

        internal static string Template(Appearance appearance)
        {
            // The particle donor serves both to find the effect and as the saved pick.
            if (appearance?.ParticleDonor is not { } effect || !ObjectDB.instance)
                return null;
            return Template(Of(effect), appearance.Donor, effect, ObjectDB.instance.GetItemPrefab(appearance.Original));
        }

        /// Whether the player carries any member of an effect.
        internal static bool Held(Player player, ParticleEffect effect)
        {
            if (effect == null)
                return false;
            var byPrefab = AppearanceCollection.HeldByPrefab(player);
            foreach (var prefab in effect.Members)
                if (byPrefab.ContainsKey(prefab))
                    return true;
            return false;
        }

        /// <summary>
        /// Beyond holding the effect, the look itself must be collected, or be the member's plain
        /// look.
        /// </summary>
        internal static bool Holds(Player player, CollectedAppearance look)
        {
            var effect = Of(look);
            return effect != null && Held(player, effect) &&
                (AppearanceCollection.Contains(player, look) || look.Equals(Plain(look.Prefab)));
        }

        internal static CollectedAppearance Plain(string prefab) => AppearanceCollection.Normalize(new CollectedAppearance(prefab, 0, 1));

        /// The weapon representing an effect on an item: at the closest level that any member reaches,
        /// the first held member, otherwise the first such member plain. Null if no member pairs.
        internal static CollectedAppearance Representative(Player player, ParticleEffect effect, GameObject original)
        {
            if (effect == null || !original)
                return null;
            var byPrefab = AppearanceCollection.HeldByPrefab(player);
            // At each level a held member wins over an unheld one, and unheld members fall back to
            // the first in member order.
            for (var level = SameType; level >= OtherSword; level--)
            {
                string plain = null;
                foreach (var prefab in effect.Members)
                {
                    if (Match(prefab, original, false) != level)
                        continue;
                    if (byPrefab.TryGetValue(prefab, out var held))
                        return held;
                    plain ??= prefab;
                }
                if (plain != null)
                    return Plain(plain);
            }
            return null;
        }

        /// What a discovered effect looks like on a specific item: the look itself if it pairs as the
        /// same type, otherwise the effect's representative for the item — unless the look crosses
        /// handedness and the representative does no better.
        internal static CollectedAppearance Shown(Player player, CollectedAppearance look, ItemDrop.ItemData item)
        {
            var effect = Of(look);
            if (effect == null || item?.m_dropPrefab == null)
                return look;
            var match = Match(look.Prefab, item.m_dropPrefab, false);
            if (match == SameType)
                return look;  // the drawn member wears as itself
            var standIn = Representative(player, effect, item.m_dropPrefab);
            if (standIn == null)
                return look;
            // A look that only crosses handedness is kept unless the representative pairs as the
            // same type.
            return match == OtherSword && Match(standIn.Prefab, item.m_dropPrefab, false) != SameType ? look : standIn;
        }

        /// The prefab a particles picker reads as the wearer — null for items that take no effects: the
        /// caller falls back to whatever is selected, exactly as if nothing were equipped.
        private static GameObject Wearer(ItemDrop.ItemData target)
        {
            // Null when the item is not eligible, takes no effects, or ObjectDB is not ready.
            if (target?.m_dropPrefab == null || !Classification.Eligible(target) || !ParticleSources.TakesEffects(target.m_dropPrefab) || !ObjectDB.instance)
                return null;
            return target.m_dropPrefab;
        }

        /// The effects the player's <i>particles</i> grid offers for an item, best-matched collected
        /// member each, sorted by kind and name.
        internal static List<CollectedAppearance> Matching(Player player, ItemDrop.ItemData target)
        {
            var offered = new List<CollectedAppearance>();
            var original = Wearer(target);
            if (!original || !AppearanceCollection.Readable(player))
                return offered;
            var effects = new List<ParticleEffect>();
            var seen = new HashSet<string>(System.StringComparer.Ordinal);
            // Each effect is offered once, however many of its members are held.
            foreach (var prefab in AppearanceCollection.HeldByPrefab(player).Keys)
                if (Of(prefab) is { } effect && seen.Add(effect.Key))
                    effects.Add(effect);
            Sort(effects);
            foreach (var effect in effects)
                if (Representative(player, effect, original) is { } look)
                    offered.Add(look);
            return offered;
        }

        /// The curated effects the player holds nothing of, each represented for the wearer.
        internal static List<CollectedAppearance> Locked(Player player, ItemDrop.ItemData target)
        {
            var offered = new List<CollectedAppearance>();
            var original = Wearer(target);
            if (!original || !AppearanceCollection.Readable(player))
                return offered;
            for (var c = 0; c < Curated.Length; c++)
            {
                var effect = CuratedEffect(c);
                // Skips effects with no resolved members, effects of which anything is held, and
                // effects whose members are all command-only looks.
                if (effect.Members.Count == 0 || Held(player, effect) || CommandOnly(effect))
                    continue;
                if (Representative(player, effect, original) is { } look)
                    offered.Add(look);
            }
            return offered;
        }

        /// <summary>
        /// Sorts by order first, then by name ignoring case.
        /// </summary>
        private static void Sort(List<ParticleEffect> effects) => effects.Sort((a, b) =>
        {
            var byKind = a.Order.CompareTo(b.Order);
            return byKind != 0 ? byKind : string.Compare(a.Name, b.Name, System.StringComparison.OrdinalIgnoreCase);
        });

        private static bool CommandOnly(ParticleEffect effect)
        {
            foreach (var prefab in effect.Members)
                if (!MobLooks.TryGet(prefab, out var mob) || !mob.CommandOnly)
                    return false;
            return true;
        }

        /// Whether every member of an effect is a monster's look.
        internal static bool Enemy(ParticleEffect effect)
        {
            if (effect == null)
                return false;
            foreach (var prefab in effect.Members)
                if (!MobLooks.TryGet(prefab, out _))
                    return false;
            return true;
        }

        /// Whether every held member of an effect came through the cheat branch.
        internal static bool Cheated(Player player, ParticleEffect effect)
        {
            if (effect == null)
                return false;
            var byPrefab = AppearanceCollection.HeldByPrefab(player);
            var held = false;
            foreach (var prefab in effect.Members)
                if (byPrefab.TryGetValue(prefab, out var look))
                {
                    if (!AppearanceCollection.Cheated(player, look))
                        return false;
                    held = true;
                }
            // False when no member is held at all.
            return held;
        }

        /// Which weapons an effect rides on, named once each — "A, B or C".
        private static string Weapons(ParticleEffect effect, string conjunction)
        {
            // Members arrive in the curated table's own order.
            var names = new List<string>();
            foreach (var prefab in effect.Members)
            {
                var name = AppearanceCollection.Name(new CollectedAppearance(prefab, 0, 1));
                if (!names.Contains(name))
                    names.Add(name);
            }
            // Gives "" for no names, "A" for one, and "A, B or C" for three when called with "or".
            return names.Count <= 1 ? (names.Count == 1 ? names[0] : "") :
                string.Join(", ", names.GetRange(0, names.Count - 1)) + " " + conjunction + " " + names[names.Count - 1];
        }

        /// The badge note behind a locked effect: monster forms become what they drop, weapons stay names.
        internal static string UnlockHint(CollectedAppearance look)
        {
            if (Of(look) is not { } effect)
                return "";
            if (Enemy(effect) && MobLooks.TryGet(effect.Members[0], out var mob))
            {
                var names = new List<string>();
                // Each item the monster unlocks is named once, joined by "or".
                foreach (var unlocks in mob.Unlocks)
                    names.Add("the " + AppearanceCollection.ItemName(unlocks));
                return "Pick up " + string.Join(" or ", names) + " to unlock this effect.";
            }
            return "Collect the " + Weapons(effect, "or") + " to unlock this effect.";
        }

        /// Picker status text for an effect preference, named after the weapons it wears on.
        internal static bool Describe(Player player, CollectedAppearance look, out string topic, out string text)
        {
            topic = text = null;
            if (Of(look) is not { } effect)
                return false;
            topic = effect.Name;
            text = (Held(player, effect) ? "" : "Locked\n")
                + "Particle effect of the " + Weapons(effect, "and") + "\n"
                + "For weapons of the same type (swords: one- or two-handed), sized to fit.";
            return true;
        }

        /// <summary>
        /// All members share one favourite, because the key is "effect:" plus the effect's key.
        /// </summary>
        internal static CollectedAppearance FavoriteKey(CollectedAppearance look) =>
            Of(look) is { } effect ? new CollectedAppearance(FavoritePrefix + effect.Key, 0, 1) : null;

        /// Prefix of an effect's favourite key.
        internal const string FavoritePrefix = "effect:";

        /// The sword-size cut: only near-congruent drawn pieces keep the template's exact shape.
        internal const float SizeMargin = 0.1f;

        internal const float MinScale = 0.25f;
        internal const float MaxScale = 4f;

        /// The attachment rescale ratio, drawn size over template size: monsters scale at any
        /// difference, others keep 1 within the size margin. Clamped against runaway pairs.
        internal static float Scale(float drawn, float template, bool monster)
        {
            // A non-positive size on either side leaves the scale at 1.
            if (drawn <= 0f || template <= 0f)
                return 1f;
            var ratio = drawn / template;
            // For drawn 1.05 and template 1, the ratio 1.05 is within the margin, so non-monsters
            // keep 1 and monsters get 1.05.
            if (!monster && System.Math.Abs(ratio - 1f) <= SizeMargin)
                return 1f;
            // For drawn 6 and template 1 the ratio is clamped to 4, and for 0.2 it is raised to
            // 0.25.
            return System.Math.Min(MaxScale, System.Math.Max(MinScale, ratio));
        }

        /// <summary>
        /// The row index becomes each effect's sort order. Column 0 is what recorded favourites are
        /// matched by, so renaming a key stops matching favourites stored under the old one.
        /// </summary>
        private static readonly string[][] Curated =
        {
            // {key, name, then the member prefabs carrying the effect's props}.
            new[] { "FrostFire", "Frost fire", "SwordGold_FrostFire", "THSwordGold_FrostFire",
                "AxeGold_FrostFire", "BattleaxeGold_FrostFire", "MaceGold_FrostFire", "SledgeGold_FrostFire",
                "KnifeGold_FrostFire", "SpearGold_FrostFire", "AtgeirGold_FrostFire", "FistGold_FrostFire",
                "BowGold_FrostFire", "CrossbowGold_FrostFire" },
            new[] { "BloodLightning", "Blood lightning", "SwordGold_BloodLightning", "THSwordGold_BloodLightning",
                "AxeGold_BloodLightning", "BattleaxeGold_BloodLightning", "MaceGold_BloodLightning",
                "SledgeGold_BloodLightning", "KnifeGold_BloodLightning",
                "SpearGold_BloodLightning", "AtgeirGold_BloodLightning", "FistGold_BloodLightning",
                "BowGold_BloodLightning", "CrossbowGold_BloodLightning" },
            // Ashlands weapons by their imbued element.
            new[] { "AshlandsBlood", "Blood swirls", "SwordNiedhoggBlood", "THSwordSlayerBlood",
                "AxeBerzerkrBlood", "MaceEldnerBlood", "SpearSplitner_Blood", "BowAshlandsBlood",
                "CrossbowRipperBlood" },
            new[] { "AshlandsStorm", "Storm", "SwordNiedhoggLightning", "THSwordSlayerLightning",
                "AxeBerzerkrLightning", "MaceEldnerLightning", "SpearSplitner_Lightning", "BowAshlandsStorm",
                "CrossbowRipperLightning" },
            new[] { "AshlandsSpores", "Spores", "SwordNiedhoggNature", "THSwordSlayerNature",
                "AxeBerzerkrNature", "MaceEldnerNature", "SpearSplitner_Nature", "BowAshlandsRoot",
                "CrossbowRipperNature" },
            new[] { "RancidCloud", "Toxic cloud", "skeleton_mace" },
            new[] { "VoidFog", "Voidcaller fog", "KnifeVoid" },
            new[] { "BrennaFire", "Brenna's fire", "skeleton_sword_hildir" },
            new[] { "Dyrnwyn", "Dyrnwyn fire", "SwordDyrnwyn" },
            new[] { "IronFire", "Flames", "SwordIronFire" },
            new[] { "MistGlow", "Mist glow", "SwordMistwalker", "BowDraugrFang",
                "FW_BowDraugrFang", "SP_BowDraugrFang" },
            new[] { "SpineGlow", "Spine glow", "BowSpineSnap" },
            new[] { "FrostMist", "Frost mist", "MaceSilver" },
            new[] { "ThunderSparks", "Thunder sparks", "AtgeirHimminAfl" },
            new[] { "PoisonDrip", "Poison drip", "AxeJotunBane" },
            new[] { "CrystalGlow", "Crystal glow", "BattleaxeCrystal", "FW_BattleaxeCrystal", "SP_BattleaxeCrystal" },
            new[] { "Embers", "Embers", "StaffFireball", "FW_StaffFireball", "SP_StaffFireball" },
            new[] { "SkullFire", "Skull fire", "StaffSkeleton", "StaffSpiritCaller" },
            new[] { "WildGlow", "Wild glow", "StaffGreenRoots" },
            new[] { "Snowflakes", "Snowflakes", "StaffIceShards" },
            new[] { "RedSwirls", "Red swirls", "StaffRedTroll" },
            new[] { "ShieldGlow", "Shield glow", "StaffShield" },
            new[] { "CharredSparks", "Charred sparks", "charred_magestaff_fire" },
        };

        /// O(1) lookup from any member prefab to its curated index.
        private static readonly Dictionary<string, int> CuratedIndex = BuildIndex();

        /// <summary>
        /// Both caches are valid only for the revision stored below, and -1 makes the first call
        /// clear them.
        /// </summary>
        private static readonly Dictionary<string, ParticleEffect> byPrefab = new Dictionary<string, ParticleEffect>(System.StringComparer.Ordinal);
        private static readonly ParticleEffect[] curated = new ParticleEffect[Curated.Length];
        private static int revision = -1;
    }
}
