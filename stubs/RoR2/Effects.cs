// Stand-in for the game's effects and the odds and ends around them. Effects are a renderer's
// job, so SpawnEffect and the item-taken orb show nothing here, and orbs arrive at once;
// InstanceTracker lists the live components of a kind; projectile parts hold their settings.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public class EffectData
    {
        public Vector3 origin;
        public Quaternion rotation = Quaternion.identity;
        public float genericFloat;
        public float scale = 1f;
        public HurtBox hurtBox;

        public void SetHurtBoxReference(HurtBox hurtBox) => this.hurtBox = hurtBox;
    }

    public static class EffectManager
    {
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
        }
    }

    public static class Util
    {
        public static Quaternion QuaternionSafeLookRotation(Vector3 forward) => forward == Vector3.zero ? Quaternion.identity : Quaternion.LookRotation(forward);
    }

    // Visual item flights: an item-taken orb for an item that left or reached an inventory.
    public class PurchaseInteraction : MonoBehaviour
    {
        public static void CreateItemTakenOrb(Vector3 effectOrigin, GameObject targetObject, ItemIndex itemIndex)
        {
        }
    }

    public struct LayerIndex
    {
        public static readonly LayerIndex world = new LayerIndex { mask = 1 };

        public int mask;
    }

    public class TeamFilter : MonoBehaviour
    {
        public TeamIndex teamIndex;
    }

    public class GenericOwnership : MonoBehaviour
    {
        public GameObject ownerObject;
    }

    // A sun that burns the bodies it sees; the burning itself is a game rule left out here, so
    // only the hooks of its server update act.
    public class GrandParentSunController : MonoBehaviour
    {
        public float cycleInterval = 1f;
        public float maxDistance = 100f;
        public GameObject buffApplyEffect;

        private void FixedUpdate() => ServerFixedUpdate();

        public void ServerFixedUpdate() => On.RoR2.GrandParentSunController.serverFixedUpdate.Chain<On.RoR2.GrandParentSunController.orig_ServerFixedUpdate>(self => { }, (hook, next) => self => hook(next, self))(this);
    }

    public static class InstanceTracker
    {
        public static List<T> GetInstancesList<T>() where T : MonoBehaviour => Object.FindObjectsOfType<T>().Where(instance => instance.enabled).ToList();
    }

    public class EquipmentSlot : MonoBehaviour
    {
        public CharacterBody characterBody => GetComponent<CharacterBody>();

        // Fires the body's equipment. The game's own equipment actions are not rebuilt here, so
        // only an action that a hook puts in their place does anything.
        public bool ExecuteIfReady()
        {
            EquipmentDef equipment = characterBody.inventory ? EquipmentCatalog.GetEquipmentDef(characterBody.inventory.currentEquipmentIndex) : null;
            return equipment != null && PerformEquipmentAction(equipment);
        }

        public bool PerformEquipmentAction(EquipmentDef equipmentDef) => false;
    }
}

namespace RoR2.Projectile
{
    public class ProjectileController : MonoBehaviour
    {
        public GameObject owner;
        public bool cannotBeDeleted;
    }

    public class ProjectileDamage : MonoBehaviour
    {
        public float damage;
        public bool crit;
    }

    public class ProjectileDotZone : MonoBehaviour
    {
    }

    public class ProjectileOverlapAttack : MonoBehaviour
    {
    }

    public class OilController : MonoBehaviour
    {
    }
}

namespace RoR2.Orbs
{
    // Orbs fly an effect to a target and then arrive; here they arrive at once.
    public abstract class Orb
    {
        public Vector3 origin;
        public HurtBox target;

        public abstract void OnArrival();
    }

    public class ItemTransferOrb : Orb
    {
        public ItemIndex itemIndex;
        public System.Action<ItemTransferOrb> onArrival;

        public override void OnArrival() => onArrival?.Invoke(this);
    }

    public class OrbManager
    {
        public static OrbManager instance { get; } = new OrbManager();

        public void AddOrb(Orb orb) => orb.OnArrival();
    }
}
