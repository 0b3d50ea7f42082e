// Stand-in for HarmonyX: only its PatchAll(Type), handing on to the real Lib.Harmony.
using System;

namespace HarmonyLib
{
	/// <summary> HarmonyX's extra overload of PatchAll. </summary>
	public static class HarmonyXExtensions
	{
		/// <summary> Applies the patches of one annotated class. </summary>
		public static void PatchAll(this Harmony harmony, Type type)
		{
			harmony.CreateClassProcessor(type).Patch();
		}
	}
}
