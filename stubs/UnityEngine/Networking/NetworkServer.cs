// Stand-in for UNet's server side. The example is the server and hosts every player's client,
// so the server is always active and a spawned object needs no sending. A NetworkIdentity marks a
// prefab that the clients know how to spawn. Each player has a connection; every frame the server
// sends each behaviour whose state changed to each remote connection (through SendBehaviourTo,
// which a hook may wrap), and the connection keeps what it was sent last.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        public static bool active = true;

        public static readonly List<NetworkConnection> connections = new List<NetworkConnection>();

        // Sends the changed behaviours, then marks them clean. The host's own connection is sent
        // nothing: its player sees the server's objects themselves.
        internal static void Update()
        {
            foreach (NetworkBehaviour behaviour in Object.FindObjectsOfType<NetworkBehaviour>().Where(behaviour => behaviour.syncVarDirtyBits != 0))
            {
                foreach (NetworkConnection connection in connections.Where(connection => !connection.isLocal))
                {
                    SendBehaviourTo(behaviour, connection);
                }
                behaviour.ClearAllDirtyBits();
            }
        }

        public static void SendBehaviourTo(NetworkBehaviour behaviour, NetworkConnection connection) => On.UnityEngine.Networking.NetworkServer.sendBehaviourTo.Chain<On.UnityEngine.Networking.NetworkServer.orig_SendBehaviourTo>(Send, (hook, next) => (b, c) => hook(next, b, c))(behaviour, connection);

        private static void Send(NetworkBehaviour behaviour, NetworkConnection connection)
        {
            var writer = new NetworkWriter();
            if (behaviour.OnSerialize(writer, false))
            {
                connection.received[behaviour] = writer.ToArray();
            }
        }

        // The clients here are sent only the state of networked components, so a spawn sends nothing.
        public static void Spawn(GameObject obj)
        {
        }
    }

    // One client's link to the server; the local one is the host's own player.
    public class NetworkConnection
    {
        public int connectionId;
        public bool isLocal;

        // The last state sent for each behaviour.
        public readonly Dictionary<NetworkBehaviour, int[]> received = new Dictionary<NetworkBehaviour, int[]>();
    }

    // Keeps the values written, in order.
    public class NetworkWriter
    {
        private readonly List<int> values = new List<int>();

        public void Write(int value) => values.Add(value);

        public int[] ToArray() => values.ToArray();
    }

    public class NetworkIdentity : Component
    {
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkConnection connectionToClient { get; set; }

        public uint syncVarDirtyBits { get; private set; }

        public void SetDirtyBit(uint dirtyBit) => syncVarDirtyBits |= dirtyBit;

        public void ClearAllDirtyBits() => syncVarDirtyBits = 0u;

        // Writes the state the dirty bits name; false when nothing was written.
        public virtual bool OnSerialize(NetworkWriter writer, bool initialState) => false;
    }
}

namespace On.UnityEngine.Networking
{
    public static class NetworkServer
    {
        public delegate void orig_SendBehaviourTo(global::UnityEngine.Networking.NetworkBehaviour behaviour, global::UnityEngine.Networking.NetworkConnection connection);
        public delegate void hook_SendBehaviourTo(orig_SendBehaviourTo orig, global::UnityEngine.Networking.NetworkBehaviour behaviour, global::UnityEngine.Networking.NetworkConnection connection);
        internal static readonly HookList<hook_SendBehaviourTo> sendBehaviourTo = new HookList<hook_SendBehaviourTo>();
        public static event hook_SendBehaviourTo SendBehaviourTo { add => sendBehaviourTo.Add(value); remove => sendBehaviourTo.Remove(value); }
    }
}
