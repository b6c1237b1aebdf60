// Stand-in for the game's effects and the odds and ends around them. Effects and sounds are a
// renderer's and a sound engine's job, so SpawnEffect and EmitSoundServer show nothing here;
// InstanceTracker lists the live components of a kind. Projectiles carry their owner, team,
// damage, velocity and the parts that steer them. The item-taken orb is left out too. The
// Grandparent's sun burns the bodies of other teams in its reach until it has no owner. A
// purchase interaction is bought once; the example's players use what they come within reach of,
// so a living player that comes within reach of a free one buys it. ProjectileManager spawns a
// fired prefab with the attack's damage and any speed or fuse given; a projectile flies at its
// speed and is gone when one of its timers runs out (a time of 0 is no timer). The equipment slot
// fires the equipment.
using System.Collections.Generic;
using System.Linq;
using EntityStates.GoldGat;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;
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

        public static void SimpleSoundEffect(Audio.NetworkSoundEventIndex soundEventIndex, Vector3 soundPosition, bool transmit)
        {
        }
    }

    public class NetworkSoundEventDef : ScriptableObject
    {
        public Audio.NetworkSoundEventIndex index = Audio.NetworkSoundEventIndex.Invalid;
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
        // The network user of the player whose body it is; null for any other body.
        public static NetworkUser LookUpBodyNetworkUser(CharacterBody body) => body.master && body.master.playerCharacterMasterController ? body.master.playerCharacterMasterController.networkUser : null;

        public static string GetBestBodyName(GameObject bodyObject) => bodyObject && bodyObject.TryGetComponent(out CharacterBody body) ? BodyCatalog.GetBodyName(body.bodyIndex) : "???";

        // Takes off the timed debuffs or buffs the flags name; the rest of a cleanse is not rebuilt.
        public static void CleanseBody(CharacterBody characterBody, bool removeDebuffs, bool removeBuffs, bool removeCooldownBuffs, bool removeDots, bool removeStun, bool removeNearbyProjectiles) => characterBody.RemoveTimedBuffs(buff => buff.isDebuff ? removeDebuffs : removeBuffs);

        public static Quaternion QuaternionSafeLookRotation(Vector3 forward) => forward == Vector3.zero ? Quaternion.identity : Quaternion.LookRotation(forward);

        public static Quaternion QuaternionSafeLookRotation(Vector3 forward, Vector3 upwards) => forward == Vector3.zero ? Quaternion.identity : Quaternion.LookRotation(forward, upwards);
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
        public int intVal;

        public LayerMask mask => new LayerMask { value = 1 << intVal };

        public static readonly LayerIndex world = new LayerIndex { intVal = 11 };
        public static readonly LayerIndex entityPrecise = new LayerIndex { intVal = 22 };
        public static readonly LayerIndex noCollision = new LayerIndex { intVal = 20 };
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

    // The healing woodsprite: it stays with the body it is sent to and heals it a little every
    // second; it goes with its owner, or when the owner no longer holds it.
    public class HealingFollowerController : MonoBehaviour
    {
        public GameObject ownerBodyObject;
        public GameObject targetBodyObject;

        private float healTimer;

        public void AssignNewTarget(GameObject target) => targetBodyObject = target;

        private void FixedUpdate()
        {
            Inventory inventory = ownerBodyObject ? ownerBodyObject.GetComponent<CharacterBody>().inventory : null;
            if (!inventory || inventory.currentEquipmentIndex != RoR2Content.Equipment.PassiveHealing.equipmentIndex)
            {
                Destroy(gameObject);
                return;
            }
            healTimer -= Time.fixedDeltaTime;
            if (healTimer <= 0f && targetBodyObject && targetBodyObject.TryGetComponent(out HealthComponent health))
            {
                healTimer = 1f;
                transform.position = targetBodyObject.transform.position;
                health.HealFraction(0.01f, default);
            }
        }
    }

    public struct UserTargetInfo
    {
        public HurtBox hurtBox;
    }

    // Fires the body's equipment when it has a charge: an action that counts spends one, and a
    // spent slot recharges one charge per cooldown. Of the game's own equipment actions only the
    // few the mod keeps are rebuilt (see StockAction); the others do nothing.
    public class EquipmentSlot : MonoBehaviour
    {
        public float subcooldownTimer;
        public bool equipmentDisabled;
        public UserTargetInfo currentTarget;

        public CharacterBody characterBody => GetComponent<CharacterBody>();

        public bool ExecuteIfReady()
        {
            Inventory inventory = characterBody.inventory;
            EquipmentDef equipment = inventory ? EquipmentCatalog.GetEquipmentDef(inventory.currentEquipmentIndex) : null;
            if (equipment == null || inventory.currentEquipmentState.charges == 0 || subcooldownTimer > 0f || !PerformEquipmentAction(equipment))
            {
                return false;
            }
            EquipmentState state = inventory.currentEquipmentState;
            Run.FixedTimeStamp finish = state.chargeFinishTime.isPositiveInfinity ? Run.FixedTimeStamp.now + equipment.cooldown : state.chargeFinishTime;
            inventory.SetEquipment(new EquipmentState(state.equipmentIndex, finish, (byte)(state.charges - 1)), inventory.activeEquipmentLocation);
            return true;
        }

        private void FixedUpdate()
        {
            subcooldownTimer = Mathf.Max(0f, subcooldownTimer - Time.fixedDeltaTime);
            Inventory inventory = characterBody.inventory;
            EquipmentState state = inventory ? inventory.currentEquipmentState : default;
            if (inventory && state.chargeFinishTime.hasPassed)
            {
                byte charges = (byte)(state.charges + 1);
                EquipmentDef equipment = EquipmentCatalog.GetEquipmentDef(state.equipmentIndex);
                Run.FixedTimeStamp finish = charges < inventory.GetEquipmentSlotMaxCharges() && equipment != null ? state.chargeFinishTime + equipment.cooldown : Run.FixedTimeStamp.positiveInfinity;
                inventory.SetEquipment(new EquipmentState(state.equipmentIndex, finish, charges), inventory.activeEquipmentLocation);
            }
        }

        public bool PerformEquipmentAction(EquipmentDef equipmentDef) => On.RoR2.EquipmentSlot.performEquipmentAction.Chain<On.RoR2.EquipmentSlot.orig_PerformEquipmentAction>(StockAction, (hook, next) => (self, def) => hook(next, self, def))(this, equipmentDef);

        // Of the game's actions, the ones the mod keeps: the BFG fires its sphere, the gold gun is
        // switched on or off, and the woodsprite is sent to the targeted ally.
        private static bool StockAction(EquipmentSlot self, EquipmentDef equipmentDef)
        {
            CharacterBody body = self.characterBody;
            Ray aim = self.GetAimRay();
            if (equipmentDef == RoR2Content.Equipment.BFG)
            {
                GameObject sphere = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/BFG/BeamSphere.prefab").WaitForCompletion();
                ProjectileManager.instance.FireProjectileWithoutDamageType(sphere, aim.origin, Util.QuaternionSafeLookRotation(aim.direction), body.gameObject, body.damage * 2f, 0f, false, DamageColorIndex.Default, null, 20f);
                return true;
            }
            if (equipmentDef == RoR2Content.Equipment.GoldGat)
            {
                GoldGatGun gun = Object.FindObjectsOfType<GoldGatGun>().FirstOrDefault(candidate => candidate.owner == body);
                if (gun)
                {
                    gun.firing = !gun.firing;
                }
                else
                {
                    new GameObject("GoldGat").AddComponent<GoldGatGun>().owner = body;
                }
                return true;
            }
            if (equipmentDef == RoR2Content.Equipment.PassiveHealing)
            {
                self.UpdateTargets(equipmentDef.equipmentIndex, false);
                HurtBox ally = self.currentTarget.hurtBox;
                if (!ally)
                {
                    return false;
                }
                HealingFollowerController follower = Object.FindObjectsOfType<HealingFollowerController>().FirstOrDefault(candidate => candidate.ownerBodyObject == body.gameObject)
                    ?? new GameObject("HealingFollower").AddComponent<HealingFollowerController>();
                follower.ownerBodyObject = body.gameObject;
                follower.AssignNewTarget(ally.healthComponent.gameObject);
                return true;
            }
            return false;
        }

        // The body looks along its forward direction.
        public Ray GetAimRay() => new Ray(characterBody.corePosition, transform.forward);

        // The target is the living enemy (or, for an equipment that helps, the other player)
        // nearest the aim line.
        public void UpdateTargets(EquipmentIndex targetingEquipmentIndex, bool userShouldAnticipateTarget)
        {
            Ray aim = GetAimRay();
            bool ally = targetingEquipmentIndex == RoR2Content.Equipment.PassiveHealing.equipmentIndex;
            CharacterBody target = CharacterBody.readOnlyInstancesList
                .Where(body => body && body != characterBody && body.healthComponent.alive && body.mainHurtBox && (body.teamComponent.teamIndex == characterBody.teamComponent.teamIndex) == ally)
                .OrderBy(body => Vector3.Angle(aim.direction, body.corePosition - aim.origin))
                .FirstOrDefault();
            currentTarget = new UserTargetInfo { hurtBox = target ? target.mainHurtBox : null };
        }

        public void InvalidateCurrentTarget() => currentTarget = default;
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

    // Goes off, and is gone, when its fuse has burnt.
    public class ProjectileFuse : MonoBehaviour
    {
        public float fuse;

        private void Start() => ProjectileController.DestroyAfter(this, fuse);
    }

    public class ProjectileStickOnImpact : MonoBehaviour
    {
    }

    // Flies forward at its speed for its lifetime: it sets its rigidbody's velocity, which moves it.
    public class ProjectileSimple : MonoBehaviour
    {
        public float desiredForwardSpeed;
        public float lifetime;

        private void Start() => ProjectileController.DestroyAfter(this, lifetime);

        private void FixedUpdate()
        {
            if (TryGetComponent(out Rigidbody rigidbody))
            {
                rigidbody.velocity = transform.forward * desiredForwardSpeed;
            }
        }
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

        // The older way in, with the attack's values one by one; a negative speed sets none.
        public void FireProjectileWithoutDamageType(GameObject prefab, Vector3 position, Quaternion rotation, GameObject owner, float damage, float force, bool crit, DamageColorIndex damageColorIndex = DamageColorIndex.Default, GameObject target = null, float speedOverride = -1f) =>
            On.RoR2.Projectile.ProjectileManager.fireProjectileWithoutDamageType.Chain<On.RoR2.Projectile.ProjectileManager.orig_FireProjectileWithoutDamageType>(FireWithoutDamageType, (hook, next) => (self, a, b, c, d, e, f, g, h, i, j) => hook(next, self, a, b, c, d, e, f, g, h, i, j))(this, prefab, position, rotation, owner, damage, force, crit, damageColorIndex, target, speedOverride);

        private static void FireWithoutDamageType(ProjectileManager self, GameObject prefab, Vector3 position, Quaternion rotation, GameObject owner, float damage, float force, bool crit, DamageColorIndex damageColorIndex, GameObject target, float speedOverride)
        {
            var info = new FireProjectileInfo { projectilePrefab = prefab, position = position, rotation = rotation, owner = owner, damage = damage, force = force, crit = crit, damageColorIndex = damageColorIndex };
            if (speedOverride >= 0f)
            {
                info.speedOverride = speedOverride;
            }
            self.FireProjectile(info);
        }

        private void FireProjectileServer(FireProjectileInfo fireProjectileInfo, NetworkConnection clientAuthorityOwner, ushort predictionId, double fastForwardTime) =>
            On.RoR2.Projectile.ProjectileManager.fireProjectileServer.Chain<On.RoR2.Projectile.ProjectileManager.orig_FireProjectileServer>(Spawn, (hook, next) => (self, info, owner, id, time) => hook(next, self, info, owner, id, time))(this, fireProjectileInfo, clientAuthorityOwner, predictionId, fastForwardTime);

        // A copy of the prefab where it was fired, owned by the shooter, with the attack's damage
        // and the speed or fuse the caller set.
        private static void Spawn(ProjectileManager self, FireProjectileInfo info, NetworkConnection clientAuthorityOwner, ushort predictionId, double fastForwardTime)
        {
            GameObject projectile = Instantiate(info.projectilePrefab, info.position, info.rotation);
            projectile.GetComponent<ProjectileController>().owner = info.owner;
            if (projectile.TryGetComponent(out TeamFilter team) && info.owner && info.owner.TryGetComponent(out TeamComponent ownerTeam))
            {
                team.teamIndex = ownerTeam.teamIndex;
            }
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
}
