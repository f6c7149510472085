/*
 * Limits scans to a cooldown, drives the BetterScanVision night-vision light for each accepted
 * scan, and draws an on-screen recharge bar. The scan-input prefix refreshes the upgrade level
 * first, then either swallows the press or records its time in ScannerSystemPlugin. A LateUpdate
 * postfix reads that time and shapes the other mod's light over the active duration. The bridge
 * and LguCompat find the other mods' members by reflection and fall back to defaults or zero when
 * a lookup fails. IndependentScannerHud is drawn from the plugin's OnGUI and fades out once the
 * scan is ready.
 */
using HarmonyLib;
using BepInEx.Bootstrap;
using UnityEngine;
using GameNetcodeStuff;
using System;
using System.Linq;
using System.Reflection;

namespace JalbeDex.ScannerSystem;

[HarmonyPatch(typeof(HUDManager), nameof(HUDManager.PingScan_performed))]
internal static class ScanInputPatch
{
    /// <summary>
    /// Returning false skips the game's own scan handler, so presses during the cooldown do
    /// nothing. Progression is refreshed first so the cooldown set below matches the current
    /// upgrade level.
    /// </summary>
    [HarmonyPrefix]
    private static bool Prefix()
    {
        ScannerSystemPlugin.RefreshProgression();
        // Unscaled time keeps the cooldown running when the time scale changes.
        var now = Time.unscaledTime;
        if (now < ScannerSystemPlugin.NextAllowedScan)
        {
            return false;
        }

        // LastSuccessfulScan starts the light envelope read in Update, and NextAllowedScan feeds
        // the HUD's RemainingCooldown.
        ScannerSystemPlugin.LastSuccessfulScan = now;
        ScannerSystemPlugin.NextAllowedScan = now + ScannerSystemPlugin.ActiveCooldown;
        // Begin only tries to locate the BetterScanVision members so the first Update can use
        // them.
        BetterScanVisionBridge.Begin();
        return true;
    }
}

[HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.LateUpdate))]
[HarmonyAfter("DBJ.BetterScanVision")]
internal static class VisionUpdatePatch
{
    /// <summary>
    /// HarmonyAfter and Priority.Last order this postfix after the other mod's LateUpdate patches,
    /// so these light settings are applied after theirs in the same frame.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(PlayerControllerB __instance)
    {
        // Only the local player's light is driven; other players' LateUpdate calls are ignored.
        if (GameNetworkManager.Instance?.localPlayerController != __instance) return;
        BetterScanVisionBridge.Update(__instance);
    }
}

internal static class BetterScanVisionBridge
{
    private static bool _resolved;
    private static Type _patchType;
    private static Type _baseType;
    private static FieldInfo _nightVisionField;
    private static FieldInfo _configValuesField;
    private static object _configValues;
    /// <summary>
    /// Starting at -999 means the first Resolve call is not held back by the 2-second throttle.
    /// </summary>
    private static float _lastResolveAttempt = -999f;
    /// <summary>
    /// Peak intensity and range are these bases multiplied by the synced scalars read in Update.
    /// </summary>
    private const float BaseIntensity = 366.9317f;
    private const float BaseRange = 12f;

    internal static void Begin()
    {
        Resolve();
    }

    internal static void Update(PlayerControllerB player)
    {
        if (player == null) return;
        Resolve();
        if (_nightVisionField == null) return;

        Light light = null;
        try
        {
            // nightVision is a static field, so it is read with a null target; a failed read skips
            // the frame.
            light = _nightVisionField.GetValue(null) as Light;
        }
        catch
        {
            return;
        }
        if (light == null) return;

        var age = Time.unscaledTime - ScannerSystemPlugin.LastSuccessfulScan;
        var duration = Mathf.Max(0.05f, ScannerSystemPlugin.ActiveDuration);
        // Outside the scan window the light is left untouched, so the other mod's own settings
        // apply.
        if (age < 0f || age > duration) return;

        // With duration 2 and age 0.5, t is 0.25 and the envelope is SmoothStep(0, 1, 0.25 /
        // 0.43), about 0.58.
        var t = Mathf.Clamp01(age / duration);
        var envelope = ScanEnvelope(t);
        float intensityScale = ReadSyncedFloat("visionIntensityMaxScalar", 10f);
        float rangeScale = ReadSyncedFloat("visionRangeMaxScalar", 2.8f);
        // Outdoors the scalars multiply: with the fallbacks, intensity uses 10 × 12 = 120 and
        // range 2.8 × 150 = 420, so the peak range is 12 × 420 = 5040.
        if (!player.isInsideFactory && !player.isInHangarShipRoom)
        {
            intensityScale *= ReadSyncedFloat("outdoorsVisionIntensityScalar", 12f);
            rangeScale *= ReadSyncedFloat("outdoorsVisionRangeScalar", 150f);
        }

        light.intensity = Mathf.Lerp(0f, BaseIntensity * intensityScale, envelope);
        light.range = Mathf.Lerp(0f, BaseRange * rangeScale, envelope);
        light.enabled = true;
    }

