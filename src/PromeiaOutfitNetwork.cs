/*
 * Syncs each player's outfit mask over a Netcode named message, with the server as relay and a
 * PromeiaOutfitStore as the local cache. Tick polls every 0.25 s for a new or stopped
 * NetworkManager. On a change it wipes state, re-registers the handler and connection callbacks,
 * and, as a client, requests a snapshot. The server takes a state message only when its owner
 * matches the player's OwnerClientId and the store accepts it, then rebroadcasts it. Clients take
 * records only from the server. Publish stores the owner's record first and then sends or
 * broadcasts it.
 */
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace PromeiaSuit {
	public static class PromeiaOutfitNetwork {
		private const string Channel = "GarneNex.Promeia.Outfits1";
		private const byte Version = 1, StateMessage = 0, SnapshotRequest = 1, OwnerRemoved = 2;
		/// <summary>
		/// Fixed layout: version 1 + kind 1 + player 8 + owner 8 + character 1 + mask 1 + revision
		/// 4 = 24 bytes, in the order Send writes and Receive reads.
		/// </summary>
		private const int PacketBytes = 24;
		private static readonly PromeiaOutfitStore store = new PromeiaOutfitStore();
		private static NetworkManager manager;
		private static float nextCheck;

		public static byte Mask(ulong player, string character, byte fallback = 0) {
			int index = PromeiaOutfitProtocol.CharacterIndex(character);
			PromeiaOutfitRecord record;
			// An unknown character (index -1) or a missing record returns the fallback.
			return index >= 0 && store.TryGet(player, (byte)index, out record) ? record.Mask : fallback;
		}

		public static void Tick() {
			if (Time.unscaledTime < nextCheck) return;
			nextCheck = Time.unscaledTime + 0.25f;
			NetworkManager current = NetworkManager.Singleton;
			// Returns while the same manager is still listening. A replaced, destroyed or stopped
			// manager falls through to Clear, which drops the handler and every stored record.
			if (object.ReferenceEquals(current, manager) && current && current.IsListening) return;
			Clear();
			if (!current || !current.IsListening || current.CustomMessagingManager == null) return;
			manager = current;
			manager.CustomMessagingManager.RegisterNamedMessageHandler(Channel, Receive);
			manager.OnClientConnectedCallback += Connected;
			manager.OnClientDisconnectCallback += Disconnected;
			// The server answers this request with Snapshot; hosts already hold every record and
			// skip it.
			if (!manager.IsServer) Send(SnapshotRequest, default(PromeiaOutfitRecord), NetworkManager.ServerClientId);
		}

		private static void Connected(ulong client) {
			if (manager && manager.IsServer && client != NetworkManager.ServerClientId) Snapshot(client);
		}
		private static void Disconnected(ulong client) {
			// Every peer drops records owned by the leaving client; the server also tells each
			// remaining remote client to do the same.
			store.RemoveOwner(client);
			if (!manager || !manager.IsServer) return;
			foreach (ulong existing in manager.ConnectedClientsIds) if (existing != client && existing != NetworkManager.ServerClientId) Send(OwnerRemoved, new PromeiaOutfitRecord { Owner = client }, existing);
		}
		internal static PlayerControllerB Player(ulong id) {
			StartOfRound round = StartOfRound.Instance;
			if (!round || round.allPlayerScripts == null) return null;
			foreach (PlayerControllerB player in round.allPlayerScripts) if (player && player.playerClientId == id) return player;
			return null;
		}

		private static void Receive(ulong sender, FastBufferReader reader) {
			// Messages shorter than a full packet are dropped before any field is read.
			if (!manager || !reader.TryBeginRead(PacketBytes)) return;
			reader.ReadValueSafe(out byte version);
			reader.ReadValueSafe(out byte kind);
			reader.ReadValueSafe(out ulong player);
			reader.ReadValueSafe(out ulong owner);
			reader.ReadValueSafe(out byte character);
			reader.ReadValueSafe(out byte mask);
			reader.ReadValueSafe(out uint revision);
			// The version is checked only after all fields are read, so the packet is consumed
			// whole.
			if (version != Version) return;
			if (kind == SnapshotRequest) {
				if (manager.IsServer && manager.ConnectedClients.ContainsKey(sender)) Snapshot(sender);
				return;
			}
			if (kind == OwnerRemoved) {
				if (!manager.IsServer && sender == NetworkManager.ServerClientId) store.RemoveOwner(owner);
				return;
			}
			// Example: character 0 with mask 2 fails, since Normalize(0, 2) = 0 ≠ 2.
			if (kind != StateMessage || !PromeiaOutfitProtocol.Valid(character, mask)) return;
			PromeiaOutfitRecord record = new PromeiaOutfitRecord { PlayerId = player, Owner = owner, Character = character, Mask = mask, Revision = revision };
			if (manager.IsServer) {
				PlayerControllerB body = Player(player);
				// Only accepted records are rebroadcast, so rejected ones never reach other
				// clients.
				if (body && owner == body.OwnerClientId && store.Accept(sender, body.OwnerClientId, record)) Broadcast(record);
				return;
			}
			if (sender != NetworkManager.ServerClientId) return;
			PlayerControllerB local = Player(player);
			// Clients rely on the server as sender and pass the owner as both sender and owner to
			// the store.
			if (local && local.OwnerClientId == owner) store.Accept(owner, owner, record);
		}

		private static void Send(byte kind, PromeiaOutfitRecord record, ulong client) {
			if (!manager || !manager.IsListening || manager.CustomMessagingManager == null) return;
			using (FastBufferWriter writer = new FastBufferWriter(PacketBytes, Allocator.Temp)) {
				byte version = Version;
				writer.WriteValueSafe(ref version);
				writer.WriteValueSafe(ref kind);
				writer.WriteValueSafe(ref record.PlayerId);
				writer.WriteValueSafe(ref record.Owner);
				writer.WriteValueSafe(ref record.Character);
				writer.WriteValueSafe(ref record.Mask);
				writer.WriteValueSafe(ref record.Revision);
				// ReliableSequenced delivers messages in send order, so a snapshot and later
				// updates arrive in that order.
				manager.CustomMessagingManager.SendNamedMessage(Channel, client, writer, NetworkDelivery.ReliableSequenced);
			}
		}
		private static void Broadcast(PromeiaOutfitRecord record) {
			foreach (ulong client in manager.ConnectedClientsIds) if (client != NetworkManager.ServerClientId) Send(StateMessage, record, client);
		}
		private static void Snapshot(ulong client) {
			foreach (PromeiaOutfitRecord record in store.Snapshot()) Send(StateMessage, record, client);
		}
		public static void Publish(PlayerControllerB player, string character, byte mask, bool changed) {
			// Runs Tick first so a freshly started manager is registered before the record is
			// sent.
			Tick();
			if (!player || !player.IsOwner) return;
			int index = PromeiaOutfitProtocol.CharacterIndex(character);
			if (index < 0 || !PromeiaOutfitProtocol.Valid((byte)index, mask)) return;
			PromeiaOutfitRecord current;
			// Example: stored revision 4 → a toggle sends 5, while a reattach with changed false
			// resends 4.
			uint revision = store.TryGet(player.playerClientId, (byte)index, out current) ? current.Revision : 0;
			if (changed) ++revision;
			PromeiaOutfitRecord record = new PromeiaOutfitRecord { PlayerId = player.playerClientId, Owner = player.OwnerClientId, Character = (byte)index, Mask = mask, Revision = revision };
			store.Accept(player.OwnerClientId, player.OwnerClientId, record);
			if (!manager) return;
			// A host stores the record itself and forwards it to remote clients; a client sends it
			// to the server for checking.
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
