// Stand-in for the game's effects and the odds and ends around them. Effects and sounds are a
// renderer's and a sound engine's job, so SpawnEffect and EmitSoundServer show nothing here;
// InstanceTracker lists the live components of a kind. Projectiles carry their owner, team,
// damage, velocity and the parts that steer them. The item-taken orb and the sun's burning are
// left out too.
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
        public HurtBox hurtBox;
        public float scale = 1f;

        public void SetHurtBoxReference(HurtBox hurtBox) => this.hurtBox = hurtBox;
    }

    public static class EffectManager
    {
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
        }
    }

    public static class EntitySoundManager
    {
        public static void EmitSoundServer(Audio.NetworkSoundEventIndex soundIndex, GameObject gameObject)
        {
        }
    }

    public class TeamFilter : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.None;
    }

    public static class Util
    {
        public static string GetBestBodyName(GameObject bodyObject) => bodyObject && bodyObject.TryGetComponent(out CharacterBody body) ? BodyCatalog.GetBodyName(body.bodyIndex) : "???";

        // Takes off the timed debuffs or buffs the flags name; the rest of a cleanse is not rebuilt.
        public static void CleanseBody(CharacterBody characterBody, bool removeDebuffs, bool removeBuffs, bool removeCooldownBuffs, bool removeDots, bool removeStun, bool removeNearbyProjectiles) => characterBody.RemoveTimedBuffs(buff => buff.isDebuff ? removeDebuffs : removeBuffs);

        public static Quaternion QuaternionSafeLookRotation(Vector3 forward) => forward == Vector3.zero ? Quaternion.identity : Quaternion.LookRotation(forward);
    }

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

    public class GenericOwnership : MonoBehaviour
    {
        public GameObject ownerObject;
    }

    // A sun that burns the bodies it sees; only the hooks of its server update act here.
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

        public GameObject Networkowner
        {
            get => owner;
            set => owner = value;
        }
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

    public class ProjectileTargetComponent : MonoBehaviour
    {
        public Transform target;
    }

    public class MissileController : MonoBehaviour
    {
    }

    public class ProjectileSteerTowardTarget : MonoBehaviour
    {
    }

    public class ProjectileDirectionalTargetFinder : MonoBehaviour
    {
    }

    public class ProjectileSphereTargetFinder : MonoBehaviour
    {
    }

    public class ProjectileWightSphereTargetFinder : MonoBehaviour
    {
    }

    public class ProjectileColliderTargetFinder : MonoBehaviour
    {
    }
}

namespace RoR2.Audio
{
    public enum NetworkSoundEventIndex
    {
        Invalid = -1
    }

    public class NetworkSoundEventDef : ScriptableObject
    {
        public NetworkSoundEventIndex index = NetworkSoundEventIndex.Invalid;
    }
}
