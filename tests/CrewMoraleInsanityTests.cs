/*
 * Each test builds a Host, sometimes at a chosen morale, and sets the static
 * InsanityManager.Insanity and the local player's ship and factory flags. It then steps frames
 * through host.Run and checks what Crew Morale did to InsanityMod: scaled rates and spikes, event
 * thresholds, hallucination objects, lamp intensities, HUD text and labels, and log lines. Clips
 * and lamps that a test needs found are made before the Host, and each Host is disposed when its
 * test ends.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BetterScanVision;
using InsanityMod;
using InsanityMod.Managers;
using JalbeDex.CrewMorale;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace JalbeDex.Tests
{
    /// <summary>Crew Morale with InsanityMod's stand-in, loaded beside it by the chainloader.</summary>
    public class CrewMoraleInsanityTests
    {
        [Fact]
        public void ShakenMoraleScalesInsanityGainSpikesRecoveryAndTzp()
        {
            using var host = Host.AtMorale(30f);
            host.Local.isInHangarShipRoom = false;
            host.Local.isInsideFactory = true;
            // At morale 30, passive gain away from the ship runs at 2.1 times its base, and so
            // does the inside-factory bonus rate.
            Assert.Equal(InsanityCalculator.AwayFromShipPerSecond * 2.1f, InsanityCalculator.TickDelta(), 4);
            Assert.Equal(InsanityModifiers.InsideFactoryPerSecond * 2.1f, InsanityModifiers.ComputeBonusRate(), 4);
            InsanityManager.Insanity = 20f;
            // A spike is scaled less than the per-second gain: 20 + 10 × 1.3 = 33.
            InsanityManager.AddInsanity(10f);
            Assert.Equal(33f, InsanityManager.Insanity, 4);
            Assert.Equal(30f, InsanityModifiers.TZPBuff(), 1);

            host.Local.isInHangarShipRoom = true;
            // Back in the ship, the rate is scaled by Lerp(0.65, 1.6, 0.3) = 0.65 + 0.95 × 0.3 =
            // 0.935.
            Assert.Equal(InsanityCalculator.InShipPerSecond * Mathf.Lerp(0.65f, 1.6f, 0.3f), InsanityCalculator.TickDelta(), 4);
        }

        [Theory]
        [InlineData(100f, 82f, false)]
        [InlineData(10f, 50f, true)]
        public void MoraleShiftsInsanityModEventThresholds(float morale, float threshold, bool hauntedAt75)
        {
            using var host = Host.AtMorale(morale);
            // The voice-haunt threshold is 82 at morale 100 and 50 at morale 10, so insanity 75
            // causes haunting only in the second case.
            Assert.Equal(threshold, InsanityModPlugin.VoiceHauntThreshold.Value);
            Assert.Equal(10f, BetterScanVisionBase.configValues.visionIntensityMaxScalar.Value);
            InsanityManager.Insanity = 75f;
            host.Run(0.1f);
            Assert.Equal(hauntedAt75, InsanityManager.VoiceHaunting);
        }

        private static Host HallucinatingHost(int eventType)
        {
            // BaseChance 1 makes a hallucination fire, and DebugForceEventType picks the kind: 1
            // is phantom audio, 2 a shadow figure and 3 a light flicker. Insanity is set before
            // Land, so the event already exists when the host is returned.
            var host = new Host((CrewMoralePlugin.Guid, $"[V2 - Hallucinations]\nBaseChance = 1\nDebugForceEventType = {eventType}\n"));
            host.Local.isInHangarShipRoom = false;
            InsanityManager.Insanity = 100f;
            CrewMoraleWorldTests.Land(host);
            return host;
        }

        [Fact]
        public void PhantomAudioPlaysOneOfTheGamesLoadedSounds()
        {
            // The clip that plays must be one of the first two, so MenuMusic is never expected to
            // play even though it is loaded.
            var clips = new[] { "Footstep1", "DoorCreak", "MenuMusic" }.Select(n => new AudioClip { name = n }).ToList();
            using var host = HallucinatingHost(1);
            AudioSource source = GameObject.Find("JalbeDex_PhantomAudio").GetComponent<AudioSource>();
            Assert.Contains(source.clip, clips.Take(2));
            Assert.Equal(1f, source.spatialBlend);
        }

        [Fact]
        public void ShadowFigureStandsWithoutColliders()
        {
            using var host = HallucinatingHost(2);
            GameObject figure = GameObject.Find("JalbeDex_LocalHallucination");
            // The figure's hierarchy holds four renderers and no colliders.
            Assert.Equal(4, figure.GetComponentsInChildren<Renderer>(true).Length);
            Assert.Empty(figure.GetComponentsInChildren<Collider>(true));
        }

        private static List<Light> LightsAround(int count) => Enumerable.Range(1, count).Select(i =>
        {
            var light = new GameObject("Lamp" + i).AddComponent<Light>();
            light.transform.position = new Vector3(i * 3f, 2f, 0f);
            return light;
        }).ToList();

        [Fact]
        public void LightFlickerDimsUpToFiveNearbyLightsThenRestoresThem()
        {
            List<Light> lights = LightsAround(6);
            using var host = HallucinatingHost(3);
            // Of the six lamps, at x = 3 to 18, only the five nearest drop below 0.2; the sixth
            // keeps intensity 1, and one second later every lamp is back at 1.
            Assert.Equal(5, lights.Take(5).Count(l => l.intensity < 0.2f));
            Assert.Equal(1f, lights[5].intensity);
            host.Run(1f);
            Assert.All(lights, l => Assert.Equal(1f, l.intensity));
        }

        [Fact]
        public void UnloadingRestoresLightsStillDimmed()
        {
            List<Light> lights = LightsAround(1);
            using var host = HallucinatingHost(3);
            Assert.True(lights[0].intensity < 0.2f);
            // Destroying the plugins during the flicker puts the dimmed lamp back to 1 without
            // waiting for the flicker to end.
            host.DestroyPlugins();
            Assert.Equal(1f, lights[0].intensity);
        }

        [Fact]
        public void HighInsanityStacksASanityDebuffOnInteractionAndStamina()
        {
            using var host = new Host();
            InsanityManager.Insanity = 80f;
            // At insanity 80 the debuff shows as -25% on both the interaction and the stamina
            // labels within 0.3 seconds.
            host.Run(0.3f);
            Assert.Contains("INT -25%", host.Labels);
            Assert.Contains("STAM -25%", host.Labels);
        }

        [Fact]
        public void ScreenPulsesComeAndGoFromSixtyInsanityAndNeverBelow()
        {
            using var host = new Host();
            // At 55, which is below sixty, ten seconds bring no pulse into the log.
            InsanityManager.Insanity = 55f;
            host.Run(10f);
            Assert.DoesNotContain("SANITY VISUAL", host.Log);

            host.Local.isInHangarShipRoom = false;
            InsanityManager.Insanity = 100f;
            host.Run(15f);
            // A pulse begins only once the one before has ended.
            Assert.True(Regex.Matches(host.Log, "SANITY VISUAL").Count >= 2);
        }

        [Fact]
        public void InsanityHudIsRaisedAndShowsAFalseValueOnlyAtHighInsanity()
        {
            using var host = new Host();
            host.Local.isPlayerDead = true; // the real value then stands still
            InsanityManager.Insanity = 90f;
            GameObject root = GameObject.Find("InsanityHud_Root");
            Text value = root.GetComponentsInChildren<Text>(true).Single();
            var shown = new HashSet<string>();
            // Sixty runs of 0.05 s cover three seconds, and every reading must parse as a
            // percentage between 70 and 100.
            for (int frame = 0; frame < 60; frame++)
            {
                host.Run(0.05f);
                shown.Add(value.text);
                Assert.InRange(float.Parse(value.text.TrimEnd('%')), 70f, 100f);
            }
            Assert.Equal(490f, root.GetComponent<RectTransform>().anchoredPosition.y);
            // At least one reading differs from the true 90%, while the stored insanity stays at
            // 90.
            Assert.Contains(shown, text => text != "90%");
            Assert.Equal(90f, InsanityManager.Insanity);

            InsanityManager.Insanity = 50f;
            host.Run(0.1f);
            // At 50 the HUD shows the true value.
            Assert.Equal("50%", value.text);
        }
    }
}
