/*
 * Adjusts an insanity system loaded at runtime according to crew morale, and adds last-stand
 * protection and monster-kill rewards. InsanityIntegration turns the shared
 * CrewMoralePlugin.Morale value (0–100 bands) into multipliers and signed percentages. Its ScaleX
 * methods take Harmony-style ref parameters so they can act as patches on insanity methods.
 * InsanityManagerBridge reads the current insanity by reflection from a static numeric member of
 * an InsanityManager type; SanityDebuffPercent folds that value into the interaction and stamina
 * percentages. The remaining classes patch config reads, player death and damage, and enemy hits,
 * and track rewarded enemy ids until ResetRound clears them.
 */
using HarmonyLib;
using System;
using System.Linq;
using UnityEngine;

namespace JalbeDex.CrewMorale
{
    internal static class InsanityIntegration
    {
        /// <summary>
        /// Divides by 100 and clamps, so morale outside 0–100 pins to 0 or 1; RecoveryMultiplier
        /// uses this as its lerp factor.
        /// </summary>
        internal static float Morale01 => Mathf.Clamp01(CrewMoralePlugin.Morale / 100f);

        /// <summary>
        /// Seven bands are tested from the top, and the first lower bound met wins. Using 99.999
        /// lets a float that is almost 100 still count as peak. Example: morale 72 fails 99.999 and
        /// 85, passes 70, and returns 0.65; anything below 20 returns 3. Higher morale therefore
        /// shrinks positive deltas.
        /// </summary>
        internal static float GainMultiplier()
        {
            var morale = CrewMoralePlugin.Morale;
            return morale >= 99.999f ? .15f
                : morale >= 85f ? .35f
                : morale >= 70f ? .65f
                : morale >= 50f ? 1f
                : morale >= 35f ? 1.5f
                : morale >= 20f ? 2.1f
                : 3f;
        }

        /// <summary>
        /// Uses the same band edges as GainMultiplier with a narrower 0.7–1.5 range; ScaleSpike
        /// applies it only to positive spikes.
        /// </summary>
        internal static float SpikeMultiplier()
        {
            var morale = CrewMoralePlugin.Morale;
            return morale >= 99.999f ? .7f
                : morale >= 85f ? .8f
                : morale >= 70f ? .9f
                : morale >= 50f ? 1f
                : morale >= 35f ? 1.15f
                : morale >= 20f ? 1.3f
                : 1.5f;
        }

        /// <summary>
        /// Uses the same band edges with a 0.4–2 range; ScaleThreshold turns this into a shift of
        /// the event thresholds.
        /// </summary>
        internal static float EventFrequencyMultiplier()
        {
            var morale = CrewMoralePlugin.Morale;
            return morale >= 99.999f ? .4f
                : morale >= 85f ? .6f
                : morale >= 70f ? .8f
                : morale >= 50f ? 1f
                : morale >= 35f ? 1.25f
                : morale >= 20f ? 1.6f
                : 2f;
        }

        /// <summary>
        /// Adds the morale band percentage to the sanity tier percentage, which is zero or negative
        /// with the default values. Example: morale 90 gives 50, tier-2 insanity gives -25, and the
        /// total is 25.
        /// </summary>
        internal static float InteractionPercent() => MoraleInteractionPercent() + SanityDebuffPercent();

        /// <summary>
        /// Each band reads its config entry. When that entry is still null, the ?? falls back to
        /// the literal default, so the method works before config binding.
        /// </summary>
        internal static float MoraleInteractionPercent()
        {
            var morale = CrewMoralePlugin.Morale;
            return morale >= 99.999f ? CrewMoralePlugin.PeakInteractionPercent?.Value ?? 100f
                : morale >= 85f ? CrewMoralePlugin.ThrivingInteractionPercent?.Value ?? 50f
                : morale >= 70f ? CrewMoralePlugin.ConfidentInteractionPercent?.Value ?? 25f
                : morale >= 50f ? CrewMoralePlugin.StableInteractionPercent?.Value ?? 0f
                : morale >= 35f ? CrewMoralePlugin.UneasyInteractionPercent?.Value ?? -25f
                : morale >= 20f ? CrewMoralePlugin.ShakenInteractionPercent?.Value ?? -50f
                : CrewMoralePlugin.BrokenInteractionPercent?.Value ?? -100f;
        }

