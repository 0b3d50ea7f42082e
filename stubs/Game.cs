// Stand-in for the game: the types the plugin patches and reads, plain, with no game logic.
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

/// <summary> A moon. </summary>
public class SelectableLevel
{
	public string PlanetName;
}

/// <summary> The round: the moons, the moon landed on and its map seed. </summary>
public class StartOfRound : MonoBehaviour
{
	public SelectableLevel[] levels =
	[
		new() { PlanetName = "41 Experimentation" }, new() { PlanetName = "220 Assurance" }, new() { PlanetName = "56 Vow" },
		new() { PlanetName = "21 Offense" }, new() { PlanetName = "61 March" }, new() { PlanetName = "20 Adamance" },
		new() { PlanetName = "85 Rend" }, new() { PlanetName = "7 Dine" }, new() { PlanetName = "8 Titan" },
		new() { PlanetName = "68 Artifice" }, new() { PlanetName = "44 Liquidation" }, new() { PlanetName = "5 Embrion" },
	];
	public SelectableLevel currentLevel;
	public int randomMapSeed;

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void Awake()
	{
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void OnShipLandedMiscEvents()
	{
	}
}

/// <summary> The apparatus. </summary>
public class LungProp
{
	public bool isLungDocked;
	public int scrapValue;

	public void SetScrapValue(int setValueTo)
	{
		scrapValue = setValueTo;
	}

	/// <summary> A player takes the apparatus in hand. </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void EquipItem()
	{
	}
}

/// <summary> The game's network session. </summary>
public class GameNetworkManager
{
	/// <summary> Leaves the session. </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void StartDisconnect()
	{
		NetworkManager.Singleton.Shutdown();
	}
}

namespace GameNetcodeStuff
{
	/// <summary> A player. </summary>
	public class PlayerControllerB
	{
		/// <summary> Called once the local player is connected. </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void ConnectClientToPlayerObject()
		{
		}
	}
}
