/*
 * Each test builds a Host and fires game events: enemy hits, landings and departures, scrap moves,
 * upgrade purchases, sprint-meter changes and save-file switches. After stepping frames, it checks
 * morale, the upgrades add-on's wallet, the labels, upgrade values and the text of save files in
 * the working directory. Morale starts at 55 and rises for the whole crew. Kill credits go only to
 * the local killer, and both values are written under JalbeDex.CrewMorale keys.
 */
using System.IO;
using GameNetcodeStuff;
using JalbeDex.CrewMorale;
using MoreShipUpgrades.Managers;
using MoreShipUpgrades.UpgradeComponents;
using MoreShipUpgrades.UpgradeComponents.TierUpgrades;
using MoreShipUpgrades.UpgradeComponents.TierUpgrades.AttributeUpgrades;
using InsanityMod.Managers;
using UnityEngine;
using Xunit;
using static JalbeDex.Tests.CrewMoraleWorldTests;

namespace JalbeDex.Tests
{
    /// <summary>Crew Morale with the upgrades add-on's stand-in, and the game's triggers, stamina and saves.</summary>
    public class CrewMoraleUpgradesTests
    {
        /// <summary>
        /// The name also becomes the enemy type's name, and that is what the threat tier is chosen
        /// by.
        /// </summary>
        private static EnemyAI Enemy(string name)
        {
            var enemy = new GameObject(name).AddComponent<EnemyAI>();
            enemy.enemyType.enemyName = name;
            return enemy;
        }

        private static int Wallet => CurrencyManager.Instance.CurrencyAmount;

        [Fact]
        public void KillingAnExtremeThreatPaysMoraleAndCreditsOnce()
        {
            using var host = new Host();
            EnemyAI jester = Enemy("Jester");
            jester.HitEnemy(3, host.Local);
            host.Run(0.1f);
            // An extreme-threat kill by the local player adds 12 morale (55 to 67) and 6 credits,
            // and a second hit changes neither value.
            AssertMorale(67f);
            Assert.Equal(6, Wallet);
            Assert.Contains("THREAT ELIMINATED\nEXTREME THREAT   •   +12 MORALE   •   +6 PC", host.Labels);

            jester.HitEnemy(3, host.Local);
            AssertMorale(67f);
            Assert.Equal(6, Wallet);
        }

        [Fact]
        public void ThreatTiersFollowTheEnemyListsAndOnlyTheLocalKillerIsPaid()
        {
            using var host = new Host();
            EnemyAI bug = Enemy("Hoarding bug");
            bug.HitEnemy(1, host.Local);
            // A hit of 1 on a Hoarding bug gives nothing; a further hit of 2 gives +2 morale and 1
            // credit.
            AssertMorale(55f);
            bug.HitEnemy(2, host.Local);
            AssertMorale(57f);
            Assert.Equal(1, Wallet);

            Enemy("Blob").HitEnemy(3, host.Local);
            // A Blob hit with 3 gives +5 morale (57 to 62) and 2 credits.
            AssertMorale(62f);
            Assert.Equal(3, Wallet);

            // When another player kills a Blob, morale still rises by 5, but the wallet stays at
            // 3.
            Enemy("Blob").HitEnemy(3, host.AddPlayer(1));
            AssertMorale(67f);
            Assert.Equal(3, Wallet);
        }

        [Fact]
        public void DepartureAwardsExpeditionPerformanceCredits()
        {
            using var host = new Host();
            // On a risk-A moon the local player leaves the ship and comes back holding 360 in
            // scrap; departure then pays 3 for the haul, 2 for the moon and 2 for a full crew.
            Land(host, risk: "A");
            GrabbableObject loot = Scrap(360, inShip: false);
            host.Local.isInHangarShipRoom = false;
            host.Run(0.3f);
            loot.playerHeldBy = host.Local;
            loot.isInShipRoom = true;
            host.Local.isInHangarShipRoom = true;
            host.Run(0.3f);
            Depart(host);
            Assert.Equal(7, Wallet);
            Assert.Contains("EXPEDITION PERFORMANCE\nHAUL +3   •   DANGEROUS MOON +2   •   FULL CREW +2   = +7 PC", host.Labels);
        }

