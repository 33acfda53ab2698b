// Stand-in for Photon Realtime's RoomOptions, TypedLobby and AuthenticationValues (Photon PUN 2 /
// Realtime): settings for a new room, the lobby it is listed in, and the client's user id.
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    public class RoomOptions
    {
        public bool IsVisible { get; set; } = true;
        public bool IsOpen { get; set; } = true;
        /// <summary>0 = no limit.</summary>
        public int MaxPlayers;
        /// <summary>Milliseconds a player who dropped stays in the room as inactive.</summary>
        public int PlayerTtl;
        /// <summary>Milliseconds an empty room is kept.</summary>
        public int EmptyRoomTtl;
        public Hashtable CustomRoomProperties;
        public string[] CustomRoomPropertiesForLobby = new string[0];
        public bool PublishUserId;
    }

    public class TypedLobby
    {
        public string Name;
        public LobbyType Type;

        public static readonly TypedLobby Default = new TypedLobby();

        public TypedLobby() { Name = string.Empty; Type = LobbyType.Default; }
        public TypedLobby(string name, LobbyType type) { Name = name; Type = type; }

        public override string ToString() { return "lobby '" + Name + "'[" + Type + "]"; }
    }

    public class AuthenticationValues
    {
        public string UserId { get; set; }

        public AuthenticationValues() { }
        public AuthenticationValues(string userId) { UserId = userId; }

        public override string ToString() { return "AuthenticationValues UserId: " + UserId; }
    }
}