        /// <summary>
        /// Maps a signed percent to a multiplier that stays positive. +50 gives 1.5, -50 gives
        /// 1/1.5 ≈ 0.667, and -100 gives 0.5. Large penalties therefore approach zero but never
        /// reach it or flip sign.
        /// </summary>
        internal static float InteractionSpeedMultiplier()
        {
            var percent = InteractionPercent();
            return percent >= 0f
                ? 1f + percent / 100f
                : 1f / (1f + Mathf.Abs(percent) / 100f);
        }

        /// <summary>
        /// Builds the stamina percentage the same way, from the morale band plus the sanity tier.
        /// </summary>
        internal static float StaminaPercent() => MoraleStaminaPercent() + SanityDebuffPercent();

        internal static float MoraleStaminaPercent()
        {
            var morale = CrewMoralePlugin.Morale;
            return morale >= 99.999f ? CrewMoralePlugin.PeakStaminaPercent?.Value ?? 100f
                : morale >= 85f ? CrewMoralePlugin.ThrivingStaminaPercent?.Value ?? 50f
                : morale >= 70f ? CrewMoralePlugin.ConfidentStaminaPercent?.Value ?? 25f
                : morale >= 50f ? CrewMoralePlugin.StableStaminaPercent?.Value ?? 0f
                : morale >= 35f ? CrewMoralePlugin.UneasyStaminaPercent?.Value ?? -25f
                : morale >= 20f ? CrewMoralePlugin.ShakenStaminaPercent?.Value ?? -50f
                : CrewMoralePlugin.BrokenStaminaPercent?.Value ?? -100f;
        }

        /// <summary>
        /// Returns 0 when debuffs are disabled, and a null entry counts as disabled. It also
        /// returns 0 when the bridge cannot read an insanity value.
        /// </summary>
        internal static float SanityDebuffPercent()
        {
            if (CrewMoralePlugin.SanityDebuffsEnabled?.Value != true ||
                !InsanityManagerBridge.TryReadInsanity(out var insanity))
                return 0f;

            // The clamps force 0 ≤ t1 ≤ t2 ≤ t3 ≤ 100. A tier-2 threshold set to 40 while tier 1
            // is 60 is raised to 60, so the tiers can never be out of order.
            var t1 = Mathf.Clamp(
                CrewMoralePlugin.SanityDebuffTier1Threshold?.Value ?? 60f, 0f, 100f);
            var t2 = Mathf.Clamp(
                CrewMoralePlugin.SanityDebuffTier2Threshold?.Value ?? 75f, t1, 100f);
            var t3 = Mathf.Clamp(
                CrewMoralePlugin.SanityDebuffTier3Threshold?.Value ?? 90f, t2, 100f);

            // Checks the highest tier first so the most severe matching tier applies; insanity 80
            // with default thresholds returns the tier-2 value.
            if (insanity >= t3) return CrewMoralePlugin.SanityDebuffTier3Percent?.Value ?? -50f;
            if (insanity >= t2) return CrewMoralePlugin.SanityDebuffTier2Percent?.Value ?? -25f;
            if (insanity >= t1) return CrewMoralePlugin.SanityDebuffTier1Percent?.Value ?? -10f;
            return 0f;
        }

        /// <summary>
        /// Interpolates linearly from the low-morale to the high-morale recovery multiplier. With
        /// 0.5 and 1.5 configured, morale 50 gives 1.0. These two entries are dereferenced without
        /// ?., so they must be bound before any call.
        /// </summary>
        internal static float RecoveryMultiplier() =>
            Mathf.Lerp(
                CrewMoralePlugin.LowMoraleRecoveryMultiplier.Value,
                CrewMoralePlugin.HighMoraleRecoveryMultiplier.Value,
                Morale01);

