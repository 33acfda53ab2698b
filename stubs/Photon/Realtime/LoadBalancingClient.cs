// Stand-in for Photon.Realtime.LoadBalancingClient and LoadBalancingPeer (Photon PUN 2 / Realtime):
// the client object behind PhotonNetwork (PhotonNetwork.NetworkingClient) and its transport settings.
// The state lives in PhotonNetwork; this object shows it.
using Photon.Pun;

namespace Photon.Realtime
{
    public class LoadBalancingPeer
    {
        /// <summary>Milliseconds without an answer before the connection counts as lost.</summary>
        public int DisconnectTimeout { get; set; } = 10000;
        /// <summary>Resends of an unacknowledged reliable command before the normal resend timing.</summary>
        public byte QuickResendAttempts { get; set; }
    }

    public class LoadBalancingClient
    {
        public LoadBalancingPeer LoadBalancingPeer { get; } = new LoadBalancingPeer();

        public ClientState State => PhotonNetwork.NetworkClientState;
        public bool IsConnected => PhotonNetwork.IsConnected;
        public bool IsConnectedAndReady => PhotonNetwork.IsConnectedAndReady;
        public bool InRoom => PhotonNetwork.InRoom;
        public Room CurrentRoom => PhotonNetwork.CurrentRoom;
        public Player LocalPlayer => PhotonNetwork.LocalPlayer;
        public string UserId => PhotonNetwork.LocalPlayer.UserId;

        public AuthenticationValues AuthValues
        {
            get { return PhotonNetwork.AuthValues; }
            set { PhotonNetwork.AuthValues = value; }
        }

        public string NickName
        {
            get { return PhotonNetwork.NickName; }
            set { PhotonNetwork.NickName = value; }
        }

        public void AddCallbackTarget(object target) { PhotonNetwork.AddCallbackTarget(target); }
        public void RemoveCallbackTarget(object target) { PhotonNetwork.RemoveCallbackTarget(target); }

        internal LoadBalancingClient() { }
    }
}
