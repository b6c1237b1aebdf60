using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace RandomEvents
{
    /// <summary>
    /// Sends each client its own view of a networked component. A view on the component's object changes the component's state just before it is
    /// sent to one client, and puts it back right after, so the server's own state and every other client's view stay as they are.
    /// </summary>
    public static class PerClientSync
    {
        public static void Hook()
        {
            On.UnityEngine.Networking.NetworkIdentity.UNetUpdate += NetworkIdentity_UNetUpdate;
        }

        /// <summary>
        /// Where a viewed component has changed, each observer is sent the object's update on its own, serialized with the views applied for it,
        /// in place of the one update that the object would send to all of them.
        /// </summary>
        private static void NetworkIdentity_UNetUpdate(On.UnityEngine.Networking.NetworkIdentity.orig_UNetUpdate orig, NetworkIdentity self)
        {
            List<View> views = self.GetComponents<View>().Where(view => view.enabled && view.Synced && view.Synced.syncVarDirtyBits != 0).ToList();
            if (views.Count == 0)
            {
                orig(self);
                return;
            }
            NetworkBehaviour[] behaviours = self.GetComponents<NetworkBehaviour>();
            foreach (NetworkConnection client in self.observers)
            {
                foreach (View view in views)
                {
                    view.ApplyFor(client);
                }
                try
                {
                    var writer = new NetworkWriter();
                    writer.StartMessage(MsgType.UpdateVars);
                    writer.Write(self.netId);
                    foreach (NetworkBehaviour behaviour in behaviours)
                    {
                        behaviour.OnSerialize(writer, false);
                    }
                    writer.FinishMessage();
                    client.SendWriter(writer, views[0].Synced.GetNetworkChannel());
                }
                finally
                {
                    // In reverse order, so each view puts back the state it found.
                    for (int i = views.Count - 1; i >= 0; i--)
                    {
                        views[i].RestoreAfter();
                    }
                }
            }
            foreach (NetworkBehaviour behaviour in behaviours)
            {
                behaviour.ClearAllDirtyBits();
            }
        }

        /// <summary>
        /// What the sending sees of a view, whatever the component it views.
        /// </summary>
        public abstract class View : MonoBehaviour
        {
            internal abstract NetworkBehaviour Synced { get; }
            internal abstract void ApplyFor(NetworkConnection client);
            internal abstract void RestoreAfter();
        }

        /// <summary>
        /// A view of the T on the same object.
        /// </summary>
        public abstract class ClientView<T> : View where T : NetworkBehaviour
        {
            private T component;

            public T Component => component ? component : component = GetComponent<T>();

            internal override NetworkBehaviour Synced => Component;

            /// <summary>
            /// Marks the component's state of these bits as changed, so that every client is sent its view of it again.
            /// </summary>
            public void SetDirtyForAll(uint dirtyBits)
            {
                Component.SetDirtyBit(dirtyBits);
            }

            internal override void ApplyFor(NetworkConnection client) => Apply(client);

            internal override void RestoreAfter() => Restore();

            /// <summary>
            /// Changes the component into what this client is to see, just before it is sent to the client.
            /// </summary>
            protected abstract void Apply(NetworkConnection client);

            /// <summary>
            /// Undoes Apply, right after the sending.
            /// </summary>
            protected abstract void Restore();
        }

        public static class PerClient
        {
            /// <summary>
            /// The player playing on that client, or null.
            /// </summary>
            public static PlayerCharacterMasterController GetPlayer(NetworkConnection client)
            {
                return PlayerCharacterMasterController.instances.FirstOrDefault(player => player.networkUser && player.networkUser.connectionToClient == client);
            }
        }
    }
}
