using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using BepInEx.Configuration;
using Unity.Collections;
using Unity.Netcode;


namespace PizzaProbability.Config
{
    /// <summary>
    /// Holds a default and an active copy of T; the active copy can be swapped for the host's copy
    /// and reverted later.
    /// </summary>
    [Serializable]
    internal class SyncedInstance<T>
    {
		/// <summary> The size of an int in bytes. </summary>
		[NonSerialized]
		protected static int IntSize = 4;
		/// <summary> The default static instance of the object. </summary>
		protected static T Default { get; private set; }

        /// <summary> The active static instance of the object. </summary>
        protected static T Instance { get; private set; }

        /// <summary> Checks whether or not the current instance is running a LAN host. </summary>
        protected static bool IsHost => NetworkManager.Singleton.IsHost;

        /// <summary> Checks whether or not the current instance is running a LAN client. </summary>
        protected static bool IsClient => NetworkManager.Singleton.IsClient;

        /// <summary> Gets the CustomMessagingManager for the current connection. </summary>
        protected static CustomMessagingManager MessageManager => NetworkManager.Singleton.CustomMessagingManager;

        /// <summary>
        /// Populates the static instance variables with a new instance.
        /// </summary>
        /// <param name="instance"> The new instance of T. </param>
        protected void InitInstance(T instance)
        {
            // Default keeps the local config so RevertSync can restore it after a host sync
            // replaces Instance.
            Default = instance;
            Instance = instance;
            IntSize = sizeof(int);
        }

        /// <summary>
        /// Synchronizes the Instance with an updated config object from the host.
        /// </summary>
        /// <param name="data"> An encoded binary array representating T. </param>
        /// <returns> Whether the deserialization succeeded. </returns>
        protected static bool SyncInstance(byte[] data)
        {
            // On a failed deserialize Instance keeps the config it had.
            T instance = DeserializeFromBytes(data);
            Instance = instance ?? Instance;
            return instance != null;
        }

        /// <summary>
        /// Reverts the Instance to its default settings.
        /// </summary>
        internal static void RevertSync()
        {
            Instance = Default;
        }

		/// <summary>
		/// Saves the current instance.
		/// </summary>
		/// <param name="val"> The current T instance. </param>
		/// <returns> An encoded binary array representing T. </returns>
		protected static byte[] SerializeToBytes(T val)
		{
			// DataContractSerializer reads only fields it may serialize; the [NonSerialized]
			// ConfigEntry fields stay out of the payload.
			DataContractSerializer serializer = new(typeof(T));
			using MemoryStream ms = new();

			try
			{
				serializer.WriteObject(ms, val);
				return ms.ToArray();
			}
			catch (Exception e)
			{
				PizzaProbabilityMod.Logger.LogError($"Is cereal a pizza topping? (Error serializing instance.)\n{e}");
				// A null return reaches OnRequestSync, where data.Length would throw outside its
				// try block.
				return null;
			}
		}

		/// <summary>
		/// Restores a saved config.
		/// </summary>
		/// <param name="data"> An encoded binary array representing T. </param>
		/// <returns> A new version of T with cached settings if the deserialization succeeded. </returns>
		private static T DeserializeFromBytes(byte[] data)
		{
			DataContractSerializer serializer = new(typeof(T));
			using MemoryStream ms = new(data);

			try
			{
				return (T)serializer.ReadObject(ms);
			}
			catch (Exception e)
			{
				PizzaProbabilityMod.Logger.LogError($"Why is there cereal on my pizza? (Error deserializing instance.)\n{e}");
				return default;
			}
		}
    }

