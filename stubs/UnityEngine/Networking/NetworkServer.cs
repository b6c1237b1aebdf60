// Stand-in for UNet's server side. The example is the server and hosts every player's client,
// so the server is always active and a spawned object needs no sending. A NetworkIdentity marks a
// prefab that the clients know how to spawn.
namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        public static bool active = true;

        // Every client is hosted here, so there is no one to send the object to.
        public static void Spawn(GameObject obj)
        {
        }
    }

    public class NetworkIdentity : Component
    {
    }

    // A client's link to the server. Every client is hosted here, so none is ever needed.
    public class NetworkConnection
    {
    }
}
