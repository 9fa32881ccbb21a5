using Unity.Netcode;

// Stand-in for the game's RPC plumbing (Assembly-CSharp, Netcode-generated code): the game classes'
// ServerRpc methods run their ClientRpc when called on the server (or offline: no NetworkManager, or
// one not listening), and do nothing on a client (in one process there is no server to send them to).
internal static class GameRpc
{
    internal static bool IsServer
    {
        get
        {
            NetworkManager nm = NetworkManager.Singleton;
            return nm == null || !nm.IsListening || nm.IsServer;
        }
    }
}
