/*
 * Keeps, per player, three journals of looks stored in the player's custom data: looks seen on
 * carried gear, looks granted by command and looks revoked by command. Get decodes them on first
 * use into a State cached in a weak table. Each change sets a dirty flag and usually bumps
 * Revision, and the cached sets and per-item observations compare against Revision before reusing
 * a result. Flush writes back only dirty, readable journals. BeginLoad and EndLoad clear and
 * restore the keys around a character load. The other methods answer UI questions such as which
 * looks fit a target and how each look is named and drawn.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace JallaFen
{
    internal static class AppearanceCollection
    {
        /// <summary>
        /// A Writable flag means the matching stored text decoded, so it may be overwritten. A
        /// Dirty flag means the in-memory copy has changes not yet written. The cache revisions
        /// start at -1 so the first request always builds the cache.
        /// </summary>
        private sealed class State
        {
            internal AppearanceJournal Journal;
            internal bool Writable;
            internal bool Dirty;
            internal AppearanceJournal Granted;
            internal bool GrantedWritable;
            internal bool GrantedDirty;
            internal AppearanceJournal Revoked;
            internal bool RevokedWritable;
            internal bool RevokedDirty;
            /// <summary>
            /// Bumped when a look is collected, granted or revoked, or when an unlock item is
            /// picked up. Every cached set and every gear Observation compares against this number.
            /// </summary>
            internal int Revision;
            internal bool HasParticles;
            /// <summary>
            /// Each cache stores both the journal revision and Plugin.VisualRevision it was built
            /// at, so a change to either forces a rebuild.
            /// </summary>
            internal int ParticleJournalRevision = -1;
            internal int ParticleVisualRevision = -1;
            internal int UnlockRevision = -1;
            internal int UnlockVisualRevision = -1;
            internal HashSet<string> Unlocked;
            internal int HeldRevision = -1;
            internal int HeldVisualRevision = -1;
            internal Dictionary<string, CollectedAppearance> Held;
            /// <summary>
            /// Unique per State built. An Observation made against a State that was later discarded
            /// by Loaded or BeginLoad stops matching even if the revision numbers happen to agree.
            /// </summary>
            internal readonly int Id = ++lastStateId;
        }

        /// <summary>
        /// Records the inputs that the last full pass over one item depended on, so Unchanged can
        /// skip the pass when none of them differ.
        /// </summary>
        private sealed class Observation
        {
            internal bool Valid;
            internal bool Gear;
            internal int Definitions;
            internal int StateId;
            internal int Revision;
            internal GameObject Prefab;
            internal ItemDrop.ItemData.SharedData Shared;
            internal ItemDrop.ItemData.SharedData Own;
            internal int MaxStack;
            internal int Variant;
            internal int Quality;
            internal int OwnMaxStack;
            internal int OwnType;
            internal string Raw;
            internal readonly List<Classification.Use> Classified = new List<Classification.Use>();
            internal readonly List<string> Normalized = new List<string>();
            internal readonly List<bool> Unscaled = new List<bool>();

            /// <summary>
            /// Keeps one entry per prefab. Normalized and Unscaled stay index-aligned, so
            /// Unscaled[i] is the scale flag seen for Normalized[i].
            /// </summary>
            internal void Note(string prefab, bool unscaled)
            {
                if (Normalized.Contains(prefab)) return;
                Normalized.Add(prefab);
                Unscaled.Add(unscaled);
            }
        }

        private static int lastStateId;

        /// <summary>
        /// Weakly keyed, so a State is dropped along with its Player instead of being held by this
        /// table.
        /// </summary>
        private static readonly ConditionalWeakTable<Player, State> States =
            new ConditionalWeakTable<Player, State>();
        /// <summary>
        /// Players between BeginLoad and EndLoad. Observing, flushing, granting, revoking and
        /// unlock tracking all return early for them.
        /// </summary>
        private static readonly HashSet<Player> Loading = new HashSet<Player>();
        /// <summary>
        /// Keyed by item instance, so the same stack keeps its observation across calls until the
        /// item object goes away.
        /// </summary>
        private static readonly ConditionalWeakTable<ItemDrop.ItemData, Observation> Observations =
            new ConditionalWeakTable<ItemDrop.ItemData, Observation>();
        /// <summary>
        /// IsFree treats these prefabs as unlocked for every player, whatever the journals hold.
        /// </summary>
        internal static readonly string[] FreeLooks = { "HelmetOdin", "CapeOdin" };
        /// <summary>
        /// Owning the key look also gives the value look at the owner's quality. For example, a
        /// SwordIron in the journal makes SwordIronFire available.
        /// </summary>
        private static readonly Dictionary<string, string> Companions =
            new Dictionary<string, string>(StringComparer.Ordinal) { { "SwordIron", "SwordIronFire" } };
        /// <summary>
        /// Shared empty result returned by HeldByPrefab, so callers must not modify the dictionary
        /// they receive.
        /// </summary>
        private static readonly Dictionary<string, CollectedAppearance> NoneHeld =
            new Dictionary<string, CollectedAppearance>();

        private const string Saved = "lansaza.JallaFen.collection.v1";
        internal const string GrantedKey = "lansaza.JallaFen.granted.v1";
        internal const string RevokedKey = "lansaza.JallaFen.revoked.v1";

        internal sealed class LoadState
        {
            internal string Previous;
            internal string PreviousGranted;
            internal string PreviousRevoked;
        }
        /// <summary>
        /// Returns null for a destroyed player, which makes the matching EndLoad do nothing.
        /// </summary>
        internal static LoadState BeginLoad(Player player)
        {
            if (!player) return null;
            player.m_customData.TryGetValue(Saved, out string previous);
            player.m_customData.TryGetValue(GrantedKey, out string previousGranted);
            player.m_customData.TryGetValue(RevokedKey, out string previousRevoked);
            LoadState snapshot = new LoadState { Previous = previous,
                PreviousGranted = previousGranted, PreviousRevoked = previousRevoked };
            // While the character is loading, readers must see 'unknown', not the previous
            // character's collection; the old values are restored if the load fails.
            player.m_customData.Remove(Saved);
            player.m_customData.Remove(GrantedKey);
            player.m_customData.Remove(RevokedKey);
            // Dropping the cached State makes Get decode afresh after the load, rather than
            // reusing the previous character's journals.
            States.Remove(player);
            Loading.Add(player);
            return snapshot;
        }
        internal static void EndLoad(Player player, LoadState snapshot, bool succeeded)
        {
            if (!player || snapshot == null) return;
            Loading.Remove(player);
            States.Remove(player);
            // On success, Loaded decodes whatever the load put into custom data. On failure, the
            // old values are put back.
            if (succeeded) Loaded(player);
            else
            {
                Restore(player, Saved, snapshot.Previous);
                Restore(player, GrantedKey, snapshot.PreviousGranted);
                Restore(player, RevokedKey, snapshot.PreviousRevoked);
            }
        }
        /// <summary>
        /// Restores nothing when there was no previous value, and never overwrites a value the
        /// failed load already wrote under the key.
        /// </summary>
        internal static void Restore(Player player, string key, string previous)
        {
            if (previous != null && !player.m_customData.ContainsKey(key)) player.m_customData[key] = previous;
        }

        /// <summary>
        /// Caches one State per player. It is built from the three stored texts and stays until
        /// Loaded, BeginLoad or EndLoad removes it.
        /// </summary>
        private static State Get(Player player)
        {
            if (!player) return null;
            if (States.TryGetValue(player, out State state)) return state;
            player.m_customData.TryGetValue(Saved, out string raw);
            // A failed decode leaves Writable false. Flush then never writes that key, so an
            // unreadable stored value is kept as it was rather than replaced.
            bool writable = AppearanceJournal.TryDecode(raw, out AppearanceJournal journal);
            player.m_customData.TryGetValue(GrantedKey, out string grantedRaw);
            bool grantedWritable = AppearanceJournal.TryDecode(grantedRaw, out AppearanceJournal granted);
            player.m_customData.TryGetValue(RevokedKey, out string revokedRaw);
            bool revokedWritable = AppearanceJournal.TryDecode(revokedRaw, out AppearanceJournal revoked);
            state = new State { Journal = journal, Writable = writable, Granted = granted,
                GrantedWritable = grantedWritable, Revoked = revoked,
                RevokedWritable = revokedWritable };
            States.Add(player, state);
            // Command-only looks found in the journal are moved to the granted journal.
            if (writable && grantedWritable && revokedWritable) Recheat(state);
            if (!writable) Plugin.WarnOnce("Saved appearances", new FormatException("The character's appearance collection could not be read. Its saved value has been preserved."));
            if (!grantedWritable) Plugin.WarnOnce("Unlocked appearances", new FormatException("The looks added by jallafen unlock could not be read. Their saved value has been preserved."));
            if (!revokedWritable) Plugin.WarnOnce("Locked appearances", new FormatException("The looks taken away by jallafen lock could not be read. Their saved value has been preserved."));
            return state;
        }

        /// <summary>
        /// Matching entries are gathered first so the journal is not changed while its entries are
        /// still being enumerated. Recolors are left where they are.
        /// </summary>
        private static void Recheat(State state)
        {
            List<CollectedAppearance> misplaced = null;
            foreach (CollectedAppearance look in state.Journal.Entries)
                if (MobLooks.TryGet(look.Prefab, out MobLook mob) && mob.CommandOnly && !mob.Recolor)
                    (misplaced ?? (misplaced = new List<CollectedAppearance>())).Add(look);
            if (misplaced == null) return;
            foreach (CollectedAppearance look in misplaced)
            {
                // A look the granted journal already holds is still removed from the journal. A
                // look the granted journal refuses to add stays in the journal. Revision is not
                // bumped because this State was just created.
                if (!state.Granted.Contains(look) && !state.Granted.Add(look)) continue;
                state.Journal.Remove(look);
                state.GrantedDirty = state.Dirty = true;
            }
        }
        /// <summary>
        /// A destroyed player reads as revision 0 and as unreadable.
        /// </summary>
        internal static int Revision(Player player) => Get(player)?.Revision ?? 0;
        internal static bool Readable(Player player) => Get(player)?.Writable ?? false;

        internal static bool AllReadable(Player player)
        {
            State state = Get(player);
            return state != null && state.Writable && state.GrantedWritable
                && state.RevokedWritable;
        }

        /// <summary>
        /// The answer is cached per revision and visual revision, and checks owned looks first,
        /// then unlocked ones, stopping at the first with available particles. Without ObjectDB it
        /// returns false and leaves the cache untouched, so the check runs again once ObjectDB
        /// exists.
        /// </summary>
        internal static bool HasParticles(Player player)
        {
            State state = Get(player);
            if (state == null || !state.Writable || !ObjectDB.instance) return false;
            if (state.ParticleJournalRevision != state.Revision
                || state.ParticleVisualRevision != Plugin.VisualRevision)
            {
                state.HasParticles = false;
                foreach (CollectedAppearance look in Owned(state))
                    if (ParticleSources.Available(look)) { state.HasParticles = true; break; }
                if (!state.HasParticles)
                    foreach (CollectedAppearance look in UnlockedLooks(player))
                        if (ParticleSources.Available(look)) { state.HasParticles = true; break; }
                state.ParticleJournalRevision = state.Revision;
                state.ParticleVisualRevision = Plugin.VisualRevision;
            }
            return state.HasParticles;
        }

        /// <summary>
        /// Drops the cached State so Get rereads the stored texts, observes the inventory, which
        /// may collect new looks, and then writes those looks back.
        /// </summary>
        internal static void Loaded(Player player)
        {
            if (!player) return;
            States.Remove(player);
            ObserveInventory(player);
            Flush(player);
        }

        internal static void ObserveInventory(Player player)
        {
            if (!player || Loading.Contains(player) || player.GetInventory() == null) return;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems()) Observe(player, item);
        }

        // Count of how many full classification passes have run.
        internal static int FullChecks { get; private set; }

        /// <summary>
        /// Only single items actually in the player's inventory are observed, and nothing is
        /// observed while the player is loading.
        /// </summary>
        internal static void Observe(Player player, ItemDrop.ItemData item)
        {
            if (!player || Loading.Contains(player) || item == null || item.m_stack != 1
                || !player.GetInventory().ContainsItem(item)) return;
            Observation last = Observations.GetOrCreateValue(item);
            string raw = Illusions.Raw(item);
            // Skips the full pass when every recorded input still matches.
            if (Unchanged(last, player, item, raw)) return;

            // Valid is cleared first, so if Check throws, the next call repeats the full pass
            // instead of trusting a half-filled record.
            last.Valid = false;
            last.Classified.Clear();
            last.Normalized.Clear();
            last.Unscaled.Clear();
            // The previous recorder is saved and restored in finally, so a nested Observe inside
            // Check leaves the outer one recording into its own lists.
            Observation outer = noting;
            List<Classification.Use> outerUses = Classification.Noted;
            noting = last;
            Classification.Noted = last.Classified;
            try
            {
                FullChecks++;
                last.Definitions = Classification.Definitions;
                last.Prefab = item.m_dropPrefab;
                last.Shared = item.m_shared;
                last.MaxStack = item.m_shared?.m_maxStackSize ?? 0;
                last.Variant = item.m_variant;
                last.Quality = item.m_quality;
                last.Raw = raw;
                Check(player, item, raw, last);
                last.Valid = true;
            }
            finally
            {
                noting = outer;
                Classification.Noted = outerUses;
            }
        }

        /// <summary>
        /// Gear items depend on the identity and revision of the player's State. Other items depend
        /// only on their prefab's own shared data. Both kinds also depend on the classification
        /// signatures and scale flags noted during the last pass.
        /// </summary>
        private static bool Unchanged(Observation last, Player player, ItemDrop.ItemData item, string raw)
        {
            if (!last.Valid || last.Definitions != Classification.Definitions
                || !ReferenceEquals(last.Prefab, item.m_dropPrefab) || !ReferenceEquals(last.Shared, item.m_shared)
                || item.m_shared != null && item.m_shared.m_maxStackSize != last.MaxStack
                || last.Variant != item.m_variant || last.Quality != item.m_quality
                || !string.Equals(last.Raw, raw)) return false;
            if (last.Gear)
            {
                if (!States.TryGetValue(player, out State state) || state.Id != last.StateId
                    || state.Revision != last.Revision) return false;
            }
            else
            {
                ItemDrop.ItemData.SharedData own = PrefabShared(item.m_dropPrefab);
                if (!ReferenceEquals(own, last.Own) || own != null && (own.m_maxStackSize != last.OwnMaxStack
                    || (int)own.m_itemType != last.OwnType)) return false;
            }
            // A signature counts as changed when Classification.Of returns a different object,
            // even if its contents are equal.
            foreach (Classification.Use use in last.Classified)
                if (!ReferenceEquals(Classification.Of(use.Prefab), use.Signature)) return false;
            for (int i = 0; i < last.Normalized.Count; i++)
                if (Unscaled(last.Normalized[i]) != last.Unscaled[i]) return false;
            return true;
        }

        private static ItemDrop.ItemData.SharedData PrefabShared(GameObject prefab)
        {
            return prefab && prefab.TryGetComponent(out ItemDrop drop) ? drop.m_itemData?.m_shared : null;
        }

        /// <summary>
        /// Items that are neither eligible for classification nor a particle source are recorded as
        /// non-gear along with their prefab's shared data, so a later change there brings them back
        /// for a full pass.
        /// </summary>
        private static void Check(Player player, ItemDrop.ItemData item, string raw, Observation last)
        {
            if (!Classification.Eligible(item) && ParticleSources.Plan(item.m_dropPrefab) == null)
            {
                last.Gear = false;
                last.Own = PrefabShared(item.m_dropPrefab);
                last.OwnMaxStack = last.Own?.m_maxStackSize ?? 0;
                last.OwnType = last.Own == null ? 0 : (int)last.Own.m_itemType;
                return;
            }

            State state = Get(player);
            last.Gear = true;
            last.StateId = state.Id;
            // Revision is read after collecting, so looks added by this very pass do not make the
            // observation stale at once.
            Collect(state, item, raw);
            last.Revision = state.Revision;
        }

        private static void Collect(State state, ItemDrop.ItemData item, string raw)
        {
            // An unreadable journal is never added to, so its stored text stays untouched.
            if (!state.Writable) return;
            CollectedAppearance native = NativeLook(item);
            // The item's own look is collected unless it is command-only.
            if (!CommandOnly(native.Prefab)) Add(state, native);
            // A visible illusion also adds its donor look, but only when both command journals are
            // readable and the donor is not held solely through a grant, a revoke or a companion.
            // Wearing a granted look therefore does not move it into the journal.
            if (!string.IsNullOrEmpty(raw) && Illusions.TryResolve(raw, StringExtensionMethods.GetStableHashCode(item.m_dropPrefab.name), out Appearance look, out _) && !look.Hidden)
            {
                CollectedAppearance illusion = Normalize(new CollectedAppearance(look.Donor, look.Variant, look.Quality));
                if (state.GrantedWritable && state.RevokedWritable
                    && !FromUnlockOnly(state, illusion) && !CommandOnly(illusion.Prefab)) Add(state, illusion);
            }
        }

        private static bool CommandOnly(string prefab)
        {
            return MobLooks.TryGet(prefab, out MobLook look) && look.CommandOnly;
        }

        /// <summary>
        /// Journal.Add returning false leaves dirty flags and Revision as they were. A look that
        /// truly enters the journal is removed from the revoked journal, because the player now
        /// owns it.
        /// </summary>
        private static void Add(State state, CollectedAppearance look)
        {
            if (!state.Journal.Add(look)) return;
            state.Dirty = true;
            state.Revision++;
            if (state.RevokedWritable && state.Revoked.Remove(look)) state.RevokedDirty = true;
        }

        // A look the player has only because it was granted (or revoked) by command, or as the
        // companion of such a look, rather than through the journal.
        private static bool FromUnlockOnly(State state, CollectedAppearance look, bool revoked = true)
        {
            // Returns false at once when there is nothing granted (and, when revoked counts,
            // nothing revoked), or when the journal already holds the look.
            if ((state.Granted.Count == 0 && (!revoked || state.Revoked.Count == 0)) || state.Journal.Contains(look))
                return false;
            if (state.Granted.Contains(look) || revoked && state.Revoked.Contains(look)) return true;
            // Only companion looks are checked further. For example, with SwordIron quality 2
            // granted but not in the journal, SwordIronFire variant 0 at the normalized quality 2
            // is granted-only. A SwordIron of that quality in the journal makes it the player's
            // own look instead.
            if (!Companions.ContainsValue(look.Prefab)) return false;
            bool granted = false;
            foreach (CollectedAppearance own in Owned(state))
            {
                if (CompanionOf(own.Prefab) != look.Prefab
                    || !look.Equals(Normalize(new CollectedAppearance(look.Prefab, 0, own.Quality)))) continue;
                if (state.Journal.Contains(own)) return false; // sharing its base look is still the player's choice
                granted = true;
            }
            if (granted || !revoked) return granted;
            // With no owning base look, a revoked base look of matching quality still marks its
            // companion as coming only from a command.
            foreach (CollectedAppearance revokedLook in state.Revoked.Entries)
                if (CompanionOf(revokedLook.Prefab) == look.Prefab
                    && look.Equals(Normalize(new CollectedAppearance(look.Prefab, 0, revokedLook.Quality))))
                    return true;
            return false;
        }

        /// <summary>
        /// Reports a look held only through a grant. Mob looks the journal holds, or whose unlock
        /// item the player knows, are legitimately unlocked and never count. Revoked looks are not
        /// counted here.
        /// </summary>
        internal static bool Cheated(Player player, CollectedAppearance look)
        {
            State state = Get(player);
            if (look == null || !look.Valid || state == null || !state.Writable || state.Granted.Count == 0)
                return false;
            CollectedAppearance normalized = Normalize(look);
            if (MobLooks.TryGet(normalized.Prefab, out MobLook mob))
            {
                if (state.Journal.Contains(normalized)) return false;
                foreach (string unlock in mob.Unlocks)
                {
                    string itemName = Native.PrefabItem(unlock)?.m_shared?.m_name;
                    if (itemName != null && player.IsMaterialKnown(itemName)) return false;
                }
            }
            return FromUnlockOnly(state, normalized, revoked: false);
        }

        /// <summary>
        /// True when an unlock item is picked up whose material the player does not yet know.
        /// </summary>
        internal static bool FirstUnlockItem(Player player, ItemDrop.ItemData item)
        {
            string itemName = item?.m_shared?.m_name;
            return player && itemName != null && !player.IsMaterialKnown(itemName)
                && item.m_dropPrefab && MobLooks.IsUnlockItem(item.m_dropPrefab.name);
        }

        /// <summary>
        /// Bumps Revision so that UnlockedSet and the caches built on it are rebuilt after the
        /// pickup.
        /// </summary>
        internal static void ObserveUnlock(Player player, ItemDrop.ItemData item)
        {
            if (!player || Loading.Contains(player)
                || !MobLooks.IsUnlockItem(item?.m_dropPrefab?.name)) return;
            State state = Get(player);
            if (state != null) state.Revision++;
        }

        /// <summary>
        /// A catalog prefab is unlocked when the player knows any of its unlock items, or when an
        /// owned look uses that prefab. Without ObjectDB only the owned prefabs are counted.
        /// </summary>
        private static HashSet<string> UnlockedSet(Player player, State state)
        {
            if (state.Unlocked != null && state.UnlockRevision == state.Revision
                && state.UnlockVisualRevision == Plugin.VisualRevision) return state.Unlocked;
            var unlocked = new HashSet<string>(StringComparer.Ordinal);
            if (ObjectDB.instance)
            {
                foreach (MobLook look in MobLooks.Catalog)
                    foreach (string unlock in look.Unlocks)
                    {
                        string itemName = Native.PrefabItem(unlock)?.m_shared?.m_name;
                        if (itemName != null && player.IsMaterialKnown(itemName)) { unlocked.Add(look.Prefab); break; }
                    }
            }
            foreach (CollectedAppearance look in Owned(state))
                if (MobLooks.TryGet(look.Prefab, out _)) unlocked.Add(look.Prefab);
            state.Unlocked = unlocked;
            state.UnlockRevision = state.Revision;
            state.UnlockVisualRevision = Plugin.VisualRevision;
            return unlocked;
        }

        /// <summary>
        /// Yields the journal and then the granted journal, and may yield the same look twice.
        /// </summary>
        private static IEnumerable<CollectedAppearance> Owned(State state)
        {
            foreach (CollectedAppearance look in state.Journal.Entries) yield return look;
            foreach (CollectedAppearance look in state.Granted.Entries) yield return look;
        }
        internal static bool IsFree(string prefab) => prefab != null && Array.IndexOf(FreeLooks, prefab) >= 0;
        internal static string CompanionOf(string prefab)
            => prefab != null && Companions.TryGetValue(prefab, out string companion) ? companion : null;
        internal static string CompanionSource(string prefab)
        {
            foreach (KeyValuePair<string, string> pair in Companions)
                if (pair.Value == prefab) return pair.Key;
            return null;
        }

        internal static bool Unlocked(Player player, string prefab)
        {
            State state = Get(player);
            return state != null && state.Writable && prefab != null
                && (IsFree(prefab) || UnlockedSet(player, state).Contains(prefab));
        }

        /// <summary>
        /// Catalog and free looks come out as variant 0 quality 1, and companions take their
        /// owner's quality. Each look needs its prefab in ObjectDB, and duplicates are possible.
        /// </summary>
        internal static IEnumerable<CollectedAppearance> UnlockedLooks(Player player)
        {
            State state = Get(player);
            if (state == null || !state.Writable || !ObjectDB.instance) yield break;
            HashSet<string> unlocked = UnlockedSet(player, state);
            foreach (MobLook look in MobLooks.Catalog)
                if (unlocked.Contains(look.Prefab) && ObjectDB.instance.GetItemPrefab(look.Prefab))
                    yield return Normalize(new CollectedAppearance(look.Prefab, 0, 1));
            foreach (string free in FreeLooks)
                if (ObjectDB.instance.GetItemPrefab(free)) yield return Normalize(new CollectedAppearance(free, 0, 1));
            foreach (CollectedAppearance own in Owned(state))
            {
                string companion = CompanionOf(own.Prefab);
                if (companion != null && ObjectDB.instance.GetItemPrefab(companion))
                    yield return Normalize(new CollectedAppearance(companion, 0, own.Quality));
            }
        }

        /// <summary>
        /// Returns false, changing nothing, while loading or when any journal is unreadable. Looks
        /// already owned or unlocked, and repeats within the input, are skipped silently. full
        /// counts the looks the granted journal refused. Any addition is flushed at once.
        /// </summary>
        internal static bool Grant(Player player, IEnumerable<CollectedAppearance> looks, out List<CollectedAppearance> added, out int full)
        {
            added = new List<CollectedAppearance>();
            full = 0;
            State state = Get(player);
            if (state == null || !state.Writable || !state.GrantedWritable || !state.RevokedWritable
                || Loading.Contains(player)) return false;
            var known = new HashSet<CollectedAppearance>();
            foreach (CollectedAppearance look in Owned(state)) known.Add(Normalize(look));
            foreach (CollectedAppearance free in UnlockedLooks(player)) known.Add(free);
            foreach (CollectedAppearance look in looks)
            {
                CollectedAppearance normalized = Normalize(look);
                if (normalized == null || !normalized.Valid || !known.Add(normalized)) continue;
                if (!state.Granted.Add(normalized)) { full++; continue; }
                added.Add(normalized);
                if (state.Revoked.Remove(normalized)) state.RevokedDirty = true;
            }
            if (added.Count > 0) { state.GrantedDirty = true; state.Revision++; Flush(player); }
            return true;
        }

        internal static bool Revoke(Player player, string prefab, out int removed, out int unremembered)
        {
            removed = unremembered = 0;
            State state = Get(player);
            if (state == null || !state.GrantedWritable || !state.RevokedWritable
                || Loading.Contains(player)) return false;
            // A null prefab matches every granted look, so it revokes them all. Matches are copied
            // first because the granted journal is changed inside the loop.
            var matching = new List<CollectedAppearance>();
            foreach (CollectedAppearance look in state.Granted.Entries)
                if (prefab == null || look.Prefab == prefab) matching.Add(look);
            foreach (CollectedAppearance look in matching)
            {
                if (!state.Granted.Remove(look)) continue;
                removed++;
                // A look the player holds in their journal is not remembered as revoked.
                if (state.Journal.Contains(look)) continue;
                // unremembered counts looks the revoked journal neither accepted nor already held.
                if (state.Revoked.Add(look)) state.RevokedDirty = true;
                else if (!state.Revoked.Contains(look)) unremembered++;
            }
            if (removed > 0) { state.GrantedDirty = true; state.Revision++; Flush(player); }
            return true;
        }

        /// <summary>
        /// Yields each granted prefab name once, in the order first seen.
        /// </summary>
        internal static IEnumerable<string> GrantedPrefabs(Player player)
        {
            State state = Get(player);
            if (state == null) yield break;
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (CollectedAppearance look in state.Granted.Entries)
                if (names.Add(look.Prefab)) yield return look.Prefab;
        }

        internal static bool GrantedOnly(Player player, CollectedAppearance look)
        {
            State state = Get(player);
            if (look == null || state == null || !state.Writable) return false;
            CollectedAppearance normalized = Normalize(look);
            return state.Granted.Contains(normalized) && !state.Journal.Contains(normalized);
        }

        /// <summary>
        /// Empty command journals have their key removed instead of storing an empty encoding. The
        /// collection journal is written even when empty.
        /// </summary>
        internal static void Flush(Player player)
        {
            if (!player || Loading.Contains(player)) return;
            State state = Get(player);
            if (state == null) return;
            if (state.Writable && state.Dirty) { player.m_customData[Saved] = state.Journal.Encode(); state.Dirty = false; }
            if (state.GrantedWritable && state.GrantedDirty)
            {
                if (state.Granted.Count == 0) player.m_customData.Remove(GrantedKey);
                else player.m_customData[GrantedKey] = state.Granted.Encode();
                state.GrantedDirty = false;
            }
            if (state.RevokedWritable && state.RevokedDirty)
            {
                if (state.Revoked.Count == 0) player.m_customData.Remove(RevokedKey);
                else player.m_customData[RevokedKey] = state.Revoked.Encode();
                state.RevokedDirty = false;
            }
        }

        /// <summary>
        /// Collects anything new in the inventory before writing, so the save holds the current
        /// looks.
        /// </summary>
        internal static void Saving(Player player)
        {
            ObserveInventory(player);
            Flush(player);
        }

        /// <summary>
        /// The Observation being built by Observe. Normalize notes every prefab it sees into it, so
        /// Unchanged can later check those scale flags.
        /// </summary>
        private static Observation noting;

        /// <summary>
        /// Prefabs whose m_scaleByQuality is zero collapse quality to 1, so looks that differ only
        /// in quality compare equal. For example, (X, 2, 4) becomes (X, 2, 1) when X does not
        /// scale.
        /// </summary>
        internal static CollectedAppearance Normalize(CollectedAppearance look)
        {
            if (look == null) return null;
            bool unscaled = Unscaled(look.Prefab);
            noting?.Note(look.Prefab, unscaled);
            if (!unscaled) return look;
            return new CollectedAppearance(look.Prefab, look.Variant, 1);
        }

        /// <summary>
        /// An unknown prefab reads as scaling, so its quality is kept.
        /// </summary>
        private static bool Unscaled(string prefab)
        {
            ItemDrop.ItemData item = Native.PrefabItem(prefab);
            return item?.m_shared != null && item.m_shared.m_scaleByQuality == 0f;
        }

        internal static CollectedAppearance NativeLook(ItemDrop.ItemData item)
        {
            if (item?.m_dropPrefab == null) return null;
            return Normalize(new CollectedAppearance(item.m_dropPrefab.name, item.m_variant, item.m_quality));
        }

        /// <summary>
        /// Falls back to the item's own look when there is no illusion, when the illusion does not
        /// resolve, or when it is hidden.
        /// </summary>
        internal static CollectedAppearance VisibleLook(ItemDrop.ItemData item)
        {
            if (item?.m_dropPrefab == null) return null;
            if (!Illusions.TryResolve(Illusions.Raw(item), StringExtensionMethods.GetStableHashCode(item.m_dropPrefab.name), out Appearance look, out _) || look.Hidden)
                return NativeLook(item);
            return Normalize(new CollectedAppearance(look.Donor, look.Variant, look.Quality));
        }

        internal static bool Contains(Player player, CollectedAppearance look)
        {
            State state = Get(player);
            if (look == null || !look.Valid || state == null || !state.Writable) return false;
            CollectedAppearance normalized = Normalize(look);
            // Checks the journals first, then the base look of an unlocked prefab, then any owned
            // look or its companion at the owner's quality.
            if (state.Journal.Contains(normalized) || state.Granted.Contains(normalized)) return true;
            if (Unlocked(player, normalized.Prefab)
                && normalized.Equals(Normalize(new CollectedAppearance(normalized.Prefab, 0, 1)))) return true;
            foreach (CollectedAppearance owned in Owned(state))
                if (normalized.Equals(Normalize(owned))
                    || CompanionOf(owned.Prefab) == normalized.Prefab
                    && normalized.Equals(Normalize(new CollectedAppearance(normalized.Prefab, 0, owned.Quality))))
                    return true;
            return false;
        }

        // One variant and quality for each owned or unlocked prefab.
        internal static Dictionary<string, CollectedAppearance> HeldByPrefab(Player player)
        {
            // Returns the cached dictionary unchanged until Revision or VisualRevision moves.
            State state = Get(player);
            if (state == null || !state.Writable || !ObjectDB.instance) return NoneHeld;
            if (state.Held != null && state.HeldRevision == state.Revision
                && state.HeldVisualRevision == Plugin.VisualRevision) return state.Held;
            Dictionary<string, CollectedAppearance> held =
                new Dictionary<string, CollectedAppearance>(StringComparer.Ordinal);
            foreach (CollectedAppearance owned in Owned(state)) Keep(held, Normalize(owned));
            foreach (CollectedAppearance free in UnlockedLooks(player)) Keep(held, free);
            state.Held = held;
            state.HeldRevision = state.Revision;
            state.HeldVisualRevision = Plugin.VisualRevision;
            return held;
        }

        private static void Keep(Dictionary<string, CollectedAppearance> held, CollectedAppearance look)
        {
            // Skips looks whose prefab is missing from ObjectDB. For one prefab the lowest variant
            // wins, then the lowest quality. For example, (A, 1, 3) is replaced by (A, 0, 5), and
            // that in turn by (A, 0, 2).
            if (look == null || !look.Valid || !ObjectDB.instance.GetItemPrefab(look.Prefab)) return;
            if (!held.TryGetValue(look.Prefab, out CollectedAppearance previous)
                || look.Variant < previous.Variant
                || look.Variant == previous.Variant && look.Quality < previous.Quality)
                held[look.Prefab] = look;
        }

        /// <summary>
        /// Deduplicates after normalizing, keeps the looks that fit the target, and returns them in
        /// AppearanceOrder.
        /// </summary>
        internal static List<CollectedAppearance> Matching(Player player, ItemDrop.ItemData target, bool particles = false)
        {
            if (particles) return ParticleEffects.Matching(player, target);
            var result = new List<CollectedAppearance>();
            State state = Get(player);
            if (state == null || !state.Writable || !Classification.Eligible(target) || !ObjectDB.instance) return result;
            var seen = new HashSet<CollectedAppearance>();
            var candidates = new List<CollectedAppearance>(Owned(state));
            candidates.AddRange(UnlockedLooks(player));
            foreach (CollectedAppearance candidate in candidates)
            {
                CollectedAppearance look = Normalize(candidate);
                GameObject prefab = ObjectDB.instance.GetItemPrefab(look.Prefab);
                if (!prefab || !seen.Add(look) || !Fits(target, prefab)) continue;
                result.Add(look);
            }
            AppearanceOrder.Sort(result);
            return result;
        }

        /// <summary>
        /// Lists catalog looks that are neither unlocked nor command-only and that fit the target.
        /// </summary>
        internal static List<CollectedAppearance> Locked(Player player, ItemDrop.ItemData target, bool particles = false)
        {
            if (particles) return ParticleEffects.Locked(player, target);
            var result = new List<CollectedAppearance>();
            State state = Get(player);
            if (state == null || !state.Writable || !Classification.Eligible(target) || !ObjectDB.instance) return result;
            HashSet<string> unlocked = UnlockedSet(player, state);
            foreach (MobLook mob in MobLooks.Catalog)
            {
                GameObject prefab = unlocked.Contains(mob.Prefab) || mob.CommandOnly ? null : ObjectDB.instance.GetItemPrefab(mob.Prefab);
                CollectedAppearance look = prefab ? Normalize(new CollectedAppearance(mob.Prefab, 0, 1)) : null;
                if (look != null && Fits(target, prefab)) result.Add(look);
            }
            AppearanceOrder.Sort(result);
            return result;
        }

        /// <summary>
        /// A look fits only when the two prefabs pair up for classification and the donor's kind
        /// can be listed.
        /// </summary>
        private static bool Fits(ItemDrop.ItemData target, GameObject prefab)
        {
            return Classification.PairPrefabs(target.m_dropPrefab, prefab, out _, false)
                && VisualCapabilities.Listable(prefab, Classification.Of(prefab).Kind);
        }

        /// <summary>
        /// Mob looks have no preview item. The clone's custom data is cleared, so it carries no
        /// stored illusion, and the clone is set to full durability.
        /// </summary>
        internal static ItemDrop.ItemData Preview(CollectedAppearance look)
        {
            if (look == null || !look.Valid || !ObjectDB.instance) return null;
            if (MobLooks.TryGet(look.Prefab, out _)) return null;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(look.Prefab);
            ItemDrop.ItemData source = prefab ? prefab.GetComponent<ItemDrop>()?.m_itemData : null;
            if (source?.m_shared == null) return null;
            ItemDrop.ItemData clone = source.Clone();
            clone.m_customData.Clear();
            clone.m_dropPrefab = prefab;
            clone.m_stack = 1;
            clone.m_variant = look.Variant;
            clone.m_quality = look.Quality;
            clone.m_equipped = false;
            clone.m_durability = clone.GetMaxDurability();
            return clone;
        }

        internal static string Name(CollectedAppearance look)
        {
            if (look == null) return "";
            // A recolor is named after its original item, with a "Shadow " prefix when its source
            // is Shadow and "Fallen " otherwise. Trophies use their own item name.
            if (MobLooks.TryGet(look.Prefab, out MobLook mob)
                && !mob.Trophy) return mob.Recolor ? (mob.Source == "Shadow" ? "Shadow " : "Fallen ")
                    + ItemName(mob.Original) : mob.Name;
            return ItemName(look.Prefab);
        }

        internal static string ItemName(string prefab)
        {
            // Falls back to the raw prefab name when no item data is found, and skips localization
            // when none is loaded.
            string raw = Native.PrefabItem(prefab)?.m_shared?.m_name ?? prefab;
            return Localization.instance == null ? raw : Localization.instance.Localize(raw);
        }

        internal static Sprite Icon(CollectedAppearance look)
        {
            return Icon(look, out _);
        }

        /// <summary>
        /// Non-mob looks and trophies use the prefab's own icon. Other mob looks show the monster
        /// render, or the original item for a recolor, with the unlock item's icon as a badge.
        /// Without that image, the unlock icon or the prefab icon is shown instead, with no badge.
        /// </summary>
        internal static Sprite Icon(CollectedAppearance look, out Sprite badge,
            bool render = true, GearKind kind = GearKind.Unsupported)
        {
            badge = null;
            if (look == null) return null;
            if (!MobLooks.TryGet(look.Prefab, out MobLook mob)) return PrefabIcon(look.Prefab, look.Variant);
            if (mob.Trophy) return PrefabIcon(mob.Prefab, 0);
            Sprite unlock = UnlockIcon(mob);
            Sprite original = mob.Recolor ? PrefabIcon(mob.Original, 0) : MonsterIcon(mob, render, kind);
            if (!original) return unlock ? unlock : PrefabIcon(mob.Prefab, 0);
            badge = unlock;
            return original;
        }

        /// <summary>
        /// Only rendered monster looks can be pending. Recolors and trophies use item icons.
        /// </summary>
        internal static bool IconPending(CollectedAppearance look,
            GearKind kind = GearKind.Unsupported)
        {
            return look != null && MobLooks.TryGet(look.Prefab, out MobLook mob)
                && !mob.Recolor && !mob.Trophy
                && !MobLookIcons.Ready(mob.Prefab, IconFraming.Layout(mob, kind));
        }

        private static Sprite MonsterIcon(MobLook mob, bool render, GearKind kind)
        {
            IconLayout layout = IconFraming.Layout(mob, kind);
            // When render is false, the icon is returned only if it is already prepared, so this
            // call never starts a render.
            if (!render && !MobLookIcons.Ready(mob.Prefab, layout)) return null;
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(mob.Prefab) : null;
            return prefab ? MobLookIcons.Get(prefab, layout) : null;
        }

        private static Sprite PrefabIcon(string name, int variant)
        {
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
            return prefab == null ? null : VisualCapabilities.Icon(prefab, variant);
        }

        // The icon of an unlock item the local player knows, otherwise the first one that exists.
        private static Sprite UnlockIcon(MobLook mob)
        {
            // Without ObjectDB no unlock icon is looked up.
            Sprite fallback = null;
            if (!ObjectDB.instance) return null;
            foreach (string unlock in mob.Unlocks)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(unlock);
                Sprite icon = prefab ? VisualCapabilities.Icon(prefab, 0) : null;
                if (!icon) continue;
                if (!fallback) fallback = icon;
                string itemName = Native.PrefabItem(unlock)?.m_shared?.m_name;
                if (Player.m_localPlayer && itemName != null && Player.m_localPlayer.IsMaterialKnown(itemName)) return icon;
            }
            return fallback;
        }

        internal static bool Describe(CollectedAppearance look, out string topic, out string text)
        {
            topic = text = null;
            // Only mob looks have a description. The text gives the lock state, the kind and
            // source, what unlocks the look, and which slots it fits.
            if (look == null || !MobLooks.TryGet(look.Prefab, out MobLook mob)) return false;
            topic = Name(look);
            var unlocks = new List<string>();
            foreach (string unlock in mob.Unlocks) unlocks.Add(ItemName(unlock));
            var slots = new List<string>();
            if (mob.Recolor) slots.Add("the same items as the " + ItemName(mob.Original));
            else foreach (GearKind family in mob.Families)
                slots.Add(FamilyRules.Staff(family) ? "staffs held like the " + ItemName(mob.HeldLike) : FamilyRules.Label(family).ToLowerInvariant());
            bool locked = Player.m_localPlayer && !Unlocked(Player.m_localPlayer, mob.Prefab);
            text = (locked ? mob.CommandOnly ? "Not in your collection\n" : "Locked\n" : "")
                + (mob.Recolor ? mob.Source + " recolor" : (mob.Trophy ? "Trophy: " :
                    mob.Helmet ? "Monster helmet: " : "Monster weapon: ") + mob.Source)
                + "\nUnlocked by: " + (mob.CommandOnly ? "jallafen unlock only"
                    : string.Join(" or ", unlocks))
                + "\nFits: " + string.Join(", ", slots);
            return true;
        }

        internal static string UnlockHint(CollectedAppearance look)
        {
            if (look == null || !MobLooks.TryGet(look.Prefab, out MobLook mob)) return "";
            if (mob.CommandOnly) return "Only jallafen unlock gives this look.";
            var unlocks = new List<string>();
            foreach (string unlock in mob.Unlocks) unlocks.Add("the " + ItemName(unlock));
            return "Pick up " + string.Join(" or ", unlocks) + " to unlock this look.";
        }

        internal static string RefusedAppearance(ItemDrop.ItemData original, string prefab)
        {
            // Picks the message. Non-unlock items and ineligible targets get the generic refusal.
            // A missing target asks the player to pick one first. An unlock item whose look fits
            // the target points to the Collection.
            if (!MobLooks.IsUnlockItem(prefab)) return "This item can’t be used as an appearance.";
            if (original == null) return "Choose the item you want to change first.";
            if (!Features.Has(Feature.Collection) || !ObjectDB.instance || !Classification.Eligible(original))
                return "This item can’t be used as an appearance.";
            foreach (MobLook look in MobLooks.Catalog)
            {
                if (Array.IndexOf(look.Unlocks, prefab) < 0) continue;
                GameObject prefabLook = ObjectDB.instance.GetItemPrefab(look.Prefab);
                if (prefabLook && Fits(original, prefabLook))
                    return "Choose what this unlocks in the Collection.";
            }
            return "This item can’t be used as an appearance.";
        }
    }
}