    /// <summary>
    /// One set of apparatus settings, either global (empty MoonName) or for a single moon.
    /// ConfigEntry fields are local only; the plain fields are what sync sends.
    /// </summary>
    [Serializable]
	internal class MoonConfig
	{
		/// <summary> The bound config entries of the moon settings. </summary>
		[NonSerialized]
		private readonly ConfigEntry<int> meltdownChance;
		[NonSerialized]
		private readonly ConfigEntry<int> apparatusValueBase;
		[NonSerialized]
		private readonly ConfigEntry<bool> apparatusValueMultiplier;
		[NonSerialized]
		private readonly ConfigEntry<bool> useMoonSettings;
		[NonSerialized]
		private readonly ConfigEntry<float> safeApparatusMinFactor;
		[NonSerialized]
		private readonly ConfigEntry<float> safeApparatusMaxFactor;
		[NonSerialized]
		private readonly ConfigEntry<float> spicyApparatusMinFactor;
		[NonSerialized]
		private readonly ConfigEntry<float> spicyApparatusMaxFactor;

		/// <summary> The name of the moon. </summary>
		internal readonly string MoonName = "";

		/// <summary> "The chance of a meltdown occuring, from 0 to 100." </summary>
		internal readonly int MeltdownChance = 50;
		/// <summary> "The base value of an apparatus before applying multipliers." </summary>
		internal readonly int ApparatusValueBase = 80;
		/// <summary> "Allows the value of an apparatus to be adjusted by a multiplier." </summary>
		internal readonly bool ApparatusValueMultiplier = true;
		/// <summary> "The minimum multiplier for scaling apparatus value without a meltdown." </summary>
		internal readonly float SafeApparatusMinFactor = 1.0f;
		/// <summary> "The maximum multiplier for scaling apparatus value without a meltdown." </summary>
		internal readonly float SafeApparatusMaxFactor = 3.0f;
		/// <summary> "The minimum multiplier for scaling apparatus value with a meltdown." </summary>
		internal readonly float SpicyApparatusMinFactor = 2.0f;
		/// <summary> "The maximum multiplier for scaling apparatus value with a meltdown." </summary>
		internal readonly float SpicyApparatusMaxFactor = 4.0f;
		/// <summary> "Toggles whether or not to use the custom moon settings." </summary>
		internal readonly bool UseMoonSettings;

