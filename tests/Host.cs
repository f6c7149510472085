// Does the mod loader's and the game's part for one test, on the stand-ins in stubs/: the chainloader
// starts every plugin in the test folder (both plugins and the other mods' stand-ins), and the game
// holds a local player in the ship, in orbit, with the HUD and the quota clock.
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalbeDex.Tests
{
    internal sealed class Host : IDisposable
    {
        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _log = new StringWriter();
        public readonly GameNetworkManager Network;
        public readonly StartOfRound Round;
        public readonly TimeOfDay Quota;
        public readonly PlayerControllerB Local;

        /// <param name="config">Lines written beforehand to a plugin's .cfg file, by its GUID.</param>
        public Host(params (string Guid, string Lines)[] config)
        {
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            if (Directory.Exists("BepInEx")) Directory.Delete("BepInEx", true);
            foreach (string save in Directory.GetFiles(".", "LCSaveFile*")) File.Delete(save);
            Directory.CreateDirectory(Path.Combine("BepInEx", "config"));
            foreach (var (guid, lines) in config) File.WriteAllText(ConfigPath(guid), lines);
            Console.SetOut(_log);

            Chainloader.Start(AppContext.BaseDirectory);
            Network = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
            Round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            new GameObject("HUDManager").AddComponent<HUDManager>();
            Quota = new GameObject("TimeOfDay").AddComponent<TimeOfDay>();
            Local = AddPlayer(0);
            Local.quickMenuManager = Local.gameObject.AddComponent<QuickMenuManager>();
            Network.localPlayerController = Local;
        }

        /// <summary>A host whose Crew Morale starts at the given morale, set in its .cfg file.</summary>
        public static Host AtMorale(float morale) =>
            new Host((JalbeDex.CrewMorale.CrewMoralePlugin.Guid, $"[Morale]\nStartingMorale = {morale}\n"));

        public static string ConfigPath(string guid) => Path.Combine("BepInEx", "config", guid + ".cfg");

        public string Log => _log.ToString();

        /// <summary>What the HUDs drew in the last frame, a label a line.</summary>
        public string Labels => string.Join("\n", GUI.LastFrameLabels);

        /// <summary>A controlled, living player in the ship, with a camera, on the round's roster.</summary>
        public PlayerControllerB AddPlayer(ulong clientId)
        {
            var player = new GameObject("Player" + clientId).AddComponent<PlayerControllerB>();
            player.playerClientId = clientId;
            player.isInHangarShipRoom = true;
            var camera = new GameObject("Camera" + clientId);
            camera.transform.SetParent(player.transform);
            player.gameplayCamera = camera.AddComponent<Camera>();
            Round.allPlayerScripts = Round.allPlayerScripts.Append(player).ToArray();
            return player;
        }

        /// <summary>Steps the player loop for the given game time.</summary>
        public void Run(float seconds, float frame = 0.05f) => PlayerLoop.Run(seconds, frame);

        public void DestroyPlugins()
        {
            foreach (var plugin in Chainloader.Plugins) Object.Destroy(plugin.gameObject);
            PlayerLoop.Step();
        }

        public void Dispose()
        {
            foreach (var gameObject in Object.FindObjectsOfType<GameObject>()) Object.Destroy(gameObject);
            PlayerLoop.Step();
            Console.SetOut(_console);
        }
    }
}
