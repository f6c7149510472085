/*
 * Loads each plugin through a Host and checks what it writes to its config file and its load line
 * in the log. It also checks that the plugin's Harmony patches exist while it runs and are gone
 * once DestroyPlugins has destroyed the plugin objects.
 */
using System.IO;
using HarmonyLib;
using JalbeDex.CrewMorale;
using JalbeDex.ScannerSystem;
using Xunit;

namespace JalbeDex.Tests
{
    public class PluginLoadTests
    {
        [Fact]
        public void CrewMoraleBindsItsConfigMigratesLegacyValuesAndUnpatchesOnDestroy()
        {
            // A starting morale of 150 and a death penalty of 12 go in. Afterwards the file holds
            // DeathPenalty = 20, and morale starts at 100, the top of its range.
            using var host = new Host((CrewMoralePlugin.Guid, "[Morale]\nStartingMorale = 150\n[Events]\nDeathPenalty = 12\n"));

            string config = File.ReadAllText(Host.ConfigPath(CrewMoralePlugin.Guid));
            Assert.Contains("[Morale]", config);
            Assert.Contains("[V2 - Last Stand]", config);
            Assert.Contains("[Insanity HUD Fake Values]", config);
            Assert.Contains("DeathPenalty = 20", config);
            Assert.Equal(100f, CrewMoralePlugin.Morale);
            Assert.Contains("JalbeDex Crew Morale 2.2.0 loaded", host.Log);
            Assert.True(Harmony.HasAnyPatches(CrewMoralePlugin.Guid));

            host.DestroyPlugins();
            Assert.False(Harmony.HasAnyPatches(CrewMoralePlugin.Guid));
        }

        [Fact]
        public void ScannerSystemBindsItsConfigAndUnpatchesOnDestroy()
        {
            using var host = new Host();

            // With no config given, the file is written with defaults, such as a level-3 cooldown
            // of 2.75.
            string config = File.ReadAllText(Host.ConfigPath(ScannerSystemPlugin.Guid));
            Assert.Contains("[Progression]", config);
            Assert.Contains("Cooldown Level 3 = 2.75", config);
            Assert.Contains("[HUD]", config);
            Assert.Contains("JalbeDex Scanner System 2.0.6 loaded", host.Log);
            Assert.True(Harmony.HasAnyPatches(ScannerSystemPlugin.Guid));

            host.DestroyPlugins();
            Assert.False(Harmony.HasAnyPatches(ScannerSystemPlugin.Guid));
        }
    }
}
