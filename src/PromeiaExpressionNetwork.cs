using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace PromeiaSuit {
	/// <summary>
	/// Syncs each player's expression through its own named message channel, in the same shape as
	/// PromeiaOutfitNetwork: the server relays what its store accepts from the real owner, and
	/// clients only accept what the server sends.
	/// </summary>
	public static class PromeiaExpressionNetwork {
		private const string Channel = "GarneNex.Promeia.Expressions1";
		private const byte Version = 1, StateMessage = 0, SnapshotRequest = 1, OwnerRemoved = 2;
		/// <summary>
		/// Wire size: version, kind, player, owner, character, expression, revision =
		/// 1+1+8+8+1+1+4 = 24 bytes; writer and reader must keep this field order.
		/// </summary>
		private const int PacketBytes = 24;
		private static readonly PromeiaExpressionStore store = new PromeiaExpressionStore();
		private static NetworkManager manager;
		private static float nextCheck;

		/// <summary>
		/// Records older than 5 s read as absent.
		/// </summary>
		public static bool TryGet(ulong player, out PromeiaExpressionRecord record) { return store.TryGet(player, Time.unscaledTime, out record); }

		public static void Tick() {
			if (Time.unscaledTime < nextCheck) return;
			nextCheck = Time.unscaledTime + 0.25f;
			NetworkManager current = NetworkManager.Singleton;
			if (object.ReferenceEquals(current, manager) && current && current.IsListening) return;
			// Only leaving a session drops records; without one, the owner's records stay local.
			if ((object)manager != null) Clear();
			if (!current || !current.IsListening || current.CustomMessagingManager == null) return;
			manager = current;
			manager.CustomMessagingManager.RegisterNamedMessageHandler(Channel, Receive);
			manager.OnClientConnectedCallback += Connected;
			manager.OnClientDisconnectCallback += Disconnected;
			if (!manager.IsServer) Send(SnapshotRequest, default(PromeiaExpressionRecord), NetworkManager.ServerClientId);
		}

		private static void Connected(ulong client) {
			if (manager && manager.IsServer && client != NetworkManager.ServerClientId) Snapshot(client);
		}
		private static void Disconnected(ulong client) {
			store.RemoveOwner(client);
			if (!manager || !manager.IsServer) return;
			foreach (ulong existing in manager.ConnectedClientsIds) if (existing != client && existing != NetworkManager.ServerClientId) Send(OwnerRemoved, new PromeiaExpressionRecord { Owner = client }, existing);
		}

		private static void Receive(ulong sender, FastBufferReader reader) {
			if (!manager || !reader.TryBeginRead(PacketBytes)) return;
			reader.ReadValueSafe(out byte version);
			reader.ReadValueSafe(out byte kind);
			reader.ReadValueSafe(out ulong player);
			reader.ReadValueSafe(out ulong owner);
			reader.ReadValueSafe(out byte character);
			reader.ReadValueSafe(out byte expression);
			reader.ReadValueSafe(out uint revision);
			if (version != Version) return;
			if (kind == SnapshotRequest) {
				if (manager.IsServer && manager.ConnectedClients.ContainsKey(sender)) Snapshot(sender);
				return;
			}
			if (kind == OwnerRemoved) {
				if (!manager.IsServer && sender == NetworkManager.ServerClientId) store.RemoveOwner(owner);
				return;
			}
			if (kind != StateMessage) return;
			// Character and expression ranges are checked by the store.
			PromeiaExpressionRecord record = new PromeiaExpressionRecord { PlayerId = player, Owner = owner, Character = character, Expression = (PromeiaExpression)expression, Revision = revision };
			double now = Time.unscaledTime;
			if (manager.IsServer) {
				PlayerControllerB body = PromeiaOutfitNetwork.Player(player);
				if (body && store.Accept(sender, body.OwnerClientId, record, now)) Broadcast(record);
				return;
			}
			if (sender != NetworkManager.ServerClientId) return;
			PlayerControllerB local = PromeiaOutfitNetwork.Player(player);
			if (local) store.Accept(local.OwnerClientId, local.OwnerClientId, record, now);
		}

		private static void Send(byte kind, PromeiaExpressionRecord record, ulong client) {
			if (!manager || !manager.IsListening || manager.CustomMessagingManager == null) return;
			using (FastBufferWriter writer = new FastBufferWriter(PacketBytes, Allocator.Temp)) {
				byte version = Version, expression = (byte)record.Expression;
				writer.WriteValueSafe(ref version);
				writer.WriteValueSafe(ref kind);
				writer.WriteValueSafe(ref record.PlayerId);
				writer.WriteValueSafe(ref record.Owner);
				writer.WriteValueSafe(ref record.Character);
				writer.WriteValueSafe(ref expression);
				writer.WriteValueSafe(ref record.Revision);
				manager.CustomMessagingManager.SendNamedMessage(Channel, client, writer, NetworkDelivery.ReliableSequenced);
			}
		}
		private static void Broadcast(PromeiaExpressionRecord record) {
			foreach (ulong client in manager.ConnectedClientsIds) if (client != NetworkManager.ServerClientId) Send(StateMessage, record, client);
		}
		private static void Snapshot(ulong client) {
			foreach (PromeiaExpressionRecord record in store.Snapshot(Time.unscaledTime)) Send(StateMessage, record, client);
		}
		/// <summary>
		/// Stores the local owner's expression, then sends it to the server or, when hosting,
		/// straight to every client. An unchanged expression keeps its revision, so sending it
		/// again only refreshes its age; a change takes the next revision.
		/// </summary>
		public static void Publish(PlayerControllerB player, string character, PromeiaExpression expression) {
			Tick();
			if (!player || !player.IsOwner) return;
			int index = PromeiaOutfitProtocol.CharacterIndex(character);
			if (index < 0) return;
			double now = Time.unscaledTime;
			PromeiaExpressionRecord current;
			uint revision = store.TryGet(player.playerClientId, now, out current) && current.Owner == player.OwnerClientId && current.Character == index && current.Expression == expression
				? current.Revision : store.NextRevision(player.playerClientId, player.OwnerClientId);
			PromeiaExpressionRecord record = new PromeiaExpressionRecord { PlayerId = player.playerClientId, Owner = player.OwnerClientId, Character = (byte)index, Expression = expression, Revision = revision };
			if (!store.Accept(player.OwnerClientId, player.OwnerClientId, record, now) || !manager) return;
			if (manager.IsServer) Broadcast(record);
			else Send(StateMessage, record, NetworkManager.ServerClientId);
		}
		public static void Clear() {
			if (manager) {
				manager.OnClientConnectedCallback -= Connected;
				manager.OnClientDisconnectCallback -= Disconnected;
				if (manager.CustomMessagingManager != null) manager.CustomMessagingManager.UnregisterNamedMessageHandler(Channel);
			}
			manager = null;
			store.Clear();
		}
	}
}
