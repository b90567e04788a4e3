/*
 * Starts the game through BepInEx's chainloader and checks each Feature value against
 * Features.Has. With the plugin enabled every feature is installed; with Enabled = false, none is
 * and Plugin.Instance stays null.
 */
using System;
using Xunit;

namespace JallaFen.Tests
{
    public class StartupTests
    {
        [Fact]
        public void LoadedThroughTheChainloaderEveryFeatureInstalls()
        {
            Game.Start();
            Assert.True(Plugin.Instance);
            foreach (Feature feature in Enum.GetValues(typeof(Feature)))
                Assert.True(Features.Has(feature), feature + " is unavailable");
        }

        [Fact]
        public void DisabledSwitchInstallsNothing()
        {
            Game.Start("[General]\nEnabled = false\n");
            Assert.Null(Plugin.Instance);
            foreach (Feature feature in Enum.GetValues(typeof(Feature)))
                Assert.False(Features.Has(feature), feature + " was installed");
        }
    }
}
