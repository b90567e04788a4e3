/*
 * Keeps each trophy's fit in the BepInEx config file as four hidden entries: the fit numbers plus
 * hood, head and beard flags. It tracks those entries to see changes made outside the fit page. At
 * most one unsaved preview fit, for one prefab, is held at a time, and Current prefers it over the
 * saved fit. Prefabs whose fit changed gather in pending, and Tick invalidates their helmets at
 * most every 0.1 s and bumps each one's revision. Bind must run first. Stop detaches and clears
 * everything.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace JallaFen
{
    internal static class TrophyFits
    {
        /// <summary>
        /// These four maps hold the bound entries for each prefab. BindLook adds the same key to
        /// all of them and to the observed maps together, and Saved and Save index them without
        /// checks.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<string>> entries =
            new Dictionary<string, ConfigEntry<string>>(StringComparer.Ordinal);
        private static readonly Dictionary<string, ConfigEntry<bool>> hoods =
            new Dictionary<string, ConfigEntry<bool>>(StringComparer.Ordinal);
        private static readonly Dictionary<string, ConfigEntry<bool>> heads =
            new Dictionary<string, ConfigEntry<bool>>(StringComparer.Ordinal);
        private static readonly Dictionary<string, ConfigEntry<bool>> beards =
            new Dictionary<string, ConfigEntry<bool>>(StringComparer.Ordinal);
        /// <summary>
        /// The last value seen for each entry. Tick compares against these to find which prefabs
        /// changed after a SettingChanged event.
        /// </summary>
        private static readonly Dictionary<string, string> observed = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, bool> observedHoods = new Dictionary<string, bool>(StringComparer.Ordinal);
        private static readonly Dictionary<string, bool> observedHeads = new Dictionary<string, bool>(StringComparer.Ordinal);
        private static readonly Dictionary<string, bool> observedBeards = new Dictionary<string, bool>(StringComparer.Ordinal);
        /// <summary>
        /// Counts invalidations per prefab. It starts at 0 for prefabs never invalidated, so a
        /// caller can store the number and rebuild when it changes.
        /// </summary>
        private static readonly Dictionary<string, int> revisions = new Dictionary<string, int>(StringComparer.Ordinal);
        private static readonly HashSet<string> pending = new HashSet<string>(StringComparer.Ordinal);
        private static ConfigFile config;
        private static string previewPrefab;
        private static TrophyFit preview;
        /// <summary>
        /// Set by Changed and cleared by Tick, so the config scan happens only after some entry has
        /// changed.
        /// </summary>
        private static volatile bool settingsChanged;
        private static float nextRefresh;
        /// <summary>
        /// The pivot for size and rotation in Pose, and the point TrophyFitBounds places a model's
        /// base on.
        /// </summary>
        internal static readonly Vector3 Anchor = new Vector3(0f, -0.055f, -0.038f);

        internal static void Bind(ConfigFile file)
        {
            // Stop unhooks and clears any earlier binding, so rebinding never leaves duplicate
            // handlers or stale entries.
            Stop();
            config = file;
            foreach (MobLook look in MobLooks.Catalog) BindLook(look);
        }

        internal static void BindLook(MobLook look)
        {
            // Does nothing before Bind, for non-trophy looks, or for a prefab already bound, so a
            // repeated catalog entry is bound only once.
            if (config == null || look == null || !look.Trophy || entries.ContainsKey(look.Prefab)) return;
            // Records the look's base scale, position and rotation quaternion in the entry
            // description, using "R" round-trip formatting in the invariant culture.
            string baseline = string.Format(CultureInfo.InvariantCulture,
                "Base {0}: scale {1:R}; position {2:R}, {3:R}, {4:R}; " +
                "quaternion {5:R}, {6:R}, {7:R}, {8:R}.",
                "release", look.HelmetScale,
                look.HelmetPosition.x, look.HelmetPosition.y, look.HelmetPosition.z,
                look.HelmetRotation[0], look.HelmetRotation[1],
                look.HelmetRotation[2], look.HelmetRotation[3]);
            // Saving is switched off while the four entries bind, to avoid writing the file for
            // each one. The finally restores the setting even if a Bind throws.
            bool previousSave = config.SaveOnConfigSet;
            config.SaveOnConfigSet = false;
            try
            {
                // The default is the encoded shipped fit, numbers only. The three flags get their
                // own entries.
                var entry = config.Bind("Trophy fitting", look.Prefab, DefaultFor(look.Prefab).Encode(),
                    new ConfigDescription("Use the Trophy fit page in Apply Illusion. Local to this profile, " +
                        "shared by characters wearing this trophy. Values: size percent (25 to 250), right cm, " +
                        "up cm, forward cm (-30 to 30 each), pitch, yaw, roll degrees (-180 to 180 each). " +
                        baseline, null,
                        new ConfigurationManagerAttributes { Browsable = false }));
                var hood = config.Bind("Trophy hood", look.Prefab, look.Hood,
                    new ConfigDescription(
                        "Inner hood behind this trophy. Toggle on the Trophy fit page, then Save fit. " +
                        "The hood stays at head size while the trophy uses your saved size, position and rotation.",
                        null, new ConfigurationManagerAttributes { Browsable = false }));
                // Looks worn as a head start with the player's head and beard hidden. Hats and
                // helmets start with both shown.
                bool showsAHead = look.Wear != TrophyWear.Head;
                var head = config.Bind("Trophy head", look.Prefab, showsAHead,
                    new ConfigDescription(
                        "Show the original player head under this trophy. Toggle on the Trophy fit page, then Save fit. " +
                        "Hats and helmets start with the head visible.",
                        null, new ConfigurationManagerAttributes { Browsable = false }));
                var beard = config.Bind("Trophy beard", look.Prefab, showsAHead,
                    new ConfigDescription(
                        "Show the player's beard with this trophy. Independent of Show head and Inner hood. " +
                        "Toggle on the Trophy fit page, then Save fit.",
                        null, new ConfigurationManagerAttributes { Browsable = false }));
                entries.Add(look.Prefab, entry);
                observed.Add(look.Prefab, entry.Value);
                hoods.Add(look.Prefab, hood);
                observedHoods.Add(look.Prefab, hood.Value);
                heads.Add(look.Prefab, head);
                observedHeads.Add(look.Prefab, head.Value);
                beards.Add(look.Prefab, beard);
                observedBeards.Add(look.Prefab, beard.Value);
                // Any change to any of the four entries only raises the flag. The comparison and
                // the rebuild wait for Tick.
                entry.SettingChanged += Changed;
                hood.SettingChanged += Changed;
                head.SettingChanged += Changed;
                beard.SettingChanged += Changed;
            }
            finally
            {
                config.SaveOnConfigSet = previousSave;
            }
        }

        internal static bool EditorEnabled(string prefab)
        {
            MobLook look;
            if (!MobLooks.TryGet(prefab, out look) || !look.Trophy) return false;
            // Modded and vanilla trophies each have their own on/off setting, and a missing
            // setting disables the editor.
            ConfigEntry<bool> gate = look.Modded ? Plugin.ModdedTrophyFitting : Plugin.VanillaTrophyFitting;
            return gate != null && gate.Value;
        }

        private static void Changed(object sender, EventArgs args) { settingsChanged = true; }

        internal static int Revision(string prefab)
        {
            int value;
            return prefab != null && revisions.TryGetValue(prefab, out value) ? value : 0;
        }

        internal static TrophyFit DefaultFor(string prefab)
        {
            MobLook look;
            if (!MobLooks.TryGet(prefab, out look) || !look.Trophy) return TrophyFit.Default;
            bool showsAHead = look.Wear != TrophyWear.Head;
            // Shipped presets apply only to vanilla trophies. Modded ones start at Default, with
            // the look's hood, head and beard flags.
            TrophyFit tuned = look.Modded ? TrophyFit.Default : TrophyFitDefaults.For(prefab);
            return tuned.WithHood(look.Hood).WithHead(showsAHead).WithBeard(showsAHead);
        }

        internal static TrophyFit Saved(string prefab, out bool readable)
        {
            readable = true;
            ConfigEntry<string> entry;
            // An unbound prefab gets its default fit and still reports readable = true.
            if (prefab == null || !entries.TryGetValue(prefab, out entry)) return DefaultFor(prefab);
            TrophyFit value;
            // Unreadable text falls back to the default but is left in the config until Save
            // replaces it. The flags are still read from their own entries.
            readable = TrophyFit.TryParse(entry.Value, out value);
            if (!readable)
            {
                value = DefaultFor(prefab);
                Plugin.WarnOnce("Trophy fit " + prefab, new FormatException(
                    "Invalid saved fit; the shipped pose is used. The saved text is preserved until Save fit."));
            }
            return value.WithHood(hoods[prefab].Value).WithHead(heads[prefab].Value).WithBeard(beards[prefab].Value);
        }

        internal static TrophyFit Current(string prefab)
        {
            if (prefab == previewPrefab && preview != null) return preview;
            bool readable;
            return Saved(prefab, out readable);
        }

        /// <summary>
        /// A trophy replaces the head unless its current fit, preview included, shows the head.
        /// </summary>
        internal static bool ReplacesHead(string prefab) { return MobLooks.IsTrophy(prefab) && !Current(prefab).ShowHead; }

        internal static void Preview(string prefab, TrophyFit fit)
        {
            if (!MobLooks.IsTrophy(prefab) || fit == null) return;
            // Only one prefab can be previewed. Switching prefab first cancels the old preview, so
            // that one returns to its saved look.
            if (previewPrefab != prefab) CancelPreview();
            // Current here still returns any existing preview for this prefab. A fit equal to what
            // is already shown is stored but not queued, so repeated identical calls cause no
            // rebuild.
            if (Current(prefab).Same(fit)) { previewPrefab = prefab; preview = fit; return; }
            previewPrefab = prefab;
            preview = fit;
            pending.Add(prefab);
        }

        internal static void CancelPreview()
        {
            bool readable;
            // A preview that matched the saved fit needs no rebuild when dropped, so only a
            // differing one is queued.
            if (previewPrefab != null && preview != null && !preview.Same(Saved(previewPrefab, out readable)))
                pending.Add(previewPrefab);
            previewPrefab = null;
            preview = null;
        }

        internal static bool Save(string prefab, TrophyFit fit, out string reason)
        {
            reason = "";
            ConfigEntry<string> entry;
            if (config == null || prefab == null || fit == null || !entries.TryGetValue(prefab, out entry))
            { reason = "This trophy has no fitting settings."; return false; }
            // The four old values are kept so a failed write can be rolled back.
            string previous = entry.Value;
            ConfigEntry<bool> hoodEntry = hoods[prefab];
            ConfigEntry<bool> headEntry = heads[prefab];
            ConfigEntry<bool> beardEntry = beards[prefab];
            bool previousHoodValue = hoodEntry.Value;
            bool previousHeadValue = headEntry.Value;
            bool previousBeardValue = beardEntry.Value;
            bool previousSave = config.SaveOnConfigSet;
            config.SaveOnConfigSet = false;
            try
            {
                entry.Value = fit.Encode();
                hoodEntry.Value = fit.Hood;
                headEntry.Value = fit.ShowHead;
                beardEntry.Value = fit.ShowBeard;
                // A single explicit save after all four values are set, since automatic saving is
                // off here.
                config.Save();
                // The observed maps take the new values so that Tick, once the change events fire,
                // finds nothing left to compare. The prefab is queued directly on the next line.
                observed[prefab] = entry.Value;
                observedHoods[prefab] = hoodEntry.Value;
                observedHeads[prefab] = headEntry.Value;
                observedBeards[prefab] = beardEntry.Value;
                pending.Add(prefab);
                MobLook saved;
                reason = "Fit saved for " + (MobLooks.TryGet(prefab, out saved) ? saved.Source : prefab) + ".";
                return true;
            }
            catch (Exception error)
            {
                // If any assignment or the file write throws, all four entries go back to their
                // earlier values, and the open preview stays as it was.
                entry.Value = previous;
                hoodEntry.Value = previousHoodValue;
                headEntry.Value = previousHeadValue;
                beardEntry.Value = previousBeardValue;
                reason = "Could not save the fit. Your preview is still open; try Save fit again.";
                Plugin.WarnOnce("Save trophy fit " + prefab, error);
                return false;
            }
            finally
            {
                config.SaveOnConfigSet = previousSave;
            }
        }

        internal static void Tick()
        {
            if (settingsChanged)
            {
                settingsChanged = false;
                // Only entries whose value differs from the last one seen are queued, and each
                // observed value is updated so the same change is not queued twice.
                foreach (var pair in entries)
                {
                    if (observed[pair.Key] == pair.Value.Value) continue;
                    observed[pair.Key] = pair.Value.Value;
                    pending.Add(pair.Key);
                }
                foreach (var pair in hoods)
                {
                    if (observedHoods[pair.Key] == pair.Value.Value) continue;
                    observedHoods[pair.Key] = pair.Value.Value;
                    pending.Add(pair.Key);
                }
                foreach (var pair in heads)
                {
                    if (observedHeads[pair.Key] == pair.Value.Value) continue;
                    observedHeads[pair.Key] = pair.Value.Value;
                    pending.Add(pair.Key);
                }
                foreach (var pair in beards)
                {
                    if (observedBeards[pair.Key] == pair.Value.Value) continue;
                    observedBeards[pair.Key] = pair.Value.Value;
                    pending.Add(pair.Key);
                }
            }
            // Rebuilds are throttled to one batch per 0.1 s of unscaled time, which keeps counting
            // while the game's time scale is 0. Prefabs queued in between wait in pending.
            if (pending.Count == 0 || Time.unscaledTime < nextRefresh) return;
            nextRefresh = Time.unscaledTime + 0.1f;
            foreach (string prefab in pending)
            {
                // The helmet is invalidated before the revision rises, so a caller that sees the
                // new revision also finds the old trophy helmet invalidated.
                MonsterHelmets.InvalidateTrophy(prefab);
                revisions[prefab] = Revision(prefab) + 1;
            }
            pending.Clear();
        }

        /// <summary>
        /// Turns the current fit into the helmet transform. Offsets from Anchor are scaled by
        /// size/100 and rotated by the fit's Euler angles, then the cm offsets are added in metres.
        /// Example: base position 0.1 above Anchor, size 150, no rotation and up 2 gives Anchor +
        /// (0, 0.15 + 0.02, 0), so y = 0.115. The scale is the base scale × 1.5.
        /// </summary>
        internal static void Pose(MobLook look, out Vector3 position, out Quaternion rotation, out float scale)
        {
            TrophyFit fit = Current(look.Prefab);
            float multiplier = fit[0] / 100f;
            var correction = Quaternion.Euler(fit[4], fit[5], fit[6]);
            position = Anchor + correction * ((look.HelmetPosition - Anchor) * multiplier) +
                new Vector3(fit[1], fit[2], fit[3]) * 0.01f;
            // The correction multiplies on the left, so the fit's pitch, yaw and roll turn the
            // base rotation about the parent's axes.
            rotation = correction * new Quaternion(look.HelmetRotation[0], look.HelmetRotation[1],
                look.HelmetRotation[2], look.HelmetRotation[3]);
            scale = look.HelmetScale * multiplier;
        }

        /// <summary>
        /// Unsubscribes every handler before clearing the maps, because a handler left on a
        /// still-live ConfigEntry would keep setting settingsChanged. All preview, timing and
        /// config state is reset too, so Bind can start over.
        /// </summary>
        internal static void Stop()
        {
            foreach (var entry in entries.Values) entry.SettingChanged -= Changed;
            foreach (var hood in hoods.Values) hood.SettingChanged -= Changed;
            foreach (var head in heads.Values) head.SettingChanged -= Changed;
            foreach (var beard in beards.Values) beard.SettingChanged -= Changed;
            entries.Clear();
            hoods.Clear();
            heads.Clear();
            beards.Clear();
            observed.Clear();
            observedHoods.Clear();
            observedHeads.Clear();
            observedBeards.Clear();
            revisions.Clear();
            pending.Clear();
            previewPrefab = null;
            preview = null;
            config = null;
            settingsChanged = false;
            nextRefresh = 0;
        }
    }
}
