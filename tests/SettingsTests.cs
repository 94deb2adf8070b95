/*
 * Live reloading of the config file is tested by editing the file's text while the game runs. A
 * Harmony postfix on ConfigFile.Reload counts reloads. The first test checks that the mod's own
 * save is not read back and that an outside edit is applied after a delay with one reload and one
 * SettingChanged. The second checks that an out-of-range server setting is clamped and passed on
 * to the client session.
 */
using System.IO;
using BepInEx.Configuration;
using HarmonyLib;
using Xunit;

namespace ItemFavoriteFramework.Tests
{
    public class SettingsTests : WorldTest
    {
        /// <summary>
        /// Static so that the count and the one-time patch outlive each test class instance; spying
        /// stops later constructors from patching Reload again.
        /// </summary>
        private static int reloads;
        private static bool spying;

        private static void CountReload() => reloads++;

        public SettingsTests()
        {
            if (spying) return;
            spying = true;
            // The postfix only counts calls and leaves Reload's own work unchanged.
            new Harmony("tests.settings").Patch(AccessTools.Method(typeof(ConfigFile), nameof(ConfigFile.Reload)),
                postfix: new HarmonyMethod(typeof(SettingsTests), nameof(CountReload)));
        }

        /// <summary>
        /// The file holding the mod's settings, found through one of its entries.
        /// </summary>
        private static string CfgPath => ValConfig.DisplayTooltipHint.ConfigFile.ConfigFilePath;

        private static void Edit(string from, string to)
        {
            string text = File.ReadAllText(CfgPath);
            // The expected text must be present, so an edit that would change nothing fails the
            // test instead of passing silently.
            Assert.Contains(from, text);
            File.WriteAllText(CfgPath, text.Replace(from, to));
        }

        [Fact]
        public void AnEditWhileTheGameRunsIsAppliedAfterTheDelayAndOwnSavesAreNotReadBack()
        {
            int changes = 0;
            System.EventHandler count = (_, __) => changes++;
            ValConfig.DisplayTooltipHint.SettingChanged += count;
            try
            {
                Frames(60); // the watcher's first poll has run
                int before = reloads;
                ValConfig.DisplayTooltipHint.Value = false; // saved by the mod itself
                Frames(80);
                // The mod's own save must not count as an outside edit: no reload happens, and
                // SettingChanged fires only for the assignment itself.
                Assert.Equal(before, reloads);
                Assert.Equal(1, changes);

                // The file now reads false, as the mod just saved it; flipping it to true on disk
                // is the outside edit.
                Edit("DisplayTooltipHint = false", "DisplayTooltipHint = true");
                Frames(75); // found within one poll interval, applied ConfigApplyDelay later
                Assert.True(ValConfig.DisplayTooltipHint.Value);
                Assert.Equal(2, changes);
                // The edit causes exactly one reload and a second SettingChanged.
                Assert.Equal(before + 1, reloads);
            }
            finally
            {
                ValConfig.DisplayTooltipHint.SettingChanged -= count;
                // Put back to true so that later tests start with the tooltip hint on.
                ValConfig.DisplayTooltipHint.Value = true;
            }
        }

        [Fact]
        public void AChangedServerSettingIsClampedAndSentToClientsInANewWelcome()
        {
            try
            {
                Frames(60);
                // The client session starts with rolls off, matching the file before the edit.
                Assert.False(ClientSession.RollsEnabled);
                Edit("EnableLootRolls = false", "EnableLootRolls = true");
                // 500 is beyond what RollSeconds accepts, so the reload clamps it to 120.
                Edit("RollSeconds = 30", "RollSeconds = 500");
                Frames(75);
                Assert.True(LootConfig.EnableLootRolls.Value);
                Assert.Equal(120, LootConfig.RollSeconds.Value);
                // The session's copies follow the changed server values, so the server announced
                // them again to its client.
                Assert.True(ClientSession.RollsEnabled);
                Assert.Equal(120, ClientSession.RollSeconds);
            }
            finally
            {
                // Both values are assigned back in code, whether or not the assertions passed.
                LootConfig.EnableLootRolls.Value = false;
                LootConfig.RollSeconds.Value = 30;
            }
        }
    }
}
