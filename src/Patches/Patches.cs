using FacilityMeltdown.MeltdownSequence.Behaviours;
using PizzaProbability.Config;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using Unity.Netcode;

namespace PizzaProbability.Patches
{
    [HarmonyPatch(typeof(PizzaTowerEscapeMusic.GameEventListener))]
    internal class GameEventListenerPatch
	{
		/// <summary>
		/// Ensures meltdown logic begins before apparatus detection logic.
		/// </summary>
		/// <returns> A boolean indicating whether or not to continue execution. </returns>
		[HarmonyPrefix]
		[HarmonyPatch("CheckApparatusTaken")]
		private static bool CheckApparatusPatch()
		{
			// Returning false skips PizzaTowerEscapeMusic's apparatus check, so its music starts
			// only once a meltdown is running.
			return FacilityMeltdown.API.MeltdownAPI.MeltdownStarted;
		}
	}

    [HarmonyPatch(typeof(GameNetworkManager))]
    internal class GameNetworkManagerPatch
    {
        /// <summary>
        /// Reverts the synced config when a client or host disconnects.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch("StartDisconnect")]
        public static void StartDisconnectPatch()
        {
            // Puts back the local config so a host's synced settings do not carry over into the
            // next session.
            SyncedInstance<PizzaProbabilityConfig>.RevertSync();
        }
    }

    [HarmonyPatch(typeof(LungProp))]
    internal class LungPropPatch
    {
        /// <summary>
        /// Causes meltdown logic to execute when the apparatus is equipped.
        /// </summary>
        /// <param name="__instance"> The LungProp component of the apparatus. </param>
        [HarmonyPrefix]
        [HarmonyPatch("EquipItem")]
        private static void ApparatusEquipPatch(LungProp __instance)
        {
            // A prefix, so the roll and the meltdown happen before the game's own equip logic
            // runs.
            PizzaProbabilityMod.FindOut(__instance);
        }
    }

	[HarmonyPatch(typeof(MeltdownHandler))]
    internal class MeltdownHandlerPatch
	{
		/// <summary>
		/// Mutes default meltdown music while the meltdown runs.
		/// </summary>
		/// <param name="___meltdownMusic"> The music to mute. </param>
		[HarmonyPostfix]
        [HarmonyPatch("Update")]
        private static void UpdatePatch(AudioSource ___meltdownMusic)
        {
            // ___meltdownMusic is Harmony's triple-underscore access to the private field of the
            // same name.
            PizzaProbabilityMod.MuteDefaultMusic(___meltdownMusic);
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB))]
    internal class PlayerControllerBPatch
    {
        [HarmonyPostfix]
        [HarmonyPatch("ConnectClientToPlayerObject")]
        public static void ConnectClientPatch()
        {
            // Runs once the local player object is connected, when the network manager can
            // register message handlers.
            PizzaProbabilityConfig.InitializeLocalPlayer();
        }
    }

    [HarmonyPatch(typeof(StartOfRound))]
    internal class StartOfRoundPatch
    {
        /// <summary>
        /// Registers moons on start to inherit their custom settings if used.
        /// </summary>
        /// <param name="__instance"> The initial StartOfRound object. </param>
        [HarmonyPostfix]
        [HarmonyPatch("Awake")]
        private static void AwakePatch(StartOfRound __instance)
        {
            // Runs on Awake so every level in the array has a config entry before the first
            // landing reads it.
            PizzaProbabilityConfig.RegisterMoons(__instance);
        }

        /// <summary>
        /// Re-randomizes logic to apply moon-specific settings when landing.
        /// </summary>
        /// <param name="__instance"> The moon's StartOfRound object. </param>
        [HarmonyPrefix]
        [HarmonyPatch("OnShipLandedMiscEvents")]
        private static void ShipLandedPatch(StartOfRound __instance)
        {
            // A prefix, so the moon's settings and the roll are in place before landing events and
            // any apparatus pickup.
            PizzaProbabilityMod.Randomize(__instance);
        }
    }
}
