// The start: does the host's part. BepInEx loads FacilityMeltdown and PizzaProbability, then the game
// plays a landing. Run from the game folder: MOON SEED, then "host PORT" or "client PORT" to play together.
using System;
using System.Diagnostics;
using System.Threading;
using FacilityMeltdown;
using FacilityMeltdown.API;
using FacilityMeltdown.MeltdownSequence.Behaviours;
using GameNetcodeStuff;
using HarmonyLib;
using PizzaProbability;
using PizzaTowerEscapeMusic;
using Unity.Netcode;
using UnityEngine;

namespace Example
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			string mode = args.Length > 3 ? args[2] : "";
			StartOfRound round = Load();
			NetworkManager network = new();
			if (mode == "client")
			{
				if (!network.StartClient(int.Parse(args[3])))
				{
					Console.WriteLine("No host answered.");
					return 1;
				}
			}
			else
			{
				network.StartHost(mode == "host" ? int.Parse(args[3]) : 0);
			}
			new PlayerControllerB().ConnectClientToPlayerObject();

			if (mode == "host" && !(Pump(() => network.Update() | network.ConnectedClientsIds.Count > 1) && Pump(() => network.Update() | network.ConnectedClientsIds.Count == 1)))
			{
				Console.WriteLine("No client joined and left in time.");
			}
			if (mode == "client" && !Pump(network.Update))
			{
				Console.WriteLine("The host sent no settings in time.");
			}

			Play(round, args[0], int.Parse(args[1]));

			if (mode == "client")
			{
				// Leaves, then lands once more on its own, as in the next game.
				new GameNetworkManager().StartDisconnect();
				Land(round, args[0], int.Parse(args[1]));
			}
			return 0;
		}

		/// <summary> BepInEx loads FacilityMeltdown, then PizzaProbability; the game starts a round. </summary>
		public static StartOfRound Load()
		{
			GameObject plugins = new();
			plugins.AddComponent<FacilityMeltdownPlugin>();
			plugins.AddComponent<PizzaProbabilityMod>();
			return new GameObject().AddComponent<StartOfRound>();
		}

		/// <summary> Lands on the level named moon, or a new level of that name. </summary>
		public static void Land(StartOfRound round, string moon, int seed)
		{
			round.currentLevel = Array.Find(round.levels, level => level.PlanetName == moon) ?? new SelectableLevel { PlanetName = moon };
			round.randomMapSeed = seed;
			round.OnShipLandedMiscEvents();
		}

		/// <summary> Lands, pulls the docked apparatus, plays one frame and prints what a player would see. </summary>
		public static LungProp Play(StartOfRound round, string moon, int seed)
		{
			Land(round, moon, seed);
			LungProp apparatus = new() { isLungDocked = true, scrapValue = 80 };
			apparatus.EquipItem();

			new GameObject().AddComponent<GameEventListener>().gameObject.SendMessage("Update");
			MeltdownHandler.Instance?.gameObject.SendMessage("Update");

			Console.WriteLine($"Apparatus value: {apparatus.scrapValue}");
			Console.WriteLine($"Meltdown running: {MeltdownAPI.MeltdownStarted}");
			if (MeltdownAPI.MeltdownStarted)
			{
				Console.WriteLine($"Meltdown music volume: {Traverse.Create(MeltdownHandler.Instance).Field<AudioSource>("meltdownMusic").Value.volume}");
			}
			return apparatus;
		}

		/// <summary> Waits until done says so, giving up after 30 seconds. </summary>
		private static bool Pump(Func<bool> done)
		{
			for (Stopwatch clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < 30; Thread.Sleep(10))
			{
				if (done())
				{
					return true;
				}
			}
			return false;
		}
	}
}