		/// <summary> Initializes a new object containing the relevant settings. </summary>
		/// <param name="config"> The ConfigFile managing all settings for the object. </param>
		/// <param name="moonName"> The moon name to generate. (Blank is Global.) </param>
		internal MoonConfig(ConfigFile config, string moonName)
		{
			MoonName = moonName;

			// An empty name means global. Global settings are first read from the older section
			// names, then removed and bound again below under "Global".
			if (moonName == "")
			{
				moonName = "Global";

				// Mild hack so we can remove here
				meltdownChance = config.Bind("FacilityMeltdown", "MeltdownChance", MeltdownChance);
				apparatusValueMultiplier = config.Bind("PizzaProbability", "ApparatusValueMultiplier", ApparatusValueMultiplier);
				apparatusValueBase = config.Bind("PizzaProbability", "ApparatusValueBase", ApparatusValueBase);
				safeApparatusMinFactor = config.Bind("PizzaProbability", "SafeApparatusMinFactor", SafeApparatusMinFactor);
				safeApparatusMaxFactor = config.Bind("PizzaProbability", "SafeApparatusMaxFactor", SafeApparatusMaxFactor);
				spicyApparatusMinFactor = config.Bind("PizzaProbability", "SpicyApparatusMinFactor", SpicyApparatusMinFactor);
				spicyApparatusMaxFactor = config.Bind("PizzaProbability", "SpicyApparatusMaxFactor", SpicyApparatusMaxFactor);

				MeltdownChance = meltdownChance.Value;
                ApparatusValueMultiplier = apparatusValueMultiplier.Value;
                ApparatusValueBase = apparatusValueBase.Value;
                SafeApparatusMinFactor = safeApparatusMinFactor.Value;
				SafeApparatusMaxFactor = safeApparatusMaxFactor.Value;
				SpicyApparatusMinFactor = spicyApparatusMinFactor.Value;
				SpicyApparatusMaxFactor = spicyApparatusMaxFactor.Value;

				// Remove default settings if not used
				config.Remove(meltdownChance.Definition);
                config.Remove(apparatusValueMultiplier.Definition);
                config.Remove(apparatusValueBase.Definition);
                config.Remove(safeApparatusMinFactor.Definition);
                config.Remove(safeApparatusMaxFactor.Definition);
                config.Remove(spicyApparatusMinFactor.Definition);
                config.Remove(spicyApparatusMaxFactor.Definition);
				// Clear drops the loaded settings held in memory so the re-binds below start from
				// the carried-over defaults.
				config.Clear();
			}
			else
			{
				moonName = "Moon - ";

				// Moon sections are named "Moon - <name>". The moon's own values are used only
				// when this toggle is on.
				useMoonSettings = config.Bind(moonName + MoonName, "Use" + MoonName + "Settings", UseMoonSettings, $"Enables moon-specific settings for {MoonName}. When disabled, global settings are used for {MoonName}.");
				UseMoonSettings = useMoonSettings.Value;
			}

			// Allow hack to execute when defining custom settings
			meltdownChance = config.Bind(moonName + MoonName, "MeltdownChance", MeltdownChance, $"Sets the percentage chance of a meltdown occuring when the apparatus is taken.");
			apparatusValueMultiplier = config.Bind(moonName + MoonName, "ApparatusValueMultiplier", ApparatusValueMultiplier, $"Enables apparatus value multipliers.");
			apparatusValueBase = config.Bind(moonName + MoonName, "ApparatusValueBase", ApparatusValueBase, $"Sets the base value of an apparatus before applying multipliers.");
			safeApparatusMinFactor = config.Bind(moonName + MoonName, "SafeApparatusMinFactor", SafeApparatusMinFactor, $"Minimum value multiplier for a safe apparatus.");
			safeApparatusMaxFactor = config.Bind(moonName + MoonName, "SafeApparatusMaxFactor", SafeApparatusMaxFactor, $"Maximum value multiplier for a safe apparatus.");
			spicyApparatusMinFactor = config.Bind(moonName + MoonName, "SpicyApparatusMinFactor", SpicyApparatusMinFactor, $"Minimum value multiplier for an unsafe apparatus.");
			spicyApparatusMaxFactor = config.Bind(moonName + MoonName, "SpicyApparatusMaxFactor", SpicyApparatusMaxFactor, $"Maximum value multiplier for an unsafe apparatus.");

			MeltdownChance = meltdownChance.Value;
			ApparatusValueMultiplier = apparatusValueMultiplier.Value;
			ApparatusValueBase = apparatusValueBase.Value;
			SafeApparatusMinFactor = safeApparatusMinFactor.Value;
			SafeApparatusMaxFactor = safeApparatusMaxFactor.Value;
			SpicyApparatusMinFactor = spicyApparatusMinFactor.Value;
			SpicyApparatusMaxFactor = spicyApparatusMaxFactor.Value;
		}

		/// <summary> Logs this object as "Forecast". </summary>
		internal void OutputForecast()
		{
			PizzaProbabilityMod.Logger.LogInfo($"Forecast: {MeltdownChance}% chance of pizza.");
		}

		/// <summary> Logs this object as "Economy". </summary>
		internal void OutputEconomy()
		{
			if (ApparatusValueMultiplier)
			{
                PizzaProbabilityMod.Logger.LogInfo($"Cost of pizza: ${ApparatusValueBase}");
                PizzaProbabilityMod.Logger.LogInfo($"Basic pizza stocks: {SafeApparatusMinFactor}-{SafeApparatusMaxFactor}x");
                PizzaProbabilityMod.Logger.LogInfo($"Spicy pizza stocks: {SpicyApparatusMinFactor}-{SpicyApparatusMaxFactor}x");
            }
		}

		/// <summary> Logs this object as "Forecast" and "Economy". </summary>
		internal void OutputAll()
		{
			OutputForecast();
			OutputEconomy();
		}
	}

