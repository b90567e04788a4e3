/*
 * Adds one console command, "jallafen", to the game's Terminal command table, which it reaches
 * through reflection. Run sends the command's second word to a handler, and each handler writes
 * its replies to the console that sent it. The handlers read and change BepInEx config entries
 * held on Plugin, local UI preferences, the appearance collection and item names, and most of them
 * need a loaded world (a local player and ObjectDB). Register must run before the command exists,
 * and Unregister takes it out again only if the table still holds the same instance. The report
 * subcommand writes a TSV file under the BepInEx config folder, and debug dump writes to the
 * BepInEx log.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace JallaFen
{
    // The "jallafen" console command and its subcommands.
    internal static class Diagnostics
    {
        /// <summary>
        /// The instance Register created. Unregister compares the table's "jallafen" entry with it
        /// by reference, so it leaves alone a command that something else put there under the same
        /// name.
        /// </summary>
        private static Terminal.ConsoleCommand command;

        /// <summary>
        /// Throws when the reflected table is missing or is not a string-to-command dictionary, and
        /// throws when "jallafen" is already present. Calling it twice without Unregister in
        /// between therefore fails instead of replacing the first command.
        /// </summary>
        internal static void Register()
        {
            // The field is static, so GetValue takes a null instance. If reflection found no
            // field, Commands is null and the ?. gives null. A field of another type also gives
            // null through the as cast. Both cases end in the MissingFieldException below.
            Dictionary<string, Terminal.ConsoleCommand> commands = Commands?.GetValue(null)
                as Dictionary<string, Terminal.ConsoleCommand>;
            if (commands == null) throw new MissingFieldException("Terminal.commands");
            // The check is case-sensitive and by key only, so any existing "jallafen" entry stops
            // registration, whoever added it.
            if (commands.ContainsKey("jallafen"))
                throw new InvalidOperationException("Console command jallafen is already registered.");
            // The long text is the help line the console shows. The lambda sends every call to
            // Run, and optionsFetcher offers the twelve first words that Run understands as
            // completions.
            command = new Terminal.ConsoleCommand("jallafen",
                "jallafen report [prefab filter] - write a local diagnostic report; "
                + "jallafen monsters - list monster looks and trophy helmets, what unlocks them, "
                + "and the always-available looks; "
                + "jallafen effects - list the particle effects, which you hold and the weapons that show them; "
                + "jallafen window [onecollection|donorparticles|donoricons|showlocked|showenemygear] [on|off] - show or change illusion window, archive and icon behavior; "
                + "jallafen appearance [namecolor|indicator|seeothers|allowunknown|realnames|projectiles|particles|fade|inertia|attackfade|attackinertia] [value] - show or change the illusion name color and indicator, other players' illusions, unknown-type mixing, real names, monster projectiles, the particle adjustments switch and particle fade and inertia outside and in attacks; "
                + "jallafen controls [open|remove] [none|back|rightstick|leftstick|start | key <key>] - show the keys and buttons, or change one; "
                + "jallafen name [right|left] [set <text>|own|look] - show or change an item's name: the illusion window's item (or the last one it showed), or the item in your right or left hand; "
                + "jallafen undo - undo the last look, removal or name change, as the window's Undo does; "
                + "jallafen unlock <prefab|all> - add every style and size of an item's look, or of every usable item (dev commands); "
                + "jallafen lock <prefab|cheated> - remove the looks unlock added, for one item or all of them; looks you collected stay (dev commands); "
                + "jallafen debug [on|off|dump] - show or switch debug logging, or write what JallaFen is doing now to BepInEx/LogOutput.log; "
                + "jallafen icons [clear] - show where the monster icons are saved and how many, or delete them so they render again",
                ctx => Run(ctx), optionsFetcher: () => new List<string>
                {
                    "report", "monsters", "effects", "window", "appearance", "controls", "name", "undo", "unlock", "lock", "debug", "icons",
                });
        }

        /// <summary>
        /// Looked up as static with both public and non-public binding, so it is found whichever
        /// access the field has. As a static initializer it runs before any static method of this
        /// class, so Register can use it even though it is declared further down.
        /// </summary>
        private static readonly FieldInfo Commands = typeof(Terminal).GetField("commands",
            BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

        /// <summary>
        /// args[0] is "jallafen" and args[1] is the subcommand, matched ignoring case, so "jallafen
        /// Monsters" reaches Monsters. Each branch returns after its handler, and "report" is
        /// handled last, after this chain.
        /// </summary>
        private static void Run(Terminal.ConsoleEventArgs args)
        {
            if (args.Length >= 2 && string.Equals(args[1], "monsters", StringComparison.OrdinalIgnoreCase))
            {
                Monsters(args);
                return;
            }
            if (args.Length >= 2 && string.Equals(args[1], "effects", StringComparison.OrdinalIgnoreCase))
            {
                Effects(args);
                return;
            }
            if (args.Length >= 2 && string.Equals(args[1], "window", StringComparison.OrdinalIgnoreCase))
            {
                Window(args);
                return;
            }
            if (args.Length >= 2 && string.Equals(args[1], "appearance", StringComparison.OrdinalIgnoreCase))
            {
                AppearanceSettings(args);
                return;
            }
            if (args.Length >= 2 && string.Equals(args[1], "controls", StringComparison.OrdinalIgnoreCase))
            {
                Controls(args);
                return;
            }
            if (args.Length >= 2 && string.Equals(args[1], "name", StringComparison.OrdinalIgnoreCase))
            {
                Name(args);
                return;
            }
            if (args.Length >= 2 && string.Equals(args[1], "undo", StringComparison.OrdinalIgnoreCase))
            {
                Undo(args);
                return;
            }
            if (args.Length >= 2 && string.Equals(args[1], "unlock", StringComparison.OrdinalIgnoreCase))
            {
                // unlock and lock share one handler; the flag picks Grant or Revoke.
                Unlock(args, true);
                return;
            }
            if (args.Length >= 2 && string.Equals(args[1], "lock", StringComparison.OrdinalIgnoreCase))
            {
                Unlock(args, false);
                return;
            }
            if (args.Length >= 2 && string.Equals(args[1], "debug", StringComparison.OrdinalIgnoreCase))
            {
                Debug(args);
                return;
            }
            if (args.Length >= 2 && string.Equals(args[1], "icons", StringComparison.OrdinalIgnoreCase))
            {
                Icons(args);
                return;
            }
            // Reached when no subcommand was given or the word matches none above; any word other
            // than "report" gets the usage line.
            if (args.Length < 2 || !string.Equals(args[1], "report", StringComparison.OrdinalIgnoreCase))
            {
                args.Context.AddString("Usage: jallafen report [prefab filter] | jallafen monsters | jallafen effects | jallafen window [onecollection|donorparticles|donoricons|showlocked|showenemygear] [on|off] | jallafen appearance [namecolor|indicator|seeothers|allowunknown|realnames|projectiles|particles|fade|inertia|attackfade|attackinertia] [value] | jallafen controls [open|remove] [none|back|rightstick|leftstick|start | key <key>] | jallafen name [right|left] [set <text>|own|look] | jallafen undo | jallafen unlock <prefab|all> | jallafen lock <prefab|cheated> | jallafen debug [on|off|dump] | jallafen icons [clear]");
                return;
            }
            // Unity's bool conversion of ObjectDB.instance is false both for null and for a
            // destroyed object.
            if (!ObjectDB.instance)
            {
                args.Context.AddString("Load a world first.");
                return;
            }
            try
            {
                // Only the third word becomes the prefab filter, and any later words are ignored.
                // With no third word the filter is the empty string.
                string report = DiagnosticReport.Build(ObjectDB.instance.m_items,
                    args.Length > 2 ? args[2] : "");
                // The report goes to <BepInEx config>/JallaFen/diagnostics. CreateDirectory does
                // nothing if the folder already exists.
                string folder = Path.Combine(Paths.ConfigPath, "JallaFen", "diagnostics");
                Directory.CreateDirectory(folder);
                // The UTC time, down to milliseconds, keeps names apart, so reports made in the
                // same second still get different files unless they fall in the same millisecond.
                string path = Path.Combine(folder, "JallaFen-"
                    + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + ".tsv");
                // UTF8Encoding(true) puts a byte-order mark at the start of the file.
                File.WriteAllText(path, report, new UTF8Encoding(true));
                args.Context.AddString("JallaFen report: " + path);
                Plugin.LogInfo("Diagnostic report written: " + path);
            }
            catch (Exception ex)
            {
                // WarnOnce is keyed by the label, so repeated failures share one warning. The
                // console gets the innermost exception's message through GetBaseException.
                Plugin.WarnOnce("Diagnostic report", ex);
                args.Context.AddString("Report failed: " + ex.GetBaseException().Message);
            }
        }

        // jallafen debug [on|off|dump]: show or switch debug logging, or write the
        // current state to the log.
        private static void Debug(Terminal.ConsoleEventArgs args)
        {
            // A null entry means the debug setting was never bound, so there is nothing to show or
            // change.
            if (Plugin.DebugLogging == null)
            {
                args.Context.AddString("Settings are unavailable. See BepInEx/LogOutput.log.");
                return;
            }
            // The option is lowercased, and it is empty when no third word was typed. Empty falls
            // through to the status line.
            string option = args.Length > 2 ? args[2].ToLowerInvariant() : "";
            if (option == "on" || option == "off")
            {
                // After switching, control falls through to print the new state.
                Plugin.DebugLogging.Value = option == "on";
            }
            else if (option == "dump")
            {
                // Each dump line is prefixed so it can be picked out in the log. The console only
                // gets a pointer to the log.
                foreach (string line in Dump()) Plugin.LogInfo("[debug dump] " + line);
                args.Context.AddString("JallaFen state written to BepInEx/LogOutput.log.");
                return;
            }
            else if (option.Length > 0)
            {
                // Any other non-empty word gets usage, and nothing changes.
                args.Context.AddString("Usage: jallafen debug [on|off|dump]");
                return;
            }
            args.Context.AddString("debug (Debug logging): "
                + (Plugin.DebugLogging.Value ? "on" : "off") + "  [on|off|dump]");
        }

        // jallafen icons [clear]: the monster icons are saved as files; clear deletes them
        // and this session's copies so they render again.
        private static void Icons(Terminal.ConsoleEventArgs args)
        {
            // Clearing needs exactly three words with "clear" third. Two words only show the
            // status.
            bool clear = args.Length == 3 && string.Equals(args[2], "clear", StringComparison.OrdinalIgnoreCase);
            // More than three words, or a third word other than "clear", gets usage.
            if (args.Length > 3 || (args.Length == 3 && !clear))
            {
                args.Context.AddString("Usage: jallafen icons [clear]");
                return;
            }
            try
            {
                if (clear)
                {
                    Exception failure;
                    // Clear reports how many files it deleted and passes back a failure instead of
                    // throwing. The count is still shown when some deletions failed, with a note
                    // pointing to the log.
                    int deleted = MobLookIcons.Clear(out failure);
                    if (failure != null) Plugin.WarnOnce("Monster icon cache", failure);
                    args.Context.AddString("Deleted " + deleted + (deleted == 1 ? " saved monster icon" : " saved monster icons")
                        + " and forgot this session's; each renders again when next shown."
                        + (failure != null ? " Some files could not be deleted. See BepInEx/LogOutput.log." : ""));
                }
                // Printed after a clear as well, so the user sees the counts that remain
                // afterwards.
                args.Context.AddString("Monster icons: " + MobLookIcons.Saved + " saved in " + MobLookIcons.CacheFolder
                    + "; " + MobLookIcons.Remembered + " made or loaded this session.  [clear]");
            }
            catch (Exception ex)
            {
                // Covers exceptions from the clear and from reading the counts or folder. The user
                // is sent to the log.
                Plugin.WarnOnce("Monster icon cache", ex);
                args.Context.AddString("The monster icon cache can't be read. See BepInEx/LogOutput.log.");
            }
        }

        // Which patches took effect this session, for the debug dump.
        internal static string FeatureSummary()
        {
            // Each feature state goes into one of the two lists. For example, features A and B
            // available and C failed with reason X give "feature groups installed: A, B; FAILED: C
            // (X)".
            List<string> installed = new List<string>();
            List<string> failed = new List<string>();
            foreach (Features.State state in Features.States)
            {
                if (state.Available) installed.Add(state.Feature.ToString());
                else failed.Add(state.Feature + " (" + state.Failure + ")");
            }
            return "feature groups installed: " + string.Join(", ", installed.ToArray())
                + (failed.Count > 0 ? "; FAILED: " + string.Join("; ", failed.ToArray()) : "; none failed");
        }

        /// <summary>
        /// Builds the lines in a fixed order: version and build tag, the feature summary, every
        /// config setting, the loaded plugins, the local player's gear and motion (or a note that
        /// there is none), and then ParticleMotion's own status lines.
        /// </summary>
        internal static List<string> Dump()
        {
            List<string> lines = new List<string>();
            lines.Add("JallaFen " + Plugin.Version + " [" + Plugin.BuildTag + "]");
            lines.Add(FeatureSummary());
            // Without a plugin instance there is no config to list, so the settings lines are
            // skipped.
            if (Plugin.Instance != null)
            {
                foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> kv
                    in Plugin.Instance.Config)
                {
                    // A null BoxedValue prints as nothing after "=".
                    lines.Add("setting " + kv.Key.Section + " / " + kv.Key.Key + " = "
                        + kv.Value.BoxedValue?.ToString());
                }
            }
            // Chainloader.PluginInfos is keyed by plugin GUID, so this lists the GUIDs of the
            // loaded BepInEx plugins.
            lines.Add("other mods: " + string.Join(", ", new List<string>(
                Chainloader.PluginInfos.Keys).ToArray()));
            Player player = Player.m_localPlayer;
            // Unity's bool check also treats a destroyed player as absent.
            if (player)
            {
                foreach (ItemDrop.ItemData gear in player.GetInventory().GetEquippedItems())
                {
                    // An item with no drop prefab prints "?". An empty raw illusion prints "none",
                    // and a null shown name prints "own".
                    lines.Add("equipped " + (gear.m_dropPrefab
                        ? gear.m_dropPrefab.name : "?") + " illusion="
                        + (Illusions.Raw(gear).Length > 0 ? Illusions.Raw(gear) : "none")
                        + " name=" + (ItemNames.Shown(gear) ?? "own"));
                }
                // Three readings on one line: InAttack, ParticleMotion's swing state and the speed
                // rounded to one decimal, so 3.25 m/s prints as 3.3.
                lines.Add("attacking=" + player.InAttack()
                    + " swinging (particle motion, follow-through included)="
                    + ParticleMotion.Swinging(player)
                    + " speed=" + player.GetVelocity().magnitude.ToString("0.0") + " m/s");
            }
            else lines.Add("no local player (main menu or server)");
            // The particle adjustments' status.
            lines.AddRange(ParticleMotion.Describe());
            // The caller owns the returned list; each call builds a new one.
            return lines;
        }

        // jallafen monsters: every monster look and trophy helmet with its state and
        // what unlocks it, so players can find out what is still missing.
        private static void Monsters(Terminal.ConsoleEventArgs args)
        {
            // Both the player and ObjectDB are needed, because unlock state is per player and item
            // names come from ObjectDB.
            Player player = Player.m_localPlayer;
            if (!player || !ObjectDB.instance)
            {
                args.Context.AddString("Load a world first.");
                return;
            }
            int monsterTotal = 0;
            int monsterHeld = 0;
            int trophyTotal = 0;
            int trophyHeld = 0;
            // The first pass lists monster looks only; trophies are skipped here and listed in a
            // second pass so each group gets its own count.
            foreach (MobLook gear in MobLooks.Catalog)
            {
                if (gear.Trophy) continue;
                ++monsterTotal;
                // One lookup per look fills both the check mark and the held count.
                bool holds = AppearanceCollection.Unlocked(player, gear.Prefab);
                if (holds) ++monsterHeld;
                List<string> looks = new List<string>();
                foreach (string unlock in gear.Unlocks)
                {
                    // Each unlock source is turned into its item's display token, or kept as the
                    // raw prefab name when ObjectDB has no such item or no shared data. It is then
                    // localized when Localization is loaded.
                    string name = Native.PrefabItem(unlock)?.m_shared?.m_name ?? unlock;
                    looks.Add(Localization.instance != null ? Localization.instance.Localize(name) : name);
                }
                // The line format is "[x] Name - source or source (new)". Looks marked CommandOnly
                // show "jallafen unlock only" in place of their sources.
                args.Context.AddString((holds ? "[x] " : "[ ] ") + AppearanceCollection.Name(new CollectedAppearance(gear.Prefab, 0, 1))
                    + " - " + (gear.CommandOnly ? "jallafen unlock only" : string.Join(" or ", looks.ToArray()))
                    + (NewLooks.Contains(player, gear.Prefab) ? " (new)" : ""));
            }
            args.Context.AddString(monsterHeld + " of " + monsterTotal + " monster looks unlocked.");
            args.Context.AddString("Trophy helmets (pick up the trophy to unlock its look):");
            // The second pass over the same catalog takes only the trophy looks. Their source is
            // gear.Source as it stands, with no localization.
            foreach (MobLook gear in MobLooks.Catalog)
            {
                if (!gear.Trophy) continue;
                ++trophyTotal;
                bool holds = AppearanceCollection.Unlocked(player, gear.Prefab);
                if (holds) ++trophyHeld;
                args.Context.AddString((holds ? "[x] " : "[ ] ")
                    + AppearanceCollection.Name(new CollectedAppearance(gear.Prefab, 0, 1)) + " - " + gear.Source
                    + (NewLooks.Contains(player, gear.Prefab) ? " (new)" : ""));
            }
            args.Context.AddString(trophyHeld + " of " + trophyTotal + " trophy helmets unlocked.");
            // A free look is listed only when ObjectDB has its prefab, so names for items missing
            // from this game are skipped. If none are left, the line is left out.
            List<string> always = new List<string>();
            foreach (string free in AppearanceCollection.FreeLooks)
            {
                if (ObjectDB.instance.GetItemPrefab(free)) always.Add(AppearanceCollection.ItemName(free));
            }
            if (always.Count > 0)
            {
                args.Context.AddString("Always available: " + string.Join(", ", always.ToArray()) + ".");
            }
        }

        // jallafen effects: every particle effect, whether the local player holds it,
        // and the weapons that would show it.
        private static void Effects(Terminal.ConsoleEventArgs args)
        {
            // Held state is per player, so a world must be loaded.
            Player player = Player.m_localPlayer;
            if (!player || !ObjectDB.instance)
            {
                args.Context.AddString("Load a world first.");
                return;
            }
            // The curated effects that have members, then any other effect of a held look.
            List<ParticleEffect> effects = new List<ParticleEffect>();
            // Curated effects come first in curated order, but only those with at least one member
            // weapon.
            for (int index = 0; index < ParticleEffects.CuratedCount; ++index)
            {
                ParticleEffect effect = ParticleEffects.CuratedAt(index);
                if (effect.Members.Count > 0) effects.Add(effect);
            }
            // Then each effect belonging to a held look's prefab that the curated pass did not
            // add, so the list has no repeats.
            foreach (string prefab in AppearanceCollection.HeldByPrefab(player).Keys)
            {
                ParticleEffect effect = ParticleEffects.Of(prefab);
                if (effect != null && !effects.Contains(effect)) effects.Add(effect);
            }
            int held = 0;
            foreach (ParticleEffect effect in effects)
            {
                // The mark is "[!]" when held but Cheated, "[x]" when held, and "[ ]" otherwise.
                // The held count includes cheated ones.
                bool holds = ParticleEffects.Held(player, effect);
                if (holds) ++held;
                List<string> weapons = new List<string>();
                foreach (string member in effect.Members)
                {
                    weapons.Add(AppearanceCollection.Name(
                        new CollectedAppearance(member, 0, 1)));
                }
                args.Context.AddString((holds
                    ? (ParticleEffects.Cheated(player, effect) ? "[!] " : "[x] ") : "[ ] ")
                    + effect.Name + " - " + string.Join(", ", weapons.ToArray()));
            }
            // Prints the held count against the number of effects listed.
            args.Context.AddString(held + " of " + effects.Count + " effects held. "
                + "A held effect fits weapons of its own type (one- and two-handed swords "
                + "share theirs): Particles in the illusion window.");
        }

        /// <summary>
        /// Only three window names map to config entries. donoricons and showenemygear return null
        /// here because they are read through UiPreferences. Matching ignores case.
        /// </summary>
        private static ConfigEntry<bool> WindowSetting(string name)
        {
            if (string.Equals(name, OneCollectionSetting, StringComparison.OrdinalIgnoreCase)) return Plugin.OneCollection;
            if (string.Equals(name, DonorParticlesSetting, StringComparison.OrdinalIgnoreCase)) return Plugin.DonorParticles;
            if (string.Equals(name, ShowLockedSetting, StringComparison.OrdinalIgnoreCase)) return Plugin.ShowLocked;
            return null;
        }

        /// <summary>
        /// The order in which a bare "jallafen window" lists the settings.
        /// </summary>
        private static readonly string[] WindowSettings =
        {
            OneCollectionSetting,
            DonorParticlesSetting,
            DonorIconsSetting,
            ShowLockedSetting,
            ShowEnemyGearSetting
        };
        private const string OneCollectionSetting = "onecollection";
        private const string DonorParticlesSetting = "donorparticles";
        private const string DonorIconsSetting = "donoricons";
        private const string ShowLockedSetting = "showlocked";
        private const string ShowEnemyGearSetting = "showenemygear";
        /// <summary>
        /// Used only in the usage text, so it needs updating by hand whenever a setting is added.
        /// </summary>
        private const string WindowChoices = "onecollection|donorparticles|donoricons|showlocked|showenemygear";

        private static void Window(Terminal.ConsoleEventArgs args)
        {
            // Checks the two config entries before anything is listed or changed.
            if (Plugin.OneCollection == null || Plugin.DonorParticles == null)
            {
                args.Context.AddString("Settings are unavailable. See BepInEx/LogOutput.log.");
                return;
            }
            // With no setting named, every window setting is shown.
            if (args.Length == 2)
            {
                foreach (string name in WindowSettings) Show(args, name);
                return;
            }
            string settingName = args[2].ToLowerInvariant();
            // A name counts as known if it is one of the names backed by UiPreferences or if
            // WindowSetting finds a config entry for it.
            bool preferenceSetting = settingName == DonorIconsSetting || settingName == ShowLockedSetting || settingName == ShowEnemyGearSetting;
            bool known = preferenceSetting || WindowSetting(settingName) != null;
            // on is true only for exactly four words with "on" last. A fourth word that is neither
            // on nor off, more than four words, or an unknown name gets usage.
            bool on = args.Length == 4 && string.Equals(args[3], "on", StringComparison.OrdinalIgnoreCase);
            if (!known || args.Length > 4 || (args.Length == 4 && !on
                && !string.Equals(args[3], "off", StringComparison.OrdinalIgnoreCase)))
            {
                args.Context.AddString("Usage: jallafen window [" + WindowChoices + "] [on|off]");
                return;
            }
            if (args.Length == 4)
            {
                // A name with a config entry is set directly. The other names go through
                // UiPreferences setters, which return false when the preference could not be
                // saved.
                if (WindowSetting(settingName) != null) WindowSetting(settingName).Value = on;
                else if (!(settingName == DonorIconsSetting ? UiPreferences.SetDonorIcons(on) : UiPreferences.SetShowEnemyGear(on)))
                {
                    // The label names the preference that failed, and the user is sent to the log
                    // for details.
                    args.Context.AddString("Could not save the " + (settingName == DonorIconsSetting ? "Use donor icons" : settingName == ShowLockedSetting ? "Show locked" : "Show Enemy Gear") + " preference. See BepInEx/LogOutput.log.");
                }
                else if (settingName == DonorIconsSetting) IllusionWindow.Refresh();
                else CollectionWindow.Refresh();
            }
            // Shows the current state, both after a change and when only a name was given.
            Show(args, settingName);
        }

        private static void Show(Terminal.ConsoleEventArgs args, string name)
        {
            // Looked up first even though the two preference names below do not use it.
            ConfigEntry<bool> setting = WindowSetting(name);
            // Show Enemy Gear and donor icons are read from UiPreferences rather than config,
            // hence the "saved on this computer" wording.
            if (name == ShowEnemyGearSetting)
            {
                args.Context.AddString(name + " (Show Enemy Gear in the archives, saved on this computer): "
                    + (UiPreferences.ShowEnemyGear ? "on" : "off"));
                return;
            }
            if (name == DonorIconsSetting)
            {
                args.Context.AddString(name + " (Use donor icons in your inventory and hotbar, saved on this computer): "
                    + (UiPreferences.UseDonorIcons ? "on" : "off"));
                return;
            }
            // Config-backed names print with their config key. A name with no entry prints
            // nothing.
            if (setting != null)
            {
                args.Context.AddString(name + " (" + setting.Definition.Key + "): "
                    + (setting.Value ? "on" : "off"));
            }
        }

        /// <summary>
        /// The switch is case-sensitive, so callers lowercase the name first. Unknown names give
        /// null.
        /// </summary>
        private static ConfigEntryBase AppearanceSetting(string name)
        {
            switch (name)
            {
                case "namecolor": return Plugin.NameColor;
                case "indicator": return Plugin.Indicator;
                case "seeothers": return Plugin.SeeOthers;
                case "allowunknown": return Plugin.AllowUnknownTypes;
                case "realnames": return Plugin.ShowRealNames;
                case "projectiles": return Plugin.MonsterProjectiles;
                case "particles": return Plugin.ParticleAdjustments;
                case "fade": return Plugin.ParticleFade;
                case "inertia": return Plugin.ParticleInertia;
                case "attackfade": return Plugin.AttackFade;
                case "attackinertia": return Plugin.AttackInertia;
                default: return null;
            }
        }

        private static void AppearanceSettings(Terminal.ConsoleEventArgs args)
        {
            // All eleven entries must be bound, because ShowAppearance reads whichever one it is
            // given without a null check.
            if (Plugin.NameColor == null || Plugin.Indicator == null
                || Plugin.SeeOthers == null || Plugin.AllowUnknownTypes == null
                || Plugin.ShowRealNames == null || Plugin.MonsterProjectiles == null
                || Plugin.ParticleAdjustments == null
                || Plugin.ParticleFade == null || Plugin.ParticleInertia == null
                || Plugin.AttackFade == null || Plugin.AttackInertia == null)
            {
                args.Context.AddString("Settings are unavailable. See BepInEx/LogOutput.log.");
                return;
            }
            if (args.Length == 2)
            {
                // Lists every setting in AppearanceNames order.
                foreach (string name in AppearanceNames)
                {
                    ShowAppearance(args, name);
                }
                return;
            }
            string settingName = args[2].ToLowerInvariant();
            ConfigEntryBase setting = AppearanceSetting(settingName);
            // An unknown name or more than four words gets usage.
            if (setting == null || args.Length > 4)
            {
                args.Context.AddString("Usage: jallafen appearance "
                    + "[" + AppearanceChoices + "] [value]");
                return;
            }
            if (args.Length == 4)
            {
                // ParseChoice gives null for a value that does not fit the setting's type or
                // range. The user then sees that setting's own choices.
                object value = ParseChoice(setting, args[3]);
                if (value == null)
                {
                    args.Context.AddString("Usage: jallafen appearance " + settingName + " [" + Choices(setting) + "]");
                    return;
                }
                setting.BoxedValue = value;
            }
            // Shows the result both after setting and when only the name was given.
            ShowAppearance(args, settingName);
        }

        /// <summary>
        /// Must list only names AppearanceSetting knows, because ShowAppearance would dereference a
        /// null entry for any other name.
        /// </summary>
        private static readonly string[] AppearanceNames =
        {
            "namecolor", "indicator", "seeothers", "allowunknown",
            "realnames", "projectiles",
            "particles", "fade", "inertia", "attackfade", "attackinertia"
        };

        /// <summary>
        /// bool prints "on" or "off", int prints its invariant digits plus "%" (75 prints "75%"),
        /// and anything else prints its lowercased ToString, which suits the enum settings.
        /// </summary>
        private static void ShowAppearance(Terminal.ConsoleEventArgs args, string name)
        {
            ConfigEntryBase setting = AppearanceSetting(name);
            string value = setting.BoxedValue is bool ? ((bool)setting.BoxedValue ? "on" : "off")
                : setting.BoxedValue is int ? ((int)setting.BoxedValue).ToString(CultureInfo.InvariantCulture) + "%"
                : setting.BoxedValue.ToString().ToLowerInvariant();
            args.Context.AddString(name + " (" + setting.Definition.Key + "): " + value
                + "  [" + Choices(setting) + "]");
        }

        private const string AppearanceChoices = "namecolor|indicator|seeothers|allowunknown|realnames|projectiles|particles|fade|inertia|attackfade|attackinertia";

        /// <summary>
        /// bool offers "on|off". An int with an AcceptableValueRange offers its bounds, so a range
        /// of 0 to 100 prints "0 to 100". Any other type must be an enum, because Enum.GetNames
        /// throws ArgumentException for a non-enum type.
        /// </summary>
        private static string Choices(ConfigEntryBase entry)
        {
            Type type = entry.SettingType;
            if (type == typeof(bool)) return "on|off";
            AcceptableValueRange<int> range = entry.Description?.AcceptableValues as AcceptableValueRange<int>;
            if (range != null)
            {
                return range.MinValue.ToString(CultureInfo.InvariantCulture)
                    + " to " + range.MaxValue.ToString(CultureInfo.InvariantCulture);
            }
            return string.Join("|", Enum.GetNames(type)).ToLowerInvariant();
        }

        /// <summary>
        /// Returns the boxed value to store, or null when the text does not fit the entry's type.
        /// </summary>
        private static object ParseChoice(ConfigEntryBase entry, string text)
        {
            Type type = entry.SettingType;
            if (type == typeof(int))
            {
                int value;
                // One trailing "%" is dropped, so "40%" and "40" both give 40.
                // NumberStyles.Integer also accepts a sign and surrounding whitespace.
                if (!int.TryParse(text.EndsWith("%", StringComparison.Ordinal) ? text.Substring(0, text.Length - 1) : text,
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) return null;
                // A value outside the entry's acceptable values, such as 150 for a 0 to 100 range,
                // is rejected here instead of being handed to the setting.
                if (entry.Description?.AcceptableValues != null && !entry.Description.AcceptableValues.IsValid(value)) return null;
                return value;
            }
            if (type == typeof(bool))
            {
                // Only "on" and "off" count, ignoring case; "true" or "1" give null.
                if (string.Equals(text, "on", StringComparison.OrdinalIgnoreCase)) return true;
                return string.Equals(text, "off", StringComparison.OrdinalIgnoreCase) ? (object)false : null;
            }
            // Enum names match ignoring case, so "Red" and "red" find the same value. Numeric text
            // does not match because it is compared against names.
            foreach (object value in Enum.GetValues(type))
            {
                if (string.Equals(value.ToString(), text, StringComparison.OrdinalIgnoreCase)) return value;
            }
            return null;
        }

        private static void Controls(Terminal.ConsoleEventArgs args)
        {
            // All four key and button entries must be bound, because both actions read both
            // entries.
            if (Plugin.OpenKey == null || Plugin.RemoveKey == null
                || Plugin.OpenButton == null || Plugin.RemoveButton == null)
            {
                args.Context.AddString("Settings are unavailable. See BepInEx/LogOutput.log.");
                return;
            }
            if (args.Length == 2)
            {
                ShowControl(args, "open");
                ShowControl(args, "remove");
                return;
            }
            // Words after the action decide the path: "key" and at least one more word choose a
            // keyboard shortcut, and one other word chooses a controller button.
            string action = args[2].ToLowerInvariant();
            ControllerButton button = ControllerButton.None;
            bool actionKnown = action == "open" || action == "remove";
            if (actionKnown && args.Length >= 5 && string.Equals(args[3], "key", StringComparison.OrdinalIgnoreCase))
            {
                List<string> words = new List<string>();
                // Every word after "key" is joined again, so "open key LeftShift + a" becomes
                // "LeftShift + a" before parsing.
                for (int index = 4; index < args.Length; ++index) words.Add(args[index]);
                KeyboardShortcut shortcut;
                if (!TryParseShortcut(string.Join(" ", words.ToArray()), out shortcut))
                {
                    args.Context.AddString("Usage: jallafen controls [open|remove] [none|back|rightstick|leftstick|start | key <key> [+ <modifier>] | key none]");
                    return;
                }
                ConfigEntry<KeyboardShortcut> own = action == "open" ? Plugin.OpenKey : Plugin.RemoveKey;
                ConfigEntry<KeyboardShortcut> other = action == "open" ? Plugin.RemoveKey : Plugin.OpenKey;
                // The clash check compares with the other action's key only when a real main key
                // was chosen, so both actions can be unbound with "key none".
                if (shortcut.MainKey != KeyCode.None && shortcut.Equals(other.Value))
                {
                    args.Context.AddString(shortcut + " is already the " + (action == "open" ? "remove" : "open") + " key.");
                    return;
                }
                own.Value = shortcut;
                ShowControl(args, action);
                return;
            }
            // Reached for the button form. An unknown action, more than four words, or a word
            // ControllerInput cannot parse gets usage.
            if (!actionKnown || args.Length > 4 || (args.Length == 4 && !ControllerInput.TryParse(args[3], out button)))
            {
                args.Context.AddString("Usage: jallafen controls [open|remove] [none|back|rightstick|leftstick|start | key <key> [+ <modifier>] | key none]");
                return;
            }
            if (args.Length == 4)
            {
                ConfigEntry<ControllerButton> own = action == "open" ? Plugin.OpenButton : Plugin.RemoveButton;
                ConfigEntry<ControllerButton> other = action == "open" ? Plugin.RemoveButton : Plugin.OpenButton;
                // ControllerInput decides what counts as a clash with the other action's button.
                // On a clash nothing is saved.
                if (ControllerInput.Conflicts(button, other.Value))
                {
                    args.Context.AddString(args[3].ToLowerInvariant() + " is already the "
                        + (action == "open" ? "remove" : "open") + " button.");
                    return;
                }
                own.Value = button;
            }
            // Shows the action's binding after a change, or when only the action was given.
            ShowControl(args, action);
        }

        // A shortcut is a key optionally with modifiers ("a", "a+x", "LeftShift+a"), or "none"
        // for unbound.
        private static bool TryParseShortcut(string text, out KeyboardShortcut shortcut)
        {
            // Starts as Empty, so every false return leaves an unbound shortcut in the out value.
            shortcut = KeyboardShortcut.Empty;
            // Spaces and the separators "+ , ; |" all split words, and empty pieces are dropped,
            // so "LeftShift + a" gives two words.
            string[] words = text.Split(new char[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries);
            // "none" alone means unbound and returns the Empty shortcut.
            if (words.Length == 1 && string.Equals(words[0], "none", StringComparison.OrdinalIgnoreCase)) return true;
            // One main key plus at most three modifiers is accepted.
            if (words.Length == 0 || words.Length > 4) return false;
            List<KeyCode> keys = new List<KeyCode>();
            foreach (string word in words)
            {
                // Only key names that start with a letter.
                KeyCode key;
                // Enum.TryParse also accepts numeric text, which the letter test rules out.
                // Duplicate keys and KeyCode.None are rejected as well.
                if (!char.IsLetter(word[0]) || !Enum.TryParse(word, true, out key)
                    || key == KeyCode.None || keys.Contains(key)) return false;
                keys.Add(key);
            }
            // The main key goes first; put it there whatever order the words came in.
            int main = keys.FindIndex(key => Array.IndexOf(Modifiers, key) < 0);
            if (main > 0)
            {
                KeyCode moved = keys[main];
                keys.RemoveAt(main);
                keys.Insert(0, moved);
            }
            // The remaining keys become the shortcut's modifiers, in the order they were typed.
            shortcut = new KeyboardShortcut(keys[0], keys.GetRange(1, keys.Count - 1).ToArray());
            return true;
        }

        /// <summary>
        /// The keys that count as modifiers when choosing the main key.
        /// </summary>
        private static readonly KeyCode[] Modifiers = { KeyCode.LeftShift, KeyCode.RightShift,
            KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftAlt, KeyCode.RightAlt,
            KeyCode.AltGr, KeyCode.LeftCommand, KeyCode.RightCommand };

        private const string ButtonChoices = "none|back|rightstick|leftstick|start";

        /// <summary>
        /// Printed by Name whenever its words do not parse.
        /// </summary>
        private const string NameUsage = "jallafen name [right|left] [set <text>|own|look]";

        private static void ShowControl(Terminal.ConsoleEventArgs args, string action)
        {
            bool open = action == "open";
            // The key prints through KeyboardShortcut's ToString and the controller button prints
            // lowercased.
            args.Context.AddString(action + ": key "
                + (open ? Plugin.OpenKey : Plugin.RemoveKey).Value
                + ", controller " + (open ? Plugin.OpenButton : Plugin.RemoveButton).Value.ToString().ToLowerInvariant());
        }

        // jallafen name [right|left] [set <text> | own | look]: show or change an item's
        // name. Targets the illusion window's item if it is open (or the last one it showed),
        // else the item in your right hand (or left with "left"). Shows the current name when
        // no option is given.
        private static void Name(Terminal.ConsoleEventArgs args)
        {
            // Word skips empty words, so a doubled space still finds the intended word.
            Player player = Player.m_localPlayer;
            if (!player)
            {
                args.Context.AddString("Load a world first.");
                return;
            }
            // The first non-empty word after "name" may be "right" or "left". If it is, the option
            // is the next non-empty word after it.
            int at = Word(args, 2);
            string token = at < args.Length ? args[at].ToLowerInvariant() : "";
            bool right = token == "right";
            bool left = token == "left";
            if (right || left) at = Word(args, at + 1);
            string option = at < args.Length ? args[at].ToLowerInvariant() : "";
            string text = null;
            // No option or "own" gives Own, and "look" gives Look. The mode only matters when an
            // option was given, because a bare command just shows the name.
            NameChoice mode = option == "look" ? NameChoice.Look : NameChoice.Own;
            if (option == "set")
            {
                mode = NameChoice.Text;
                // With "set", every word after it becomes the new name, joined by single spaces,
                // so "name left set My Axe" gives "My Axe".
                text = string.Join(" ", args.Args, at + 1, args.Length - at - 1);
            }
            // Usage is shown for an unknown option, for "set" with blank text, and for extra words
            // after any option other than "set".
            if ((option.Length != 0 && option != "own" && option != "look"
                && (option != "set" || text.Trim().Length == 0)) || (option != "set" && Word(args, at + 1) < args.Length))
            {
                args.Context.AddString("Usage: " + NameUsage);
                return;
            }
            ItemDrop.ItemData target;
            string subject;
            if (right || left)
            {
                subject = right ? "right hand" : "left hand";
                ItemDrop.ItemData hand;
                // Reading the hand item is guarded so a failure there is logged once and reported,
                // not thrown to the console.
                try { hand = HandItem(player, right); }
                catch (Exception ex)
                {
                    Plugin.WarnOnce("Console hand item", ex);
                    args.Context.AddString("The item in your hand can’t be found. See BepInEx/LogOutput.log.");
                    return;
                }
                if (hand == null) { args.Context.AddString("Nothing in your " + subject + "."); return; }
                target = hand;
            }
            else
            {
                // The open window's item, else the last one it showed.
                target = IllusionWindow.IsOpen ? IllusionWindow.Target : null;
                subject = "window item";
                if (target == null) { target = IllusionWindow.LastTarget; subject = "last window item"; }
                if (!Illusions.Owns(target))
                {
                    args.Context.AddString("Open the illusion window on an item in your inventory first, or name what you hold: jallafen name right.");
                    return;
                }
            }
            // The header names the item by its real name, not its shown name, and says where it
            // was taken from.
            string header = ItemNames.RealName(target) + " (" + subject + "): ";
            if (option.Length == 0) { args.Context.AddString(header + Called(target)); return; }
            string changed;
            // ItemNames.Set applies the mode and text and passes back the message to show. With no
            // option the current name is shown instead and nothing changes.
            ItemNames.Set(target, mode, text, out changed, false);
            args.Context.AddString(header + changed);
        }

        // The item in your right or left hand, or null when there is none.
        private static ItemDrop.ItemData HandItem(Player player, bool right)
        {
            return right ? player.RightItem : player.LeftItem;
        }

        // How an item's name currently reads.
        private static string Called(ItemDrop.ItemData item)
        {
            string text;
            bool corrupt;
            // An unreadable saved name is checked first and reads as the item's own name.
            NameChoice choice = ItemNames.Choice(item, out text, out corrupt);
            if (corrupt) return "its own name (its saved name can’t be read; a new name replaces it)";
            if (choice == NameChoice.Text) return "called " + text + " (your text)";
            // Any choice other than Text or Look reads as the item's own name.
            if (choice != NameChoice.Look) return "its own name";
            string look = ItemNames.LookName(item);
            // For Look, a null look name means the item wears no other item's look, so its own
            // name still shows.
            return look == null ? "its look’s name, but it wears no other item’s look, so its own name shows"
                : "its look’s name (" + look + ")";
        }

        // The index of the first non-empty word at or after index.
        private static int Word(Terminal.ConsoleEventArgs args, int index)
        {
            while (index < args.Length && args[index].Length == 0) ++index;
            // Returns args.Length or more when only empty words are left.
            return index;
        }

        // jallafen undo: does what the window's Undo button does.
        private static void Undo(Terminal.ConsoleEventArgs args)
        {
            // Any non-empty word after "undo" gets usage.
            if (Word(args, 2) < args.Length)
            {
                args.Context.AddString("Usage: jallafen undo");
                return;
            }
            if (!Player.m_localPlayer)
            {
                args.Context.AddString("Load a world first.");
                return;
            }
            string message;
            // The undo itself and its message both come from CosmeticChanges.
            CosmeticChanges.Undo(out message, false);
            args.Context.AddString(message);
        }

        // jallafen unlock <prefab|all>: add an item's looks (every style and size) to the
        // collection, or everything you can dress up as. lock <prefab|cheated> takes back what
        // unlock added; looks you collected yourself stay. Both require devcommands.
        private static void Unlock(Terminal.ConsoleEventArgs args, bool unlock)
        {
            string action = unlock ? "unlock" : "lock";
            // Exactly one argument, the prefab or the keyword, is required.
            if (args.Length != 3)
            {
                args.Context.AddString("Usage: jallafen " + action
                    + (unlock ? " <prefab|all>" : " <prefab|cheated>") + "  (needs devcommands)");
                return;
            }
            Player player = Player.m_localPlayer;
            if (!player || !ObjectDB.instance)
            {
                args.Context.AddString("Load a world first.");
                return;
            }
            // Dev commands must be on before anything is read or changed.
            if (args.Context == null || !args.Context.IsCheatsEnabled())
            {
                args.Context?.AddString("jallafen " + action + " needs dev commands: enter devcommands first, in a world you host.");
                return;
            }
            // "all" means everything for both unlock and lock, and "cheated" means everything for
            // lock only. For unlock, "cheated" is looked up as an item name.
            bool everything = string.Equals(args[2], "all", StringComparison.OrdinalIgnoreCase)
                || (!unlock && string.Equals(args[2], "cheated", StringComparison.OrdinalIgnoreCase));
            if (unlock) Grant(args, player, everything);
            else Revoke(args, player, everything);
        }

        private static void Grant(Terminal.ConsoleEventArgs args, Player player, bool everything)
        {
            // The looks to grant are collected first and then handed to AppearanceCollection.Grant
            // in one call.
            List<CollectedAppearance> looks = new List<CollectedAppearance>();
            GameObject item = null;
            int items = 0;
            if (everything)
            {
                HashSet<string> prefabs = new HashSet<string>(StringComparer.Ordinal);
                foreach (GameObject prefab in ObjectDB.instance.m_items)
                {
                    // Null or destroyed entries are skipped, and the ordinal set keeps each prefab
                    // name once, so a name that appears twice in ObjectDB is granted and counted
                    // once.
                    if (!prefab || !prefabs.Add(prefab.name)) continue;
                    List<CollectedAppearance> granted = LookGrants.Looks(prefab);
                    if (granted.Count > 0)
                    {
                        // Only items that give at least one look count toward the item total in
                        // the reply.
                        ++items;
                        looks.AddRange(granted);
                    }
                }
            }
            else
            {
                item = FindItem(args[2]);
                if (!item)
                {
                    args.Context.AddString("No item named " + args[2] + ". Use the prefab name, for example SwordIron.");
                    return;
                }
                looks = LookGrants.Looks(item);
                if (looks.Count == 0)
                {
                    // An empty look list means the item cannot be a look. InvalidLooks gives the
                    // reason when it has one.
                    string reason = InvalidLooks.Reason(item);
                    args.Context.AddString(Label(item.name) + (reason != null
                        ? " is left out of illusions (" + reason.ToLowerInvariant() + ")."
                        : " can't be used as a look."));
                    return;
                }
            }
            List<CollectedAppearance> added;
            int dropped;
            // Grant reports what it actually added and how many looks did not fit. A false return
            // means the saved appearances could not be read and nothing was changed.
            if (!AppearanceCollection.Grant(player, looks, out added, out dropped))
            {
                args.Context.AddString("Saved appearances could not be read, so nothing was changed. See BepInEx/LogOutput.log.");
                return;
            }
            // Looks neither added nor dropped were already held. For example, 10 looks with 6
            // added and 1 dropped leave 3 the player already had.
            int existing = looks.Count - added.Count - dropped;
            if (everything)
            {
                args.Context.AddString("Unlocked " + added.Count + " looks from " + items + " items"
                    + (existing > 0 ? " (" + existing + " were already yours)" : "") + "."
                    + (added.Count > 0 ? " They are marked ! in the archives until you collect them yourself." : ""));
            }
            else if (added.Count == 0 && dropped == 0)
            {
                args.Context.AddString(Label(item.name) + " is already in your collection.");
            }
            else
            {
                args.Context.AddString("Unlocked " + added.Count + (added.Count == 1 ? " look" : " looks")
                    + " of " + Label(item.name) + ". Marked ! in the archives until you collect it yourself.");
            }
            // Dropped looks are reported separately, with the list's maximum size and the command
            // that empties it.
            if (dropped > 0)
            {
                args.Context.AddString(dropped + " looks did not fit: the unlock list is full ("
                    + AppearanceJournal.MaxEntries + " looks). jallafen lock cheated clears it.");
            }
        }

        private static void Revoke(Terminal.ConsoleEventArgs args, Player player, bool everything)
        {
            // A null prefab tells AppearanceCollection.Revoke to remove every look unlock added.
            string prefab = null;
            if (!everything)
            {
                // The item's prefab name (exact casing); fall back to what the player typed so
                // looks unlocked for a since-renamed or removed item can still be taken back.
                GameObject item = FindItem(args[2]);
                // An item in ObjectDB supplies its exact prefab name.
                prefab = item ? item.name : null;
                if (prefab == null)
                {
                    // Otherwise the first granted prefab name that matches ignoring case supplies
                    // the stored casing.
                    foreach (string granted in AppearanceCollection.GrantedPrefabs(player))
                    {
                        if (string.Equals(granted, args[2], StringComparison.OrdinalIgnoreCase)) { prefab = granted; break; }
                    }
                }
                // If neither matched, the typed text is used as given.
                prefab = prefab ?? args[2];
            }
            int forgotten;
            int unremembered;
            // Revoke passes back how many granted looks it removed and how many of those could not
            // be recorded. A false return means nothing was changed.
            if (!AppearanceCollection.Revoke(player, prefab, out forgotten, out unremembered))
            {
                args.Context.AddString("The looks added or taken away by jallafen unlock and lock could not be read, so nothing was changed. See BepInEx/LogOutput.log.");
                return;
            }
            // Zero removed gets a message worded for everything or for the one prefab.
            if (forgotten == 0)
            {
                args.Context.AddString(everything
                    ? "Nothing to lock: jallafen unlock has not added any looks."
                    : "Nothing to lock: jallafen unlock did not add " + Label(prefab) + ".");
                return;
            }
            args.Context.AddString("Locked " + forgotten + (forgotten == 1 ? " look" : " looks")
                + " added by jallafen unlock" + (everything ? "" : " for " + Label(prefab))
                + ". Looks you collected yourself stay. Gear wearing one of these looks keeps it, but it won't be added to your collection.");
            // Looks that could not be recorded because the list is full can return to the
            // collection through gear that wears them.
            if (unremembered > 0)
            {
                args.Context.AddString(unremembered + " of them could not be remembered (the list is full at "
                    + AppearanceJournal.MaxEntries + " looks): gear wearing those can add them back to your collection.");
            }
        }

        // An exact prefab name, else a case-insensitive match over all items.
        private static GameObject FindItem(string name)
        {
            // The exact-name lookup comes first. Only when it finds nothing are all items scanned
            // ignoring case, and the first match in ObjectDB order wins.
            GameObject exact = ObjectDB.instance.GetItemPrefab(name);
            if (exact) return exact;
            foreach (GameObject prefab in ObjectDB.instance.m_items)
            {
                if (prefab && string.Equals(prefab.name, name, StringComparison.OrdinalIgnoreCase)) return prefab;
            }
            return null;
        }

        // "Name (Prefab)" when the prefab has a readable name, otherwise just the prefab.
        private static string Label(string prefab)
        {
            // Uses the same name the collection lists. For "SwordIron" with a readable name this
            // gives "<name> (SwordIron)", and it falls back to the bare prefab when the name is
            // empty or equals the prefab.
            string name = AppearanceCollection.Name(new CollectedAppearance(prefab, 0, 1));
            return string.IsNullOrEmpty(name) || name == prefab ? prefab : name + " (" + prefab + ")";
        }

        /// <summary>
        /// Removes the table entry only when it is the instance Register made, and clears the field
        /// in every case. It leaves the table untouched when Register never ran or threw.
        /// </summary>
        internal static void Unregister()
        {
            // The same reflected lookup as Register; a missing table just skips the removal.
            Dictionary<string, Terminal.ConsoleCommand> commands = Commands?.GetValue(null)
                as Dictionary<string, Terminal.ConsoleCommand>;
            Terminal.ConsoleCommand registered;
            if (command != null && commands != null
                && commands.TryGetValue("jallafen", out registered) && registered == command)
            {
                commands.Remove("jallafen");
            }
            command = null;
        }
    }
}
