using BepInEx;
using FacilityMeltdown.API;
using HarmonyLib;
using PizzaProbability.Config;
using PizzaProbability.Patches;
using PizzaTowerEscapeMusic;
using System;
using System.Reflection;
using UnityEngine;


namespace PizzaProbability
{
	/// <summary>
	/// Plugin entry point. Each patch group is applied in order, and a failure in any of the first
	/// three steps stops loading, so later steps never run against a half-patched game.
	/// </summary>
	[BepInPlugin(PluginInfo.PLUGIN_GUID, PluginInfo.PLUGIN_NAME, PluginInfo.PLUGIN_VERSION)]
	public class PizzaProbabilityMod : BaseUnityPlugin
	{
		#region Properties

		private readonly Harmony harmony = new(PluginInfo.PLUGIN_GUID);
		internal static BepInEx.Logging.ManualLogSource Logger;
		internal static PizzaProbabilityConfig Config;
		private static System.Random solarFlares;
		private static System.Random stockMarket;
		private static bool coreUnstable;

		#endregion Properties

		#region BaseUnityPlugin

		/// <summary>
		/// PizzaProbabiltyMod entry class.
		/// </summary>
		private void Awake()
		{
			Logger = base.Logger;
			Logger.LogInfo("Is today pizza day?");

			// Config must exist before any patch runs, since the StartOfRound patch reads it on
			// Awake and on landing.
			Config = new PizzaProbabilityConfig(base.Config);

			// First, patch StartOfRound to delay pizza day detection.
			try
			{
				// Patched first so moons are registered and the roll is made on landing, before
				// any apparatus pickup can call FindOut.
				harmony.PatchAll(typeof(StartOfRoundPatch));
			}
			catch
			{
				Logger.LogError("Failed to patch StartOfRound. PizzaProbability is now disabled.");
				return;
			}

			// Second, unpatch and repatch LungProp to detect apparatus type and delay pizza day execution.
			try
			{
				// Starts non-null and is cleared only when the FacilityMeltdown prefix is found,
				// so a non-null value afterwards means that prefix was absent.
				MethodInfo info = typeof(LungProp).GetMethod("EquipItem");

				// Unpatch the FacilityMeltdown method.
				// (It's easy to get into a race condition if we can't do this.)
				foreach (Patch p in Harmony.GetPatchInfo(info).Prefixes)
				{
					// Matched by Harmony owner id, so only that prefix is removed and other mods'
					// prefixes stay in place.
					if (p.owner == "me.loaforc.facilitymeltdown")
					{
						harmony.Unpatch(info, p.PatchMethod);
						info = null;
						break;
					}
				}

				// Without FacilityMeltdown's prefix removed, both prefixes would decide on a
				// meltdown, so loading stops here.
				if (info != null)
				{
					Logger.LogError("Failed to locate FacilityMeltdown. PizzaProbability is now disabled.");
					return;
				}
			}
			catch (Exception error)
			{
				Logger.LogError($"Failed to unpatch LungProp. PizzaProbability is now disabled.\n{error}");
				return;
			}

			// At this point, we can repatch LungProp!
			try
			{
				// Our prefix replaces the removed one and becomes the only path from apparatus
				// pickup to a meltdown.
				harmony.PatchAll(typeof(LungPropPatch));
			}
			catch
			{
				Logger.LogError("Failed to patch LungProp. PizzaProbability is now disabled.");
				return;
			}

			PizzaProbabilityConfig.ActiveSettings.OutputForecast();
			PizzaProbabilityConfig.ActiveSettings.OutputEconomy();

			// Third, patch GameNetworkManager to sync config between host and client.
			try
			{
				// Sync patches fail softly: without them each player keeps their local config and
				// the mod still runs.
				harmony.PatchAll(typeof(GameNetworkManagerPatch));
				try
				{
					harmony.PatchAll(typeof(PlayerControllerBPatch));
				}
				catch
				{
					Logger.LogError("Failed to patch PlayerControllerB. Config sync is now disabled.");
				}
			}
			catch
			{
				Logger.LogError("Failed to patch GameNetworkManager. Config sync is now disabled.");
			}

			// Last, if opted, patch PizzaTowerEscapeMusic to disable music playing on apparatus pickup.
			if (PizzaProbabilityConfig.PizzaPatch)
			{
				try
				{
					// The music patch is optional, so a missing PizzaTowerEscapeMusic only logs at
					// info level.
					harmony.PatchAll(typeof(GameEventListenerPatch));
					try
					{
						harmony.PatchAll(typeof(MeltdownHandlerPatch));
					}
					catch
					{
						Logger.LogError("Failed to patch FacilityMeltdown. Default music will not be muted.");
					}
				}
				catch
				{
					Logger.LogInfo("Failed to patch PizzaTowerEscapeMusic. Ignore this if not using PTEM.");
				}
			}
			else
			{
				Logger.LogInfo("Skipping PizzaTowerEscapeMusic patch. PizzaPatch is disabled via config.");
			}
		}
		#endregion BaseUnityPlugin