        /// <summary>
        /// Shaped as a Harmony postfix. Zero and positive results are scaled by GainMultiplier, and
        /// negative results by RecoveryMultiplier. Example: -2 at morale 0 with a low multiplier of
        /// 0.5 becomes -1.
        /// </summary>
        public static void ScaleTickDelta(ref float __result) =>
            __result *= __result >= 0f ? GainMultiplier() : RecoveryMultiplier();

        /// <summary>
        /// Applies the same sign split as ScaleTickDelta to a bonus rate.
        /// </summary>
        public static void ScaleBonusRate(ref float __result) =>
            __result *= __result >= 0f ? GainMultiplier() : RecoveryMultiplier();

        public static void ScaleTzpRecovery(ref float __result)
        {
            // Only positive recovery is scaled; zero and negative results pass through unchanged.
            if (__result <= 0f) return;
            // Flooring the multiplier at 0 stops a negative config value from flipping the sign;
            // 1.765 applies only while the entry is null.
            __result *= Mathf.Max(
                0f, CrewMoralePlugin.TZPRecoveryMultiplier?.Value ?? 1.765F);
        }

        /// <summary>
        /// The parameter is named amount rather than __result, so as a Harmony prefix it rewrites
        /// the original method's argument before that method runs. Zero is left unchanged.
        /// </summary>
        public static void ScaleSpike(ref float amount)
        {
            if (amount > 0f) amount *= SpikeMultiplier();
            else if (amount < 0f) amount *= RecoveryMultiplier();
        }

        /// <summary>
        /// Does nothing when the plugin Instance is null.
        /// </summary>
        public static void AfterInsanityTick() =>
            CrewMoralePlugin.Instance?.TryTriggerAddedHallucination();
    }

    internal static class InsanityManagerBridge
    {
        /// <summary>
        /// Cached between calls; Bind replaces it, and TryReadInsanity resolves it by name if it is
        /// still null.
        /// </summary>
        private static Type _managerType;
        private static System.Reflection.MemberInfo _insanityMember;
        /// <summary>
        /// Limits the discovery log line to once per Bind, even though TryReadInsanity may run
        /// Discover many times.
        /// </summary>
        private static bool _logged;

        /// <summary>
        /// Resets the cached member and log flag so discovery runs, and logs again, against the new
        /// type.
        /// </summary>
        internal static void Bind(Type managerType)
        {
            _managerType = managerType;
            _insanityMember = null;
            _logged = false;
            Discover();
        }

