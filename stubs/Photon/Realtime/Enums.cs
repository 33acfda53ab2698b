// Stand-in for the Photon Realtime enums ClientState, DisconnectCause and LobbyType (Photon PUN 2 /
// Realtime): the client's connection state, why it lost its connection, and lobby kinds.
namespace Photon.Realtime
{
    /// <summary>
    /// These stubs only ever reach PeerCreated, Disconnected, ConnectedToMasterServer and Joined;
    /// real Photon also passes through intermediate states such as Authenticating and Joining.
    /// </summary>
    public enum ClientState
    {
        PeerCreated,
        Authenticating,
        Authenticated,
        JoiningLobby,
        JoinedLobby,
        DisconnectingFromMasterServer,
        ConnectingToGameServer,
        ConnectedToGameServer,
        Joining,
        Joined,
        Leaving,
        DisconnectingFromGameServer,
        ConnectingToMasterServer,
        Disconnecting,
        Disconnected,
        ConnectedToMasterServer,
        ConnectingToNameServer,
        ConnectedToNameServer,
        DisconnectingFromNameServer,
        ConnectWithFallbackProtocol,
    }

    public enum DisconnectCause
    {
        None,
        ExceptionOnConnect,
        DnsExceptionOnConnect,
        ServerAddressInvalid,
        Exception,
        ServerTimeout,
        ClientTimeout,
        DisconnectByServerLogic,
        DisconnectByServerReasonUnknown,
        InvalidAuthentication,
        CustomAuthenticationFailed,
        AuthenticationTicketExpired,
        MaxCcuReached,
        InvalidRegion,
        OperationNotAllowedInCurrentState,
        DisconnectByClientLogic,
        DisconnectByOperationLimit,
        DisconnectByDisconnectMessage,
        ApplicationQuit,
    }

    public enum LobbyType : byte
    {
        Default = 0,
        SqlLobby = 2,
        AsyncRandomLobby = 3,
    }
}
