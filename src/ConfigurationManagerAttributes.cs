using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;

namespace JallaFen;
// Optional UI metadata for configuration manager plugins.
internal sealed class ConfigurationManagerAttributes
{
    public bool? Browsable;
}
internal sealed class ConfigMigration
{
    internal static ConfigMigration Read(string path)
    {
        var result = new ConfigMigration();
        try
        {
            if (path == null || !File.Exists(path)) return result;
            string section = "";
            foreach (var raw in File.ReadLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("#", StringComparison.Ordinal)) continue;
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal)) { section = line.Substring(1, line.Length - 2); continue; }
                int split = line.IndexOf('=');
                if (split < 0) continue;
                string rawKey = line.Substring(0, split).Trim();
                result.stored.Add(Name(section, rawKey));
                if (section == Section && rawKey == Key) System.Version.TryParse(line.Substring(split + 1).Trim(), out result.version);
            }
        }
        catch (Exception error) { Plugin.WarnOnce("Read configuration version", error); result.unreadable = true; }
        return result;
    }
    internal void Finish(ConfigFile config)
    {
        const string Recorded = "1.0.1";
        var stamp = config.Bind(Section, Key, Recorded, new ConfigDescription("JallaFen version that last updated this file; do not edit. Older appearance features migrate to vanilla/off when absent. UI and fitting controls use their documented defaults.", null, new ConfigurationManagerAttributes { Browsable = false }));
        bool missingLockedWindow = !stored.Contains(Name("Illusion window", "Show locked"));
        bool hasLayoutChange = !stored.Contains(Name(Section, "Enabled")) || !stored.Contains(Name("Illusion window", "Vanilla trophy fitting")) || !stored.Contains(Name("Illusion window", "Modded trophy fitting")) || stored.Contains(Name("Illusion window", "Trophy fitting"));
        if (unreadable || (version != null && (version > System.Version.Parse(Recorded) || version == System.Version.Parse(Recorded) && !missingLockedWindow && !hasLayoutChange))) return;
        // Keep only choices that were deliberately stored.
        if (stored.Count != 0)
        {
            Vanilla("0.0.3", Plugin.OneCollection, false);
            Vanilla("0.0.3", Plugin.DonorParticles, false);
            Vanilla("0.0.4", Plugin.OpenButton, ControllerButton.None);
            Vanilla("0.0.4", Plugin.RemoveButton, ControllerButton.None);
            Vanilla("1.0.0", Plugin.ParticleAdjustments, false);
            Vanilla("1.0.0", Plugin.ParticleFade, 0);
            Vanilla("1.0.0", Plugin.ParticleInertia, 0);
            Vanilla("1.0.0", Plugin.AttackFade, 0);
            Vanilla("1.0.0", Plugin.AttackInertia, 0);
            Vanilla("1.0.0", Plugin.MonsterProjectiles, false);
            Vanilla("1.0.0", Plugin.ShowRealNames, false);
            Vanilla("1.0.0", Plugin.DebugLogging, false);
        }
        stamp.Value = Recorded;
        try { config.Save(); } catch (Exception error) { Plugin.WarnOnce("Save configuration", error); }
    }
    // Returns the removed value (or null) after taking the retired entry out
    // of the file, so a hand-written key no longer lingers.
    internal string Retire(ConfigFile config, string section, string key)
    {
        if (!stored.Contains(Name(section, key))) return null;
        try { var retired = config.Bind(section, key, "", "Removed."); var value = retired.Value; config.Remove(retired.Definition); return value; }
        catch (Exception error) { Plugin.WarnOnce("Retire setting " + key, error); return null; }
    }
    internal void CarryOver(ConfigFile config, string section, string oldKey, ConfigEntry<int> entry, int oldDefault)
    {
        string raw = Retire(config, section, oldKey);
        if (raw == null || stored.Contains(Name(entry.Definition.Section, entry.Definition.Key))) return;
        if (int.TryParse(raw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) && value != oldDefault) { entry.Value = value < 0 ? 0 : value > 100 ? 100 : value; stored.Add(Name(entry.Definition.Section, entry.Definition.Key)); }
    }
    internal void CarryOver(ConfigFile config, string section, string oldKey, ConfigEntry<bool> entry)
    {
        string raw = Retire(config, section, oldKey);
        if (raw == null || stored.Contains(Name(entry.Definition.Section, entry.Definition.Key))) return;
        if (bool.TryParse(raw.Trim(), out bool value)) entry.Value = value;
    }
    private void Vanilla<T>(string added, ConfigEntry<T> entry, T value)
    {
        if ((version == null || version < System.Version.Parse(added)) && !stored.Contains(Name(entry.Definition.Section, entry.Definition.Key))) entry.Value = value;
    }
    private const string Section = "General";
    private const string Key = "Config version";
    private readonly System.Collections.Generic.HashSet<string> stored = new(StringComparer.Ordinal);
    private System.Version version;
    private bool unreadable;
    private static string Name(string section, string key) => "[" + section + "]" + key;
}
internal static class ControllerInput
{
    internal static string Name(ControllerButton button) => button switch
    {
        ControllerButton.Back => "JoyBack",
        ControllerButton.RightStick => "JoyRStick",
        ControllerButton.LeftStick => "JoyLStick",
        ControllerButton.Start => "JoyStart",
        _ => null
    };
    // Valheim's own inputs that share the same gamepad button.
    internal static string[] Aliases(ControllerButton button) => button switch
    {
        ControllerButton.Back => new[] { "JoyMap", "JoyChat" },
        ControllerButton.RightStick => new[] { "JoyHide", "JoyRadial", "JoyNextSnap", "JoyCrouch", "JoyAltPlace" },
        ControllerButton.LeftStick => new[] { "JoyCrouch", "JoyRun", "JoyPrevSnap", "JoyAutoPickup" },
        ControllerButton.Start => new[] { "JoyMenu", "JoyToggleHUD" },
        _ => new string[0]
    };
    internal static bool IsStick(ControllerButton button) => button == ControllerButton.RightStick || button == ControllerButton.LeftStick;
    internal static bool TryParse(string name, out ControllerButton button)
    {
        foreach (ControllerButton candidate in Enum.GetValues(typeof(ControllerButton)))
        {
            if (string.Equals(candidate.ToString(), name, StringComparison.OrdinalIgnoreCase)) { button = candidate; return true; }
        }
        button = ControllerButton.None; return false;
    }
    internal static bool Conflicts(ControllerButton mine, ControllerButton other) => mine != ControllerButton.None && mine == other;
    internal static bool Down(ControllerButton button)
    {
        var name = Name(button);
        return name != null && ZInput.GetButtonDown(name) && !ZInput.GetButton("JoyAltKeys");
    }
    internal static readonly string[] InventoryButtons = { "JoyButtonA", "JoyButtonX", "JoyLBumper", "JoyRBumper", "JoyTabLeft", "JoyTabRight", "JoyLTrigger", "JoyRTrigger", "JoyLStick", "JoyRStick", "JoyDPadUp", "JoyDPadDown", "JoyDPadLeft", "JoyDPadRight", "JoyLStickUp", "JoyLStickDown", "JoyLStickLeft", "JoyLStickRight" };
    // Clear the input so one physical press performs one action.
    internal static void Consume(ControllerButton button)
    {
        var name = Name(button);
        if (name == null || ZInput.instance == null) return;
        ZInput.ResetButtonStatus(name);
        foreach (var alias in Aliases(button)) if (ZInput.GetButtonDown(alias)) ZInput.ResetButtonStatus(alias);
    }
}
internal static class CosmeticChanges
{
    internal static readonly string[] Keys = { "lansaza.JallaFen.illusion.v1", "lansaza.JallaFen.name.v2", "lansaza.JallaFen.name.v1" };
    internal static int Revision { get; private set; }
    internal static void Forget(Player player) { if (player) History.Remove(player); Revision++; }
    private sealed class Change { internal ItemDrop.ItemData Item; internal readonly string Prefab; internal readonly ChangeKind Kind; internal readonly string[] Before, After; internal Change(ItemDrop.ItemData item, ChangeKind kind, string[] before, string[] after) { Item = item; Prefab = item?.m_dropPrefab?.name; Kind = kind; Before = before; After = after; } }
    private static readonly ConditionalWeakTable<Player, Change> History = new();
    internal static string[] Snapshot(ItemDrop.ItemData item)
    {
        var values = new string[Keys.Length];
        if (item?.m_customData != null) for (int i = 0; i < Keys.Length; i++) values[i] = item.m_customData.TryGetValue(Keys[i], out var value) ? value : null;
        return values;
    }
    private static void Write(ItemDrop.ItemData item, string[] values)
    {
        for (int i = 0; i < Keys.Length; i++)
            if (values[i] == null) item.m_customData.Remove(Keys[i]); else item.m_customData[Keys[i]] = values[i];
    }
    private static bool Same(string[] left, string[] right)
    {
        for (int i = 0; i < Keys.Length; i++) if (left[i] != right[i]) return false;
        return true;
    }
    private static bool CanChange(ItemDrop.ItemData item, bool window, out string message)
    {
        message = "";
        if (window && !UiSafety.Allowed() || !Player.m_localPlayer) { message = "Open your inventory first."; return false; }
        if (!Illusions.Owns(item)) { message = "The item left your inventory."; return false; }
        return true;
    }
    // Applies the requested value to that item's customData keys.
    internal static bool Commit(ItemDrop.ItemData item, string raw, out string message, bool window = true)
    {
        if (!CanChange(item, window, out message)) return false;
        var before = Snapshot(item);
        var after = Snapshot(item);
        after[0] = string.IsNullOrEmpty(raw) ? null : raw;
        if (after[0] == before[0])
        {
            message = "No changes to apply.";
            return false;
        }
        ItemNames.Settle(before, after, false);
        var kind = after[0] == null ? ChangeKind.Removal : ChangeKind.Look;
        if (!Record(item, kind, before, after, out message)) return false;
        bool renamed = ItemNames.TryParse(after[1], out var choice, out _) && choice == NameChoice.Text;
        message = kind == ChangeKind.Removal ? "Illusion removed." + (renamed ? " Its name stays." : "") : "Illusion applied.";
        return true;
    }
    internal static bool Rename(ItemDrop.ItemData item, string nameRaw, bool window, out string message)
    {
        if (!CanChange(item, window, out message)) return false;
        var before = Snapshot(item);
        var after = Snapshot(item);
        after[1] = nameRaw;
        ItemNames.Settle(before, after, true);
        if (Same(before, after)) { message = "No changes to apply."; return false; }
        return Record(item, ChangeKind.Name, before, after, out message);
    }
    private static bool Record(ItemDrop.ItemData item, ChangeKind kind, string[] before, string[] after, out string message)
    {
        try { Write(item, after); }
        catch (Exception error)
        {
            try { Write(item, before); } catch (Exception restoreError) { Plugin.WarnOnce("Cosmetic transaction restore", restoreError); }
            Plugin.WarnOnce("Cosmetic transaction", error);
            message = "The change could not be applied.";
            return false;
        }
        History.Remove(Player.m_localPlayer);
        History.Add(Player.m_localPlayer, new Change(item, kind, before, after));
        Revision++;
        Illusions.NotifyChanged(before[0] != after[0]);
        message = "";
        return true;
    }
    // Inventory sorting swaps ItemData instances while customData stays with
    // the item, so keep the current instance attached to its pending undo.
    internal static void Follow(ItemDrop.ItemData from, ItemDrop.ItemData to) { if (Player.m_localPlayer && History.TryGetValue(Player.m_localPlayer, out var change) && change.Item == from) change.Item = to; }
    internal static string UndoLabel() => !Player.m_localPlayer || !History.TryGetValue(Player.m_localPlayer, out var change) ? "Undo" : change.Kind == ChangeKind.Name ? "Undo name" : change.Kind == ChangeKind.Removal ? "Undo removal" : "Undo look";
    internal static bool CanUndo(out string reason)
    {
        reason = "Nothing to undo.";
        if (!Player.m_localPlayer || !History.TryGetValue(Player.m_localPlayer, out var change)) return false;
        if (!Illusions.Owns(change.Item) || change.Item.m_dropPrefab?.name != change.Prefab || !Same(Snapshot(change.Item), change.After)) { reason = "The affected item has moved or changed."; return false; }
        var target = change.Before[0];
        if (target == change.After[0] || string.IsNullOrEmpty(target)) { reason = ""; return true; }
        if (string.IsNullOrEmpty(change.Prefab) || !Illusions.TryResolve(target, change.Prefab.GetStableHashCode(), out var previous, out _)) { reason = "The previous appearance is unavailable."; return false; }
        if (!previous.Hidden)
        {
            if (!Owned(change.Item, new CollectedAppearance(previous.Donor, previous.Variant, previous.Quality)) || previous.ParticleMode == ItemParticleMode.Selected && !Owned(change.Item, previous.ParticleLook) && !ParticleEffects.Holds(Player.m_localPlayer, AppearanceCollection.Normalize(previous.ParticleLook)) && !Kept(change, previous.ParticleLook)) { reason = "The previous look is no longer in your collection."; return false; }
        }
        reason = "";
        return true;
    }
    private static bool Kept(Change change, CollectedAppearance particles)
        => Illusions.TryResolve(change.After[0], change.Prefab.GetStableHashCode(), out var current, out _) && current.ParticleMode == ItemParticleMode.Selected && ParticleEffects.Same(AppearanceCollection.Normalize(current.ParticleLook), AppearanceCollection.Normalize(particles));
    private static bool Owned(ItemDrop.ItemData item, CollectedAppearance look)
    {
        var normalized = AppearanceCollection.Normalize(look);
        return normalized != null && (normalized.Equals(AppearanceCollection.NativeLook(item)) || AppearanceCollection.Contains(Player.m_localPlayer, normalized));
    }
    internal static bool Undo(out string message, bool window = true)
    {
        if (window && !UiSafety.Allowed()) { message = "Open your inventory first."; return false; }
        if (!CanUndo(out message)) return false;
        History.TryGetValue(Player.m_localPlayer, out var change);
        try { Write(change.Item, change.Before); }
        catch (Exception error)
        {
            try { Write(change.Item, change.After); } catch (Exception restoreError) { Plugin.WarnOnce("Undo cosmetics restore", restoreError); }
            Plugin.WarnOnce("Undo cosmetics", error);
            message = "The change could not be undone.";
            return false;
        }
        Forget(Player.m_localPlayer);
        Illusions.NotifyChanged(change.Before[0] != change.After[0]);
        message = change.Kind == ChangeKind.Name ? "Name change undone." : change.Kind == ChangeKind.Removal ? "Removal undone." : "Look change undone.";
        return true;
    }
}
internal static class DebugLog
{
    internal enum Hook { ParticleTick, ParticleAttach, Equipment, Icons, Tooltips, GroundNames, Projectiles, Spears, NetworkObjects, Count }
    internal const int LinesPerSecond = 40;
    internal static bool On => Plugin.DebugLogging != null && Plugin.DebugLogging.Value;
    internal static Action<string> Sink = Plugin.LogInfo;
    private static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
    private static readonly long[] ticks = new long[(int)Hook.Count];
    private static readonly int[] calls = new int[(int)Hook.Count];
    private static readonly string[] HookNames = { "particle motion", "particle setup", "equipment", "inventory icons", "tooltips", "ground names", "monster projectiles", "spears", "network objects" };
    private static readonly Dictionary<string, long> lastDue = new(StringComparer.Ordinal);
    private static long second = -1;
    private static int lines, dropped;
    private static long reportAt = -1;
    internal static void Write(string area, string message)
    {
        if (!On) return;
        long now = clock.ElapsedMilliseconds / 1000;
        if (now != second) { if (dropped > 0) Sink("[debug] " + dropped + " more lines in the last second were left out"); second = now; lines = 0; dropped = 0; }
        if (++lines > LinesPerSecond) { dropped++; return; }
        Sink("[debug " + area + "] " + message);
    }
    internal static bool Due(string key, float seconds)
    {
        if (!On) return false;
        long now = clock.ElapsedMilliseconds;
        if (lastDue.TryGetValue(key, out var last) && now - last < (long)(seconds * 1000)) return false;
        lastDue[key] = now;
        return true;
    }
    internal static long Begin() => On ? clock.ElapsedTicks : 0;
    internal static void End(Hook hook, long start)
    {
        if (start == 0) return;
        ticks[(int)hook] += clock.ElapsedTicks - start;
        calls[(int)hook]++;
    }
    internal static void Report()
    {
        if (!On) { reportAt = -1; return; }
        long now = clock.ElapsedMilliseconds;
        if (reportAt < 0) { reportAt = now + 1000; Clear(); return; }
        if (now < reportAt) return;
        double seconds = (now - reportAt + 1000) / 1000.0;
        reportAt = now + 1000;
        Sink("[debug timing] " + Timing(seconds));
        Clear();
    }
    // The report holds the totals collected since the previous one.
    internal static string Timing(double elapsedSeconds)
    {
        var builder = new System.Text.StringBuilder("last ").Append(elapsedSeconds.ToString("0.0")).Append(" s:");
        double total = 0;
        for (int i = 0; i < (int)Hook.Count; i++)
        {
            if (calls[i] == 0) continue;
            double ms = ticks[i] * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            total += ms;
            builder.Append(' ').Append(HookNames[i]).Append(' ').Append(ms.ToString("0.000")).Append(" ms (").Append(calls[i]).Append(" calls);");
        }
        builder.Append(" total ").Append(total.ToString("0.000")).Append(" ms");
        return builder.ToString();
    }
    private static void Clear() { Array.Clear(ticks, 0, ticks.Length); Array.Clear(calls, 0, calls.Length); }
}