	/// <summary>
	/// Moon configs with global kept at index 0. The moon list is saved back to the config file as
	/// a sorted, comma-separated string.
	/// </summary>
	[Serializable]
	internal class MoonConfigList
	{
		/// <summary> Stores the bound instance of the ConfigFile. </summary>
		[NonSerialized]
		private readonly ConfigFile config;
		/// <summary> The list of generated MoonConfig objects. </summary>
		private readonly List<MoonConfig> moonConfigList;

		/// <summary> A bound config entry which stores the list of generated moons. </summary>
		[NonSerialized]
		private readonly ConfigEntry<string> validMoonList;
		/// <summary> A processed list of moons extracted from validMoonList. </summary>
		[NonSerialized]
		private List<string> validMoonBuffer;
		/// <summary> Gets or sets the internal list of generated moons. </summary>
		private List<string> ValidMoonList
		{
			// Cached after the first split. The constructor sets it to an empty list, so reads see
			// only moons added since then.
			get => validMoonBuffer ??= new List<string>(validMoonList.Value.Split(","));
			set
			{
				// Sorting keeps the saved string in a stable order no matter which order moons are
				// added.
				value.Sort();
				validMoonList.Value = string.Join(",", value);
				// Cleared so the next get splits the saved string again.
				validMoonBuffer = null; // We reset the buffer so the change can occur on next get.
			}
		}

		/// <summary> Initializes a list of MoonConfig objects. </summary>
		/// <param name="config"> The ConfigFile managing the settings. </param>
		internal MoonConfigList(ConfigFile config)
		{
			this.config = config;

			// Initialize global settings, since we know it's always created.
			MoonConfig global = new(config, "");
			// Global goes first; Get() relies on it being at index 0.
			moonConfigList = new List<MoonConfig>(1) { global };

			// Get the list of moons, which may or may not exist.
			validMoonList = config.Bind("Restricted", "MoonList", "Adamance,Artifice,Assurance,Dine,Embrion,Experimentation,Liquidation,March,Offense,Rend,Titan,Vow", "Automatically generated by PizzaProbability. Do not touch.");
			// Generate a MoonConfig for each moon, even if we don't config them later.
			foreach (string moonName in ValidMoonList)
			{
				moonConfigList.Add(new MoonConfig(config, moonName));
			}

			// Hacky lazy evaluation.
			validMoonBuffer = new List<string>();
		}

		/// <summary> Extracts linear text from a string. </summary>
		/// <param name="moonName"> The original string. </param>
		private void TruncateMoonName(ref string moonName)
		{
			// Keeps letters only, so names with digits, spaces or symbols map to one section key.
			// An input with no letters becomes an empty string and matches global.
			moonName = new string(moonName.Where(char.IsLetter).ToArray());
		}

		/// <summary> Registers a moon to the internal list if it isn't already a member. </summary>
		/// <param name="moonName"> The name of the moon to register. </param>
		internal void Add(string moonName)
		{
			TruncateMoonName(ref moonName);
			if (!ValidMoonList.Contains(moonName))
			{
				// Gordion cannot be used here because it is never added to the level array.
				if (moonName == "Gordion")
				{
					return;
				}

				ValidMoonList.Add(moonName);
				// Assigning the list to itself runs the setter, which sorts it, writes it to the
				// file and clears the cache.
				ValidMoonList = ValidMoonList; // Save the file. (We reset the internal list each time the file is saved right now.)
			}

			// A moon already in the saved list may also already have a MoonConfig from the
			// constructor, so duplicates are skipped.
			foreach (MoonConfig moonConfig in moonConfigList)
			{
				if (moonConfig.MoonName == moonName)
				{
					return;
				}
			}

			moonConfigList.Add(new MoonConfig(config, moonName));
		}

		/// <summary> Retrieves global settings. </summary>
		/// <returns> The global parameters used across all moons. </returns>
		internal MoonConfig Get()
		{
			return moonConfigList[0];
		}

