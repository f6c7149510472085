// Stand-in for InsanityMod, another mod that can't be had here, written from Crew Morale's calls into
// it: the local player's insanity from 0 to 100, rising away from the ship and falling in it, the
// event thresholds it decides on, and its HUD ring with the value and a fill.
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using InsanityMod.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace InsanityMod
{
    [BepInPlugin("com.insanitymod.lethalcompany", "InsanityMod", "1.0.0")]
    public sealed class InsanityModPlugin : BaseUnityPlugin
    {
        public static ConfigEntry<float> VoiceHauntThreshold;
        public static ConfigEntry<float> GhostGirlBoostThreshold;
        public static ConfigEntry<float> TunnelVisionThreshold;
        private GameObject _hudRoot;
        private Text _hudValue;
        private Image _hudFill;

        private void Awake()
        {
            VoiceHauntThreshold = Config.Bind("Events", "VoiceHauntThreshold", 70f, "Insanity from which voices haunt the player.");
            GhostGirlBoostThreshold = Config.Bind("Events", "GhostGirlBoostThreshold", 80f, "Insanity from which the ghost girl hunts more often.");
            TunnelVisionThreshold = Config.Bind("Events", "TunnelVisionThreshold", 90f, "Insanity from which the view narrows.");
            InsanityManager.Insanity = 0f;

            _hudRoot = new GameObject("InsanityHud_Root");
            _hudRoot.AddComponent<RectTransform>().anchoredPosition = new Vector2(-130f, 130f);
            _hudValue = HudChild("InsanityHud_Value").AddComponent<Text>();
            _hudFill = HudChild("InsanityHud_Fill").AddComponent<Image>();
            Logger.LogInfo("InsanityMod loaded");
        }

        private GameObject HudChild(string name)
        {
            var child = new GameObject(name);
            child.transform.SetParent(_hudRoot.transform, false);
            return child;
        }

        private void Update()
        {
            InsanityManager.Tick();
            _hudValue.text = $"{InsanityManager.Insanity:0}%";
            _hudFill.fillAmount = InsanityManager.Insanity / 100f;
        }

        private void OnDestroy() => Destroy(_hudRoot);
    }

    public static class InsanityCalculator
    {
        public const float AwayFromShipPerSecond = 0.5f;
        public const float InShipPerSecond = -1f;

        /// <summary>Insanity change per second: rising away from the ship, falling in it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float TickDelta()
        {
            PlayerControllerB player = GameNetworkManager.Instance?.localPlayerController;
            if (player == null || player.isPlayerDead) return 0f;
            return player.isInHangarShipRoom ? InShipPerSecond : AwayFromShipPerSecond;
        }
    }
}

namespace InsanityMod.Managers
{
    public static class InsanityManager
    {
        public static float Insanity;
        public static bool VoiceHaunting;
        public static bool GhostGirlBoosted;
        public static bool TunnelVision;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Tick()
        {
            AddInsanityUnscaled((InsanityCalculator.TickDelta() + InsanityModifiers.ComputeBonusRate()) * Time.deltaTime);
            VoiceHaunting = Insanity >= InsanityModPlugin.VoiceHauntThreshold.Value;
            GhostGirlBoosted = Insanity >= InsanityModPlugin.GhostGirlBoostThreshold.Value;
            TunnelVision = Insanity >= InsanityModPlugin.TunnelVisionThreshold.Value;
        }

        /// <summary>A sudden rise (or drop) of insanity, such as a scare.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddInsanity(float amount) => AddInsanityUnscaled(amount);

        private static void AddInsanityUnscaled(float amount) => Insanity = Mathf.Clamp(Insanity + amount, 0f, 100f);
    }

    public static class InsanityModifiers
    {
        public const float InsideFactoryPerSecond = 0.25f;
        public const float TzpRecovery = 17f;

        /// <summary>Extra insanity per second in the dark of the factory.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float ComputeBonusRate()
        {
            PlayerControllerB player = GameNetworkManager.Instance?.localPlayerController;
            return player != null && !player.isPlayerDead && player.isInsideFactory ? InsideFactoryPerSecond : 0f;
        }

        /// <summary>The insanity that one TZP dose takes away.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float TZPBuff() => TzpRecovery;
    }
}
