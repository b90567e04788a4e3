/*
 * Classifies gear into signatures and decides when one item may lend its look to another. Keeps a
 * versioned, line-based list of favorite appearances in the player's custom data, and filters
 * collection entries by a text query. FavoritesStore decodes a player's saved text lazily and
 * caches it per Player, rewriting legacy version-1 text as version 2. Each toggle writes the new
 * text back and bumps a revision that invalidates a normalized cache. BeginLoad and EndLoad
 * bracket a player load: they clear the key and cached state first, then put the previous text
 * back if the load fails. Features installs each feature's Harmony patches under its own owner,
 * rolls back a failed install, and reports the first blocking problem.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace JallaFen;

/// <summary>The weapon/offhand family of a selected gear. It is intentionally more
/// precise than ItemType alone: an axe and a sword are both one-handed edges,
/// while staves fire particles from their haft model instead of swung edges.</summary>
internal sealed class GearSignature
{
    internal readonly GearKind Kind;
    internal readonly int Stance;
    internal readonly int Skill;
    internal readonly int ItemType;
    internal readonly string Primary;
    internal readonly string Secondary;
    internal readonly int PrimaryChain;
    internal readonly int SecondaryChain;
    // Animation.Type is the animator's own layer/state routing enum. It is
    // loaded from the native surface instead of being compared through a
    // tracked enum that could be redefined by a different Valheim build.
    internal readonly int PrimaryType;
    internal readonly int SecondaryType;
    // Unknown gear may only share a position already claimed by a native family.
    // Richer native stance routing is retained when Epic Loot changes only the
    // primary visual prefab. Native values are -1 when unavailable.
    internal readonly int KnownSlot;
    internal readonly int KnownStance;
    internal readonly string Evidence;
    internal readonly string Issue;

    /// <summary>
    /// Every parameter has a default, so a parameterless construction yields an Unsupported
    /// signature with empty names, zero chains and types, and -1 native slot and stance, which
    /// Compatible rejects as an original.
    /// </summary>
    internal GearSignature(GearKind kind = GearKind.Unsupported,
        int stance = 0, int skill = 0, int itemType = 0,
        string primary = "", string secondary = "", int primaryChain = 0,
        int secondaryChain = 0, int primaryType = 0, int secondaryType = 0,
        int knownSlot = -1, int knownStance = -1,
        string evidence = "Unsupported item", string issue = "")
    {
        Kind = kind;
        Stance = stance;
        Skill = skill;
        ItemType = itemType;
        Primary = primary;
        Secondary = secondary;
        PrimaryChain = primaryChain;
        SecondaryChain = secondaryChain;
        PrimaryType = primaryType;
        SecondaryType = secondaryType;
        KnownSlot = knownSlot;
        KnownStance = knownStance;
        Evidence = evidence;
        Issue = issue;
    }

    internal bool IsWeapon => Weapon(Kind);
    /// <summary>
    /// Counts every kind whose underlying value lies between Sword1H and Pickaxe inclusive as a
    /// weapon, plus UnknownWeapon, which is checked on its own.
    /// </summary>
    internal static bool Weapon(GearKind kind) =>
        kind >= GearKind.Sword1H && kind <= GearKind.Pickaxe ||
        kind == GearKind.UnknownWeapon;
}

/// <summary>Shared compatibility policy. Keep detection and application using
/// this single definition so the UI and server-side guard cannot drift.</summary>
internal static class FamilyRules
{
    internal static bool Staff(GearKind kind) =>
        kind == GearKind.ElementalStaff || kind == GearKind.BloodStaff;
    /// <summary>
    /// Elemental and blood staves count as one family, so they may trade looks; every other kind
    /// matches only itself.
    /// </summary>
    internal static bool SameFamily(GearKind a, GearKind b) =>
        a == b || Staff(a) && Staff(b);

    /// <summary>
    /// allowUnknown defaults to false, so unclassified weapons are compatible only when a caller
    /// opts in.
    /// </summary>
    internal static bool Compatible(GearSignature original,
        GearSignature donor, bool allowUnknown = false)
    {
        // A null signature, an Unsupported original or a different family fails before any field
        // is compared.
        if (original == null || donor == null ||
            original.Kind == GearKind.Unsupported || !SameFamily(original.Kind, donor.Kind))
            return false;
        // Here -1 means unavailable and does not block. For example, KnownSlot 2 against a donor's
        // -1 passes, but 2 against 3 fails. Both Primary names must still be non-empty.
        if (original.Kind == GearKind.UnknownWeapon)
        {
            // Unclassified gear is not a native combat identity. It may only
            // share an equipment position and stance already known on both
            // sides.
            if (allowUnknown &&
                original.Primary.Length > 0 &&
                donor.Primary.Length > 0 &&
                (original.KnownSlot < 0 || donor.KnownSlot < 0 ||
                 original.KnownSlot == donor.KnownSlot) &&
                (original.KnownStance < 0 || donor.KnownStance < 0 ||
                 original.KnownStance == donor.KnownStance))
                return true;
            return false;
        }
        // Any same-family kind outside the weapon range is accepted without comparing stance,
        // skill or prefab names.
        if (!original.IsWeapon) return true;
        // Staves compare only item type, stance and the presence of both primary prefabs, so
        // unlike other weapons they may differ in skill and prefab names.
        if (Staff(original.Kind))
            return original.ItemType == donor.ItemType &&
                   original.Stance == donor.Stance &&
                   original.Primary.Length > 0 && donor.Primary.Length > 0;
        // Native Epic Loot overrides are deliberately attached to a complete
        // combat shape. Two swords, two axes, or distinct two-handed weapon
        // groups must not inherit each other's swing/reload routing object.
        return original.Stance == donor.Stance &&
               original.Skill == donor.Skill &&
               original.ItemType == donor.ItemType &&
               original.Primary.Length > 0 &&
               string.Equals(original.Primary, donor.Primary, StringComparison.Ordinal) &&
               string.Equals(original.Secondary, donor.Secondary, StringComparison.Ordinal) &&
               original.PrimaryChain == donor.PrimaryChain &&
               original.SecondaryChain == donor.SecondaryChain &&
               original.PrimaryType == donor.PrimaryType &&
               (original.Secondary.Length == 0 ||
                original.SecondaryType == donor.SecondaryType);
    }

    /// <summary>
    /// Both staff kinds share one label; Unsupported and any unlisted kind fall back to
    /// "Unsupported gear".
    /// </summary>
    internal static string Label(GearKind kind) => kind switch
    {
        GearKind.Sword1H => "One-handed sword",
        GearKind.Axe1H => "One-handed axe",
        GearKind.Mace1H => "One-handed club / mace",
        GearKind.Knife => "Knife / dagger",
        GearKind.Spear => "Spear",
        GearKind.Fists => "Fist weapon",
        GearKind.Sword2H => "Two-handed sword",
        GearKind.Axe2H => "Two-handed axe",
        GearKind.Sledge => "Two-handed club / sledge",
        GearKind.Atgeir => "Atgeir / polearm",
        GearKind.DualAxes => "Paired axes",
        GearKind.DualKnives => "Paired knives",
        GearKind.Bow => "Bow",
        GearKind.Crossbow => "Crossbow",
        GearKind.ElementalStaff or GearKind.BloodStaff => "Staff",
        GearKind.Pickaxe => "Pickaxe",
        GearKind.Buckler => "Buckler",
        GearKind.RoundShield => "Round shield",
        GearKind.TowerShield => "Tower shield",
        GearKind.Chest => "Chest clothing",
        GearKind.Legs => "Leg clothing",
        GearKind.Cape => "Cape",
        GearKind.Helmet => "Headwear",
        GearKind.UnknownWeapon => "Unclassified weapon",
        _ => "Unsupported gear"
    };

    /// <summary>
    /// Unlisted kinds build their text from Label, e.g. Bow gives "Choose another bow." and
    /// TowerShield "Choose another tower shield."
    /// </summary>
    internal static string Requirement(GearKind kind) => kind switch
    {
        GearKind.Chest => "Choose another piece of chest armor or clothing.",
        GearKind.Legs => "Choose another piece of leg armor or clothing.",
        GearKind.Helmet => "Choose another helmet or hat.",
        GearKind.DualAxes => "Choose another pair of axes.",
        GearKind.DualKnives => "Choose another pair of knives.",
        GearKind.Mace1H => "Choose another one-handed club or mace.",
        GearKind.Knife => "Choose another knife or dagger.",
        GearKind.Sledge => "Choose another two-handed club or sledge.",
        GearKind.Atgeir => "Choose another atgeir or polearm.",
        GearKind.Unsupported => "This item can’t be used as an appearance.",
        GearKind.UnknownWeapon =>
            "Choose another unclassified weapon with the same equipment position.",
        _ => $"Choose another {Label(kind).ToLowerInvariant()}."
    };
}

/// <summary>
/// Holds favorite appearances and converts them to text: a version line, then one "F|" line per
/// favorite.
/// </summary>
internal sealed class FavoritesData
{
    /// <summary>
    /// MaxLength allows 256 characters per favorite on average at the full count: 2 × 8,192 × 128 =
    /// 2,097,152.
    /// </summary>
    internal const int MaxFavorites = 8_192;
    internal const int MaxLength = 2 * MaxFavorites * 128;

    internal readonly HashSet<CollectedAppearance> Favorites = new();

    internal string Encode()
    {
        var lines = new List<string>();
        foreach (var favorite in Favorites) lines.Add("F|" + favorite.Encode());
        // Sorting keeps the text independent of HashSet iteration order.
        lines.Sort(StringComparer.Ordinal);
        // The header is inserted after sorting so it stays first; an empty set encodes as just
        // "2".
        lines.Insert(0, "2");
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Null or empty input succeeds with an empty set. On false, data is a fresh empty instance,
    /// never a partly parsed one.
    /// </summary>
    internal static bool TryDecode(string raw, out FavoritesData data)
    {
        data = new FavoritesData();
        if (string.IsNullOrEmpty(raw)) return true;
        // The length cap is checked before Split, which bounds the work done on oversized input.
        if (raw.Length > MaxLength) return false;
        var lines = raw.Split('\n');
        // A "1" header marks the legacy format, which also allows up to 32 preset lines in the
        // line cap.
        bool migrate = lines[0] == "1";
        // && binds tighter than ||, so this rejects an unknown header or too many lines. Version 2
        // allows at most 8,193 lines; version 1 allows 8,225.
        if (!migrate && lines[0] != "2" || lines.Length > MaxFavorites + (migrate ? 32 : 0) + 1)
            return false;
        var parsed = new FavoritesData();
        int presets = 0;
        for (int i = 1; i < lines.Length; i++)
        {
            var line = lines[i];
            if (line.StartsWith("F|", StringComparison.Ordinal))
            {
                // A favorite that fails to decode, repeats an earlier one or exceeds the cap
                // rejects the whole input rather than being skipped.
                if (!CollectedAppearance.TryDecode(line.Substring(2), out var look) ||
                    !parsed.Favorites.Add(look) ||
                    parsed.Favorites.Count > MaxFavorites)
                    return false;
                continue;
            }
            // Version 1 also had tablet presets. Ignore at most 32 decoded
            // records while migrating instead of rejecting otherwise valid
            // favorites; FavoritesStore rewrites the data as version 2.
            if (migrate && line.StartsWith("P|", StringComparison.Ordinal) &&
                line.Split('|').Length == 8 && ++presets <= 32)
                continue;
            // Any other line rejects the input, including an empty line such as one left by a
            // trailing newline, and a 33rd preset.
            return false;
        }
        data = parsed;
        return true;
    }
}

internal static class CollectionFilter
{
    /// <summary>
    /// Entries whose prefab MobLooks recognizes are hidden unless showEnemyGear is set.
    /// </summary>
    internal static bool Shown(string prefab, bool showEnemyGear) =>
        showEnemyGear || !MobLooks.TryGet(prefab, out _);

    /// <summary>
    /// Locked entries match only an empty or whitespace query.
    /// </summary>
    internal static bool MatchesLocked(string query) =>
        string.IsNullOrWhiteSpace(query);

    /// <summary>
    /// Every term split on spaces or tabs must occur somewhere in name, ignoring case and order;
    /// "sword iron" matches "Iron Sword".
    /// </summary>
    internal static bool Matches(string name, string query)
    {
        if (string.IsNullOrWhiteSpace(query)) return true;
        if (name == null) return false;
        foreach (var term in query.Split(new[] { ' ', '\t' },
                     StringSplitOptions.RemoveEmptyEntries))
            if (name.IndexOf(term, StringComparison.OrdinalIgnoreCase) < 0)
                return false;
        return true;
    }
}

/// <summary>Gameplay-neutral favorites stored on the local player prefab.</summary>
internal static class FavoritesStore
{
    /// <summary>
    /// Key into Player.m_customData for the encoded favorites; the stored text carries its own
    /// version header regardless of this suffix.
    /// </summary>
    internal const string Key = "lansaza.JallaFen.wardrobe.v1";
    private sealed class State
    {
        internal FavoritesData Data;
        /// <summary>
        /// False when the saved text failed to decode; Toggle then refuses changes, so the
        /// unreadable string stays in m_customData.
        /// </summary>
        internal bool Writable;
        /// <summary>
        /// Incremented on each successful toggle; a mismatch with NormalizedRevision forces
        /// Normalized to rebuild.
        /// </summary>
        internal int Revision;
        internal HashSet<CollectedAppearance> Normalized;
        /// <summary>
        /// -1 guarantees a rebuild on first use, since Revision starts at 0.
        /// </summary>
        internal int NormalizedRevision = -1;
        internal int NormalizedVisual = -1;
    }
    /// <summary>
    /// Keyed weakly by Player, so cached state goes away with the Player object without explicit
    /// cleanup.
    /// </summary>
    private static readonly ConditionalWeakTable<Player, State> States = new();

    /// <summary>
    /// Decodes at most once per player until BeginLoad or EndLoad drops the cache; returns null for
    /// a null or destroyed player.
    /// </summary>
    private static State Get(Player player)
    {
        if (!player) return null;
        if (States.TryGetValue(player, out var loaded)) return loaded;
        // raw stays null when the key is absent, which TryDecode treats as an empty, writable
        // list.
        player.m_customData.TryGetValue(Key, out var raw);
        var decoded = FavoritesData.TryDecode(raw, out var data);
        loaded = new State { Data = data, Writable = decoded };
        States.Add(player, loaded);
        // Legacy "1" text that decoded is re-encoded at once as version 2, dropping any preset
        // lines.
        if (!decoded)
            Plugin.WarnOnce("Saved favorites", new FormatException(
                "Unreadable favorites have been preserved."));
        else if (!string.IsNullOrEmpty(raw) && raw[0] == '1')
            player.m_customData[Key] = data.Encode();
        return loaded;
    }

    internal static int Revision(Player player) => Get(player)?.Revision ?? 0;
    internal static bool Readable(Player player) =>
        Get(player)?.Writable ?? false;

    /// <summary>
    /// Called only for the side effect of Get, so a legacy string is migrated in m_customData
    /// before it is saved.
    /// </summary>
    internal static void Saving(Player player) => Get(player);

    internal static string BeginLoad(Player player)
    {
        if (!player) return null;
        player.m_customData.TryGetValue(Key, out var previous);
        player.m_customData.Remove(Key);
        // Dropping the cached state makes the next Get decode whatever the load writes under Key.
        States.Remove(player);
        CosmeticChanges.Forget(player);
        return previous;
    }

    internal static void EndLoad(Player player, string previous, bool success)
    {
        if (!player) return;
        States.Remove(player);
        // On failure the text taken by BeginLoad is handed back so it is not lost.
        if (!success) AppearanceCollection.Restore(player, Key, previous);
    }

    /// <summary>
    /// Several stored variants can normalize to one entry, so this set may be smaller than
    /// Data.Favorites. It is rebuilt when Revision or Plugin.VisualRevision changes.
    /// </summary>
    private static HashSet<CollectedAppearance> Normalized(State state)
    {
        if (state.Normalized == null ||
            state.NormalizedRevision != state.Revision ||
            state.NormalizedVisual != Plugin.VisualRevision)
        {
            state.Normalized = new HashSet<CollectedAppearance>();
            foreach (var favorite in state.Data.Favorites)
                state.Normalized.Add(AppearanceCollection.Normalize(favorite));
            state.NormalizedRevision = state.Revision;
            state.NormalizedVisual = Plugin.VisualRevision;
        }
        return state.Normalized;
    }

    internal static bool Favorite(Player player, CollectedAppearance look)
    {
        // A null look answers false without loading any state.
        var state = look == null ? null : Get(player);
        return state != null && Normalized(state).Contains(AppearanceCollection.Normalize(look));
    }

    /// <summary>Favorites are limited to currently collected appearances so a
    /// stale save cannot accumulate unusable randomization promises.</summary>
    internal static bool ToggleFavorite(Player player, CollectedAppearance look,
        out string message)
    {
        var normalized = AppearanceCollection.Normalize(look);
        if (normalized == null || !AppearanceCollection.Contains(player, normalized))
        {
            message = "Collect this appearance first.";
            return false;
        }
        return Toggle(player, normalized, out message);
    }

    internal static bool ToggleEffect(Player player, CollectedAppearance look,
        out string message)
    {
        // Effect favorites go into the same set under their FavoriteKey, so they share the limit
        // and the saved text with appearance favorites.
        var effect = ParticleEffects.FavoriteKey(look);
        if (effect == null || !ParticleEffects.Held(player, ParticleEffects.Of(look)))
        {
            message = "Collect this effect first.";
            return false;
        }
        return Toggle(player, effect, out message);
    }

    internal static bool EffectFavorite(Player player, CollectedAppearance look) =>
        Favorite(player, ParticleEffects.FavoriteKey(look));

    private static bool Toggle(Player player, CollectedAppearance normalized,
        out string message)
    {
        var state = Get(player);
        if (state == null || !state.Writable)
        {
            message = "Saved favorites could not be read.";
            return false;
        }
        // Membership is checked on the normalized set, so a stored legacy spelling counts as
        // already favorited.
        bool remove = Normalized(state).Contains(normalized);
        // The limit counts stored entries and applies only to adding; removal is allowed at the
        // limit.
        if (!remove && state.Data.Favorites.Count >= FavoritesData.MaxFavorites)
        {
            message = "Favorite limit reached.";
            return false;
        }
        // Favorites may contain several legacy variants that normalize to the same
        // current identity. Toggle the current identity, not merely an exact
        // stored spelling, and retain list order for rollback.
        var removed = new List<CollectedAppearance>();
        // Matches are collected first and removed afterwards, since changing a HashSet while
        // enumerating it throws.
        if (remove)
            foreach (var favorite in state.Data.Favorites)
                if (AppearanceCollection.Normalize(favorite).Equals(normalized))
                    removed.Add(favorite);
        if (remove)
            foreach (var exact in removed)
                state.Data.Favorites.Remove(exact);
        else
            state.Data.Favorites.Add(normalized);
        var encoded = state.Data.Encode();
        // Oversized text undoes the change, re-adding removed entries or removing the added one,
        // so Data and m_customData stay as they were.
        if (encoded.Length > FavoritesData.MaxLength)
        {
            if (remove)
                foreach (var favorite in removed) state.Data.Favorites.Add(favorite);
            else state.Data.Favorites.Remove(normalized);
            message = "Saved favorites are full.";
            return false;
        }
        player.m_customData[Key] = encoded;
        // The bump comes after the write and makes the normalized cache rebuild on the next query.
        state.Revision++;
        message = "";
        return true;
    }
}

/// <summary>Selective patch ownership: a pinned server/core mismatch can disable
/// its exact-visual feature without weakening the shared safety patches.</summary>
internal static class Features
{
    /// <summary>
    /// One per feature: whether it is live, why it failed, and the Harmony instance that owns its
    /// patches.
    /// </summary>
    internal sealed class State
    {
        internal Feature Feature;
        internal bool Available;
        internal string Failure;
        internal Harmony Owner;
    }
    private static readonly Dictionary<Feature, State> states = new();
    /// <summary>
    /// Set when a failed install could not unpatch itself; it stays set until Stop.
    /// </summary>
    private static bool rollbackFailed;

    internal static IEnumerable<State> States => states.Values;
    internal static bool Has(Feature feature) =>
        states.TryGetValue(feature, out var state) && state.Available;

    internal static bool Install(Feature feature, Action validate,
        Action<Harmony> install)
    {
        // A feature may be installed only once until Stop clears the table.
        if (states.ContainsKey(feature))
            throw new InvalidOperationException("Feature already initialized: " + feature);
        // A Harmony id per feature lets UnpatchSelf remove only that feature's patches.
        var state = new State { Feature = feature, Owner = new Harmony("lansaza.JallaFen." + feature) };
        // Registered before the attempt, so a failed feature still appears in States with its
        // Failure text.
        states.Add(feature, state);
        try
        {
            // validate runs before any patch, so a throw there leaves nothing live to roll back.
            validate?.Invoke();
            install(state.Owner);
            state.Available = true;
            return true;
        }
        catch (Exception error)
        {
            // GetBaseException reports the innermost cause rather than a wrapping exception.
            state.Failure = error.GetBaseException().Message;
            // Removes whatever patches install applied before it threw.
            try { state.Owner.UnpatchSelf(); }
            catch (Exception rollback)
            {
                rollbackFailed = true;
                state.Failure += "; rollback failed: " + rollback.Message;
                Plugin.WarnOnce(feature + " patch rollback", rollback);
            }
            Plugin.WarnOnce(feature + " unavailable", error);
            return false;
        }
    }

    /// <summary>Install every class of one feature before committing its owner.
    /// A partial transpiler/prefix/postfix group must never remain live.</summary>
    internal static void PatchClasses(Harmony owner, params Type[] classes)
    {
        // All processors are created before any is patched. If a later Patch throws, the earlier
        // classes stay on the owner until Install's UnpatchSelf reverts them.
        var processors = new List<PatchClassProcessor>();
        foreach (var type in classes) processors.Add(owner.CreateClassProcessor(type));
        foreach (var processor in processors) processor.Patch();
    }

    /// <summary>Epic Loot Extended intentionally tells visual listeners not to
    /// rebuild when shaders/effects are disabled. When it is absent, preserve
    /// the base compatibility path; when present, require its public intent.</summary>
    internal static bool EquipmentReady =>
        Has(Feature.Equipment) &&
        (!EpicLootBridge.Present || Has(Feature.EpicLootEffects));

    /// <summary>
    /// Returns the first problem in a fixed order, or null when application can proceed; a missing
    /// Core is reported even if a rollback also failed.
    /// </summary>
    internal static string ApplicationProblem()
    {
        if (!Has(Feature.Core))
            return "Item application is unavailable. See BepInEx/LogOutput.log.";
        if (rollbackFailed)
            return "Patch recovery failed. Restart Valheim and check BepInEx/LogOutput.log.";
        if (!Has(Feature.Equipment))
            return "Equipment rendering is unavailable. See BepInEx/LogOutput.log.";
        if (!EquipmentReady)
            return "Epic Loot visual compatibility is unavailable. See BepInEx/LogOutput.log.";
        return null;
    }

    internal static void Stop()
    {
        foreach (var state in states.Values)
        {
            // Availability is cleared before unpatching, so Has returns false even if UnpatchSelf
            // throws.
            state.Available = false;
            try { state.Owner.UnpatchSelf(); }
            catch (Exception error)
            {
                Plugin.WarnOnce(state.Feature + " cleanup", error);
            }
        }
        // Clearing the table lets Install run again for every feature after a stop.
        states.Clear();
        rollbackFailed = false;
        EpicLootBridge.ForgetPresence();
    }
}
