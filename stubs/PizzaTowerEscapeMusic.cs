// Stand-in for PizzaTowerEscapeMusic: its listener, which starts the escape music once the apparatus is taken.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace PizzaTowerEscapeMusic
{
	/// <summary> Checks the game's events each frame. </summary>
	public class GameEventListener : MonoBehaviour
	{
		private void Update()
		{
			CheckApparatusTaken();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void CheckApparatusTaken()
		{
			Console.WriteLine("[PizzaTowerEscapeMusic] The apparatus was taken: the escape music plays.");
		}
	}
}
