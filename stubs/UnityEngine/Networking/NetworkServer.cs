// Stand-in for UNet's server side. The example is the server and hosts every player's client,
// so the server is always active and a spawned object needs no sending.
namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        public static bool active = true;
    }

    // A client's link to the server. Every client is hosted here, so none is ever needed.
    public class NetworkConnection
    {
    }
}