		#region Static Functions
		/// <summary>
		/// Initializes a random number generator for the next moon.
		/// </summary>
		/// <param name="round"> The round object of the next moon. </param>
		internal static void Randomize(StartOfRound round)
		{
			// Both generators are seeded from the shared map seed, so every player gets the same
			// roll and the same value. The offset of 100 keeps the value stream apart from the
			// meltdown roll.
			solarFlares = new System.Random(round.randomMapSeed);
			stockMarket = new System.Random(round.randomMapSeed - 100);

			// Next(0, 100) yields 0..99, so a chance of 0 never melts down and 100 always does.
			// For example, a chance of 50 hits on rolls 0..49.
			if (solarFlares.Next(0, 100) < PizzaProbabilityConfig.GetMoonSettings(round.currentLevel.PlanetName).MeltdownChance)
			{
				coreUnstable = true;
				Logger.LogInfo("Today is pizza day. (Apparatus is unsafe.)");
			}
			else
			{
				coreUnstable = false;
				Logger.LogInfo("Today is not pizza day. (Apparatus is safe.)");
			}
		}

		/// <summary>
		/// Based on the value of coreUnstable, starts a run-safe meltdown and scales apparatus cost.
		/// </summary>
		/// <param name="apparatus"> The LungProp component of the apparatus. </param>
		internal static void FindOut(LungProp apparatus)
		{
			// First, Check if the apparatus is valid and equipped to the terminal.
			if (apparatus != null && apparatus.isLungDocked && !MeltdownAPI.MeltdownStarted)
			{
				// It's pizza day!
				if (coreUnstable)
				{
					// Set apparatus value.
					if (stockMarket != null && PizzaProbabilityConfig.ActiveSettings.ApparatusValueMultiplier)
					{
						// Upper bound gets +1 because Next excludes its maximum. For example, a
						// base of 80 with factors 2.0 to 4.0 gives Next(160, 321), so values run
						// 160..320.
						apparatus.SetScrapValue(
							stockMarket.Next(
								Convert.ToInt32(PizzaProbabilityConfig.ActiveSettings.SpicyApparatusMinFactor * PizzaProbabilityConfig.ActiveSettings.ApparatusValueBase),
								1 + Convert.ToInt32(PizzaProbabilityConfig.ActiveSettings.SpicyApparatusMaxFactor * PizzaProbabilityConfig.ActiveSettings.ApparatusValueBase)
							)
						);
						// Cleared so the value is set once per landing; re-equipping the docked
						// apparatus keeps the first price.
						stockMarket = null;

						Logger.LogInfo($"Added extra cheese to the pizza. (Set apparatus value to ${apparatus.scrapValue}.)");
					}

					// Start meltdown.
					Logger.LogInfo("The pizza is spicy! (Meltdown may proceed.)");
					// Runs only when no meltdown has started yet, so a second call in the same
					// round is prevented by the MeltdownStarted check.
					MeltdownAPI.StartMeltdown("PizzaProbability");
				}
				else // No pizza day. :(
				{
					// Set apparatus value.
					if (stockMarket != null && PizzaProbabilityConfig.ActiveSettings.ApparatusValueMultiplier)
					{
						apparatus.SetScrapValue(
							stockMarket.Next(
								Convert.ToInt32(PizzaProbabilityConfig.ActiveSettings.SafeApparatusMinFactor * PizzaProbabilityConfig.ActiveSettings.ApparatusValueBase),
								1 + Convert.ToInt32(PizzaProbabilityConfig.ActiveSettings.SafeApparatusMaxFactor * PizzaProbabilityConfig.ActiveSettings.ApparatusValueBase)
							)
						);
						stockMarket = null;

						Logger.LogInfo($"Added extra sauce to the pizza. (Set apparatus value to ${apparatus.scrapValue}.)");
					}

					Logger.LogInfo("The pizza is basic. (Meltdown was blocked.)");
				}
			}
		}

		/// <summary>
		/// Mutes the default meltdown music while patching.
		/// </summary>
		/// <param name="music"> The meltdown music. </param>
		internal static void MuteDefaultMusic(AudioSource music)
		{
			// Applied on every MeltdownHandler update, so the volume stays at zero for the whole
			// meltdown.
			music.volume = 0.0f;
		}
        #endregion Static Functions
    }
}