    /// <summary>
    /// The envelope rises over the first 43% of the scan, stays at 1 until 72%, and falls over the
    /// last 28%. 0.28 is 1 − 0.72, so the fall reaches 0 exactly at t = 1.
    /// </summary>
    private static float ScanEnvelope(float t)
    {
        if (t <= 0f || t >= 1f) return 0f;
        const float fullOn = 0.43f;
        const float fullOffStart = 0.72f;
        if (t < fullOn) return Mathf.SmoothStep(0f, 1f, t / fullOn);
        if (t <= fullOffStart) return 1f;
        return Mathf.SmoothStep(1f, 0f, (t - fullOffStart) / 0.28f);
    }

    private static void Resolve()
    {
        // Once nightVision is found, no further search runs; otherwise the search repeats at most
        // once every 2 seconds.
        if (_resolved && _nightVisionField != null) return;
        if (Time.unscaledTime - _lastResolveAttempt < 2f) return;
        _lastResolveAttempt = Time.unscaledTime;

        // The first assembly that holds both named types is used. GetType with false returns null
        // instead of throwing when a name is missing.
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type patch = null;
            Type baseType = null;
            try
            {
                patch = assembly.GetType("BetterScanVision.PlayerControllerBPatches", false);
                baseType = assembly.GetType("BetterScanVision.BetterScanVisionBase", false);
            }
            catch { }
            if (patch == null || baseType == null) continue;

            _patchType = patch;
            _baseType = baseType;
            _nightVisionField = patch.GetField("nightVision", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            _configValuesField = baseType.GetField("configValues", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            try { _configValues = _configValuesField?.GetValue(null); } catch { _configValues = null; }
            // Resolution counts as done only when the light field is found; a null config object
            // is read again later by ReadSyncedFloat.
            _resolved = _nightVisionField != null;
            return;
        }
    }

    /// <summary>
    /// Reads the named field from the config object and then that field's Value property,
    /// converting the result to float. A missing step or any exception returns the fallback.
    /// </summary>
    private static float ReadSyncedFloat(string fieldName, float fallback)
    {
        try
        {
            if (_configValues == null && _configValuesField != null) _configValues = _configValuesField.GetValue(null);
            if (_configValues == null) return fallback;
            var config = _configValues.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(_configValues);
            if (config == null) return fallback;
            var value = config.GetType().GetProperty("Value", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(config);
            return value == null ? fallback : Convert.ToSingle(value);
        }
        catch { return fallback; }
    }

    /// <summary>
    /// Clears the cached lookups so Resolve searches again. _lastResolveAttempt is kept, so the
    /// 2-second throttle still applies.
    /// </summary>
    internal static void Reset()
    {
        _resolved = false;
        _patchType = null;
        _baseType = null;
        _nightVisionField = null;
        _configValuesField = null;
        _configValues = null;
    }
}

internal static class LguCompat
{
    private static MethodInfo _getActiveUpgrade;
    private static MethodInfo _getUpgradeLevel;
    private static bool _searched;

    /// <summary>
    /// Returns 0 when the upgrade API is missing, "Better Scanner" is inactive, or a call throws.
    /// Otherwise it returns the reported level plus one, clamped to 1–3: a reported 0 gives 1, and
    /// a reported 5 gives 3.
    /// </summary>
    internal static int GetBetterScannerLevel()
    {
        Resolve();
        if (_getActiveUpgrade == null || _getUpgradeLevel == null) return 0;
        try
        {
            if (!Convert.ToBoolean(_getActiveUpgrade.Invoke(null, new object[] { "Better Scanner" }))) return 0;
            return Mathf.Clamp(Convert.ToInt32(_getUpgradeLevel.Invoke(null, new object[] { "Better Scanner" })) + 1, 1, 3);
        }
        catch { return 0; }
    }

    private static void Resolve()
    {
        // The search runs only once; if nothing is found, the level stays 0 for the rest of the
        // session.
        if (_searched) return;
        _searched = true;
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // If some types fail to load, the types that did load are still searched.
                types = ex.Types.Where(t => t != null).ToArray();
            }
            catch { continue; }
            foreach (var type in types)
            {
                // Types are matched by simple name in any namespace; the first match that has both
                // static string-parameter methods wins.
                if (type == null || type.Name != "BaseUpgrade") continue;
                var active = type.GetMethod("GetActiveUpgrade", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(string) }, null);
                var level = type.GetMethod("GetUpgradeLevel", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(string) }, null);
                if (active != null && level != null)
                {
                    _getActiveUpgrade = active;
                    _getUpgradeLevel = level;
                    return;
                }
            }
        }
    }
}

internal static class IndependentScannerHud
{
    private static Texture2D _pixel;
    private static GUIStyle _statusStyle;
    private static bool _wasReady;
    private static float _readySince = -999f;

