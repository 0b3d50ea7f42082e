/*
 * Runs the Example program twice with dotnet, a host with chance 100 and a client with chance 0,
 * each in its own folder. It then checks the client's output for the host's settings and for its
 * own after leaving.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace PizzaProbability.Tests
{
	/// <summary> A host and a client, each a process of the start in its own game folder. </summary>
	public class SyncTests
	{
		private static Process Start(int chance, params string[] args)
		{
			string folder = Directory.CreateTempSubdirectory().FullName;
			Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
			File.WriteAllText(Path.Combine(folder, "BepInEx", "config", "PizzaProbability.cfg"), $"[Global]\nMeltdownChance = {chance}\n");
			// The working folder makes the program's relative config path point at the file just
			// written.
			ProcessStartInfo start = new("dotnet", [Path.Combine(AppContext.BaseDirectory, "Example.dll"), .. args]) { WorkingDirectory = folder, RedirectStandardOutput = true };
			return Process.Start(start);
		}

		/// <summary> A port on the loopback address that nothing listens on. </summary>
		internal static int FreePort()
		{
			// Port 0 lets the system pick an unused port, which is read back before the listener
			// stops.
			TcpListener free = new(IPAddress.Loopback, 0);
			free.Start();
			int port = ((IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();
			return port;
		}

		[Fact]
		public void ClientPlaysWithTheHostsSettingsUntilItLeaves()
		{
			string port = FreePort().ToString();

			using Process host = Start(100, "85 Rend", "1234", "host", port);
			using Process client = Start(0, "85 Rend", "1234", "client", port);
			// Reading to the end waits for each process to exit; the host only plays after the
			// client has joined and left.
			string clientLog = client.StandardOutput.ReadToEnd();
			string hostLog = host.StandardOutput.ReadToEnd();

			Assert.Contains("Recieved an order from customer #1.", hostLog);
			Assert.Contains("Sent a pizza to customer #1.", hostLog);
			// The client's own 0% forecast, the sync, the host's 100%, the meltdown, then its solo
			// landing after leaving, back on 0.
			string[] steps = ["Forecast: 0% chance of pizza.", "Ordering a pizza...", "The pizza is here!", "Forecast: 100% chance of pizza.", "Meltdown running: True", "Today is not pizza day."];
			int at = 0;
			foreach (string step in steps)
			{
				// Searching from the previous match makes any step out of order fail.
				at = clientLog.IndexOf(step, at, StringComparison.Ordinal);
				Assert.True(at >= 0, $"\"{step}\" is missing or out of order in:\n{clientLog}");
			}
		}
	}
}
