// The stand-in host: does the game's and the mod loader's part, and no more. The chainloader starts
// the plugins found in this program's folder; the game puts one player in the ship, in orbit; one
// second of frames runs; the labels both HUDs drew in the last frame are printed; the plugins go.
using System;
using System.IO;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using UnityEngine;
using Object = UnityEngine.Object;

Directory.SetCurrentDirectory(AppContext.BaseDirectory);
Chainloader.Start(AppContext.BaseDirectory);

var player = new GameObject("Player").AddComponent<PlayerControllerB>();
player.isInHangarShipRoom = true;
player.quickMenuManager = player.gameObject.AddComponent<QuickMenuManager>();
var camera = new GameObject("PlayerCamera");
camera.transform.SetParent(player.transform);
player.gameplayCamera = camera.AddComponent<Camera>();

var network = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
network.localPlayerController = player;
network.currentSaveFileName = "LCSaveFile1";
var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
round.allPlayerScripts = new[] { player };
round.inShipPhase = true;
new GameObject("HUDManager").AddComponent<HUDManager>();
new GameObject("TimeOfDay").AddComponent<TimeOfDay>();

PlayerLoop.Run(1f);
Console.WriteLine("HUD labels drawn in the last frame:");
foreach (string label in GUI.LastFrameLabels) Console.WriteLine("  " + label);

foreach (var plugin in Chainloader.Plugins) Object.Destroy(plugin.gameObject);
PlayerLoop.Step();
