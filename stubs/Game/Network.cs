// Stand-in for the game's Peak.Network classes (climbing game): NetworkConnector (hears Photon's
// disconnect callback), NetworkingUtilities (connects to Photon; the room options used when hosting)
// and LoadingScreenHandler (the loading screen that covers a level while it is being built).
using System;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Peak.Network
{
    /// <summary>Persistent Photon callback target of the game.</summary>
    public class NetworkConnector : MonoBehaviourPunCallbacks
    {
        /// <summary>The cause of the last disconnect this client saw.</summary>
        public static DisconnectCause lastDisconnectCause;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnDisconnected(DisconnectCause cause)
        {
            lastDisconnectCause = cause;
            Debug.Log("[Game] disconnected from Photon: " + cause);
        }
    }

    public static class NetworkingUtilities
    {
        /// <summary>Players a hosted room takes.</summary>
        public const int HostedRoomMaxPlayers = 4;

        /// <summary>The options a room is created with when this client hosts.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static RoomOptions HostRoomOptions()
        {
            return new RoomOptions
            {
                MaxPlayers = HostedRoomMaxPlayers,
                IsVisible = false,
                IsOpen = true,
            };
        }

        /// <summary>
        /// Connects to Photon (leaving offline mode first when leaveOfflineMode is set); onResult gets
        /// whether the client is connected afterwards. Returns whether the connect request was accepted.
        /// </summary>
        public static bool ConnectToNetwork(Action<bool> onResult, bool leaveOfflineMode)
        {
            if (leaveOfflineMode && PhotonNetwork.OfflineMode) PhotonNetwork.OfflineMode = false;
            bool accepted = PhotonNetwork.IsConnected || PhotonNetwork.ConnectUsingSettings();
            if (onResult != null) onResult(PhotonNetwork.IsConnected);
            return accepted;
        }
    }

    /// <summary>
    /// The loading screen. While it shows, loading is true; it ends on its own once what it waits for
    /// is ready. KillCurrentLoadingScreen only removes the screen object and leaves the flag alone.
    /// </summary>
    public class LoadingScreenHandler : MonoBehaviour
    {
        private static bool _loading;
        private static LoadingScreenHandler _current;

        public static bool loading => _loading;

        private Func<bool> _doneWhen;
        private string _what = "";

        /// <summary>Shows the loading screen (or re-targets the one showing) until doneWhen returns true.</summary>
        internal static void Show(string what, Func<bool> doneWhen)
        {
            if (_current == null)
            {
                GameObject go = new GameObject("LoadingScreen");
                DontDestroyOnLoad(go);
                _current = go.AddComponent<LoadingScreenHandler>();
            }
            _current._what = what ?? "";
            _current._doneWhen = doneWhen;
            _loading = true;
            Debug.Log("[Game] loading screen shown: " + _current._what);
        }

        public static void KillCurrentLoadingScreen()
        {
            if (_current != null)
            {
                Debug.Log("[Game] loading screen killed: " + _current._what);
                Destroy(_current.gameObject);
            }
            _current = null;
        }

        private void Update()
        {
            if (_doneWhen != null && !_doneWhen()) return;
            _loading = false;
            Debug.Log("[Game] loading screen done: " + _what);
            if (ReferenceEquals(_current, this)) _current = null;
            Destroy(gameObject);
        }
    }
}
