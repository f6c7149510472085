/*
 * Adjusts the local player's sprint stamina by reading sprintMeter after each
 * PlayerControllerB.Update and comparing it with the value kept from the previous frame. Only the
 * change is scaled, using the combined percent from InsanityIntegration, and the result is written
 * back into the field. TryPatch must succeed first, because it resolves the field and installs the
 * postfix. State is kept per player instance in a static dictionary and is dropped on death.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace JalbeDex.CrewMorale
{
    /// <summary>
    /// Scales the local player's sprint stamina by the combined morale/insanity
    /// stamina percent.
    ///
    /// This integration runs after <c>PlayerControllerB.Update</c>, compares
    /// <c>sprintMeter</c> with the previous frame, and scales only the change:
    ///
    /// drain multiplier    = max(0, 1 - StaminaPercent / 100)
    /// recovery multiplier = max(0, 1 + StaminaPercent / 100)
    /// </summary>
    internal static class StaminaEfficiencyIntegration
    {
        /// <summary>
        /// Holds the reference meter for each player; the entry is removed while the player is
        /// dead, so tracking starts fresh.
        /// </summary>
        private static readonly Dictionary<int, StaminaState> _states = new Dictionary<int, StaminaState>();
        private static FieldInfo _sprintMeterField;

        internal static void TryPatch(Harmony harmony, ManualLogSource logger)
        {
            try
            {
                _sprintMeterField = AccessTools.Field(typeof(PlayerControllerB), "sprintMeter");
                // The field must be a float, because the postfix casts the boxed value straight to
                // float.
                if (_sprintMeterField == null || _sprintMeterField.FieldType != typeof(float))
                {
                    logger?.LogInfo("Morale stamina-efficiency hook unavailable: PlayerControllerB.sprintMeter not found.");
                    return;
                }

                var update = AccessTools.Method(typeof(PlayerControllerB), "Update");
                if (update == null)
                {
                    logger?.LogInfo("Morale stamina-efficiency hook unavailable: PlayerControllerB.Update not found.");
                    return;
                }

                harmony.Patch(update, postfix: new HarmonyMethod(typeof(StaminaEfficiencyIntegration), nameof(AfterPlayerUpdate)));
                logger?.LogInfo("Morale stamina-efficiency integration active (sprintMeter drain/recovery delta scaling).");
            }
            catch (Exception ex)
            {
                logger?.LogWarning("Could not patch stamina efficiency: " + ex.Message);
            }
        }

        public static void AfterPlayerUpdate(PlayerControllerB __instance)
        {
            if (__instance == null || _sprintMeterField == null)
                return;

            PlayerControllerB local = null;
            try { local = GameNetworkManager.Instance?.localPlayerController; } catch { }
            // Only the local player's meter is adjusted; other players' controllers are skipped.
            if (local == null || __instance != local)
                return;
            // Death drops the reference point, so the meter's reset on revival is not scaled as
            // recovery.
            if (__instance.isPlayerDead)
            {
                _states.Remove(__instance.GetInstanceID());
                return;
            }

            try
            {
                int key = __instance.GetInstanceID();
                if (!_states.TryGetValue(key, out var state))
                {
                    state = new StaminaState();
                    _states[key] = state;
                }

                // Clamped to 0..1 so the delta is measured in the meter's normal range.
                float current = Mathf.Clamp01((float)_sprintMeterField.GetValue(__instance));
                // The first frame after tracking starts only records a reference, because there is
                // no earlier value to compare with.
                if (!state.Initialized)
                {
                    state.Initialized = true;
                    state.PreviousMeter = current;
                    return;
                }

                float delta = current - state.PreviousMeter;
                float effectPercent = InsanityIntegration.StaminaPercent();
                float adjusted = current;
                // Changes within 0.00001 count as none. With a percent of +20, drain is x0.8, so
                // 0.50 to 0.45 becomes 0.46, and recovery is x1.2, so 0.50 to 0.55 becomes 0.56.
                // At +100 or more drain stops, and at -100 or less recovery stops.
                if (delta < -0.00001f)
                {
                    float multiplier = Mathf.Max(0f, 1f - effectPercent / 100f);
                    adjusted = state.PreviousMeter + delta * multiplier;
                }
                else if (delta > 0.00001f)
                {
                    float multiplier = Mathf.Max(0f, 1f + effectPercent / 100f);
                    adjusted = state.PreviousMeter + delta * multiplier;
                }

                adjusted = Mathf.Clamp01(adjusted);
                // The field is written only when the adjusted value actually differs.
                if (Mathf.Abs(adjusted - current) > 0.00001f)
                {
                    _sprintMeterField.SetValue(__instance, adjusted);
                }

                // The adjusted value is stored, so the next frame's delta is measured from what
                // the game sees now.
                state.PreviousMeter = adjusted;

                // Debug logging fires only when the percent is at least 0.5 from zero and has
                // moved 0.5 since the last log; the initial -9999 makes the first qualifying frame
                // log.
                if ((CrewMoralePlugin.DebugV2Logging?.Value ?? false) &&
                    (Mathf.Abs(effectPercent) >= 0.5f) &&
                    Mathf.Abs(effectPercent - state.LastLoggedPct) >= 0.5f)
                {
                    state.LastLoggedPct = effectPercent;
                    CrewMoralePlugin.PluginLogger?.LogInfo($"STAMINA: morale {CrewMoralePlugin.Morale:0.#} | insanity {InsanityIntegration.SanityDebuffPercent():+0;-0;0}% | combined {effectPercent:+0;-0;0}% | drain x{Mathf.Max(0f, 1f - effectPercent / 100f):0.00} | recovery x{Mathf.Max(0f, 1f + effectPercent / 100f):0.00}");
                }
            }
            catch (Exception ex)
            {
                if (CrewMoralePlugin.DebugV2Logging?.Value ?? false)
                    CrewMoralePlugin.PluginLogger?.LogDebug("STAMINA APPLY FAILED: " + ex.Message);
            }
        }

        /// <summary>
        /// Per-player tracking: whether a reference exists, the last meter value after adjustment,
        /// and the last logged percent.
        /// </summary>
        private sealed class StaminaState
        {
            internal bool Initialized;
            internal float PreviousMeter;
            internal float LastLoggedPct = -9999f;
        }
    }
}