		/// <summary> Retrieves settings for the specified moon. </summary>
		/// <param name="moonName"> The name of the moon to check. </param>
		/// <returns> The custom or global parameters used for the moon. </returns>
		internal MoonConfig Get(string moonName)
		{
			TruncateMoonName(ref moonName);

			foreach (MoonConfig moonConfig in moonConfigList)
			{
				if (moonConfig.MoonName == moonName)
				{
					// A moon whose toggle is off falls through to global, the same as an unknown
					// moon.
					if (!moonConfig.UseMoonSettings)
					{
						break;
					}
					return moonConfig;
				}
			}

			return Get();
		}
	}

    [Serializable]
    internal class PizzaProbabilityConfig : SyncedInstance<PizzaProbabilityConfig>
	{
		/// <summary> Stores a MoonConfigList. </summary>
		private readonly MoonConfigList moonConfigList;
		/// <summary>
		/// Stores the flag for patching PizzaTowerEscapeMusic.
		/// Use PizzaProbabilityConfig.PizzaPatch for syncing between host and client.
		/// </summary>
		[NonSerialized]
        private readonly ConfigEntry<bool> pizzaPatch;

		/// <summary> The currently active list of settings. </summary>
		internal static MoonConfig ActiveSettings { get; private set; }
		/// <summary> "Patches PizzaTowerEscapeMusic's 'ApparatusTaken' event to only activate when a meltdown occurs. Disables FacilityMeltdown's provided music." </summary>
		internal static bool PizzaPatch { get; private set; } = true;

		/// <summary> Initializes the object based on the bound ConfigFile. </summary>
		/// <param name="config"> The ConfigFile managing the settings. </param>
		internal PizzaProbabilityConfig(ConfigFile config) : base()
		{
			// Registers this object as both default and active before its fields are filled; later
			// reads happen only after the constructor finishes.
			InitInstance(this);

			moonConfigList = new MoonConfigList(config);
			ActiveSettings = moonConfigList.Get();

			// Mild hack so we can remove here
			pizzaPatch = config.Bind("PizzaTowerEscapeMusic", "PizzaPatch", PizzaPatch);

			PizzaPatch = pizzaPatch.Value;

            // Remove old setting if not used
            config.Remove(pizzaPatch.Definition);

			// Re-define new setting for description
            pizzaPatch = config.Bind("Global", "PizzaPatch", PizzaPatch, $"Patches PizzaTowerEscapeMusic's 'ApparatusTaken' event to only activate when a meltdown occurs. Disables FacilityMeltdown's provided music.");

			PizzaPatch = pizzaPatch.Value;
		}

		/// <summary> Registers every moon found in LevelArray to the database. </summary>
		/// <param name="round"> The instance of the moon to check. </param>
		internal static void RegisterMoons(StartOfRound round)
		{
			foreach (SelectableLevel level in round.levels)
			{
				// Uses Default, not Instance, so local moon sections are created even while a
				// host's config is active.
				Default.moonConfigList.Add(level.PlanetName);
			}
		}

		/// <summary>
		/// Reverts any custom mooms and sets configuration back to global settings.
		/// (Use at start, end, or layover on a new landing.)
		/// </summary>
		/// <returns> The set of settings for the current moon. (Global when reverted or not used.) </returns>
		internal static MoonConfig GetGlobalSettings()
		{
			// Reads from Instance so a client uses the host's synced global settings.
			MoonConfig settings = Instance.moonConfigList.Get();
			ActiveSettings = settings;
			return settings;
		}

