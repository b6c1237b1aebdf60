// Stand-in for the game's effects and the odds and ends around them. Effects and sounds are a
// renderer's and a sound engine's job, so SpawnEffect and EmitSoundServer show nothing here;
// InstanceTracker lists the live components of a kind. Projectiles carry their owner, team,
// damage, velocity and the parts that steer them. The item-taken orb and the sun's burning are
// left out too. ProjectileManager spawns a fired prefab with the attack's damage and any speed or
// fuse given; a projectile flies at its speed and is gone when its timers run out.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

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

    // Pushes its rigidbody as it starts; nothing here moves a rigidbody.
    public class ApplyForceOnStart : MonoBehaviour
    {
    }

    // Is gone after its duration.
    public class DestroyOnTimer : MonoBehaviour
    {
        public float duration;

        private void Start() => Destroy(gameObject, duration);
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

    // The hit a projectile deals: the attack's, set as it is fired.
    public class ProjectileDamage : MonoBehaviour
    {
        public float damage;
        public bool crit;
        public DamageTypeCombo damageType;
    }

    // A zone that lasts its lifetime.
    public class ProjectileDotZone : MonoBehaviour
    {
        public float lifetime;

        private void Start() => Destroy(gameObject, lifetime);
    }

    // Flies forward at its speed, and is gone after its lifetime.
    public class ProjectileSimple : MonoBehaviour
    {
        public float desiredForwardSpeed;
        public float lifetime = 5f;

        private void Start() => Destroy(gameObject, lifetime);

        private void FixedUpdate() => transform.position += transform.forward * (desiredForwardSpeed * Time.fixedDeltaTime);
    }

    // Explodes, and is gone, at the end of its lifetime.
    public class ProjectileImpactExplosion : MonoBehaviour
    {
        public float lifetime;

        private void Start() => Destroy(gameObject, lifetime);
    }

    // Goes off, and is gone, when its fuse has burnt.
    public class ProjectileFuse : MonoBehaviour
    {
        public float fuse;

        private void Start() => Destroy(gameObject, fuse);
    }

    // What a projectile is fired with. Setting a speed or a fuse turns its override on, and -1
    // turns it off again.
    public struct FireProjectileInfo
    {
        public GameObject projectilePrefab;
        public Vector3 position;
        public Quaternion rotation;
        public GameObject owner;
        public float damage;
        public float force;
        public bool crit;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo? damageTypeOverride;
        public bool useSpeedOverride;
        public bool useFuseOverride;
        private float speed;
        private float fuse;

        public float speedOverride
        {
            get => speed;
            set
            {
                speed = value;
                useSpeedOverride = value != -1f;
            }
        }

        public float fuseOverride
        {
            get => fuse;
            set
            {
                fuse = value;
                useFuseOverride = value != -1f;
            }
        }
    }

    // Spawns fired projectiles. The example is the server, so each shot is fired there.
    public class ProjectileManager : MonoBehaviour
    {
        public static ProjectileManager instance { get; private set; }

        private void Awake() => instance = this;

        public void FireProjectile(FireProjectileInfo fireProjectileInfo) => FireProjectileServer(fireProjectileInfo, null, 0, 0.0);

        private void FireProjectileServer(FireProjectileInfo fireProjectileInfo, NetworkConnection clientAuthorityOwner, ushort predictionId, double fastForwardTime) =>
            On.RoR2.Projectile.ProjectileManager.fireProjectileServer.Chain<On.RoR2.Projectile.ProjectileManager.orig_FireProjectileServer>(Spawn, (hook, next) => (self, info, owner, id, time) => hook(next, self, info, owner, id, time))(this, fireProjectileInfo, clientAuthorityOwner, predictionId, fastForwardTime);

        // A copy of the prefab where it was fired, owned by the shooter, with the attack's damage
        // and the speed or fuse the caller set.
        private static void Spawn(ProjectileManager self, FireProjectileInfo info, NetworkConnection clientAuthorityOwner, ushort predictionId, double fastForwardTime)
        {
            GameObject projectile = Instantiate(info.projectilePrefab, info.position, info.rotation);
            projectile.GetComponent<ProjectileController>().owner = info.owner;
            if (projectile.TryGetComponent(out ProjectileDamage damage))
            {
                damage.damage = info.damage;
                damage.crit = info.crit;
                damage.damageType = info.damageTypeOverride ?? damage.damageType;
            }
            if (info.useSpeedOverride && projectile.TryGetComponent(out ProjectileSimple simple))
            {
                simple.desiredForwardSpeed = info.speedOverride;
            }
            if (info.useFuseOverride && projectile.TryGetComponent(out ProjectileFuse fuse))
            {
                fuse.fuse = info.fuseOverride;
            }
            if (info.useFuseOverride && projectile.TryGetComponent(out ProjectileImpactExplosion explosion))
            {
                explosion.lifetime = info.fuseOverride;
            }
        }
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
