/*
 * Drives Crew Morale through landings, departures, deaths, injuries, quota changes, firings,
 * decorations and enemy hits. Each test sets fields on the game objects a Host creates, steps
 * frames, then checks the resulting morale, log lines and HUD labels. The static helpers stage a
 * round: Land and Depart flip the ship's phase flags and step 0.3 s so the plugin sees each
 * change, Scrap makes loot, and FulfilQuota gives an unmet reading before a met one. Morale lives
 * in static plugin state, so each test builds its own Host in a using and starts from the default
 * of 55 unless its config says otherwise.
 */
using GameNetcodeStuff;
using JalbeDex.CrewMorale;
using UnityEngine;
using Xunit;

namespace JalbeDex.Tests
{
    /// <summary>Crew Morale's world-state jobs, as the game drives them frame by frame.</summary>
    public class CrewMoraleWorldTests
    {
        /// <summary>
        /// Config text that turns off the V2 - LGU Player Credits section; the tests that pass it
        /// check exact morale sums after deaths and expeditions.
        /// </summary>
        private const string NoPlayerCredits = "[V2 - LGU Player Credits]\nEnabled = false\n";

        internal static void Land(Host host, string planet = "41 Experimentation", string risk = "")
        {
            host.Round.currentLevel = new SelectableLevel { PlanetName = planet, riskLevel = risk };
            host.Round.shipHasLanded = true;
            host.Round.inShipPhase = false;
            // Stepping 0.3 s lets the plugin read the landed state; the expedition roster is
            // captured then, as the first test's log check shows.
            host.Run(0.3f);
        }

        internal static void Depart(Host host)
        {
            host.Round.shipHasLanded = false;
            host.Round.inShipPhase = true;
            host.Run(0.3f);
        }

        /// <summary>
        /// Loot that counts as in the ship room only when inShip is true; the second expedition
        /// places 50 of it aboard before departing.
        /// </summary>
        internal static GrabbableObject Scrap(int value, bool inShip, string name = "Bottles")
        {
            var scrap = new GameObject(name).AddComponent<GrabbableObject>();
            scrap.itemProperties = new Item { itemName = name, isScrap = true };
            scrap.scrapValue = value;
            scrap.isInShipRoom = inShip;
            return scrap;
        }

        /// <summary>
        /// Morale is a float that changes over frames, so comparisons allow ±0.05 around the
        /// expected figure.
        /// </summary>
        internal static void AssertMorale(float expected) =>
            Assert.InRange(CrewMoralePlugin.Morale, expected - 0.05f, expected + 0.05f);

        internal static void FulfilQuota(Host host)
        {
            // The quota is read as unmet first, and as met only after the second step. A first
            // reading that is already met pays nothing, as
            // QuotaAlreadyMetAtTheFirstReadingPaysNothing shows, so skipping the zero step would
            // lose the +15.
            host.Quota.quotaFulfilled = 0;
            host.Run(0.3f);
            host.Quota.quotaFulfilled = host.Quota.profitQuota;
            host.Run(0.3f);
        }

        [Fact]
        public void CrewDeathAndCriticalInjuryCostMoraleWithTheirPopUps()
        {
            using var host = new Host((CrewMoralePlugin.Guid, NoPlayerCredits));
            PlayerControllerB other = host.AddPlayer(1);
            Land(host);
            // The roster holds the local player and the one added, hence 2.
            Assert.Contains("Captured expedition roster: 2 crew member(s).", host.Log);

            // 150 damage kills the other crew member: 55 − 20 = 35.
            other.DamagePlayer(150);
            host.Run(0.3f);
            AssertMorale(35f);
            Assert.Contains("CREW MEMBER LOST\n-20 MORALE", host.Labels);

            // Health 20 counts as a critical injury: 35 − 5 = 30.
            host.Local.health = 20;
            host.Run(0.5f);
            AssertMorale(30f);
            Assert.Contains("CRITICAL INJURY\n-5 MORALE", host.Labels);
            // Climbing back only to 40 does not re-arm the injury penalty, so the next drop to 20
            // leaves morale at 30.
            host.Local.health = 40;
            host.Run(0.3f);
            host.Local.health = 20;
            host.Run(0.3f);
            AssertMorale(30f);
            // Climbing to 60 re-arms it, and the drop to 20 costs another 5: 30 − 5 = 25.
            host.Local.health = 60;
            host.Run(0.3f);
            host.Local.health = 20;
            host.Run(0.3f);
            AssertMorale(25f);
        }

