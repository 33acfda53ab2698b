// Stand-in for Photon.Pun.PhotonNetwork (Photon PUN 2): one client's connection and room state,
// without a server. Connecting succeeds at once; rooms exist only on this client (create, join and
// join-or-create all put the local player into a new local room, as its master client); other players
// appear only through Room.StandInSetRemotePlayers. Offline mode is a local "connected" client that can
// create rooms. Callbacks run synchronously on the calling thread.
// Stand-in extras: StandInLoseConnection(cause) (an unexpected drop) and StandInReset().
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        private static ClientState _state = ClientState.PeerCreated;
        private static bool _offline;
        private static Room _room;
        // The room the client was in when its connection dropped, for ReconnectAndRejoin.
        private static Room _roomToRejoin;
        private static int _rejoinActorNumber = -1;
        private static Player _localPlayer = new Player("", -1, true, null);

        public static readonly LoadBalancingClient NetworkingClient = new LoadBalancingClient();

        internal static DisconnectCause LastDisconnectCause { get; private set; } = DisconnectCause.None;

        public static string GameVersion { get; set; }
        public static AuthenticationValues AuthValues { get; set; }
        public static bool AutomaticallySyncScene { get; set; }
        public static bool IsMessageQueueRunning { get; set; } = true;
        /// <summary>Seconds the connection is kept alive while the application is in the background.</summary>
        public static float KeepAliveInBackground { get; set; } = 60f;

        public static string NickName
        {
            get { return _localPlayer.NickName; }
            set { _localPlayer.NickName = value ?? ""; }
        }

        public static Player LocalPlayer => _localPlayer;
        public static Room CurrentRoom => _room;
        public static bool InRoom => NetworkClientState == ClientState.Joined;
        public static Player MasterClient => _room == null ? null : _room.GetPlayer(_room.MasterClientId);
        public static bool IsMasterClient => _offline || (_room != null && _room.MasterClientId == _localPlayer.ActorNumber);

        /// <summary>Players of the current room by actor number (empty outside a room).</summary>
        public static Player[] PlayerList =>
            _room == null ? new Player[0] : _room.Players.Values.OrderBy(p => p.ActorNumber).ToArray();

        public static ClientState NetworkClientState
        {
            get
            {
                if (_offline) return _room != null ? ClientState.Joined : ClientState.ConnectedToMasterServer;
                return _state;
            }
        }

        public static bool IsConnected => _offline || (_state != ClientState.PeerCreated && _state != ClientState.Disconnected);

        public static bool IsConnectedAndReady
        {
            get
            {
                if (_offline) return true;
                switch (_state)
                {
                    case ClientState.PeerCreated:
                    case ClientState.Disconnected:
                    case ClientState.Disconnecting:
                    case ClientState.DisconnectingFromGameServer:
                    case ClientState.DisconnectingFromMasterServer:
                    case ClientState.DisconnectingFromNameServer:
                    case ClientState.Joining:
                    case ClientState.Leaving:
                    case ClientState.ConnectingToMasterServer:
                    case ClientState.ConnectingToGameServer:
                    case ClientState.ConnectingToNameServer:
                    case ClientState.Authenticating:
                    case ClientState.JoiningLobby:
                        return false;
                    default:
                        return true;
                }
            }
        }

        /// <summary>Milliseconds on the engine's real-time clock (there is no server clock).</summary>
        public static int ServerTimestamp => unchecked((int)(long)(UnityEngine.Time.realtimeSinceStartup * 1000.0));

        /// <summary>Seconds, from ServerTimestamp.</summary>
        public static double Time => (uint)ServerTimestamp / 1000.0;

        /// <summary>
        /// True: leaves any online room (OnLeftRoom), drops the online connection without a
        /// disconnect callback, and becomes a local client connected to the "master server"
        /// (OnConnectedToMaster). False: leaves the offline room (OnLeftRoom) and ends Disconnected.
        /// </summary>
        public static bool OfflineMode
        {
            get { return _offline; }
            set
            {
                if (value == _offline) return;
                bool hadRoom = _room != null;
                ExitRoom();
                _roomToRejoin = null;
                _state = ClientState.Disconnected;
                _offline = value;
                if (hadRoom) Callbacks.LeftRoom();
                if (value)
                {
                    EnsureUserId();
                    Callbacks.ConnectedToMaster();
                }
            }
        }

        /// <summary>Connects at once: ConnectedToMasterServer, OnConnected, OnConnectedToMaster. Ends offline mode first.</summary>
        public static bool ConnectUsingSettings()
        {
            if (_offline)
            {
                OfflineMode = false;
                Debug.LogWarning("ConnectUsingSettings() disabled the offline mode. No longer offline.");
            }
            if (IsConnected)
            {
                Debug.LogWarning("ConnectUsingSettings() failed. Can only connect while in state 'Disconnected'. Current state: " + _state);
                return false;
            }
            _roomToRejoin = null;
            ConnectToMaster();
            return true;
        }

        public static bool Reconnect()
        {
            if (_offline || IsConnected)
            {
                Debug.LogWarning("Reconnect() failed. Can only reconnect while online and disconnected. Current state: " + NetworkClientState);
                return false;
            }
            _roomToRejoin = null;
            ConnectToMaster();
            return true;
        }

        /// <summary>Connects and, when the connection dropped while in a room, goes back into that room (OnJoinedRoom).</summary>
        public static bool ReconnectAndRejoin()
        {
            if (_offline || IsConnected)
            {
                Debug.LogWarning("ReconnectAndRejoin() failed. Can only reconnect while online and disconnected. Current state: " + NetworkClientState);
                return false;
            }
            Room room = _roomToRejoin;
            _roomToRejoin = null;
            if (room == null)
            {
                ConnectToMaster();
                return true;
            }
            EnsureUserId();
            _state = ClientState.Joined;
            LastDisconnectCause = DisconnectCause.None;
            Callbacks.Connected();
            _localPlayer.ActorNumber = _rejoinActorNumber; // back under the old actor number
            EnterRoom(room, false);
            return true;
        }

        /// <summary>Ends the connection (or offline mode): OnLeftRoom when in a room, then OnDisconnected(DisconnectByClientLogic).</summary>
        public static void Disconnect()
        {
            if (_offline)
            {
                bool hadRoom = _room != null;
                ExitRoom();
                _offline = false;
                _state = ClientState.Disconnected;
                LastDisconnectCause = DisconnectCause.DisconnectByClientLogic;
                if (hadRoom) Callbacks.LeftRoom();
                Callbacks.Disconnected(DisconnectCause.DisconnectByClientLogic);
                return;
            }
            if (!IsConnected) return;
            DropConnection(DisconnectCause.DisconnectByClientLogic, false);
        }

        /// <summary>
        /// Stand-in only: the connection drops unexpectedly. State Disconnected, the room is gone
        /// (OnLeftRoom), then OnDisconnected(cause). ReconnectAndRejoin can go back into that room.
        /// Nothing happens offline or when not connected.
        /// </summary>
        public static void StandInLoseConnection(DisconnectCause cause)
        {
            if (_offline || !IsConnected) return;
            DropConnection(cause, true);
        }

        /// <summary>Stand-in only: back to the start state (not connected, no room, online mode, no callback targets, default settings).</summary>
        public static void StandInReset()
        {
            _state = ClientState.PeerCreated;
            _offline = false;
            _room = null;
            _roomToRejoin = null;
            _localPlayer = new Player("", -1, true, null);
            LastDisconnectCause = DisconnectCause.None;
            AuthValues = null;
            GameVersion = null;
            AutomaticallySyncScene = false;
            IsMessageQueueRunning = true;
            KeepAliveInBackground = 60f;
            Callbacks.Clear();
        }

        public static bool CreateRoom(string roomName, RoomOptions roomOptions = null, TypedLobby typedLobby = null, string[] expectedUsers = null)
        {
            if (!CanEnterRoom("CreateRoom")) return false;
            EnterRoom(new Room(string.IsNullOrEmpty(roomName) ? Guid.NewGuid().ToString() : roomName, roomOptions, _offline), true);
            return true;
        }

        public static bool JoinOrCreateRoom(string roomName, RoomOptions roomOptions, TypedLobby typedLobby, string[] expectedUsers = null)
        {
            if (string.IsNullOrEmpty(roomName))
            {
                Debug.LogError("JoinOrCreateRoom failed. A roomname is required.");
                return false;
            }
            if (!CanEnterRoom("JoinOrCreateRoom")) return false;
            EnterRoom(new Room(roomName, roomOptions, _offline), true);
            return true;
        }

        /// <summary>There is no server to hold other clients' rooms, so joining enters a new local room of that name (OnJoinedRoom only).</summary>
        public static bool JoinRoom(string roomName, string[] expectedUsers = null)
        {
            if (string.IsNullOrEmpty(roomName))
            {
                Debug.LogError("JoinRoom failed. A roomname is required.");
                return false;
            }
            if (!CanEnterRoom("JoinRoom")) return false;
            EnterRoom(new Room(roomName, null, _offline), false);
            return true;
        }

        /// <summary>Leaves the room: OnLeftRoom, then OnConnectedToMaster (the client is back on the master server).</summary>
        public static bool LeaveRoom(bool becomeInactive = true)
        {
            if (_room == null)
            {
                Debug.LogWarning("PhotonNetwork.LeaveRoom() failed: not in a room. State: " + NetworkClientState);
                return false;
            }
            ExitRoom();
            _roomToRejoin = null;
            if (!_offline) _state = ClientState.ConnectedToMasterServer;
            Callbacks.LeftRoom();
            Callbacks.ConnectedToMaster();
            return true;
        }

        public static void AddCallbackTarget(object target) { Callbacks.Add(target); }
        public static void RemoveCallbackTarget(object target) { Callbacks.Remove(target); }

        private static void ConnectToMaster()
        {
            EnsureUserId();
            _state = ClientState.ConnectedToMasterServer;
            LastDisconnectCause = DisconnectCause.None;
            Callbacks.Connected();
            Callbacks.ConnectedToMaster();
        }

        private static void DropConnection(DisconnectCause cause, bool keepRoomForRejoin)
        {
            Room room = _room;
            ExitRoom();
            _roomToRejoin = keepRoomForRejoin ? room : null;
            _state = ClientState.Disconnected;
            LastDisconnectCause = cause;
            if (room != null) Callbacks.LeftRoom();
            Callbacks.Disconnected(cause);
        }

        // A player without a user id of its own gets one when it connects, as the server would assign.
        private static void EnsureUserId()
        {
            if (string.IsNullOrEmpty(_localPlayer.UserId)) _localPlayer.UserId = Guid.NewGuid().ToString();
        }

        private static bool CanEnterRoom(string operation)
        {
            bool ready = _offline
                ? _room == null
                : (_state == ClientState.ConnectedToMasterServer || _state == ClientState.JoinedLobby);
            if (!ready)
                Debug.LogError(operation + " failed. Client is in state " + NetworkClientState + " (must be connected to the master server and not in a room).");
            return ready;
        }

        private static void EnterRoom(Room room, bool created)
        {
            room.AddPlayer(_localPlayer);
            _room = room;
            if (!_offline) _state = ClientState.Joined;
            if (created) Callbacks.CreatedRoom();
            Callbacks.JoinedRoom();
        }

        // Takes the local player out of the current room; its actor number there is kept for a rejoin.
        private static void ExitRoom()
        {
            if (_room == null) return;
            _rejoinActorNumber = _localPlayer.ActorNumber;
            _room.RemovePlayer(_localPlayer);
            _room = null;
            _localPlayer.ActorNumber = -1;
        }

        /// <summary>The registered callback targets and the dispatch of each callback to them.</summary>
        internal static class Callbacks
        {
            private static readonly List<object> _targets = new List<object>();

            internal static void Add(object target)
            {
                if (target == null) return;
                lock (_targets) if (!_targets.Contains(target)) _targets.Add(target);
            }

            internal static void Remove(object target)
            {
                lock (_targets) _targets.Remove(target);
            }

            internal static void Clear()
            {
                lock (_targets) _targets.Clear();
            }

            private static void Each<T>(Action<T> call) where T : class
            {
                object[] snapshot;
                lock (_targets) snapshot = _targets.ToArray();
                foreach (object o in snapshot)
                {
                    var target = o as T;
                    if (target == null) continue;
                    var unityObject = o as UnityEngine.Object;
                    if (!ReferenceEquals(unityObject, null) && unityObject == null) continue; // destroyed
                    try { call(target); }
                    catch (Exception e) { Debug.LogError("Photon callback " + typeof(T).Name + " on " + o.GetType().Name + " failed: " + e); }
                }
            }

            internal static void Connected() { Each<IConnectionCallbacks>(t => t.OnConnected()); }
            internal static void ConnectedToMaster() { Each<IConnectionCallbacks>(t => t.OnConnectedToMaster()); }
            internal static void Disconnected(DisconnectCause cause) { Each<IConnectionCallbacks>(t => t.OnDisconnected(cause)); }
            internal static void CreatedRoom() { Each<IMatchmakingCallbacks>(t => t.OnCreatedRoom()); }
            internal static void JoinedRoom() { Each<IMatchmakingCallbacks>(t => t.OnJoinedRoom()); }
            internal static void LeftRoom() { Each<IMatchmakingCallbacks>(t => t.OnLeftRoom()); }
            internal static void PlayerEnteredRoom(Player p) { Each<IInRoomCallbacks>(t => t.OnPlayerEnteredRoom(p)); }
            internal static void PlayerLeftRoom(Player p) { Each<IInRoomCallbacks>(t => t.OnPlayerLeftRoom(p)); }
            internal static void MasterClientSwitched(Player p) { Each<IInRoomCallbacks>(t => t.OnMasterClientSwitched(p)); }
        }
    }
}
