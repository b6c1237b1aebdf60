// Stand-in for the game's pickups: a pickup for each item in PickupCatalog, droplets that fall to
// the floor and become pickups there, pickups that grant their item to a player-team body within
// reach, and the command artifact's picker, which makes a pickup of the option chosen.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public struct PickupIndex
    {
        public readonly int value;

        public PickupIndex(int value)
        {
            this.value = value;
        }
    }

    public class PickupDef
    {
        public PickupIndex pickupIndex;
        public ItemIndex itemIndex = ItemIndex.None;
        public string nameToken;
    }

    public static class PickupCatalog
    {
        internal static readonly List<PickupDef> pickupDefs = new List<PickupDef>();

        public static PickupDef GetPickupDef(PickupIndex index) => index.value >= 0 && index.value < pickupDefs.Count ? pickupDefs[index.value] : null;

        public static PickupIndex FindPickupIndex(ItemIndex itemIndex) => new PickupIndex(pickupDefs.FindIndex(def => def.itemIndex == itemIndex));
    }

    // One pickup; a temporary item goes into the inventory's temporary stacks.
    public struct UniquePickup
    {
        public PickupIndex pickupIndex;
        public int decayValue;
        public bool isTempItem;

        public UniquePickup(PickupIndex pickupIndex)
        {
            this.pickupIndex = pickupIndex;
            decayValue = 0;
            isTempItem = false;
        }
    }

    public class PickupDropletController : MonoBehaviour
    {
        public UniquePickup pickup;
        public Vector3 velocity;

        // The last flag is not used by the stand-in.
        public static void CreatePickupDroplet(UniquePickup pickup, Vector3 position, Vector3 velocity, bool flag)
        {
            var droplet = new GameObject("PickupDroplet").AddComponent<PickupDropletController>();
            droplet.transform.position = position;
            droplet.pickup = pickup;
            droplet.velocity = velocity;
        }

        // Falls until it meets the floor, and becomes a pickup there.
        private void FixedUpdate()
        {
            // The fall is stepped by hand with gravity, and the floor is always the plane y = 0;
            // in the game the droplet is a physics body that lands on whatever it collides with.
            velocity += Physics.gravity * Time.fixedDeltaTime;
            Vector3 position = transform.position + velocity * Time.fixedDeltaTime;
            if (position.y > 0f)
            {
                transform.position = position;
                return;
            }
            transform.position = new Vector3(position.x, 0f, position.z);
            CreatePickup();
            Destroy(gameObject);
        }

        public void CreatePickup() => On.RoR2.PickupDropletController.createPickup.Chain<On.RoR2.PickupDropletController.orig_CreatePickup>(PlainCreatePickup, (hook, next) => self => hook(next, self))(this);

        private static void PlainCreatePickup(PickupDropletController self)
        {
            var info = new GenericPickupController.CreatePickupInfo { position = self.transform.position, pickup = self.pickup };
            GenericPickupController.CreatePickup(ref info);
        }
    }

    public class PickupPickerController : MonoBehaviour
    {
        public List<UniquePickup> options = new List<UniquePickup>();

        public void SetOptionsFromPickupForCommandArtifact(UniquePickup pickup) => On.RoR2.PickupPickerController.setOptionsFromPickupForCommandArtifact.Chain<On.RoR2.PickupPickerController.orig_SetOptionsFromPickupForCommandArtifact_UniquePickup>((self, p) => self.options = new List<UniquePickup> { p }, (hook, next) => (self, p) => hook(next, self, p))(this, pickup);

        // The chosen option becomes a pickup where the picker stood.
        public void CreatePickup(UniquePickup pickup) => On.RoR2.PickupPickerController.createPickup.Chain<On.RoR2.PickupPickerController.orig_CreatePickup_UniquePickup>(PlainCreatePickup, (hook, next) => (self, p) => hook(next, self, p))(this, pickup);

        private static void PlainCreatePickup(PickupPickerController self, UniquePickup pickup)
        {
            var info = new GenericPickupController.CreatePickupInfo { position = self.transform.position, pickup = pickup };
            GenericPickupController.CreatePickup(ref info);
            Destroy(self.gameObject);
        }
    }

    public class GenericPickupController : MonoBehaviour
    {
        // How near a body must come to be granted the pickup.
        private const float Reach = 2f;

        public struct CreatePickupInfo
        {
            public Vector3 position;
            public UniquePickup pickup;
        }

        public UniquePickup pickup;
        public bool consumed;

        public static GenericPickupController CreatePickup(ref CreatePickupInfo createPickupInfo) => On.RoR2.GenericPickupController.createPickup.Chain<On.RoR2.GenericPickupController.orig_CreatePickup>(PlainCreatePickup, (hook, next) => (ref CreatePickupInfo info) => hook(next, ref info))(ref createPickupInfo);

        private static GenericPickupController PlainCreatePickup(ref CreatePickupInfo info)
        {
            var controller = new GameObject("GenericPickup").AddComponent<GenericPickupController>();
            controller.transform.position = info.position;
            controller.pickup = info.pickup;
            return controller;
        }

        // The living bodies within reach are offered the pickup, the nearest first, until one
        // takes it.
        private void FixedUpdate()
        {
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList.Where(body => body && body.healthComponent.alive && Vector3.Distance(body.transform.position, transform.position) <= Reach)
                .OrderBy(body => Vector3.Distance(body.transform.position, transform.position)).ToList())
            {
                if (consumed || !this)
                {
                    return;
                }
                AttemptGrant(body);
            }
        }

        public void AttemptGrant(CharacterBody body) => On.RoR2.GenericPickupController.attemptGrant.Chain<On.RoR2.GenericPickupController.orig_AttemptGrant>(PlainAttemptGrant, (hook, next) => (self, b) => hook(next, self, b))(this, body);

        private static void PlainAttemptGrant(GenericPickupController self, CharacterBody body)
        {
            ItemIndex item = PickupCatalog.GetPickupDef(self.pickup.pickupIndex)?.itemIndex ?? ItemIndex.None;
            if (self.consumed || !body.inventory || item == ItemIndex.None || body.teamComponent.teamIndex != TeamIndex.Player)
            {
                return;
            }
            if (self.pickup.isTempItem)
            {
                body.inventory.GiveItemTemp(item, self.pickup.decayValue);
            }
            else
            {
                body.inventory.GiveItemPermanent(item);
            }
            self.consumed = true;
            Destroy(self.gameObject);
        }
    }
}
