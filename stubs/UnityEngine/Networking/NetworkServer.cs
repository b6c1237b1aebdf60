// Stand-in for UNet's server side. The example is the server and hosts every player's client,
// so the server is always active and a spawned object needs no sending. A prefab with a
// NetworkIdentity is one that clients can spawn too.
namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        public static bool active = true;

        public static void Spawn(GameObject obj)
        {
        }
    }

    public class NetworkIdentity : MonoBehaviour
    {
    }
}