		/// <summary>
		/// Sets the configuration to the passed moon's settings.
		/// (Use on landing.)
		/// </summary>
		/// <param name="moonName"> The name of the incoming moon. </param>
		/// <returns> The set of settings for the current moon. (Global when the specified moon doesn't use custom settings.) </returns>
		internal static MoonConfig GetMoonSettings(string moonName)
        {
            // Sets ActiveSettings as a side effect, so FindOut's value ranges follow the moon
            // rolled on landing.
            ActiveSettings = Instance.moonConfigList.Get(moonName);

			if (ActiveSettings.MoonName == "")
			{
                PizzaProbabilityMod.Logger.LogInfo($"No special offers are available in {moonName}. (Using global settings.)");
            }
			else
			{
				PizzaProbabilityMod.Logger.LogInfo($"Special offers are available in {moonName}. (Using moon-specific settings.)");
                ActiveSettings.OutputAll();
			}
            return ActiveSettings;
        }

		/// <summary> Instantiates the network listeners to prepare for config sync. </summary>
		internal static void InitializeLocalPlayer()
		{
			if (IsHost)
			{
				// The host answers requests; clients register a receiver and then ask at once.
				MessageManager.RegisterNamedMessageHandler("PizzaProbability_OnRequestConfigSync", OnRequestSync);
			}
			else
			{
				MessageManager.RegisterNamedMessageHandler("PizzaProbability_OnReceiveConfigSync", OnReceiveSync);
				RequestSync();
			}
		}

		/// <summary> Client request to sync with host, requests host's current config. </summary>
		private static void RequestSync()
		{
			if (!IsClient)
			{
				return;
			}
            PizzaProbabilityMod.Logger.LogInfo("Ordering a pizza... (Config requested from host.)");

			using FastBufferWriter stream = new(IntSize, Allocator.Temp);
			// The body is empty; the message only starts a reply.
			MessageManager.SendNamedMessage("PizzaProbability_OnRequestConfigSync", NetworkManager.ServerClientId, stream);
		}

		/// <summary> Host reply to client message, syncs client with host's current config. </summary>
		private static void OnRequestSync(ulong clientId, FastBufferReader reader)
		{
			if (!IsHost)
			{
				return;
			}
			PizzaProbabilityMod.Logger.LogInfo($"Recieved an order from customer #{clientId}. (Config requested by client.)");

			byte[] data = SerializeToBytes(Instance);
			// Length-prefixed payload, so the client can check that the whole body arrived before
			// reading it.
			int length = data.Length;

			using FastBufferWriter writer = new(length + IntSize, Allocator.Temp);
			try
			{
				writer.WriteValueSafe(in length);
				writer.WriteBytesSafe(data);

				// Fragmented delivery lets configs larger than one packet arrive whole and in
				// order.
				MessageManager.SendNamedMessage("PizzaProbability_OnReceiveConfigSync", clientId, writer, NetworkDelivery.ReliableFragmentedSequenced);
                PizzaProbabilityMod.Logger.LogInfo($"Sent a pizza to customer #{clientId}. (Config sent to client.)");
            }
			catch (Exception e)
			{
                PizzaProbabilityMod.Logger.LogError($"Cannot to deliver to customer #{clientId}. (Config failed to sync with client.)\n{e}");
            }
		}

		/// <summary> Client message from host, syncs client's config with host's config. </summary>
		private static void OnReceiveSync(ulong clientId, FastBufferReader reader)
		{
			// Each TryBeginRead checks that the bytes are present before the matching read, so a
			// short message is rejected instead of throwing.
			if (!reader.TryBeginRead(IntSize))
			{
                PizzaProbabilityMod.Logger.LogError("Recieved the wrong order. (Config failed to sync with host.)");
                return;
			}
			reader.ReadValueSafe(out int length);
			if (!reader.TryBeginRead(length))
			{
                PizzaProbabilityMod.Logger.LogError("Recieved a cold pizza. (Config failed to sync with host.)");
                return;
			}

			byte[] data = new byte[length];
			reader.ReadBytesSafe(ref data, length);

			if (!SyncInstance(data))
			{
				return;
			}
			PizzaProbabilityMod.Logger.LogInfo("The pizza is here! (Config received from host.)");

			// Resets to the host's global settings; moon settings are picked again at the next
			// landing.
			GetGlobalSettings().OutputAll();
		}
	}
}