        [Fact]
        public void ReunionDepartureAndEmptyExpeditionFollowTheRosterExceptOnTheCompanyMoon()
        {
            using var host = new Host((CrewMoralePlugin.Guid, NoPlayerCredits));
            PlayerControllerB other = host.AddPlayer(1);

            // The other player is aboard by the ship's bounds alone.
            var ship = new GameObject("Ship");
            // By this setup the scaled collider gives the ship its bounds: (2, 0, 5) lies inside
            // them and (40, 0, 0) outside.
            ship.transform.localScale = new Vector3(10f, 10f, 20f);
            host.Round.shipBounds = ship.AddComponent<Collider>();
            // With the hangar flag cleared, only the bounds decide whether the other player is
            // aboard.
            other.isInHangarShipRoom = false;
            Land(host);
            // Leaving the ship and coming back during the expedition earns the reunion: 55 + 10 =
            // 65.
            other.transform.position = new Vector3(40f, 0f, 0f);
            host.Run(0.3f);
            other.transform.position = new Vector3(2f, 0f, 5f);
            host.Run(0.3f);
            AssertMorale(65f);
            Assert.Contains("CREW REUNITED\n+10 MORALE", host.Labels);
            // Waiting 5 s lets the reunion pop-up end before the departure raises its own.
            host.Run(5f);
            Depart(host);
            // Two survivors pay +4. The −10 for an empty expedition comes as the next pop-up, 5.3
            // s later: 65 + 4 − 10 = 59.
            Assert.Contains("2 SURVIVORS RETURNED\n+4 MORALE", host.Labels);
            host.Run(5.3f);
            Assert.Contains("EXPEDITION CAME BACK EMPTY\n-10 MORALE", host.Labels);
            AssertMorale(59f);
            host.Run(5f);

            Land(host);
            other.transform.position = new Vector3(40f, 0f, 0f);
            // Scrap in the ship keeps this expedition from counting as empty. With the other
            // player left outside, 46 matches 59 − 15 + 2 for the one survivor.
            Scrap(50, inShip: true);
            host.Run(0.3f);
            Depart(host);
            AssertMorale(46f);
            host.Run(5.3f);
            Assert.Contains("CREW MEMBER LEFT BEHIND\n-15 MORALE", host.Labels);

            // A landing on 71 Gordion, the company moon of the test's name, leaves morale
            // unchanged on departure and raises no survivor pop-up; the 0.01 margin allows only
            // slight drift upward.
            Land(host, "71 Gordion");
            float before = CrewMoralePlugin.Morale;
            Depart(host);
            Assert.InRange(CrewMoralePlugin.Morale, before, before + 0.01f);
            Assert.DoesNotContain("SURVIVOR", host.Labels);
        }

        [Fact]
        public void QuotaFulfilledPaysOnceOnTheChangeFromUnmetToMet()
        {
            using var host = new Host();
            // The change from unmet to met pays 15: 55 + 15 = 70. Raising quotaFulfilled further
            // while it is already met pays nothing more.
            FulfilQuota(host);
            AssertMorale(70f);
            Assert.Contains("QUOTA FULFILLED\n+15 MORALE", host.Labels);
            host.Quota.quotaFulfilled += 100;
            host.Run(0.5f);
            AssertMorale(70f);
        }

        [Fact]
        public void QuotaAlreadyMetAtTheFirstReadingPaysNothing()
        {
            using var host = new Host();
            // The first reading is already met, so no unmet-to-met change is seen and morale stays
            // at the default 55.
            host.Quota.quotaFulfilled = host.Quota.profitQuota;
            host.Run(1f);
            AssertMorale(55f);
        }

