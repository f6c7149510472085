/*
 * Adds Harmony postfixes to LGU personal-upgrade number helpers so that each upgrade's effect is
 * scaled by the morale bonus from CrewMoralePlugin.CurrentLguBonus. Each postfix treats the
 * helper's first argument as the base value and its return value as the base plus the effect. Only
 * that difference is rescaled, by (1 + bonus). Fixed type and method pairs are patched by name,
 * while BetterScanner and NightVision helpers are found by scanning. When the bonus is zero or
 * less, every postfix leaves the result unchanged.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace JalbeDex.CrewMorale
{
    internal static class LGUIntegration
    {
        /// <summary>
        /// Counts successful patches for the summary log only. It is reset at the start of
        /// TryPatch.
        /// </summary>
        private static int _patchedHooks;

        internal static void TryPatch(Harmony harmony, ManualLogSource logger)
        {
            _patchedHooks = 0;

            // AmplifyPositiveDelta fits helpers whose result grows above the base.
            // AmplifyReductionDelta fits costs or penalties whose result drops below it.
            PatchFloat(harmony, logger, "MoreShipUpgrades.UpgradeComponents.TierUpgrades.BiggerLungs", "GetAdditionalStaminaTime", nameof(AmplifyPositiveDelta));
            PatchFloat(harmony, logger, "MoreShipUpgrades.UpgradeComponents.TierUpgrades.BiggerLungs", "ApplyPossibleIncreasedStaminaRegen", nameof(AmplifyPositiveDelta));
            PatchFloat(harmony, logger, "MoreShipUpgrades.UpgradeComponents.TierUpgrades.BiggerLungs", "ApplyPossibleReducedJumpStaminaCost", nameof(AmplifyReductionDelta));
            PatchFloat(harmony, logger, "MoreShipUpgrades.UpgradeComponents.TierUpgrades.Player.RunningShoes", "ApplyPossibleReducedNoiseRange", nameof(AmplifyReductionDelta));
            PatchFloat(harmony, logger, "MoreShipUpgrades.UpgradeComponents.TierUpgrades.AttributeUpgrades.BackMuscles", "DecreaseStrain", nameof(AmplifyReductionDelta));
            PatchFloat(harmony, logger, "MoreShipUpgrades.UpgradeComponents.TierUpgrades.AttributeUpgrades.BackMuscles", "DecreaseCarryLoss", nameof(AmplifyReductionDelta));
            PatchFloat(harmony, logger, "MoreShipUpgrades.UpgradeComponents.TierUpgrades.AttributeUpgrades.BackMuscles", "DecreasePossibleWeight", nameof(AmplifyReductionDelta));
            PatchInt(harmony, logger, "MoreShipUpgrades.UpgradeComponents.TierUpgrades.ProteinPowder", "GetShovelHitForce", nameof(AmplifyPositiveIntDelta));

            // Generic modded LGU personal upgrade numeric helpers.  The helpers usually receive
            // the base number as their first argument and return a modified number; only the
            // observed delta is amplified, while unchanged base values pass through untouched.
            PatchPersonalUpgradeNumericHelpers(harmony, logger, "BetterScanner");
            PatchPersonalUpgradeNumericHelpers(harmony, logger, "NightVision");

            logger.LogInfo(_patchedHooks > 0
                ? $"Crew Morale v2 LGU integration active ({_patchedHooks} effect hooks)."
                : "LGU not detected / no compatible v2 effect hooks found; Crew Morale will continue without LGU enhancement.");
        }

        /// <summary>
        /// Patches only when the type and method exist and the method returns float. If either is
        /// missing or the return type differs, it returns without any log.
        /// </summary>
        private static void PatchFloat(Harmony harmony, ManualLogSource logger, string typeName, string methodName, string postfixName)
        {
            try
            {
                Type type = AccessTools.TypeByName(typeName);
                MethodInfo method = type != null ? AccessTools.Method(type, methodName) : null;
                if (method == null || method.ReturnType != typeof(float))
                    return;
                harmony.Patch(method, postfix: new HarmonyMethod(typeof(LGUIntegration), postfixName));
                _patchedHooks++;
                if (CrewMoralePlugin.DebugV2Logging?.Value ?? false)
                    logger.LogInfo("LGU morale hook: " + typeName + "." + methodName);
            }
            catch (Exception e)
            {
                logger.LogDebug("LGU hook skipped " + typeName + "." + methodName + ": " + e.Message);
            }
        }

        /// <summary>
        /// The int counterpart of PatchFloat, except that success is not debug-logged.
        /// </summary>
        private static void PatchInt(Harmony harmony, ManualLogSource logger, string typeName, string methodName, string postfixName)
        {
            try
            {
                Type type = AccessTools.TypeByName(typeName);
                MethodInfo method = type != null ? AccessTools.Method(type, methodName) : null;
                if (method == null || method.ReturnType != typeof(int))
                    return;
                harmony.Patch(method, postfix: new HarmonyMethod(typeof(LGUIntegration), postfixName));
                _patchedHooks++;
            }
            catch (Exception e)
            {
                logger.LogDebug("LGU int hook skipped " + typeName + "." + methodName + ": " + e.Message);
            }
        }

        /// <summary>
        /// Matches types in a MoreShipUpgrades namespace whose name contains the given name,
        /// ignoring case, after removing underscores and spaces, so "Better_Scanner" matches
        /// "BetterScanner". It patches each non-generic static method whose return type and first
        /// parameter are both float or both int.
        /// </summary>
        private static void PatchPersonalUpgradeNumericHelpers(Harmony harmony, ManualLogSource logger, string normalizedTypeName)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, t => t != null); }
                catch { continue; }

                foreach (Type type in Array.FindAll(types, t =>
                    t != null && t.Namespace?.Contains("MoreShipUpgrades") == true &&
                    t.Name.Replace("_", "").Replace(" ", "").IndexOf(normalizedTypeName, StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
                    {
                        if (method.IsGenericMethod || method.GetParameters().Length == 0)
                            continue;
                        Type firstParameter = method.GetParameters()[0].ParameterType;
                        if (method.ReturnType == typeof(float) && firstParameter == typeof(float))
                            TryPatchDiscovered(harmony, logger, method, nameof(AmplifyAutoFloatDelta));
                        else if (method.ReturnType == typeof(int) && firstParameter == typeof(int))
                            TryPatchDiscovered(harmony, logger, method, nameof(AmplifyAutoIntDelta));
                    }
                }
            }
        }

        private static void TryPatchDiscovered(Harmony harmony, ManualLogSource logger, MethodInfo method, string postfix)
        {
            try { harmony.Patch(method, postfix: new HarmonyMethod(typeof(LGUIntegration), postfix)); _patchedHooks++; }
            catch (Exception e) { logger.LogDebug("LGU discovered hook skipped " + method.DeclaringType?.Name + "." + method.Name + ": " + e.Message); }
        }

        /// <summary>
        /// Scales increases only. For example, base 1, result 3 and bonus 0.5 give a delta of 2,
        /// then RoundToInt(2 × 1.5) = 3, so the result is 4. A decrease is left as it is.
        /// </summary>
        public static void AmplifyPositiveIntDelta(object[] __args, ref int __result)
        {
            if (__args == null || __args.Length == 0) return;
            float bonus = CrewMoralePlugin.CurrentLguBonus();
            if (bonus <= 0f) return;
            int original;
            // If the first argument cannot be converted, the game's result is kept.
            try { original = Convert.ToInt32(__args[0]); } catch { return; }
            int delta = __result - original;
            if (delta > 0) __result = original + Mathf.RoundToInt(delta * (1f + bonus));
        }

        /// <summary>
        /// Scales changes in both directions, and differences under 0.0001 count as no change. For
        /// example, base 10, result 8 and bonus 0.5 give 10 + (-2 × 1.5) = 7.
        /// </summary>
        public static void AmplifyAutoFloatDelta(object[] __args, ref float __result)
        {
            if (__args == null || __args.Length == 0) return;
            float bonus = CrewMoralePlugin.CurrentLguBonus();
            if (bonus <= 0f) return;
            float original;
            try { original = Convert.ToSingle(__args[0]); } catch { return; }
            float delta = __result - original;
            if (Mathf.Abs(delta) < 0.0001f) return;
            __result = original + delta * (1f + bonus);
        }

        /// <summary>
        /// Scales any non-zero change, up or down. For example, base 10, result 7 and bonus 1 give
        /// 10 + RoundToInt(-3 × 2) = 4.
        /// </summary>
        public static void AmplifyAutoIntDelta(object[] __args, ref int __result)
        {
            if (__args == null || __args.Length == 0) return;
            float bonus = CrewMoralePlugin.CurrentLguBonus();
            if (bonus <= 0f) return;
            int original;
            try { original = Convert.ToInt32(__args[0]); } catch { return; }
            int delta = __result - original;
            if (delta != 0) __result = original + Mathf.RoundToInt(delta * (1f + bonus));
        }

        /// <summary>
        /// For example, base 5, result 7 and bonus 0.5 give 5 + 2 × 1.5 = 8. A result at or below
        /// the base is left alone.
        /// </summary>
        public static void AmplifyPositiveDelta(object[] __args, ref float __result)
        {
            if (__args == null || __args.Length == 0) return;
            float bonus = CrewMoralePlugin.CurrentLguBonus();
            if (bonus <= 0f) return;
            float original;
            try { original = Convert.ToSingle(__args[0]); } catch { return; }
            float delta = __result - original;
            if (delta <= 0f) return;
            __result = original + delta * (1f + bonus);
        }

        /// <summary>
        /// Here the delta is how far the result fell below the base. For example, base 10, result 6
        /// and bonus 0.5 give 10 - 4 × 1.5 = 4. Base 10, result 2 and bonus 0.5 would give -2 and
        /// are clamped to 0.
        /// </summary>
        public static void AmplifyReductionDelta(object[] __args, ref float __result)
        {
            if (__args == null || __args.Length == 0) return;
            float bonus = CrewMoralePlugin.CurrentLguBonus();
            if (bonus <= 0f) return;
            float original;
            try { original = Convert.ToSingle(__args[0]); } catch { return; }
            float delta = original - __result;
            if (delta <= 0f) return;
            __result = Mathf.Max(0f, original - delta * (1f + bonus));
        }
    }
}
