/*
 * Resets morale to its starting value when the game fires the crew after a missed quota deadline.
 * It does this by putting a Harmony prefix on StartOfRound's firing methods. Both the RPC name and
 * the plain name are tried, and each one that exists gets the same prefix. The logged count shows
 * how many were attached.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;

namespace JalbeDex.CrewMorale
{
    internal static class MoraleResetIntegration
    {
        internal static void TryPatch(Harmony harmony, ManualLogSource logger)
        {
            int patched = 0;
            try
            {
                var candidates = new[]
                {
                    new { Type = typeof(StartOfRound), Name = "FirePlayersAfterDeadlineClientRpc" },
                    new { Type = typeof(StartOfRound), Name = "FirePlayersAfterDeadline" }
                };

                foreach (var candidate in candidates)
                {
                    var method = AccessTools.Method(candidate.Type, candidate.Name);
                    if (method == null)
                        continue;
                    harmony.Patch(method, prefix: new HarmonyMethod(typeof(MoraleResetIntegration), nameof(ResetPrefix)));
                    patched++;
                }

                logger?.LogInfo($"Morale reset integration active ({patched} quota-failure hooks + runtime fallback).");
            }
            catch (Exception e)
            {
                logger?.LogWarning("Could not patch morale reset lifecycle: " + e.Message);
            }
        }

        /// <summary>
        /// Returns void, so as a prefix it cannot skip the game's method, and the original still
        /// runs after the reset.
        /// </summary>
        public static void ResetPrefix()
        {
            CrewMoralePlugin.ResetMoraleToStarting("quota/lobby reset hook");
        }
    }
}