        [Fact]
        public void ApparatusAndAgainstTheOddsAddToTheAwardButScrapCarriedByOthersDoesNot()
        {
            using var host = new Host();
            PlayerControllerB other = host.AddPlayer(1);
            Land(host);
            host.Local.isInHangarShipRoom = false;
            host.Local.health = 20;
            host.Run(0.3f);
            host.Local.isInHangarShipRoom = true;
            Scrap(80, inShip: true, "Apparatus");
            // This 600 in scrap is first seen held by the other player and adds no haul even after
            // it is put down, so the total is 3 + 2 + 3 = 8, with health 20 away from the ship
            // giving AGAINST ODDS.
            GrabbableObject carried = Scrap(600, inShip: true);
            carried.playerHeldBy = other;
            host.Run(0.3f);
            carried.playerHeldBy = null;
            host.Run(0.3f);
            Depart(host);
            Assert.Equal(8, Wallet);
            Assert.Contains("APPARATUS +3   •   FULL CREW +2   •   AGAINST ODDS +3   = +8 PC", host.Labels);
        }

        [Theory]
        [InlineData(55f, 12f)]
        [InlineData(90f, 12.2f)]
        [InlineData(100f, 12.3f)]
        public void HighMoraleAmplifiesWhatBiggerLungsAdds(float morale, float staminaTime)
        {
            using var host = Host.AtMorale(morale);
            BaseUpgrade.Purchase(BiggerLungs.UpgradeName);
            // BiggerLungs adds 2 to 10 at morale 55; that addition is scaled by 1.1 at morale 90
            // (2.2) and by 1.15 at morale 100 (2.3).
            Assert.Equal(staminaTime, BiggerLungs.GetAdditionalStaminaTime(10f), 4);
        }

        [Fact]
        public void PeakMoraleDeepensReductionsButNeverBelowZero()
        {
            using var host = Host.AtMorale(100f);
            BaseUpgrade.Purchase(BackMuscles.UpgradeName);
            // One tier cuts strain by 3, which peak morale deepens to 3 × 1.15 = 3.45, leaving
            // 6.55; with three tiers the result is held at zero.
            Assert.Equal(10f - 3f * 1.15f, BackMuscles.DecreaseStrain(10f), 4);
            BaseUpgrade.Purchase(BackMuscles.UpgradeName);
            BaseUpgrade.Purchase(BackMuscles.UpgradeName);
            Assert.Equal(0f, BackMuscles.DecreaseStrain(10f));
        }

        [Fact]
        public void PeakMoraleDoublesInteractionSpeedWithoutCompounding()
        {
            using var host = Host.AtMorale(100f);
            var trigger = new GameObject("Lever").AddComponent<InteractTrigger>();
            host.Run(0.2f);
            // After several frames the multiplier is still 2 and not compounded frame by frame.
            Assert.Equal(2f, trigger.timeToHoldSpeedMultiplier);
        }

        [Fact]
        public void SanityDebuffSlowsInteractionAndAValueTheGameSetsBecomesTheNewBaseline()
        {
            using var host = new Host();
            var trigger = new GameObject("Door").AddComponent<InteractTrigger>();
            host.Local.isInHangarShipRoom = false;
            InsanityManager.Insanity = 80f;
            host.Run(0.2f);
            // Insanity 80 away from the ship gives 0.8 times the baseline: 1 gives 0.8, and once
            // the game writes 1.5, that becomes the baseline and gives 1.2.
            Assert.Equal(0.8f, trigger.timeToHoldSpeedMultiplier, 4);
            trigger.timeToHoldSpeedMultiplier = 1.5f;
            host.Run(0.2f);
            Assert.Equal(1.2f, trigger.timeToHoldSpeedMultiplier, 4);
        }

