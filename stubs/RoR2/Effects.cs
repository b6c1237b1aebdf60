// Stand-in for the game's effects and the odds and ends around them. Effects and sounds are a
// renderer's and a sound engine's job, so SpawnEffect and EmitSoundServer show nothing here;
// InstanceTracker lists the live components of a kind. Projectiles carry their owner, team,
// damage, velocity and the parts that steer them. The item-taken orb is left out too. The
// Grandparent's sun burns the bodies of other teams in its reach until it has no owner. A
// purchase interaction is bought once; the example's players use what they come within reach of,
// so a living player that comes within reach of a free one buys it. ProjectileManager spawns a
// fired prefab with the attack's damage and any speed or fuse given; a projectile flies at its
// speed and is gone when one of its timers runs out (a time of 0 is no timer).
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
        public GameObject networkedObject;

        public void SetHurtBoxReference(HurtBox hurtBox) => this.hurtBox = hurtBox;

        public void SetNetworkedObjectReference(GameObject networkedObject) => this.networkedObject = networkedObject;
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
        public class PurchaseEvent : UnityEngine.Events.UnityEvent<Interactor>
        {
        }

        public CostTypeIndex costType = CostTypeIndex.Money;
        public int cost = 25;
        public bool available = true;
        public float reach = 3f;
        public PurchaseEvent onPurchase = new PurchaseEvent();

        public static void CreateItemTakenOrb(Vector3 effectOrigin, GameObject targetObject, ItemIndex itemIndex)
        {
        }

        // Each copy has listeners of its own, as Unity copies a serialized event.
        private void Awake() => onPurchase = new PurchaseEvent();

        private void FixedUpdate()
        {
            CharacterBody buyer = available && cost == 0 ? PlayerCharacterMasterController.instances.Select(player => player.master.GetBody())
                .FirstOrDefault(body => body && body.healthComponent.alive && Vector3.Distance(body.footPosition, transform.position) <= reach) : null;
            if (buyer)
            {
                available = false;
                onPurchase.Invoke(buyer.GetComponent<Interactor>());
            }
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

    // A sun whose owner is gone goes out; else each cycle it burns the bodies of other teams
    // within reach. Its server update runs through its hooks.
    public class GrandParentSunController : MonoBehaviour
    {
        public float cycleInterval = 1f;
        public float maxDistance = 100f;
        public float burnDamage = 10f;
        public GameObject buffApplyEffect;

        private float cycleTimer;

        private void FixedUpdate() => ServerFixedUpdate();

        public void ServerFixedUpdate() => On.RoR2.GrandParentSunController.serverFixedUpdate.Chain<On.RoR2.GrandParentSunController.orig_ServerFixedUpdate>(self => self.Burn(), (hook, next) => self => hook(next, self))(this);

        private void Burn()
        {
            GenericOwnership ownership = GetComponent<GenericOwnership>();
            if (ownership && !ownership.ownerObject)
            {
                Destroy(gameObject);
                return;
            }
            cycleTimer -= Time.fixedDeltaTime;
            if (cycleTimer > 0f)
            {
                return;
            }
            cycleTimer = cycleInterval;
            TeamFilter team = GetComponent<TeamFilter>();
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList.ToList())
            {
                if (body && body.healthComponent.alive && (!team || body.teamComponent.teamIndex != team.teamIndex) && Vector3.Distance(body.corePosition, transform.position) <= maxDistance)
                {
                    body.healthComponent.TakeDamage(new DamageInfo { damage = burnDamage, inflictor = gameObject, position = body.corePosition });
                }
            }
        }
    }

    // Pushes its rigidbody as it starts; nothing here moves a rigidbody.
    public class ApplyForceOnStart : MonoBehaviour
    {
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

        // A timer part's end: its object is gone after that many seconds, unless it has none.
        internal static void DestroyAfter(Component part, float seconds)
        {
            if (seconds > 0f)
            {
                Destroy(part.gameObject, seconds);
            }
        }
    }

    // The hit a projectile deals: the attack's, set as it is fired.
    public class ProjectileDamage : MonoBehaviour
    {
        public float damage;
        public bool crit;
        public float force;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;
    }

    public class ProjectileDotZone : MonoBehaviour
    {
        public float lifetime;

        private void Start() => ProjectileController.DestroyAfter(this, lifetime);
    }

    public class ProjectileOverlapAttack : MonoBehaviour
    {
    }

    // Explodes, and is gone, at the end of its lifetime.
    public class ProjectileImpactExplosion : MonoBehaviour
    {
        public float lifetime;

        private void Start() => ProjectileController.DestroyAfter(this, lifetime);
    }

    // Goes off, and is gone, when its fuse has burnt.
    public class ProjectileFuse : MonoBehaviour
    {
        public float fuse;

        private void Start() => ProjectileController.DestroyAfter(this, fuse);
    }

    public class ProjectileStickOnImpact : MonoBehaviour
    {
    }

    // Flies forward at its speed for its lifetime.
    public class ProjectileSimple : MonoBehaviour
    {
        public float desiredForwardSpeed;
        public float lifetime;

        private void Start() => ProjectileController.DestroyAfter(this, lifetime);

        private void FixedUpdate() => transform.position += transform.forward * (desiredForwardSpeed * Time.fixedDeltaTime);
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
                damage.force = info.force;
                damage.damageColorIndex = info.damageColorIndex;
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
