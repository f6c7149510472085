/*
 * Rescales how long trigger interactions take to hold by installing one prefix on the game's
 * InteractTrigger Update and Interact methods, which are found by name through reflection.
 * TryPatch runs once first. It resolves the fields and decides, for the whole session, whether to
 * scale the speed multiplier or to divide the hold time; the prefix relies on that choice. On each
 * call the prefix looks up per-trigger state in a shared static dictionary. It reads the live
 * multiplier from InsanityIntegration and writes the scaled value back into the trigger before the
 * original method runs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace JalbeDex.CrewMorale
{
    /// <summary>
    /// Applies the combined morale/insanity interaction speed to trigger
    /// interactions (doors, terminals, levers, ladders and the like).
    ///
    /// Prefers <c>InteractTrigger.timeToHoldSpeedMultiplier</c> when it exists
    /// and falls back to <c>timeToHold</c> otherwise.
    ///
    /// Each trigger's baseline value is recorded on first use. If something else
    /// changes the field afterwards, that new value becomes the baseline, so the
    /// multiplier is always applied to the raw value and never compounds.
    /// </summary>
    internal static class InteractionSpeedIntegration
    {
        /// <summary>
        /// Keyed by Unity instance ID, or by hash code for objects that are not Unity objects; each
        /// entry holds the baselines and last written values for one trigger.
        /// </summary>
        private static readonly Dictionary<int, HoldState> _states = new Dictionary<int, HoldState>();
        private static FieldInfo _timeToHoldSpeedMultiplierField;
        private static FieldInfo _timeToHoldField;
        /// <summary>
        /// Set once by TryPatch and read on every prefix call; true selects multiplication of
        /// timeToHoldSpeedMultiplier, false selects division of timeToHold.
        /// </summary>
        private static bool _useSpeedMultiplier;

        internal static void TryPatch(Harmony harmony, ManualLogSource logger)
        {
            try
            {
                var type = AccessTools.TypeByName("InteractTrigger");
                if (type == null)
                {
                    logger.LogInfo("Morale interaction-speed hook unavailable: InteractTrigger not found.");
                    return;
                }

                _timeToHoldSpeedMultiplierField = AccessTools.Field(type, "timeToHoldSpeedMultiplier");
                _timeToHoldField = AccessTools.Field(type, "timeToHold");
                // The multiplier field only counts if it is a float, because the prefix casts the
                // boxed value straight to float.
                _useSpeedMultiplier = _timeToHoldSpeedMultiplierField != null &&
                                      _timeToHoldSpeedMultiplierField.FieldType == typeof(float);

                if (!_useSpeedMultiplier)
                {
                    // Without a usable field, both hooks are skipped, so the prefix is never
                    // installed with a null field to read.
                    if (_timeToHoldField == null || _timeToHoldField.FieldType != typeof(float))
                    {
                        logger.LogInfo("Morale interaction-speed hook unavailable: neither InteractTrigger.timeToHoldSpeedMultiplier nor timeToHold was found.");
                        return;
                    }
                }

                int patched = 0;

                // Update and Interact are patched separately with the same prefix; a missing
                // method is skipped, and the count says how many hooks took.
                var update = AccessTools.Method(type, "Update");
                if (update != null)
                {
                    harmony.Patch(
                        update,
                        prefix: new HarmonyMethod(typeof(InteractionSpeedIntegration), nameof(ApplyEffectiveHoldSpeed)));
                    patched++;
                }

                var interact = AccessTools.Method(type, "Interact");
                if (interact != null)
                {
                    harmony.Patch(
                        interact,
                        prefix: new HarmonyMethod(typeof(InteractionSpeedIntegration), nameof(ApplyEffectiveHoldSpeed)));
                    patched++;
                }

                logger.LogInfo(patched > 0
                    ? $"Morale interaction-speed integration active ({patched} hooks; field {(_useSpeedMultiplier ? "timeToHoldSpeedMultiplier" : "timeToHold fallback")})."
                    : "Morale interaction-speed hook unavailable: no compatible InteractTrigger methods found.");
            }
            catch (Exception ex)
            {
                logger.LogWarning("Could not patch interaction speed: " + ex.Message);
            }
        }

        /// <summary>
        /// Harmony prefix; the instance is typed as object because InteractTrigger is only known by
        /// name at runtime.
        /// </summary>
        public static void ApplyEffectiveHoldSpeed(object __instance)
        {
            if (__instance == null)
                return;

            try
            {
                var unityObject = __instance as UnityEngine.Object;
                int key = unityObject != null ? unityObject.GetInstanceID() : __instance.GetHashCode();
                // First sight of a trigger: the baselines are recorded, and the last written
                // values are set equal to them, so the change check below sees no outside edit on
                // this first call.
                if (!_states.TryGetValue(key, out var state))
                {
                    state = new HoldState();

                    if (_useSpeedMultiplier)
                    {
                        float existingMultiplier = (float)_timeToHoldSpeedMultiplierField.GetValue(__instance);
                        state.BaselineMultiplier = existingMultiplier;
                        state.LastAppliedMultiplier = existingMultiplier;
                    }

                    // timeToHold is recorded whenever the field exists, even in multiplier mode,
                    // where only the multiplier branch is later used.
                    if (_timeToHoldField != null)
                    {
                        float baseline = (float)_timeToHoldField.GetValue(__instance);
                        state.BaselineTime = baseline;
                        state.LastAppliedTime = baseline;
                    }

                    _states[key] = state;
                }

                float combinedPercent = InsanityIntegration.InteractionPercent();
                // Floored at 0.01 so the division in the fallback branch can never divide by zero
                // or flip the sign.
                float activityMultiplier = Mathf.Max(0.01f, InsanityIntegration.InteractionSpeedMultiplier());
                float baselineValue;
                float effectiveValue;

                if (_useSpeedMultiplier)
                {
                    float currentMultiplier = (float)_timeToHoldSpeedMultiplierField.GetValue(__instance);
                    // A value that differs from what was last written by more than 0.0025 means
                    // something else set the field, so it becomes the new baseline. Example:
                    // baseline 1.0 with multiplier 0.8 writes 0.8; the next call reads 0.8, keeps
                    // baseline 1.0 and writes 0.8 again rather than 0.64.
                    if (Mathf.Abs(currentMultiplier - state.LastAppliedMultiplier) > 0.0025f)
                        state.BaselineMultiplier = currentMultiplier;

                    baselineValue = state.BaselineMultiplier;
                    // A non-positive baseline is left alone, and logging is skipped for that call.
                    if (baselineValue <= 0f)
                        return;

                    effectiveValue = baselineValue * activityMultiplier;
                    state.LastAppliedMultiplier = effectiveValue;
                    _timeToHoldSpeedMultiplierField.SetValue(__instance, effectiveValue);
                }
                else
                {
                    float currentTime = (float)_timeToHoldField.GetValue(__instance);
                    if (Mathf.Abs(currentTime - state.LastAppliedTime) > 0.0025f)
                        state.BaselineTime = currentTime;

                    baselineValue = state.BaselineTime;
                    if (baselineValue <= 0f)
                        return;

                    // Hold time is divided, because a faster speed means a shorter hold: a
                    // baseline of 2s with multiplier 1.25 gives 1.6s. The result is floored at
                    // 0.01s.
                    effectiveValue = Mathf.Max(0.01f, baselineValue / activityMultiplier);
                    state.LastAppliedTime = effectiveValue;
                    _timeToHoldField.SetValue(__instance, effectiveValue);
                }

                // Logging happens only in debug mode, only when the multiplier is not neutral, and
                // only when the effective value moved since the last log; the initial -999 makes
                // the first qualifying call log.
                if ((CrewMoralePlugin.DebugV2Logging?.Value ?? false) &&
                    Mathf.Abs(activityMultiplier - 1f) >= 0.001f &&
                    Mathf.Abs(effectiveValue - state.LastLoggedEffective) > 0.0025f)
                {
                    state.LastLoggedEffective = effectiveValue;
                    string name = unityObject != null ? unityObject.name : __instance.GetType().Name;
                    string message = _useSpeedMultiplier
                        ? $"INTERACTION: {name} | base speed x{baselineValue:0.###} | combined {combinedPercent:+0;-0;0}% | speed x{activityMultiplier:0.###} | effective x{effectiveValue:0.###}"
                        : $"INTERACTION: {name} | base {baselineValue:0.###}s | combined {combinedPercent:+0;-0;0}% | duration x{1f / activityMultiplier:0.###} | effective {effectiveValue:0.###}s";
                    CrewMoralePlugin.PluginLogger?.LogInfo(message);
                }
            }
            catch (Exception ex)
            {
                // Errors are swallowed so that the game's own method still runs; they are reported
                // only in debug mode.
                if (CrewMoralePlugin.DebugV2Logging?.Value ?? false)
                    CrewMoralePlugin.PluginLogger?.LogInfo("INTERACTION APPLY FAILED: " + ex.Message);
            }
        }

        /// <summary>
        /// Per-trigger record. Baseline is the raw value to scale, and LastApplied is what this
        /// class last wrote, used to detect outside changes.
        /// </summary>
        private sealed class HoldState
        {
            internal float BaselineMultiplier;
            internal float LastAppliedMultiplier;
            internal float BaselineTime;
            internal float LastAppliedTime;
            internal float LastLoggedEffective = -999f;
        }
    }
}
