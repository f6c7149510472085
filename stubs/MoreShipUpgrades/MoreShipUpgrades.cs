// Stand-in for the upgrades add-on (MoreShipUpgrades, "LGU"), another mod that can't be had here,
// written from the plugins' calls into it: the player's Player Credits wallet, the upgrades bought
// with their tiers, and the personal-upgrade helpers that change a base value by the tier bought.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using MoreShipUpgrades.Managers;
using MoreShipUpgrades.UpgradeComponents;

namespace MoreShipUpgrades
{
    [BepInPlugin("com.malco.lethalcompany.moreshipupgrades", "MoreShipUpgrades", "1.0.0")]
    public sealed class MoreShipUpgradesPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            CurrencyManager.Instance = new CurrencyManager();
            BaseUpgrade.ClearPurchases();
            Logger.LogInfo("MoreShipUpgrades loaded");
        }
    }
}

namespace MoreShipUpgrades.Managers
{
    /// <summary>The local player's wallet of Player Credits (PC).</summary>
    public sealed class CurrencyManager
    {
        public static CurrencyManager Instance { get; internal set; }
        public int CurrencyAmount { get; private set; }

        public void AddCurrencyAmount(int amount, bool syncCurrency = true) => CurrencyAmount += amount;
    }
}

namespace MoreShipUpgrades.UpgradeComponents
{
    public abstract class BaseUpgrade
    {
        // Upgrade name -> level bought, 0 for the first tier.
        private static readonly Dictionary<string, int> Bought = new Dictionary<string, int>();

        /// <summary>For a host, in place of the store: buys the first tier, or the next one.</summary>
        public static void Purchase(string upgradeName) =>
            Bought[upgradeName] = Bought.TryGetValue(upgradeName, out int level) ? level + 1 : 0;

        internal static void ClearPurchases() => Bought.Clear();

        public static bool GetActiveUpgrade(string upgradeName) => Bought.ContainsKey(upgradeName);

        public static int GetUpgradeLevel(string upgradeName) => Bought.TryGetValue(upgradeName, out int level) ? level : 0;

        /// <summary>The value raised by a share of it for each tier bought; unchanged when not bought.</summary>
        protected static float Increase(float value, string upgradeName, float perTier) => value * (1f + perTier * Tiers(upgradeName));

        /// <summary>The value lowered by a share of it for each tier bought, never under 0.</summary>
        protected static float Reduce(float value, string upgradeName, float perTier) =>
            Math.Max(0f, value * (1f - perTier * Tiers(upgradeName)));

        protected static int Tiers(string upgradeName) => GetActiveUpgrade(upgradeName) ? GetUpgradeLevel(upgradeName) + 1 : 0;
    }
}

namespace MoreShipUpgrades.UpgradeComponents.TierUpgrades
{
    public sealed class BiggerLungs : BaseUpgrade
    {
        public const string UpgradeName = "Bigger Lungs";

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float GetAdditionalStaminaTime(float defaultValue) => defaultValue + 2f * Tiers(UpgradeName);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float ApplyPossibleIncreasedStaminaRegen(float regenValue) => Increase(regenValue, UpgradeName, 0.1f);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float ApplyPossibleReducedJumpStaminaCost(float jumpCost) => Reduce(jumpCost, UpgradeName, 0.1f);
    }

    public sealed class ProteinPowder : BaseUpgrade
    {
        public const string UpgradeName = "Protein Powder";

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int GetShovelHitForce(int force) => force + Tiers(UpgradeName);
    }

    public sealed class BetterScanner : BaseUpgrade
    {
        public const string UpgradeName = "Better Scanner";

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float IncreaseScanDistance(float distance) => distance + 10f * Tiers(UpgradeName);
    }

    public sealed class NightVision : BaseUpgrade
    {
        public const string UpgradeName = "Night Vision";

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float IncreaseVisionRange(float range) => Increase(range, UpgradeName, 0.25f);
    }
}

namespace MoreShipUpgrades.UpgradeComponents.TierUpgrades.Player
{
    public sealed class RunningShoes : BaseUpgrade
    {
        public const string UpgradeName = "Running Shoes";

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float ApplyPossibleReducedNoiseRange(float defaultValue) => Reduce(defaultValue, UpgradeName, 0.2f);
    }
}

namespace MoreShipUpgrades.UpgradeComponents.TierUpgrades.AttributeUpgrades
{
    public sealed class BackMuscles : BaseUpgrade
    {
        public const string UpgradeName = "Back Muscles";

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float DecreaseStrain(float defaultWeight) => Reduce(defaultWeight, UpgradeName, 0.3f);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float DecreaseCarryLoss(float defaultValue) => Reduce(defaultValue, UpgradeName, 0.3f);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float DecreasePossibleWeight(float defaultWeight) => Reduce(defaultWeight, UpgradeName, 0.3f);
    }
}