        /// <summary>
        /// value is set first so every false path returns 0. While no member is found, each call
        /// retries Discover. Static members are read with a null target, converted with
        /// Convert.ToSingle and clamped, so an int 130 reads as 100. Any exception returns false,
        /// and it is logged only when debug logging is on.
        /// </summary>
        internal static bool TryReadInsanity(out float value)
        {
            value = 0f;
            try
            {
                if (_managerType == null)
                    _managerType = AccessTools.TypeByName(
                        "InsanityMod.Managers.InsanityManager");
                if (_managerType == null) return false;
                if (_insanityMember == null) Discover();
                if (_insanityMember == null) return false;

                var raw = _insanityMember is System.Reflection.FieldInfo field
                    ? field.GetValue(null)
                    : (_insanityMember as System.Reflection.PropertyInfo)?.GetValue(null);
                if (raw == null) return false;
                value = Mathf.Clamp(Convert.ToSingle(raw), 0f, 100f);
                return true;
            }
            catch (Exception e)
            {
                if (CrewMoralePlugin.DebugV2Logging?.Value == true)
                    CrewMoralePlugin.PluginLogger?.LogInfo(
                        "INSANITY READ FAILED: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Only static members are searched. Instance members on the manager are never found.
        /// </summary>
        private static void Discover()
        {
            if (_managerType == null) return;
            string[] preferredNames =
            {
                "Insanity", "_insanity", "CurrentInsanity", "currentInsanity",
                "InsanityLevel", "insanityLevel"
            };

            // For each preferred name in order, a readable numeric property is preferred over a
            // field of the same name; the first hit ends the loop.
            foreach (var name in preferredNames)
            {
                var property = _managerType.GetProperty(name,
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic |
                    System.Reflection.BindingFlags.Static);
                if (property != null && property.CanRead && IsNumeric(property.PropertyType))
                {
                    _insanityMember = property;
                    break;
                }

                var field = _managerType.GetField(name,
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic |
                    System.Reflection.BindingFlags.Static);
                if (field != null && IsNumeric(field.FieldType))
                {
                    _insanityMember = field;
                    break;
                }
            }

            // Fallback: the first readable numeric static property whose name contains "insan"
            // (ignoring case), then the same test on fields.
            if (_insanityMember == null)
                _insanityMember = _managerType.GetProperties(
                        System.Reflection.BindingFlags.NonPublic |
                        System.Reflection.BindingFlags.Public |
                        System.Reflection.BindingFlags.Static)
                    .FirstOrDefault(p => p.CanRead && IsNumeric(p.PropertyType) &&
                        p.Name.IndexOf("insan", StringComparison.OrdinalIgnoreCase) >= 0);
            if (_insanityMember == null)
                _insanityMember = _managerType.GetFields(
                        System.Reflection.BindingFlags.NonPublic |
                        System.Reflection.BindingFlags.Public |
                        System.Reflection.BindingFlags.Static)
                    .FirstOrDefault(f => IsNumeric(f.FieldType) &&
                        f.Name.IndexOf("insan", StringComparison.OrdinalIgnoreCase) >= 0);

            // Without this flag, repeated failed lookups from TryReadInsanity would log on every
            // read.
            if (_logged) return;
            _logged = true;
            CrewMoralePlugin.PluginLogger?.LogInfo(_insanityMember != null
                ? "Hallucinations attached to static InsanityMod value: " +
                  _managerType.FullName + "." + _insanityMember.Name + "."
                : "Hallucinations could not locate a static insanity value on " +
                  _managerType.FullName + ".");
        }

        /// <summary>
        /// Only built-in integer and floating types are accepted; decimal, bool and enum types are
        /// rejected.
        /// </summary>
        private static bool IsNumeric(Type t) =>
            t == typeof(float) || t == typeof(double) || t == typeof(int) ||
            t == typeof(uint) || t == typeof(short) || t == typeof(ushort) ||
            t == typeof(byte) || t == typeof(sbyte) || t == typeof(long) ||
            t == typeof(ulong);
    }

    internal static class InsanityEventThresholdIntegration
    {
        /// <summary>
        /// Patches the getter of the closed type ConfigEntry&lt;float&gt;, so the postfix runs on
        /// every float config read in the process and filters by key. Any failure becomes a warning
        /// rather than an exception.
        /// </summary>
        internal static void TryPatch(Harmony harmony, global::BepInEx.Logging.ManualLogSource logger)
        {
            try
            {
                var getter = AccessTools.PropertyGetter(
                    typeof(BepInEx.Configuration.ConfigEntry<float>), "Value");
                if (getter == null) return;
                harmony.Patch(getter,
                    postfix: new HarmonyMethod(typeof(InsanityEventThresholdIntegration),
                        nameof(ScaleThreshold)));
                logger.LogInfo("Morale-driven InsanityMod event-threshold integration active.");
            }
            catch (Exception e)
            {
                logger.LogWarning("Could not patch insanity event thresholds: " + e.Message);
            }
        }

        /// <summary>
        /// Only the three named keys are changed, matched by key alone with no section check. The
        /// adjustment is (1 - multiplier) × 20, clamped to ±20. Peak morale (0.4) adds 12, and
        /// broken morale (2) subtracts 20. The result is clamped to 5–100, so a threshold of 60
        /// reads as 40 at broken morale.
        /// </summary>
        public static void ScaleThreshold(
            BepInEx.Configuration.ConfigEntry<float> __instance,
            ref float __result)
        {
            if (__instance == null) return;
            var key = __instance.Definition.Key ?? "";
            if (key != "VoiceHauntThreshold" && key != "GhostGirlBoostThreshold" &&
                key != "TunnelVisionThreshold")
                return;

            var multiplier = InsanityIntegration.EventFrequencyMultiplier();
            var adjustment = Mathf.Clamp((1f - multiplier) * 20f, -20f, 20f);
            __result = Mathf.Clamp(__result + adjustment, 5f, 100f);
        }
    }

    [HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "KillPlayer")]
    internal static class LastStandKillPatch
    {
        [HarmonyPrefix]
        static bool Prefix(GameNetcodeStuff.PlayerControllerB __instance)
        {
            // Returning true lets KillPlayer run; null or already dead players are never
            // intercepted.
            if (__instance == null || __instance.isPlayerDead) return true;
            if (CrewMoralePlugin.IsLastStandProtected(__instance)) return false;
            // When a last stand is triggered, returning false skips the kill.
            return !CrewMoralePlugin.TryTriggerLastStand(__instance);
        }
    }

    [HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "DamagePlayer")]
    internal static class LastStandDamagePatch
    {
        [HarmonyPrefix]
        static bool Prefix(GameNetcodeStuff.PlayerControllerB __instance) =>
            !CrewMoralePlugin.IsLastStandProtected(__instance);
    }