        [Fact]
        public void ConfidentMoraleSlowsOnlyTheLocalPlayersStaminaDrain()
        {
            using var host = Host.AtMorale(75f);
            PlayerControllerB other = host.AddPlayer(1);
            host.Local.sprintMeter = other.sprintMeter = 0.8f;
            PlayerLoop.Step();
            host.Local.sprintMeter = other.sprintMeter = 0.7f;
            PlayerLoop.Step();
            // At morale 75 the 0.1 drain is scaled to 0.075 for the local player (0.8 − 0.075 =
            // 0.725), while the other player's meter keeps the game's 0.7.
            Assert.Equal(0.725f, host.Local.sprintMeter, 4);
            Assert.Equal(0.7f, other.sprintMeter);
        }

        [Fact]
        public void ShakenMoraleHalvesStaminaRecovery()
        {
            using var host = Host.AtMorale(30f);
            host.Local.sprintMeter = 0.5f;
            PlayerLoop.Step();
            host.Local.sprintMeter = 0.6f;
            PlayerLoop.Step();
            // At morale 30 the 0.1 gain is halved: 0.5 + 0.05 = 0.55.
            Assert.Equal(0.55f, host.Local.sprintMeter, 4);
        }

        [Fact]
        public void MoraleIsKeptPerSaveFile()
        {
            using var host = new Host();
            FulfilQuota(host);
            host.Run(2f);
            Assert.Contains("JalbeDex.CrewMorale.Morale = 70", File.ReadAllText("LCSaveFile1"));

            host.Network.currentSaveFileName = "LCSaveFile2";
            host.Run(0.3f);
            // A save file with no stored morale starts at 55 and gets that value written;
            // switching back reloads the 70 that fulfilling the quota gave.
            AssertMorale(55f);
            Assert.Contains("JalbeDex.CrewMorale.Morale = 55", File.ReadAllText("LCSaveFile2"));
            host.Network.currentSaveFileName = "LCSaveFile1";
            host.Run(0.3f);
            AssertMorale(70f);
        }

        [Fact]
        public void AStoredValueThatCannotBeReadIsNotOverwritten()
        {
            using var host = new Host();
            host.Network.currentSaveFileName = "LCSaveFile3";
            File.WriteAllText("LCSaveFile3", "JalbeDex.CrewMorale.PlayerCredits = 12.5\n");
            // 12.5 is not a whole credit count, and after eleven seconds the line is still in the
            // file unchanged.
            host.Run(11f);
            Assert.Contains("JalbeDex.CrewMorale.PlayerCredits = 12.5", File.ReadAllText("LCSaveFile3"));
        }

        [Fact]
        public void SavingTheGameFlushesMoraleAndCreditsFirst()
        {
            using var host = new Host();
            host.Run(0.3f);
            Enemy("Jester").HitEnemy(3, host.AddPlayer(1));
            CurrencyManager.Instance.AddCurrencyAmount(5);
            // SaveGameValues writes the 67 morale from the other player's kill and the wallet's 5
            // credits at once, with no frame in between.
            host.Network.SaveGameValues();
            string save = File.ReadAllText("LCSaveFile1");
            Assert.Contains("JalbeDex.CrewMorale.Morale = 67", save);
            Assert.Contains("JalbeDex.CrewMorale.PlayerCredits = 5", save);
        }

        [Fact]
        public void StoredCreditsOverwrittenByTheWalletInANewLobbyArePutBack()
        {
            using var host = new Host();
            host.Run(0.3f);
            Enemy("Jester").HitEnemy(3, host.Local);
            Assert.Contains("JalbeDex.CrewMorale.PlayerCredits = 6", File.ReadAllText("LCSaveFile1"));

            // Destroy takes effect only at the end of the next frame, so the old and new
            // StartOfRound both exist until then.
            Object.Destroy(host.Round.gameObject);
            new GameObject("StartOfRound").AddComponent<StartOfRound>();
            CurrencyManager.Instance.AddCurrencyAmount(-6);
            // The wallet, emptied in the new lobby, stays at 0 through four seconds and is back at
            // the stored 6 after 1.5 seconds more.
            host.Run(4f);
            Assert.Equal(0, Wallet);
            host.Run(1.5f);
            Assert.Equal(6, Wallet);
        }
    }
}
