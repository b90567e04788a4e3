/*
 * Exercises the plugin's settings through the jallafen console command, the .cfg file it writes
 * and the log. Each change must land in both the file and the running game, and refused input must
 * leave the file exactly as it was. Older files are migrated on start. Game.Start can be given a
 * file's text, which is how the migration tests feed in files without the version stamp or with
 * retired keys. Replies are read from Naming.Said, and the log from BepInEx's LogOutput.log.
 */
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using UnityEngine;
using Xunit;

namespace JallaFen.Tests
{
    // The settings, in the .cfg file and through the jallafen console command.
    public class SettingsTests
    {
        /// <summary>
        /// Read afresh on each use, so every assert sees all that has been logged up to that
        /// moment.
        /// </summary>
        private static string Log => File.ReadAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"));

        [Fact]
        public void TheConsoleChangesTheOpenKeyInTheFileAndInTheGame()
        {
            Game.Start();
            Game.Enter("jallafen controls open key Y");
            Assert.Equal("open: key Y, controller back", Naming.Said);
            // The trailing newline pins the whole value, so a longer binding such as "Y +
            // LeftShift" would not match.
            Assert.Contains("Open illusion window = Y\n", File.ReadAllText(Game.ConfigFile));

            Game.Enter("jallafen window onecollection off");
            Assert.Equal("onecollection (One collection at a time): off", Naming.Said);
            Assert.Contains("One collection at a time = false\n", File.ReadAllText(Game.ConfigFile));

            // T no longer opens the window once Y has replaced it as the open key.
            Game.Enter("hover 0 0", "press T");
            Assert.False(IllusionWindow.IsOpen);
            Game.Enter("press Y");
            Assert.True(IllusionWindow.IsOpen);
        }

        // A bad word or value prints the usage (or the clash) and leaves the file as it was.
        [Theory]
        [InlineData("jallafen appearance fade 150", "Usage: jallafen appearance fade [0 to 100]")]
        [InlineData("jallafen appearance indicator sometimes", "Usage: jallafen appearance indicator [namecolor|marker|both]")]
        [InlineData("jallafen window onecollection maybe", "Usage: jallafen window [onecollection|donorparticles|donoricons|showlocked|showenemygear] [on|off]")]
        [InlineData("jallafen controls open key 7", "Usage: jallafen controls [open|remove] [none|back|rightstick|leftstick|start | key <key> [+ <modifier>] | key none]")]
        [InlineData("jallafen controls remove key T", "T is already the open key.")]
        [InlineData("jallafen controls remove back", "back is already the open button.")]
        [InlineData("jallafen debug loud", "Usage: jallafen debug [on|off|dump]")]
        [InlineData("jallafen undo now", "Usage: jallafen undo")]
        public void ABadValueIsRefusedAndChangesNothing(string line, string reply)
        {
            Game.Start();
            // The whole file is compared after the command, so a refused line may not alter any
            // setting in it.
            string before = File.ReadAllText(Game.ConfigFile);
            Game.Enter(line);
            // The two remove rows clash with the open bindings the first test shows, key T and
            // controller back, so they get the clash line rather than the usage.
            Assert.Equal(reply, Naming.Said);
            Assert.Equal(before, File.ReadAllText(Game.ConfigFile));
        }

        [Fact]
        public void AKeySharedByOpenAndRemoveGoesToTheOneWithMoreModifiers()
        {
            Player player = Naming.Start();
            ItemDrop.ItemData sword = Naming.Dress(player);
            // Y alone opens the window and Y with LeftShift removes; when both match, the binding
            // with more modifiers wins.
            Game.Enter("press T", "jallafen controls open key Y", "jallafen controls remove key Y + LeftShift");
            Host.Press(KeyCode.LeftShift);
            Host.Press(KeyCode.Y);
            Host.Step();
            Assert.False(IllusionWindow.IsOpen);
            // The shifted press cleared the sword's look instead of opening the window.
            Assert.Equal("", Illusions.Raw(sword));
            Game.Enter("press Y");
            Assert.True(IllusionWindow.IsOpen);
        }

        [Fact]
        public void AFileFromBeforeTheVersionStampTakesValheimsOwnForLaterFeatures()
        {
            // This file has no Config version line, so it counts as written before the stamp.
            Game.Start("[Appearance]\nBetter particles = true\nBetter particles speed = 3\nIllusion name color = Gold\n"
                + "Particle fade with speed = 30\nParticle inertia = 70\n\n[Illusion window]\nTrophy fitting = true\n");
            string file = File.ReadAllText(Game.ConfigFile);
            Assert.DoesNotContain("Better particles", file);
            Assert.DoesNotContain("Particle fade with speed", file);
            Assert.Contains("Particle fade outside attacks = 30\n", file);
            Assert.Contains("Particle inertia outside attacks = 70\n", file);
            // The leading newline keeps "Vanilla trophy fitting" and "Modded trophy fitting" from
            // matching the retired key.
            Assert.DoesNotContain("\nTrophy fitting = ", file);
            Assert.Contains("Config version = 1.0.1\n", file);
            Assert.Contains("Illusion name color = Gold\n", file);
            // Features the old file never had take Valheim's own behaviour rather than the
            // plugin's defaults. Vanilla trophy fitting is on, and one collection, the open
            // button, monster projectiles and particle adjustments are off.
            Assert.True(Plugin.VanillaTrophyFitting.Value);
            Assert.False(Plugin.OneCollection.Value);
            Assert.Equal(ControllerButton.None, Plugin.OpenButton.Value);
            Assert.False(Plugin.MonsterProjectiles.Value);
            Assert.False(Plugin.ParticleAdjustments.Value);
        }