    internal static class EnemyKillIntegration
    {
        /// <summary>
        /// Unity instance ids already rewarded this round; a HashSet rejects duplicates.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<int> RewardedEnemyIds =
            new System.Collections.Generic.HashSet<int>();

        /// <summary>
        /// Scans every loaded assembly for concrete subclasses of EnemyAI, found by name. It
        /// patches each declared, non-abstract HitEnemy that has a parameter assignable to
        /// PlayerControllerB. Each reflection step has its own try, so one broken type or method
        /// does not stop the scan. Abstract types are skipped together with the methods they
        /// declare.
        /// </summary>
        internal static void TryPatch(Harmony harmony, global::BepInEx.Logging.ManualLogSource logger)
        {
            var enemyType = AccessTools.TypeByName("EnemyAI");
            if (enemyType == null)
            {
                logger.LogWarning("Player-kill morale integration could not find EnemyAI.");
                return;
            }

            var prefix = new HarmonyMethod(typeof(EnemyKillIntegration), nameof(OnPlayerHitPrefix));
            var postfix = new HarmonyMethod(typeof(EnemyKillIntegration), nameof(OnPlayerHitPostfix));
            var patched = new System.Collections.Generic.HashSet<System.Reflection.MethodBase>();

            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                foreach (var type in GetLoadableTypes(assembly))
                {
                    if (type == null || type.IsAbstract) continue;

                    bool isEnemy;
                    try { isEnemy = enemyType.IsAssignableFrom(type); }
                    catch { continue; }
                    if (!isEnemy) continue;

                    System.Reflection.MethodInfo[] methods;
                    try
                    {
                        // DeclaredOnly lists a method only on the type that declares it, so an
                        // inherited HitEnemy is not collected again for each subclass.
                        methods = type.GetMethods(
                            System.Reflection.BindingFlags.Instance |
                            System.Reflection.BindingFlags.Public |
                            System.Reflection.BindingFlags.NonPublic |
                            System.Reflection.BindingFlags.DeclaredOnly);
                    }
                    catch { continue; }

                    foreach (var method in methods)
                    {
                        try
                        {
                            if (method == null || method.IsAbstract || method.Name != "HitEnemy")
                                continue;

                            var parameters = method.GetParameters();
                            bool hasPlayerParameter = false;
                            foreach (var parameter in parameters)
                            {
                                Type parameterType;
                                try { parameterType = parameter.ParameterType; }
                                catch { continue; }

                                try
                                {
                                    if (typeof(GameNetcodeStuff.PlayerControllerB)
                                        .IsAssignableFrom(parameterType))
                                    {
                                        hasPlayerParameter = true;
                                        break;
                                    }
                                }
                                catch { }
                            }
                            if (!hasPlayerParameter) continue;
                            // The patched set also supplies the hook count logged at the end.
                            if (patched.Contains(method)) continue;

                            try
                            {
                                harmony.Patch(method, prefix: prefix, postfix: postfix);
                                patched.Add(method);
                            }
                            catch (Exception e)
                            {
                                if (CrewMoralePlugin.DebugV2Logging?.Value == true)
                                    logger.LogDebug("Player-kill hook skipped " + type.FullName + "." +
                                        method.Name + ": " + e.GetBaseException().Message);
                            }
                        }
                        catch { }
                    }
                }
            }

