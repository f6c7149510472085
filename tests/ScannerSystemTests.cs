using BetterScanVision;
using MoreShipUpgrades.UpgradeComponents;
using MoreShipUpgrades.UpgradeComponents.TierUpgrades;
using UnityEngine;
using Xunit;

namespace JalbeDex.Tests
{
    /// <summary>The Scanner System with the BetterScanVision and upgrades add-on stand-ins beside it.</summary>
    public class ScannerSystemTests
    {
        /// <summary>Past any cooldown an earlier test left, with BetterScanVision's light found.</summary>
        private static Host ReadyScanner(params (string Guid, string Lines)[] config)
        {
            var host = new Host(config);
            // Stepping 5.5 s at 0.1 s frames outlasts the default cooldown, which the first test
            // bounds between 2 and 5.1 s.
            host.Run(5.5f, 0.1f);
            return host;
        }

        /// <summary>
        /// Invokes the scan handler with a null context; scansPerformed counts only the presses
        /// that get past the cooldown.
        /// </summary>
        private static void Scan() => HUDManager.Instance.PingScan_performed(null);

        [Fact]
        public void ScanPressesInsideTheCooldownNeverReachTheGame()
        {
            using var host = ReadyScanner();
            // A press 2 s after the first is dropped and one at 5.1 s goes through, so the default
            // cooldown ends between those times.
            Scan();
            Assert.Equal(1, HUDManager.Instance.scansPerformed);
            host.Run(2f);
            Scan();
            Assert.Equal(1, HUDManager.Instance.scansPerformed);
            host.Run(3.1f);
            Scan();
            Assert.Equal(2, HUDManager.Instance.scansPerformed);
        }

        [Fact]
        public void BetterScannerThirdTierShortensTheCooldownAndLengthensTheVision()
        {
            using var host = ReadyScanner();
            // After three purchases reach the third tier, a press at 2.7 s is still blocked but
            // one at 2.8 s passes, matching the level-3 cooldown of 2.75. The light from the
            // second scan is still on at 3.3 s and off by 3.6 s.
            for (int tier = 0; tier < 3; tier++) BaseUpgrade.Purchase(BetterScanner.UpgradeName);
            Scan();
            host.Run(2.7f);
            Scan();
            Assert.Equal(1, HUDManager.Instance.scansPerformed);
            host.Run(0.1f);
            Assert.True(PlayerControllerBPatches.nightVision.intensity > 0f);
            Scan();
            Assert.Equal(2, HUDManager.Instance.scansPerformed);
            host.Run(3.3f);
            Assert.True(PlayerControllerBPatches.nightVision.intensity > 0f);
            host.Run(0.3f);
            Assert.Equal(0f, PlayerControllerBPatches.nightVision.intensity);
        }

        [Fact]
        public void ScanFadesTheNightVisionLightUpAndDownWithTheSyncedScalars()
        {
            using var host = ReadyScanner(("DBJ.BetterScanVision", "[Vision]\nIntensity Max Scalar = 2\nOutdoors Intensity Scalar = 3\n"));
            Light light = PlayerControllerBPatches.nightVision;
            Assert.False(light.enabled);
            Assert.Equal(0f, light.intensity);

            // At 0.2 s the light is still fading up. By 1 s it is enabled at 366.9317 times the
            // max scalar 2, and by 2.2 s it is back to 0.
            Scan();
            host.Run(0.2f);
            Assert.InRange(light.intensity, 1f, 366.9317f);
            host.Run(0.8f);
            Assert.True(light.enabled);
            Assert.Equal(366.9317f * 2f, light.intensity, 1);
            host.Run(1.2f);
            Assert.Equal(0f, light.intensity);

            // Outside the ship, 3 s later so the cooldown has passed, the outdoors scalar 3 also
            // multiplies the peak.
            host.Local.isInHangarShipRoom = false;
            host.Run(3f);
            Scan();
            host.Run(1f);
            Assert.Equal(366.9317f * 2f * 3f, light.intensity, 1);
        }

        [Fact]
        public void ScannerHudShowsRechargeAndReadyThenFadesAndHidesForMenuAndSpectating()
        {
            using var host = ReadyScanner();
            // Before any scan, no scanner label is drawn.
            Assert.DoesNotContain("Scan", host.Labels);
            Scan();
            host.Run(1f);
            Assert.Contains("Scan Recharging...", host.Labels);

            // An open quick menu hides the HUD, and so does a dead player pressing mouse button 1,
            // the spectating case; coming back alive shows it again.
            host.Local.quickMenuManager.isMenuOpen = true;
            host.Run(0.1f);
            Assert.DoesNotContain("Scan", host.Labels);
            host.Local.quickMenuManager.isMenuOpen = false;

            host.Local.isPlayerDead = true;
            Input.PressMouseButton(1);
            host.Run(1f);
            Assert.DoesNotContain("Scan", host.Labels);
            host.Local.isPlayerDead = false;
            host.Run(0.1f);
            Assert.Contains("Scan Recharging...", host.Labels);

            // The HUD reads Ready once the cooldown passes, and disappears 2.5 s later.
            host.Run(3f);
            Assert.Contains("Scan Ready", host.Labels);
            host.Run(2.5f);
            Assert.DoesNotContain("Scan", host.Labels);
        }
    }
}
