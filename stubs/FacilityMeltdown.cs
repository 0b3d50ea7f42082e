// Stand-in for FacilityMeltdown: its plugin, whose prefix starts a meltdown whenever a docked apparatus is pulled.
using System;
using System.Runtime.CompilerServices;
using BepInEx;
using FacilityMeltdown.API;
using FacilityMeltdown.MeltdownSequence.Behaviours;
using HarmonyLib;
using UnityEngine;

namespace FacilityMeltdown
{
	/// <summary> The plugin: patches the apparatus pull. </summary>
	[BepInPlugin("me.loaforc.facilitymeltdown", "FacilityMeltdown", "1.0.0")]
	public class FacilityMeltdownPlugin : BaseUnityPlugin
	{
		private void Awake()
		{
			new Harmony("me.loaforc.facilitymeltdown").PatchAll(typeof(ApparatusPatch));
		}
	}

	[HarmonyPatch(typeof(LungProp))]
	internal class ApparatusPatch
	{
		[HarmonyPrefix]
		[HarmonyPatch("EquipItem")]
		private static void EquipItemPrefix(LungProp __instance)
		{
			if (__instance.isLungDocked && !MeltdownAPI.MeltdownStarted)
			{
				MeltdownAPI.StartMeltdown("me.loaforc.facilitymeltdown");
			}
		}
	}
}

namespace FacilityMeltdown.API
{
	/// <summary> Lets other mods read and start the meltdown. </summary>
	public static class MeltdownAPI
	{
		public static bool MeltdownStarted => MeltdownHandler.Instance != null;

		public static void StartMeltdown(string otherModGUID)
		{
			Console.WriteLine($"[FacilityMeltdown] Meltdown started by {otherModGUID}.");
			new GameObject().AddComponent<MeltdownHandler>();
		}
	}
}

namespace FacilityMeltdown.MeltdownSequence.Behaviours
{
	/// <summary> The running meltdown and its music. </summary>
	public class MeltdownHandler : MonoBehaviour
	{
		/// <summary> The running meltdown, or null. </summary>
		public static MeltdownHandler Instance;
		private AudioSource meltdownMusic;

		private void Awake()
		{
			Instance = this;
			meltdownMusic = new AudioSource();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void Update()
		{
		}
	}
}