        [Fact]
        public void BoughtDecorationRaisesTheBaselineThatPassiveRecoveryReachesButNeverPasses()
        {
            // An expedition first, so that its roster is the full crew; it pays nothing here.
            using var host = new Host((CrewMoralePlugin.Guid, NoPlayerCredits + "[Events]\nSurvivorRewardPerPlayer = 0\n"));
            Land(host);
            Depart(host);
            // A bought decoration (unlockableType 1) costing 400 raises the baseline by 2.22 of
            // its 20 cap, from 55 to about 57.22. It shows both the event pop-up and the DECOR
            // line.
            host.Round.unlockablesList.unlockables.Add(new UnlockableItem
            {
                unlockableType = 1, hasBeenUnlockedByPlayer = true, shopSelectionNode = new TerminalNode { itemCost = 400 }
            });
            host.Run(0.3f);
            Assert.InRange(CrewMoralePlugin.DecorationBaseline, 57.21f, 57.23f);
            Assert.Contains("SHIP DECOR IMPROVED\n+2.22 MORALE  •  DECOR 2.22/20", host.Labels);
            Assert.Contains("DECOR +2.22/20", host.Labels);

            // After 60 s at 0.25 s frames, morale is between 55.3 and 57, climbing toward the
            // baseline but still short of it. After 240 s more it equals the baseline exactly, so
            // recovery stops there instead of overshooting.
            host.Run(60f, 0.25f);
            Assert.InRange(CrewMoralePlugin.Morale, 55.3f, 57f);
            host.Run(240f, 0.25f);
            Assert.Equal(CrewMoralePlugin.DecorationBaseline, CrewMoralePlugin.Morale);
        }

        [Fact]
        public void QuotaFailureResetsMoraleThroughTheFiringRpcAndTheCutsceneFlag()
        {
            using var host = new Host();
            FulfilQuota(host);
            AssertMorale(70f);
            // Firing through the client RPC resets morale from 70 to the default 55.
            host.Round.FirePlayersAfterDeadlineClientRpc(new int[0]);
            AssertMorale(55f);

            // The flag is cleared first, so that setting it to true later is a change the plugin
            // sees in a frame; that reset is logged with its before and after values.
            host.Round.firingPlayersCutsceneRunning = false;
            FulfilQuota(host);
            AssertMorale(70f);
            host.Round.firingPlayersCutsceneRunning = true;
            host.Run(0.3f);
            AssertMorale(55f);
            Assert.Contains("MORALE RESET: 70 -> 55 (quota failure)", host.Log);
        }

        [Fact]
        public void LastStandAtPeakMoraleStopsALethalHitAndBlocksDamageForItsGrace()
        {
            using var host = Host.AtMorale(100f);
            // At 100, a lethal 150 hit leaves the player alive at 20 health, spends 30 morale (100
            // → 70) and shows the Last Stand pop-up.
            host.Local.DamagePlayer(150);
            host.Run(0.1f);
            Assert.False(host.Local.isPlayerDead);
            Assert.Equal(20, host.Local.health);
            AssertMorale(70f);
            Assert.Contains("★ LAST STAND ACTIVATED ★", host.Labels);

            // Within the grace period a further hit is blocked entirely; after 3 s the grace has
            // ended and a lethal hit kills.
            host.Local.DamagePlayer(15);
            Assert.Equal(20, host.Local.health);
            host.Run(3f);
            host.Local.DamagePlayer(150);
            Assert.True(host.Local.isPlayerDead);
        }

        [Fact]
        public void HudShowsMoraleAndEffectsInTheShipAndOutsideOnlyForRevealingEvents()
        {
            using var host = new Host();
            // In the ship, the HUD shows morale and every effect line at the default 55.
            host.Run(0.3f);
            foreach (string label in new[] { "MORALE 55/100", "STABLE", "DECOR +0/20", "PC 0", "INT ±0%", "STAM ±0%", "HALL ±0%", "SAN ×1.00", "REC ×1.17" })
                Assert.Contains(label, host.Labels);

            // Outside the ship the morale HUD is hidden, but the quota event reveals it along with
            // its pop-up.
            host.Local.isInHangarShipRoom = false;
            host.Run(0.3f);
            Assert.DoesNotContain("MORALE", host.Labels);
            FulfilQuota(host);
            Assert.Contains("MORALE 70/100", host.Labels);
            Assert.Contains("QUOTA FULFILLED", host.Labels);

            // A higher-priority event takes the pop-up; the quota one comes back from the queue.
            host.Local.isInHangarShipRoom = true;
            // Hitting an enemy raises a higher-priority event whose pop-up replaces the quota one;
            // the quota pop-up returns from the queue 5.3 s later.
            var enemy = new GameObject("Jester").AddComponent<EnemyAI>();
            enemy.enemyType.enemyName = "Jester";
            enemy.HitEnemy(3, host.Local);
            host.Run(0.1f);
            Assert.Contains("THREAT ELIMINATED", host.Labels);
            Assert.DoesNotContain("QUOTA FULFILLED", host.Labels);
            host.Run(5.3f);
            Assert.Contains("QUOTA FULFILLED", host.Labels);
        }
    
