// Stand-in for UNet's server side. The example is the server and hosts every player's client,
// so the server is always active and a spawned object needs no sending. A NetworkIdentity marks a
// prefab that the clients know how to spawn. Each player has a connection, and every connection
// observes every object. Every frame each object whose behaviours changed sends one UpdateVars
// message (NetworkIdentity.UNetUpdate, which a hook may wrap) to its ready observers; a remote
// connection keeps, for each behaviour, the state it was last sent.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        public static bool active = true;

        public static readonly List<NetworkConnection> connections = new List<NetworkConnection>();

        internal static void Update()
        {
            foreach (NetworkIdentity identity in Object.FindObjectsOfType<NetworkIdentity>())
            {
                identity.UNetUpdate();
            }
        }

        public static bool SendWriterToReady(GameObject contextObj, NetworkWriter writer, int channelId)
        {
            foreach (NetworkConnection connection in contextObj.GetComponent<NetworkIdentity>().observers)
            {
                connection.SendWriter(writer, channelId);
            }
            return true;
        }

        public static GameObject FindLocalObject(NetworkInstanceId netId) => Object.FindObjectsOfType<NetworkIdentity>().FirstOrDefault(identity => identity.netId == netId)?.gameObject;

        // The clients here are sent only the state of networked components, so a spawn sends nothing.
        public static void Spawn(GameObject obj)
        {
        }
    }

    public class MsgType
    {
        public const short UpdateVars = 8;
    }

    public readonly struct NetworkInstanceId
    {
        public NetworkInstanceId(uint value) => Value = value;

        public uint Value { get; }

        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.Value == b.Value;

        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.Value != b.Value;

        public override bool Equals(object obj) => obj is NetworkInstanceId other && other == this;

        public override int GetHashCode() => (int)Value;
    }

    // One client's link to the server; the local one is the host's own player.
    public class NetworkConnection
    {
        public int connectionId;
        public bool isLocal;

        // The last state sent for each behaviour.
        public readonly Dictionary<NetworkBehaviour, int[]> received = new Dictionary<NetworkBehaviour, int[]>();

        // A remote client reads an object's update behaviour by behaviour, and keeps what each sent
        // of its state past its dirty bits. The host's own player sees the server's objects
        // themselves, so its connection keeps nothing.
        public virtual bool SendWriter(NetworkWriter writer, int channelId)
        {
            var reader = new NetworkReader(writer);
            int[] message = writer.ToArray();
            GameObject target = !isLocal && reader.ReadInt16() == MsgType.UpdateVars ? NetworkServer.FindLocalObject(reader.ReadNetworkId()) : null;
            foreach (NetworkBehaviour behaviour in target ? target.GetComponents<NetworkBehaviour>() : new NetworkBehaviour[0])
            {
                int start = (int)reader.Position;
                behaviour.OnDeserialize(reader, false);
                if (reader.Position > start + 1)
                {
                    received[behaviour] = message[(start + 1)..(int)reader.Position];
                }
            }
            return true;
        }
    }

    // Keeps the values written, in order.
    public class NetworkWriter
    {
        internal readonly List<int> values = new List<int>();

        public void StartMessage(short msgType)
        {
            values.Clear();
            values.Add(msgType);
        }

        // A message's length goes with it on the wire; here the writer holds one message only.
        public void FinishMessage()
        {
        }

        public void Write(int value) => values.Add(value);

        public void Write(NetworkInstanceId value) => values.Add((int)value.Value);

        public void WritePackedUInt32(uint value) => values.Add((int)value);

        public int[] ToArray() => values.ToArray();
    }

    // Reads a writer's values back, in order.
    public class NetworkReader
    {
        private readonly List<int> values;

        public NetworkReader(NetworkWriter writer) => values = writer.values;

        public uint Position { get; private set; }

        public int ReadInt32() => values[(int)Position++];

        public short ReadInt16() => (short)ReadInt32();

        public uint ReadPackedUInt32() => (uint)ReadInt32();

        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId((uint)ReadInt32());
    }

    public class NetworkIdentity : MonoBehaviour
    {
        private static uint lastNetId;

        public NetworkInstanceId netId { get; private set; }

        // Every connection is ready and sees every object.
        public ReadOnlyCollection<NetworkConnection> observers => NetworkServer.connections.AsReadOnly();

        private void Awake() => netId = new NetworkInstanceId(++lastNetId);

        internal void UNetUpdate() => On.UnityEngine.Networking.NetworkIdentity.unetUpdate.Chain<On.UnityEngine.Networking.NetworkIdentity.orig_UNetUpdate>(SendChanges, (hook, next) => self => hook(next, self))(this);

        // One message with every behaviour's changes, to every observer; then the behaviours are
        // clean. A behaviour that wrote no state of its changes has nothing more to send.
        private static void SendChanges(NetworkIdentity self)
        {
            NetworkBehaviour[] behaviours = self.GetComponents<NetworkBehaviour>();
            if (behaviours.All(behaviour => behaviour.syncVarDirtyBits == 0))
            {
                return;
            }
            var writer = new NetworkWriter();
            writer.StartMessage(MsgType.UpdateVars);
            writer.Write(self.netId);
            bool wroteData = false;
            foreach (NetworkBehaviour behaviour in behaviours)
            {
                wroteData |= behaviour.OnSerialize(writer, false);
                behaviour.ClearAllDirtyBits();
            }
            if (wroteData)
            {
                writer.FinishMessage();
                NetworkServer.SendWriterToReady(self.gameObject, writer, behaviours[0].GetNetworkChannel());
            }
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkConnection connectionToClient { get; set; }

        public uint syncVarDirtyBits { get; private set; }

        public void SetDirtyBit(uint dirtyBit) => syncVarDirtyBits |= dirtyBit;

        public void ClearAllDirtyBits() => syncVarDirtyBits = 0u;

        public virtual int GetNetworkChannel() => 0;

        // Writes the dirty bits, then the state they name; false when no state was written.
        public virtual bool OnSerialize(NetworkWriter writer, bool initialState)
        {
            if (!initialState)
            {
                writer.WritePackedUInt32(0u);
            }
            return false;
        }

        public virtual void OnDeserialize(NetworkReader reader, bool initialState)
        {
            if (!initialState)
            {
                reader.ReadPackedUInt32();
            }
        }
    }
}

namespace On.UnityEngine.Networking
{
    public static class NetworkIdentity
    {
        public delegate void orig_UNetUpdate(global::UnityEngine.Networking.NetworkIdentity self);
        public delegate void hook_UNetUpdate(orig_UNetUpdate orig, global::UnityEngine.Networking.NetworkIdentity self);
        internal static readonly HookList<hook_UNetUpdate> unetUpdate = new HookList<hook_UNetUpdate>();
        public static event hook_UNetUpdate UNetUpdate { add => unetUpdate.Add(value); remove => unetUpdate.Remove(value); }
    }
}
