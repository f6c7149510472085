/*
 * Loads settings, applies the Harmony patches, and holds the static scan state that the patches
 * and HUD share. RefreshProgression, called by the scan prefix, maps the upgrade level from
 * LguCompat to the active cooldown and light duration. Each frame, Update tracks whether a dead
 * player has hidden the HUD with a right click. OnGUI then draws the recharge bar unless the quick
 * menu is open or the HUD is hidden. OnDestroy clears the bridge, the HUD, and the patches.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace JalbeDex.ScannerSystem;

/// <summary>
/// The hard dependency stops the plugin from loading when BetterScanVision is absent.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
[BepInDependency("DBJ.BetterScanVision", BepInDependency.DependencyFlags.HardDependency)]
public sealed class ScannerSystemPlugin : BaseUnityPlugin
{
    public const string Guid = "jalbedex.scannersystem";
    public const string Name = "JalbeDex Scanner System";
    public const string Version = "2.0.6";

    internal static ScannerSystemPlugin Instance;
    internal static ConfigEntry<float> CooldownBase;
    internal static ConfigEntry<float> CooldownL1;
    internal static ConfigEntry<float> CooldownL2;
    internal static ConfigEntry<float> CooldownL3;
    internal static ConfigEntry<float> DurationBase;
    internal static ConfigEntry<float> DurationL1;
    internal static ConfigEntry<float> DurationL2;
    internal static ConfigEntry<float> DurationL3;
    internal static ConfigEntry<bool> ShowRechargeBar;
    internal static ConfigEntry<float> HudX;
    internal static ConfigEntry<float> HudY;
    internal static ConfigEntry<float> BarWidth;
    internal static ConfigEntry<float> BarHeight;
    internal static ConfigEntry<float> HudScale;
    internal static ConfigEntry<string> BarColorHex;
    internal static ConfigEntry<bool> ShowStatusText;
    internal static ConfigEntry<float> ReadyHoldSeconds;
    internal static ConfigEntry<float> ReadyFadeSeconds;
    internal static ConfigEntry<bool> HideHudOnSpectatorRightClick;
    /// <summary>
    /// Starting both times at -999 lets the first scan through at once and keeps the light envelope
    /// inactive.
    /// </summary>
    internal static float LastSuccessfulScan = -999f;
    internal static float NextAllowedScan = -999f;
    /// <summary>
    /// These defaults apply until the first RefreshProgression call.
    /// </summary>
    internal static float ActiveDuration = 2.0f;
    internal static float ActiveCooldown = 5.0f;
    internal static int ActiveScannerLevel;
    internal static bool SpectatorHudHidden;
    private Harmony _harmony;

    internal static float RemainingCooldown => Mathf.Max(0f, NextAllowedScan - Time.unscaledTime);
    /// <summary>
    /// A cooldown of 0.01 or less counts as fully charged. With a 5 s cooldown and 2 s remaining,
    /// progress is 1 − 2/5 = 0.6.
    /// </summary>
    internal static float RechargeProgress => ActiveCooldown <= 0.01f ? 1f : Mathf.Clamp01(1f - (RemainingCooldown / ActiveCooldown));

    void Awake()
    {
        Instance = this;
        CooldownBase = Config.Bind("Progression", "Cooldown Base", 5.0f, "Scanner cooldown with no Better Scanner upgrade.");
        CooldownL1 = Config.Bind("Progression", "Cooldown Level 1", 4.25f, "Scanner cooldown with Better Scanner level 1.");
        CooldownL2 = Config.Bind("Progression", "Cooldown Level 2", 3.5f, "Scanner cooldown with Better Scanner level 2.");
        CooldownL3 = Config.Bind("Progression", "Cooldown Level 3", 2.75f, "Scanner cooldown with Better Scanner level 3.");
        DurationBase = Config.Bind("Progression", "Vision Duration Base", 2f, "Scanner illumination duration with no Better Scanner upgrade.");
        DurationL1 = Config.Bind("Progression", "Vision Duration Level 1", 2.5f, "Scanner illumination duration with Better Scanner level 1.");
        DurationL2 = Config.Bind("Progression", "Vision Duration Level 2", 3f, "Scanner illumination duration with Better Scanner level 2.");
        DurationL3 = Config.Bind("Progression", "Vision Duration Level 3", 3.5f, "Scanner illumination duration with Better Scanner level 3.");
        ShowRechargeBar = Config.Bind("HUD", "Show Scanner HUD", true, "Show the independent JalbeDex scanner HUD.");
        HudX = Config.Bind("HUD", "X", 40f, "Scanner HUD X position in pixels at 1920x1080. Scales with resolution.");
        HudY = Config.Bind("HUD", "Y", 225f, "Scanner HUD Y position in pixels at 1920x1080. Scales with resolution.");
        BarWidth = Config.Bind("HUD", "Bar Width", 210f, "Scanner recharge bar width in pixels at 1920x1080.");
        BarHeight = Config.Bind("HUD", "Bar Height", 8f, "Scanner recharge bar height in pixels at 1920x1080.");
        HudScale = Config.Bind("HUD", "Scale", 1f, "Additional scanner HUD scale multiplier.");
        BarColorHex = Config.Bind("HUD", "Bar Color", "33BFF2", "Scanner recharge fill color. Default matches the blue Crew Morale bar.");
        ShowStatusText = Config.Bind("HUD", "Show Status Text", true, "Show contextual Scan Ready / Scan Recharging text.");
        ReadyHoldSeconds = Config.Bind("HUD", "Ready Hold Seconds", 1.25f, "How long the completed scanner HUD stays fully visible after recharge.");
        ReadyFadeSeconds = Config.Bind("HUD", "Ready Fade Seconds", 0.75f, "How long the scanner HUD takes to fade out after the ready hold.");
        HideHudOnSpectatorRightClick = Config.Bind("HUD", "Hide HUD On Spectator Right Click", true, "Hide the scanner HUD after right-clicking while spectating; it restores automatically when alive.");

        _harmony = new Harmony(Guid);
        // PatchAll applies every Harmony-annotated class in this assembly.
        _harmony.PatchAll();

        Logger.LogInfo($"{Name} {Version} loaded | BetterScanVision compatibility mode | base {CooldownBase.Value:0.00}s cooldown / {DurationBase.Value:0.00}s vision");
    }

    void Update()
    {
        try
        {
            var player = GameNetworkManager.Instance?.localPlayerController;
            // While the player is alive or not present, the hidden flag is cleared, which restores
            // the HUD.
            if (player == null || !player.isPlayerDead)
            {
                SpectatorHudHidden = false;
                return;
            }

            // Mouse button 1 is the right button.
            if (HideHudOnSpectatorRightClick.Value && Input.GetMouseButtonDown(1))
            {
                SpectatorHudHidden = true;
            }
        }
        catch { }
    }

    void OnGUI()
    {
        try
        {
            var player = GameNetworkManager.Instance?.localPlayerController;
            // The HUD is not drawn while the quick menu is open; errors in this check are ignored
            // and drawing continues.
            if (player != null && player.quickMenuManager != null && player.quickMenuManager.isMenuOpen)
            {
                return;
            }
        }
        catch { }
        if (SpectatorHudHidden)
        {
            return;
        }
        // Ready means less than 0.001 s of cooldown remains.
        IndependentScannerHud.Draw(RechargeProgress, RemainingCooldown <= 0.001f, ShowRechargeBar.Value);
    }

    void OnDestroy()
    {
        BetterScanVisionBridge.Reset();
        IndependentScannerHud.Destroy();
        // UnpatchSelf removes only the patches applied under this plugin's Guid.
        _harmony?.UnpatchSelf();
        SpectatorHudHidden = false;
        if (Instance == this) Instance = null;
    }

    internal static void RefreshProgression()
    {
        // Level 0 means no upgrade and falls through to the base values in the default case.
        ActiveScannerLevel = Mathf.Clamp(LguCompat.GetBetterScannerLevel(), 0, 3);
        switch (ActiveScannerLevel)
        {
            case 1:
                ActiveCooldown = CooldownL1.Value;
                ActiveDuration = DurationL1.Value;
                break;
            case 2:
                ActiveCooldown = CooldownL2.Value;
                ActiveDuration = DurationL2.Value;
                break;
            case 3:
                ActiveCooldown = CooldownL3.Value;
                ActiveDuration = DurationL3.Value;
                break;
            default:
                ActiveCooldown = CooldownBase.Value;
                ActiveDuration = DurationBase.Value;
                break;
        }
    }
}
