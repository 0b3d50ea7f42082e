// Stand-in for Unity Netcode: a host and its clients, each in its own process, exchanging named
// messages over TCP on the loopback address at the port the start passes in.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Unity.Collections;

namespace Unity.Netcode
{
	/// <summary> How a message travels; TCP is reliable and ordered for every kind. </summary>
	public enum NetworkDelivery
	{
		ReliableSequenced,
		ReliableFragmentedSequenced,
	}

	/// <summary> The session: the host is client 0, clients get 1, 2, ... in the order they join. </summary>
	public class NetworkManager
	{
		/// <summary> The host's client id. </summary>
		public const ulong ServerClientId = 0;
		/// <summary> The last manager made. </summary>
		public static NetworkManager Singleton { get; private set; }
		public bool IsHost { get; private set; }
		public bool IsClient { get; private set; }
		public CustomMessagingManager CustomMessagingManager { get; }
		/// <summary> On a host, the ids of the connected clients, its own 0 among them. </summary>
		public List<ulong> ConnectedClientsIds { get; } = new();

		private readonly Dictionary<ulong, TcpClient> peers = new();
		private TcpListener listener;
		private ulong nextClientId = 1;

		public NetworkManager()
		{
			Singleton = this;
			CustomMessagingManager = new CustomMessagingManager(this);
		}

		/// <summary> Hosts; with a port, clients may join there. </summary>
		public void StartHost(int port = 0)
		{
			IsHost = IsClient = true;
			ConnectedClientsIds.Add(ServerClientId);
			if (port != 0)
			{
				listener = new TcpListener(IPAddress.Loopback, port);
				listener.Start();
			}
		}

		/// <summary> Joins the host at the port, retrying for some seconds. </summary>
		public bool StartClient(int port)
		{
			for (int tries = 0; tries < 50; tries++)
			{
				try
				{
					TcpClient host = new();
					host.Connect(IPAddress.Loopback, port);
					peers[ServerClientId] = host;
					IsClient = true;
					return true;
				}
				catch (SocketException)
				{
					Thread.Sleep(200);
				}
			}
			return false;
		}

		/// <summary> One network update: takes in joining clients, hands each message that arrived to its handler and drops peers that left. </summary>
		/// <returns> Whether a message arrived. </returns>
		public bool Update()
		{
			while (listener != null && listener.Pending())
			{
				peers[nextClientId] = listener.AcceptTcpClient();
				ConnectedClientsIds.Add(nextClientId++);
			}

			bool received = false;
			foreach ((ulong id, TcpClient peer) in peers.ToArray())
			{
				using BinaryReader reader = new(peer.GetStream(), Encoding.UTF8, true);
				while (peer.Available > 0)
				{
					string name = reader.ReadString();
					byte[] payload = reader.ReadBytes(reader.ReadInt32());
					CustomMessagingManager.Receive(name, id, payload);
					received = true;
				}
				if (peer.Client.Poll(0, SelectMode.SelectRead) && peer.Available == 0)
				{
					peer.Close();
					peers.Remove(id);
					ConnectedClientsIds.Remove(id);
				}
			}
			return received;
		}

		/// <summary> Leaves the session, closing every connection. </summary>
		public void Shutdown()
		{
			foreach (TcpClient peer in peers.Values)
			{
				peer.Close();
			}
			peers.Clear();
			listener?.Stop();
			listener = null;
			ConnectedClientsIds.Clear();
			IsHost = IsClient = false;
		}

		internal void Send(ulong clientId, string name, byte[] payload)
		{
			using BinaryWriter writer = new(peers[clientId].GetStream(), Encoding.UTF8, true);
			writer.Write(name);
			writer.Write(payload.Length);
			writer.Write(payload);
		}
	}

	/// <summary> Named messages between the host and its clients. </summary>
	public class CustomMessagingManager
	{
		public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

		private readonly NetworkManager manager;
		private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new();

		internal CustomMessagingManager(NetworkManager manager)
		{
			this.manager = manager;
		}

		public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback)
		{
			handlers[name] = callback;
		}

		/// <summary> Sends the writer's bytes under the name to a client (0: the host). </summary>
		public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
		{
			manager.Send(clientId, messageName, messageStream.ToArray());
		}

		internal void Receive(string name, ulong senderClientId, byte[] payload)
		{
			if (handlers.TryGetValue(name, out HandleNamedMessageDelegate handler))
			{
				handler(senderClientId, new FastBufferReader(payload));
			}
		}
	}

	/// <summary> A buffer of fixed size to write a message into. </summary>
	public sealed class FastBufferWriter : IDisposable
	{
		private readonly byte[] buffer;
		private int length;

		public FastBufferWriter(int size, Allocator allocator)
		{
			buffer = new byte[size];
		}

		/// <summary> Writes 4 bytes, little-endian. </summary>
		public void WriteValueSafe(in int value)
		{
			BinaryPrimitives.WriteInt32LittleEndian(Reserve(sizeof(int)), value);
		}

		public void WriteBytesSafe(byte[] value)
		{
			value.CopyTo(Reserve(value.Length));
		}

		public byte[] ToArray() => buffer[..length];

		public void Dispose()
		{
		}

		private Span<byte> Reserve(int bytes)
		{
			if (length + bytes > buffer.Length)
			{
				throw new OverflowException("Writing past the end of the buffer.");
			}
			length += bytes;
			return buffer.AsSpan(length - bytes, bytes);
		}
	}

	/// <summary> A received message, read from the front. </summary>
	public sealed class FastBufferReader
	{
		private readonly byte[] data;
		private int position;

		internal FastBufferReader(byte[] data)
		{
			this.data = data;
		}

		/// <summary> True only while that many more bytes remain. </summary>
		public bool TryBeginRead(int bytes) => position + bytes <= data.Length;

		public void ReadValueSafe(out int value)
		{
			value = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(position, sizeof(int)));
			position += sizeof(int);
		}

		public void ReadBytesSafe(ref byte[] value, int size)
		{
			data.AsSpan(position, size).CopyTo(value);
			position += size;
		}
	}
}
