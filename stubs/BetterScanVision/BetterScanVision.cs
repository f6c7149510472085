// Stand-in for BetterScanVision, another mod that can't be had here, written from the Scanner
// System's calls into it: its synced vision scalars and the night-vision light it creates for the
// local player.
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace BetterScanVision
{
    [BepInPlugin("DBJ.BetterScanVision", "BetterScanVision", "1.0.0")]
    public sealed class BetterScanVisionBase : BaseUnityPlugin
    {
        public static ConfigValues configValues;
        private Harmony _harmony;

        private void Awake()
        {
            configValues = new ConfigValues(Config);
            _harmony = new Harmony("DBJ.BetterScanVision");
            _harmony.PatchAll();
            Logger.LogInfo("BetterScanVision loaded");
        }

        private void OnDestroy()
        {
            _harmony.UnpatchSelf();
            if (PlayerControllerBPatches.nightVision != null) Destroy(PlayerControllerBPatches.nightVision.gameObject);
        }
    }

    public sealed class ConfigValues
    {
        public readonly ConfigEntry<float> visionIntensityMaxScalar;
        public readonly ConfigEntry<float> visionRangeMaxScalar;
        public readonly ConfigEntry<float> outdoorsVisionIntensityScalar;
        public readonly ConfigEntry<float> outdoorsVisionRangeScalar;

        internal ConfigValues(ConfigFile config)
        {
            visionIntensityMaxScalar = config.Bind("Vision", "Intensity Max Scalar", 10f, "Night-vision intensity at full scan strength.");
            visionRangeMaxScalar = config.Bind("Vision", "Range Max Scalar", 2.8f, "Night-vision range at full scan strength.");
            outdoorsVisionIntensityScalar = config.Bind("Vision", "Outdoors Intensity Scalar", 12f, "Intensity multiplier outdoors.");
            outdoorsVisionRangeScalar = config.Bind("Vision", "Outdoors Range Scalar", 150f, "Range multiplier outdoors.");
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.LateUpdate))]
    public static class PlayerControllerBPatches
    {
        /// <summary>The local player's night-vision light, dark between scans.</summary>
        public static Light nightVision;

        [HarmonyPostfix]
        private static void ApplyNightVision(PlayerControllerB __instance)
        {
            if (__instance != GameNetworkManager.Instance?.localPlayerController) return;
            if (nightVision == null)
            {
                var holder = new GameObject("BetterScanVision_NightVision");
                holder.transform.SetParent(__instance.gameplayCamera != null ? __instance.gameplayCamera.transform : __instance.transform, false);
                nightVision = holder.AddComponent<Light>();
                nightVision.range = 12f;
            }
            nightVision.intensity = 0f;
            nightVision.enabled = false;
        }
    }
}
