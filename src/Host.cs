using Photon.Pun;

namespace LorraRo;

// Who this game is in the lobby.
internal static class Host
{
    /// <summary>
    /// In a multiplayer room. The main menu and singleplayer are not.
    /// </summary>
    internal static bool InGame => PhotonNetwork.InRoom;

    /// <summary>
    /// The room's master client, or a game with no room, which is its own host.
    /// </summary>
    internal static bool IsHost => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;
}
