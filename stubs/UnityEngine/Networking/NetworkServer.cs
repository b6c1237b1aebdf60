// Stand-in for UNet's server side. The example is the server and hosts every player's client,
// so the server is always active and a spawned object needs no sending.
namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        public static bool active = true;

        // The server's copy is the only one, so there is nothing to send.
        public static void Spawn(GameObject obj)
        {
        }
    }
}

namespace UnityEngine.Networking
{
    // Marks an object that the server can spawn on clients.
    public class NetworkIdentity : Component
    {
    }
}