        [Fact]
        public void ARetiredParticleValueIsCarriedOverOnlyWhenChosen()
        {
            Game.Start("[General]\nConfig version = 1.0.0\n\n[Appearance]\nParticle fade with speed = 30\nParticle inertia = 70\n"
                + "Particle inertia outside attacks = 20\n");
            // The retired fade of 30 is carried into the new key. For inertia, the new key's 20
            // wins over the retired 70. A stamped file keeps OneCollection on, unlike the
            // unstamped file above.
            Assert.Equal(30, Plugin.ParticleFade.Value);
            Assert.Equal(20, Plugin.ParticleInertia.Value);
            Assert.True(Plugin.OneCollection.Value);
            Assert.DoesNotContain("Particle fade with speed", File.ReadAllText(Game.ConfigFile));

            Game.Start("[General]\nConfig version = 1.0.0\n\n[Appearance]\nParticle fade with speed = 50\n");
            // A retired fade of 50 is not carried over: the setting reads 75 instead.
            Assert.Equal(75, Plugin.ParticleFade.Value);
        }

        [Fact]
        public void TheReportNamesTheFilteredItemsAndNeedsAWorld()
        {
            Game.Start();
            Game.Enter("jallafen report sword");
            // The reply is "JallaFen report: " followed by the report's full path.
            string path = Naming.Said.Substring("JallaFen report: ".Length);
            Assert.Equal(Path.Combine(Paths.ConfigPath, "JallaFen", "diagnostics"), Path.GetDirectoryName(path));
            string[] rows = File.ReadAllLines(path);
            // Each row starts with a prefab name and a tab; the "sword" filter keeps both swords
            // and leaves out the axe.
            Assert.Contains(rows, row => row.StartsWith("SwordIron\t"));
            Assert.Contains(rows, row => row.StartsWith("SwordBronze\t"));
            Assert.DoesNotContain(rows, row => row.StartsWith("AxeBronze\t"));

            Object.Destroy(ObjectDB.instance.gameObject);
            Object.Destroy(Player.m_localPlayer.gameObject);
            // Unity's Destroy takes effect at the end of the frame, so a step is needed before the
            // world counts as gone.
            Host.Step();
            foreach (string line in new[] { "jallafen report", "jallafen name", "jallafen undo" })
            {
                Game.Enter(line);
                Assert.Equal("Load a world first.", Naming.Said);
            }
        }

        [Fact]
        public void DebugLoggingWritesSettingsTheDumpAndTimingsToTheLog()
        {
            Game.Start();
            Game.Enter("jallafen debug on", "jallafen appearance namecolor blue", "jallafen debug dump");
            // The change is logged as a settings line, and the dump repeats the same value with a
            // "setting" prefix.
            Assert.Contains("[debug settings] Appearance / Illusion name color = Blue", Log);
            Assert.Contains("[debug dump] setting Appearance / Illusion name color = Blue", Log);
            // The timing line is expected only after more than a second has passed, at the next
            // entry.
            Thread.Sleep(1100);
            Game.Enter("");
            Assert.Contains("[debug timing] last ", Log);

            // At most 40 lines a second; the rest are counted.
            Plugin.Instance.Config.SaveOnConfigSet = false;
            for (int percent = 0; percent <= 100; percent++) Plugin.ParticleFade.Value = percent;
            Plugin.Instance.Config.SaveOnConfigSet = true;
            Thread.Sleep(1100);
            Plugin.ParticleFade.Value = 50;
            // A burst of 101 changes cannot all be logged at 40 lines a second, so the count stays
            // in range and the note of left-out lines appears.
            Assert.InRange(Log.Split('\n').Count(line => line.Contains("[debug settings] Appearance / Particle fade outside")), 2, 82);
            Assert.Contains(" more lines in the last second were left out", Log);

            Game.Enter("jallafen debug off", "jallafen appearance namecolor red");
            // With debug off, a settings change is no longer written to the log.
            Assert.DoesNotContain("Illusion name color = Red", Log);
        }

        [Fact]
        public void AVisualSettingOrALanguageChangeReadsTheDefinitionsAgain()
        {
            Game.Start();
            int revision = Plugin.VisualRevision;
            Game.Enter("jallafen appearance namecolor gold");
            // A name color change leaves the revision alone; seeothers raises it by one, and a
            // language change by one more.
            Assert.Equal(revision, Plugin.VisualRevision);
            Game.Enter("jallafen appearance seeothers off");
            Assert.Equal(revision + 1, Plugin.VisualRevision);
            Localization.instance.SetLanguage("English");
            Assert.Equal(revision + 2, Plugin.VisualRevision);
        }
    }
}
