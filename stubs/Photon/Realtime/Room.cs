// Stand-in for Photon.Realtime.Room (Photon PUN 2 / Realtime): the room the client is in, with its
// players by actor number and its master client.
// Stand-in extra: StandInSetRemotePlayers(userIdToNick) makes the room's remote players exactly that
// set (by user id), raising OnPlayerLeftRoom / OnMasterClientSwitched / OnPlayerEnteredRoom.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;

namespace Photon.Realtime
{
    public class Room
    {
        private int _lastActorNumber;

        public string Name { get; }
        /// <summary>0 = no limit.</summary>
        public int MaxPlayers { get; set; }
        public bool IsOpen { get; set; }
        public bool IsVisible { get; set; }
        public bool IsOffline { get; }
        public int PlayerTtl { get; set; }
        public int EmptyRoomTtl { get; set; }
        public bool PublishUserId { get; }
        public int MasterClientId { get; internal set; }
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public int PlayerCount => Players.Count;
        public Hashtable CustomProperties { get; } = new Hashtable();
        public string[] PropertiesListedInLobby { get; }

        internal Room(string name, RoomOptions options, bool isOffline)
        {
            options = options ?? new RoomOptions();
            Name = name;
            IsOffline = isOffline;
            MaxPlayers = options.MaxPlayers;
            IsOpen = options.IsOpen;
            IsVisible = options.IsVisible;
            PlayerTtl = options.PlayerTtl;
            EmptyRoomTtl = options.EmptyRoomTtl;
            PublishUserId = options.PublishUserId;
            PropertiesListedInLobby = options.CustomRoomPropertiesForLobby ?? new string[0];
            if (options.CustomRoomProperties != null)
                foreach (var kv in options.CustomRoomProperties) CustomProperties[kv.Key] = kv.Value;
        }

        public Player GetPlayer(int id)
        {
            Player player;
            return Players.TryGetValue(id, out player) ? player : null;
        }

        /// <summary>Adds the player under a new actor number (or its kept one when it is above zero).</summary>
        internal void AddPlayer(Player player)
        {
            if (player.ActorNumber <= 0) player.ActorNumber = ++_lastActorNumber;
            else _lastActorNumber = Math.Max(_lastActorNumber, player.ActorNumber);
            player.RoomReference = this;
            player.IsInactive = false;
            Players[player.ActorNumber] = player;
            if (MasterClientId == 0 || !Players.ContainsKey(MasterClientId)) MasterClientId = player.ActorNumber;
        }

        internal void RemovePlayer(Player player)
        {
            Players.Remove(player.ActorNumber);
            player.RoomReference = null;
            if (!Players.ContainsKey(MasterClientId))
                MasterClientId = Players.Count == 0 ? 0 : Players.Keys.Min();
        }

        /// <summary>
        /// Stand-in only. Makes the remote players of this room exactly the given user ids (the local
        /// user id and empty ids are ignored); new ones get new actor numbers, known ones keep theirs
        /// and take the given nickname. When the master client left, the lowest actor number becomes
        /// master. Callbacks are raised only for the client's current room: OnMasterClientSwitched,
        /// then OnPlayerLeftRoom per removed player, then OnPlayerEnteredRoom per added player.
        /// </summary>
        public void StandInSetRemotePlayers(IEnumerable<KeyValuePair<string, string>> userIdToNick)
        {
            string localId = PhotonNetwork.LocalPlayer.UserId;
            var wanted = new List<KeyValuePair<string, string>>();
            var wantedIds = new HashSet<string>(StringComparer.Ordinal);
            if (userIdToNick != null)
            {
                foreach (var kv in userIdToNick)
                {
                    if (string.IsNullOrEmpty(kv.Key) || string.Equals(kv.Key, localId, StringComparison.Ordinal)) continue;
                    if (wantedIds.Add(kv.Key)) wanted.Add(kv);
                }
            }

            int oldMaster = MasterClientId;
            var left = Players.Values.Where(p => !p.IsLocal && !wantedIds.Contains(p.UserId ?? "")).OrderBy(p => p.ActorNumber).ToList();
            foreach (var p in left) RemovePlayer(p);

            var entered = new List<Player>();
            foreach (var kv in wanted)
            {
                Player known = Players.Values.FirstOrDefault(p => !p.IsLocal && string.Equals(p.UserId, kv.Key, StringComparison.Ordinal));
                if (known != null)
                {
                    if (kv.Value != null) known.NickName = kv.Value;
                    continue;
                }
                var player = new Player(kv.Value, 0, false, kv.Key);
                AddPlayer(player);
                entered.Add(player);
            }

            if (this != PhotonNetwork.CurrentRoom) return;
            if (MasterClientId != oldMaster && GetPlayer(MasterClientId) != null)
                PhotonNetwork.Callbacks.MasterClientSwitched(GetPlayer(MasterClientId));
            foreach (var p in left) PhotonNetwork.Callbacks.PlayerLeftRoom(p);
            foreach (var p in entered) PhotonNetwork.Callbacks.PlayerEnteredRoom(p);
        }

        public override string ToString()
        {
            return "Room: '" + Name + "' " + (IsVisible ? "visible" : "hidden") + "," + (IsOpen ? "open" : "closed")
                + " " + PlayerCount + "/" + MaxPlayers + " players.";
        }
    }
}