    internal static void Draw(float progress, bool ready, bool show)
    {
        if (!show) return;
        var local = GameNetworkManager.Instance?.localPlayerController;
        if (local == null) return;
        EnsureGui();

        // _readySince is set only when ready first becomes true, so the hold-and-fade timer starts
        // at the end of the recharge.
        if (ready && !_wasReady) _readySince = Time.unscaledTime;
        else if (!ready) _readySince = -999f;
        _wasReady = ready;

        float alpha = 1f;
        if (ready)
        {
            float sinceReady = Time.unscaledTime - _readySince;
            float hold = Mathf.Max(0f, ScannerSystemPlugin.ReadyHoldSeconds.Value);
            float fade = Mathf.Max(0.05f, ScannerSystemPlugin.ReadyFadeSeconds.Value);
            if (sinceReady > hold)
            {
                // With hold 1.25 and fade 0.75, at 1.625 s after ready alpha is 1 − 0.375 / 0.75 =
                // 0.5.
                alpha = 1f - Mathf.Clamp01((sinceReady - hold) / fade);
            }
            if (alpha <= 0.001f) return;
        }

        // Config values are in 1920×1080 pixels, and the smaller axis ratio is used: 2560×1440
        // gives 1.333, and 1920×1200 gives 1.
        float resolutionScale = Mathf.Min(Screen.width / 1920f, Screen.height / 1080f);
        float scale = Mathf.Max(0.25f, resolutionScale * ScannerSystemPlugin.HudScale.Value);
        float x = ScannerSystemPlugin.HudX.Value * scale;
        float y = ScannerSystemPlugin.HudY.Value * scale;
        float barWidth = Mathf.Max(60f, ScannerSystemPlugin.BarWidth.Value * scale);
        float barHeight = Mathf.Max(3f, ScannerSystemPlugin.BarHeight.Value * scale);

        var background = new Rect(x, y, barWidth, barHeight);
        GUI.color = new Color(0f, 0f, 0f, 0.78f * alpha);
        GUI.DrawTexture(background, _pixel);

        float inset = Mathf.Max(1f, 2f * scale);
        float innerWidth = Mathf.Max(0f, barWidth - inset * 2f);
        // The fill sits inside the background by the inset, and its width scales with progress
        // clamped to 0–1.
        var fill = new Rect(x + inset, y + inset, innerWidth * Mathf.Clamp01(progress), Mathf.Max(1f, barHeight - inset * 2f));
        var fillColor = ParseColor(ScannerSystemPlugin.BarColorHex.Value, new Color(0.20f, 0.75f, 0.95f, 0.98f));
        fillColor.a *= alpha;
        GUI.color = fillColor;
        GUI.DrawTexture(fill, _pixel);
        GUI.color = Color.white;

        if (ScannerSystemPlugin.ShowStatusText.Value)
        {
            _statusStyle.fontSize = Mathf.Max(9, Mathf.RoundToInt(13f * scale));
            var statusColor = ready ? new Color(0.35f, 0.95f, 0.40f, 1f) : ParseColor(ScannerSystemPlugin.BarColorHex.Value, new Color(0.20f, 0.75f, 0.95f, 1f));
            statusColor.a *= alpha;
            _statusStyle.normal.textColor = statusColor;
            var label = ready ? "Scan Ready" : "Scan Recharging...";
            GUI.Label(new Rect(x, y + barHeight + 4f * scale, barWidth, 20f * scale), label, _statusStyle);
        }
    }

    private static void EnsureGui()
    {
        if (_pixel == null)
        {
            _pixel = new Texture2D(1, 1);
            _pixel.SetPixel(0, 0, Color.white);
            _pixel.Apply();
        }

        if (_statusStyle == null)
        {
            _statusStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleLeft,
                fontStyle = FontStyle.Bold
            };
        }
    }

    /// <summary>
    /// Accepts six hex digits with an optional leading '#'; for example "33BFF2" gives red 51/255.
    /// Alpha always comes from the fallback, and bad digits throw and return the fallback.
    /// </summary>
    private static Color ParseColor(string value, Color fallback)
    {
        try
        {
            var hex = (value ?? string.Empty).Trim().TrimStart('#');
            if (hex.Length != 6) return fallback;
            int r = Convert.ToInt32(hex.Substring(0, 2), 16);
            int g = Convert.ToInt32(hex.Substring(2, 2), 16);
            int b = Convert.ToInt32(hex.Substring(4, 2), 16);
            return new Color(r / 255f, g / 255f, b / 255f, fallback.a);
        }
        catch { return fallback; }
    }

    /// <summary>
    /// Destroys the shared texture and resets the ready-tracking state so a later Draw rebuilds
    /// everything.
    /// </summary>
    internal static void Destroy()
    {
        if (_pixel != null) UnityEngine.Object.Destroy(_pixel);
        _pixel = null;
        _statusStyle = null;
        _wasReady = false;
        _readySince = -999f;
    }
}