        [Fact]
        public void DecorationBaselineCountsOnlyBoughtDecorationsWithinItsCaps()
        {
            // Pop-ups last one second here, so each 1.3 s step below outlasts the pop-up it
            // raises.
            using var host = new Host((CrewMoralePlugin.Guid, "[V2 - HUD]\nEventPopupSeconds = 1\n"));
            var items = host.Round.unlockablesList.unlockables;
            UnlockableItem Decoration(int cost) => new UnlockableItem
            {
                unlockableType = 1, hasBeenUnlockedByPlayer = true, shopSelectionNode = new TerminalNode { itemCost = cost }
            };
            // The stored, already unlocked, non-decoration (type 0) and unbought items each cost
            // 400, yet none of them moves the baseline off 55.
            var stored = Decoration(400);
            stored.inStorage = true;
            var standard = Decoration(400);
            standard.alreadyUnlocked = true;
            var suit = Decoration(400);
            suit.unlockableType = 0;
            items.AddRange(new[] { stored, standard, suit, new UnlockableItem { unlockableType = 1, shopSelectionNode = new TerminalNode { itemCost = 400 } } });
            host.Run(0.3f);
            Assert.Equal(55f, CrewMoralePlugin.DecorationBaseline);

            // One bought 5000 decoration adds 10 (55 → 65). Three would add 30, but the cap of 20
            // holds the baseline at 75.
            items.Add(Decoration(5000));
            host.Run(1.3f);
            Assert.Equal(65f, CrewMoralePlugin.DecorationBaseline);
            items.Add(Decoration(5000));
            items.Add(Decoration(5000));
            host.Run(1.3f);
            Assert.Equal(75f, CrewMoralePlugin.DecorationBaseline);

            // Clearing the list drops the baseline back to 55 and takes the whole 20 from morale,
            // with a pop-up.
            items.Clear();
            host.Run(0.3f);
            Assert.Equal(55f, CrewMoralePlugin.DecorationBaseline);
            Assert.Contains("DECORATION REMOVED\n-20 MORALE", host.Labels);
        }

        [Fact]
        public void LossesAtPeakMoraleAreRefusedWithoutAPopUp()
        {
            // At peak morale the loss of a crew member is refused: morale stays at 100 and no
            // pop-up is shown.
            using var host = Host.AtMorale(100f);
            PlayerControllerB other = host.AddPlayer(1);
            Land(host);
            other.isPlayerDead = true;
            host.Run(0.3f);
            AssertMorale(100f);
            Assert.DoesNotContain("CREW MEMBER LOST", host.Labels);
        }

        [Fact]
        public void DeathSeenFromOutsideTheShipIsShownOnceBackAboard()
        {
            using var host = new Host((CrewMoralePlugin.Guid, NoPlayerCredits));
            PlayerControllerB other = host.AddPlayer(1);
            Land(host);
            // With the local player outside, the death still costs 20 at once (55 → 35), but its
            // pop-up waits until the player is back aboard.
            host.Local.isInHangarShipRoom = false;
            other.isPlayerDead = true;
            host.Run(0.3f);
            AssertMorale(35f);
            Assert.DoesNotContain("CREW MEMBER LOST", host.Labels);
            host.Local.isInHangarShipRoom = true;
            host.Run(0.3f);
            Assert.Contains("CREW MEMBER LOST", host.Labels);
        }
    }
}
