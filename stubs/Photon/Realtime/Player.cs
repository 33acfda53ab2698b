// Stand-in for Photon.Realtime.Player (Photon PUN 2 / Realtime): one player in a room. The local
// player always exists (ActorNumber -1 outside a room); its NickName is PhotonNetwork.NickName and its
// UserId comes from PhotonNetwork.AuthValues (or an id assigned on connect when AuthValues has none).
using ExitGames.Client.Photon;
using Photon.Pun;

namespace Photon.Realtime
{
    public class Player
    {
        private string _userId;

        public int ActorNumber { get; internal set; }
        public bool IsLocal { get; }
        public string NickName { get; set; }
        public bool IsInactive { get; internal set; }
        public Hashtable CustomProperties { get; } = new Hashtable();

        /// <summary>The room this player is in (null outside a room).</summary>
        internal Room RoomReference { get; set; }

        public string UserId
        {
            get
            {
                if (IsLocal && PhotonNetwork.AuthValues != null && !string.IsNullOrEmpty(PhotonNetwork.AuthValues.UserId))
                    return PhotonNetwork.AuthValues.UserId;
                return _userId;
            }
            internal set { _userId = value; }
        }

        public bool IsMasterClient => RoomReference != null && RoomReference.MasterClientId == ActorNumber;

        internal Player(string nickName, int actorNumber, bool isLocal, string userId)
        {
            NickName = nickName ?? "";
            ActorNumber = actorNumber;
            IsLocal = isLocal;
            _userId = userId;
        }

        public override string ToString()
        {
            return "#" + ActorNumber.ToString("00") + " '" + NickName + "'" + (IsInactive ? " (inactive)" : "");
        }
    }
}