            logger.LogInfo(patched.Count > 0
                ? "Player-kill morale/PC integration active (" + patched.Count + " HitEnemy hooks)."
                : "Player-kill morale/PC integration found no compatible HitEnemy methods.");
        }

        /// <summary>
        /// Records whether the enemy was already dead before the hit, so the postfix can detect the
        /// transition.
        /// </summary>
        public static void OnPlayerHitPrefix(object __instance, object[] __args, out bool __state)
        {
            __state = IsEnemyDead(__instance);
        }

        public static void OnPlayerHitPostfix(object __instance, object[] __args, bool __state)
        {
            // Awards only on an alive-to-dead change. A hit on a corpse has __state true and
            // returns early.
            if (__instance == null || __state || !IsEnemyDead(__instance))
                return;

            // Credits the first argument that is a PlayerControllerB.
            var player = FindPlayerWhoHit(__args);
            if (player == null) return;

            CrewMoralePlugin.AwardMonsterKill(__instance, player);
        }

        private static GameNetcodeStuff.PlayerControllerB FindPlayerWhoHit(object[] args)
        {
            if (args == null) return null;
            foreach (var arg in args)
            {
                if (arg is GameNetcodeStuff.PlayerControllerB player)
                    return player;
            }
            return null;
        }

        /// <summary>
        /// A missing field, a non-bool field or any error counts as not dead, so no award is made.
        /// </summary>
        private static bool IsEnemyDead(object enemyInstance)
        {
            if (enemyInstance == null) return false;
            try
            {
                var field = AccessTools.Field(enemyInstance.GetType(), "isEnemyDead");
                return field != null && field.FieldType == typeof(bool) &&
                    Convert.ToBoolean(field.GetValue(enemyInstance));
            }
            catch { return false; }
        }

        private static System.Collections.Generic.IEnumerable<Type> GetLoadableTypes(
            System.Reflection.Assembly assembly)
        {
            if (assembly == null)
                return Enumerable.Empty<Type>();

            try
            {
                return assembly.GetTypes();
            }
            catch (System.Reflection.ReflectionTypeLoadException e)
            {
                // Keeps the types that did load from a partly failed assembly instead of dropping
                // the whole assembly.
                return e.Types.Where(t => t != null);
            }
            catch
            {
                return Enumerable.Empty<Type>();
            }
        }

        /// <summary>
        /// HashSet.Add returns false for an id already present, so a caller can reward each id only
        /// once.
        /// </summary>
        internal static bool TryMarkRewarded(int instanceId)
        {
            return RewardedEnemyIds.Add(instanceId);
        }

        internal static void ResetRound()
        {
            // Clearing lets the same instance ids be rewarded again in the next round.
            RewardedEnemyIds.Clear();
        }
    }
}
