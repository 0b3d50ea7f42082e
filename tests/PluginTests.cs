/*
 * Loads the PizzaProbability plugin in this process through Program.Load and checks what it logs,
 * which methods it patches, what it writes to its config file and how the apparatus and meltdown
 * turn out. Each test gets a fresh temporary folder as the current directory and a fresh console
 * capture. The constructor also clears Harmony patches, the meltdown instance and a static plugin
 * property, so no test sees another's state. These are all process-wide, which is why parallel
 * runs are turned off. The last test runs a host and a client NetworkManager in this one process
 * over loopback.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Example;
using FacilityMeltdown;
using FacilityMeltdown.MeltdownSequence.Behaviours;
using GameNetcodeStuff;
using HarmonyLib;
using PizzaProbability;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PizzaProbability.Tests
{
	/// <summary> The plugin loaded in this process as the start loads it, in a new game folder for each test. </summary>
	public class PluginTests
	{
		/// <summary>
		/// Relative path, so it lands in the folder the constructor makes current; Load writes here
		/// before the plugin's ConfigFile reads it.
		/// </summary>
		private const string ConfigPath = "BepInEx/config/PizzaProbability.cfg";
		/// <summary>
		/// Every ManualLogSource line and every Program print goes through Console.WriteLine, so
		/// assertions search this text.
		/// </summary>
		private readonly StringWriter log = new();

		public PluginTests()
		{
			// Harmony patches outlive a test, so every owner's patches are removed before plugins
			// are added again.
			new Harmony("tests").UnpatchAll();
			// MeltdownAPI.MeltdownStarted only checks this static, so a meltdown left from a
			// previous test would read as started.
			MeltdownHandler.Instance = null;
			// The plugin binds PizzaPatch with its static value as default; the game loads it once.
			AccessTools.Property(typeof(PizzaProbabilityMod).Assembly.GetType("PizzaProbability.Config.PizzaProbabilityConfig"), "PizzaPatch").SetValue(null, true);
			Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
			Directory.CreateDirectory("BepInEx/config");
			// Without this redirect the log would stay empty and every Contains assertion would
			// fail.
			Console.SetOut(log);
		}

		/// <summary>
		/// The file must exist before Program.Load, because the plugin's ConfigFile reads it in its
		/// constructor when the component is added.
		/// </summary>
		private StartOfRound Load(string config)
		{
			File.WriteAllText(ConfigPath, config);
			return Program.Load();
		}

		/// <summary>
		/// Sorted names of methods that carry at least one patch from the owner, so the expected
		/// arrays don't depend on patch order.
		/// </summary>
		private static string[] PatchedBy(string owner) => Harmony.GetAllPatchedMethods()
			.Where(m => Harmony.GetPatchInfo(m).Owners.Contains(owner)).Select(m => m.Name).Order().ToArray();

		#region Through the start

		[Fact]
		public void LoadPutsItsPrefixInPlaceOfFacilityMeltdownsAndLogsTheForecast()
		{
			Load("[Global]\nMeltdownChance = 20\nApparatusValueBase = 70\n");

			Assert.Contains("Is today pizza day?", log.ToString());
			Assert.Contains("Forecast: 20% chance of pizza.", log.ToString());
			Assert.Contains("Cost of pizza: $70", log.ToString());
			// The plugin's own patches, including FacilityMeltdown's EquipItem pull, while the
			// next line checks FacilityMeltdown keeps none of its own.
			Assert.Equal(["Awake", "CheckApparatusTaken", "ConnectClientToPlayerObject", "EquipItem", "OnShipLandedMiscEvents", "StartDisconnect", "Update"], PatchedBy(PluginInfo.PLUGIN_GUID));
			Assert.Empty(PatchedBy("me.loaforc.facilitymeltdown"));
		}

		[Fact]
		public void OldSectionsAreCarriedIntoGlobalAndLeaveTheFile()
		{
			// Settings under the three older section names are expected to move to [Global] with
			// their values; false is written back as False through invariant Convert.ToString.
			Load("[FacilityMeltdown]\nMeltdownChance = 100\n[PizzaProbability]\nApparatusValueBase = 10\n[PizzaTowerEscapeMusic]\nPizzaPatch = false\n");

			Assert.Contains("Forecast: 100% chance of pizza.", log.ToString());
			Assert.Contains("Cost of pizza: $10", log.ToString());
			Assert.Contains("Skipping PizzaTowerEscapeMusic patch.", log.ToString());
			string file = File.ReadAllText(ConfigPath);
			Assert.Matches(@"\[Global\][^\[]*MeltdownChance = 100[^\[]*ApparatusValueBase = 10[^\[]*PizzaPatch = False", file);
			Assert.DoesNotContain("[FacilityMeltdown]", file);
			Assert.DoesNotContain("[PizzaProbability]", file);
			Assert.DoesNotContain("[PizzaTowerEscapeMusic]", file);
		}

		[Fact]
		public void MoonsAreRegisteredByTheirLettersAndGetSections()
		{
			Load("[Restricted]\nMoonList = Rend,Zzz\n");

			string file = File.ReadAllText(ConfigPath);
			// The list comes from round.levels with the number and space dropped, for example "85
			// Rend" becomes Rend, sorted; Zzz from the file does not survive.
			Assert.Contains("MoonList = Adamance,Artifice,Assurance,Dine,Embrion,Experimentation,Liquidation,March,Offense,Rend,Titan,Vow\n", file);
			Assert.Contains("[Moon - Vow]", file);
			Assert.Contains("UseVowSettings = False", file);
		}

		[Fact]
		public void LandingRollIsSeededByTheMapSeed()
		{
			StartOfRound round = Load("");
			// Assumes a 50 percent default chance rolled with System.Random seeded by the map
			// seed; landing twice with 1234 must log the same verdict twice.
			string expected = new System.Random(1234).Next(0, 100) < 50 ? "Today is pizza day." : "Today is not pizza day.";

			Program.Land(round, "85 Rend", 1234);
			Program.Land(round, "85 Rend", 1234);

			// Splitting on the phrase gives one more piece than there are matches.
			Assert.Equal(2, log.ToString().Split(expected).Length - 1);
			Assert.Contains("No special offers are available in 85 Rend.", log.ToString());
		}

		[Theory]
		[InlineData(100, 160, 320, true)]
		[InlineData(0, 80, 240, false)]
		public void ApparatusPullSetsTheValueAndStartsAMeltdownOnlyOnPizzaDay(int chance, int min, int max, bool meltdown)
		{
			// Program.Play sets the value to 80 before the pull, so the chance-0 row's range lets
			// the value stay unchanged.
			StartOfRound round = Load($"[Global]\nMeltdownChance = {chance}\n");

			LungProp apparatus = Program.Play(round, "85 Rend", 1234);

			Assert.InRange(apparatus.scrapValue, min, max);
			Assert.Equal(meltdown, MeltdownHandler.Instance != null);
		}

		[Theory]
		[InlineData(100, true)]
		[InlineData(0, false)]
		public void MeltdownMusicIsMutedAndEscapeMusicWaitsForAMeltdown(int chance, bool escapeMusic)
		{
			StartOfRound round = Load($"[Global]\nMeltdownChance = {chance}\n");

			Program.Play(round, "85 Rend", 1234);

			Assert.Equal(escapeMusic, log.ToString().Contains("the escape music plays"));
			if (escapeMusic)
			{
				// The meltdown's private meltdownMusic field, read by Program.Play through
				// Traverse, is expected to be turned down to 0.
				Assert.Contains("Meltdown music volume: 0", log.ToString());
			}
		}

		#endregion Through the start

		#region Load

		[Fact]
		public void WithoutFacilityMeltdownsPrefixNothingMoreIsPatched()
		{
			// An empty file makes every Bind fall back to its default.
			File.WriteAllText(ConfigPath, "");
			GameObject plugins = new();
			plugins.AddComponent<FacilityMeltdownPlugin>();
			// FacilityMeltdown's prefix is removed between the two plugins' Awake calls, so
			// PizzaProbability starts without finding it.
			new Harmony("tests").UnpatchAll("me.loaforc.facilitymeltdown");
			plugins.AddComponent<PizzaProbabilityMod>();

			Assert.Contains("Failed to locate FacilityMeltdown. PizzaProbability is now disabled.", log.ToString());
			Assert.Equal(["Awake", "OnShipLandedMiscEvents"], PatchedBy(PluginInfo.PLUGIN_GUID));
		}

		[Fact]
		public void PizzaPatchOffLeavesBothMusicsAlone()
		{
			// Vow uses the global chance 0, yet the escape music still plays because PizzaPatch is
			// off; Rend then melts down with its own chance 100 and the music volume stays 1.
			StartOfRound round = Load("[Global]\nMeltdownChance = 0\nPizzaPatch = false\n[Moon - Rend]\nUseRendSettings = true\nMeltdownChance = 100\n");

			Program.Play(round, "56 Vow", 1234);
			Assert.Contains("Meltdown running: False", log.ToString());
			Assert.Contains("the escape music plays", log.ToString());
			Program.Play(round, "85 Rend", 1234);

			Assert.Contains("Skipping PizzaTowerEscapeMusic patch. PizzaPatch is disabled via config.", log.ToString());
			Assert.Contains("Meltdown music volume: 1", log.ToString());
		}

		#endregion Load

		#region Rules

		[Fact]
		public void GordionIsLeftOutAndANewMoonGetsASection()
		{
			StartOfRound round = Load("");
			// The second name expects digits, spaces and the hyphen removed, giving NewMoon;
			// Gordion must not appear at all.
			round.levels = [new SelectableLevel { PlanetName = "71 Gordion" }, new SelectableLevel { PlanetName = "9 New-Moon 2" }];

			// Awake runs again by message so the patched StartOfRound.Awake registers the new
			// level list.
			round.gameObject.SendMessage("Awake");

			string file = File.ReadAllText(ConfigPath);
			Assert.Contains(",NewMoon,", file);
			Assert.Contains("[Moon - NewMoon]", file);
			Assert.DoesNotContain("Gordion", file);
		}

		[Fact]
		public void OnlyAMoonWithItsToggleOnUsesItsOwnSettings()
		{
			// Vow has no UseVowSettings toggle, so its chance 0 is ignored and the global 100
			// applies.
			StartOfRound round = Load("[Global]\nMeltdownChance = 100\n[Moon - Rend]\nUseRendSettings = true\nMeltdownChance = 0\n[Moon - Vow]\nMeltdownChance = 0\n");

			Program.Land(round, "85 Rend", 1);
			Program.Land(round, "56 Vow", 1);

			// Trim drops any carriage return before each line is compared exactly.
			string[] lines = log.ToString().Split('\n').Select(l => l.Trim()).Where(l => l.Contains("offers") || l.Contains("Today is")).ToArray();
			Assert.Equal(
				[
					"[Info   : PizzaProbability] Special offers are available in 85 Rend. (Using moon-specific settings.)",
					"[Info   : PizzaProbability] Today is not pizza day. (Apparatus is safe.)",
					"[Info   : PizzaProbability] No special offers are available in 56 Vow. (Using global settings.)",
					"[Info   : PizzaProbability] Today is pizza day. (Apparatus is unsafe.)",
				], lines);
		}

		[Theory]
		[InlineData(0, "Today is not pizza day.")]
		[InlineData(100, "Today is pizza day.")]
		public void ChanceZeroNeverAndHundredAlwaysMeltsDown(int chance, string day)
		{
			StartOfRound round = Load($"[Global]\nMeltdownChance = {chance}\n");

			// 100 different seeds; with chance 0 or 100 every landing must give the same verdict.
			for (int seed = 0; seed < 100; seed++)
			{
				Program.Land(round, "85 Rend", seed);
			}

			Assert.Equal(100, log.ToString().Split(day).Length - 1);
		}

		[Fact]
		public void AnApparatusNotDockedKeepsItsValue()
		{
			StartOfRound round = Load("[Global]\nMeltdownChance = 100\n");
			Program.Land(round, "85 Rend", 1);
			// Not docked, so FacilityMeltdown's pull check and the value change are both expected
			// to skip it.
			LungProp apparatus = new() { isLungDocked = false, scrapValue = 80 };

			apparatus.EquipItem();

			Assert.Equal(80, apparatus.scrapValue);
			Assert.Null(MeltdownHandler.Instance);
		}

		[Fact]
		public void WithTheMultiplierOffTheApparatusKeepsItsValue()
		{
			StartOfRound round = Load("[Global]\nMeltdownChance = 100\nApparatusValueMultiplier = false\n");

			LungProp apparatus = Program.Play(round, "85 Rend", 1);

			Assert.Equal(80, apparatus.scrapValue);
			Assert.NotNull(MeltdownHandler.Instance);
		}

		#endregion Rules

		#region Config sync

		/// <summary>
		/// Each row sends these raw bytes back as the host's reply and pairs them with the error
		/// the client must log.
		/// </summary>
		[Theory]
		[InlineData(new byte[] { 1, 2 }, "Recieved the wrong order. (Config failed to sync with host.)")]
		[InlineData(new byte[] { 100, 0, 0, 0, 1, 2, 3 }, "Recieved a cold pizza. (Config failed to sync with host.)")]
		[InlineData(new byte[] { 4, 0, 0, 0, 60, 120, 47, 62 }, "Why is there cereal on my pizza? (Error deserializing instance.)")]
		public void AShortOrUnreadableMessageFromTheHostIsRefused(byte[] message, string error)
		{
			StartOfRound round = Load("[Global]\nMeltdownChance = 0\n");
			int port = SyncTests.FreePort();
			NetworkManager host = new();
			host.StartHost(port);
			// The handler plays the host side, answering the request with the row's bytes instead
			// of real settings.
			host.CustomMessagingManager.RegisterNamedMessageHandler("PizzaProbability_OnRequestConfigSync", (client, _) =>
			{
				using FastBufferWriter writer = new(message.Length, Allocator.Temp);
				writer.WriteBytesSafe(message);
				host.CustomMessagingManager.SendNamedMessage("PizzaProbability_OnReceiveConfigSync", client, writer);
			});
			// Created after the host, so NetworkManager.Singleton is the client when the patched
			// ConnectClientToPlayerObject runs.
			NetworkManager client = new();
			client.StartClient(port);

			new PlayerControllerB().ConnectClientToPlayerObject();
			// The host's Update returns true once the request arrives, and its handler replies;
			// the client's Update then returns true when the reply is handed to the plugin.
			Assert.True(SpinWait.SpinUntil(host.Update, 10000));
			Assert.True(SpinWait.SpinUntil(client.Update, 10000));
			client.Shutdown();
			host.Shutdown();

			Assert.Contains(error, log.ToString());
			Assert.DoesNotContain("The pizza is here!", log.ToString());
			// With the reply refused, the client keeps its own chance of 0.
			Program.Land(round, "85 Rend", 1);
			Assert.Contains("Today is not pizza day.", log.ToString());
		}

		#endregion Config sync
	}
}
