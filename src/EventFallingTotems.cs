/*
 * Drops totems from above spots near players. Each time one lands it damages and knocks back
 * nearby non-neutral characters, then launches itself back up to bounce again. Start spawns one
 * totem per spot and keeps each in a list. A FallingTotem component on each one pins it above its
 * landing point, ages it and flags it as ending. An ending totem cannot die, and its next landing,
 * its death or a grace deadline sets off a larger final explosion, after which Vanish destroys its
 * body and master. Preload must run before Condition or Start, because both block on its asset
 * loads.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using EntityStates;
using KinematicCharacterController;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;
using HG;
using System.Linq;
namespace RandomEvents;

public class EventFallingTotems : AbstractEvent
{
    /// <summary>
    /// Knockback speeds are multiplied by the target's mass, capped at MaxKnockbackMass, when
    /// Explode builds the force vector.
    /// </summary>
    const float KnockbackSpeed = 50f;
    const float FinalKnockbackSpeed = 80f;
    const float MaxKnockbackMass = 1000f;
    const float MinPlayerDistance = 5f;
    const float MaxPlayerDistance = 25f;
    /// <summary>
    /// Extra max-health item stacks given at spawn. Spawn recalculates stats and then fills health,
    /// so these stacks count from the first frame.
    /// </summary>
    const int HealthStacks = 490;
    const float DropHeight = 50f;
    const float BounceHeight = 25f;
    const float Lifetime = 30f;
    const float MinTotemDistance = 20f;
    /// <summary>
    /// Explosion radii. Explode scales damage and knockback from full strength at the centre down
    /// to a quarter at the edge.
    /// </summary>
    const float ExplosionRadius = 15f;
    const float FinalExplosionRadius = 30f;
    /// <summary>
    /// Percent of the level-scaled base damage per hit, so monsters take 200 times the base and
    /// players 15 times.
    /// </summary>
    const float MonsterDamage = 20000f;
    const float PlayerDamage = 1500f;
    AsyncOperationHandle<GameObject> TotemMaster;
    AsyncOperationHandle<GameObject> TotemBody;
    AsyncOperationHandle<GameObject> SlamEffect;
    AsyncOperationHandle<GameObject> DeathEffect;
    AsyncOperationHandle<GameObject> Fireball;
    AsyncOperationHandle<GameObject> Breach;
    AsyncOperationHandle<GameObject> Omni;
    AsyncOperationHandle<GameObject> Behemoth;
    AsyncOperationHandle<GameObject> Meteor;
    AsyncOperationHandle<GameObject> Nova;

    public override EventTags ExcludedTags => EventTags.PlayerVersusPlayer;

    public override bool LoadCondition()
    {
        return true;
    }

    public override bool Condition(List<AbstractEvent> activeOtherEvents)
    {
        // Blocks on the totem prefabs loaded in Preload. It passes only when at least one player
        // is alive and both prefabs can spawn on clients.
        return DLC4Content.DLC4 != null && Run.instance != null &&
               Run.instance.IsExpansionEnabled(DLC4Content.DLC4) &&
               Helper.GetLivingPlayerBodies().Count > 0 &&
               Helper.CanSpawnOnClients(TotemMaster.WaitForCompletion()) &&
               Helper.CanSpawnOnClients(TotemBody.WaitForCompletion());
    }

    public override string GetEventConfigName()
    {
        return "FallingTotems";
    }

    public override string GetAnnouncement()
    {
        return Language.GetStringFormatted("ANNOUNCE_EVENT_FALLING_TOTEMS");
    }

    public override string GetDescription()
    {
        return "Lynx Totems fall from the sky. Each landing sets off a big explosion that hurts monsters far more than players and throws everyone back. " +
               "The totems keep bouncing for 30 seconds, sooner if players shoot them, and then explode one last time.";
    }

    public override string GetPopupDescription()
    {
        return "Totems fall from the sky and explode where they land!";
    }

    public override string GetConditionDescription()
    {
        return "Hallowed Concepts is enabled.";
    }

    protected override void AddConfig(ConfigFile config)
    {
    }

    public override void Preload()
    {
        TotemMaster = Addressables.LoadAssetAsync<GameObject>("RoR2/DLC4/Totem/TotemMaster.prefab");
        TotemBody = Addressables.LoadAssetAsync<GameObject>("RoR2/DLC4/Totem/TotemMergedBody.prefab");
        SlamEffect = Addressables.LoadAssetAsync<GameObject>("RoR2/DLC4/Totem/TotemGroundSlamEffect.prefab");
        DeathEffect = Addressables.LoadAssetAsync<GameObject>("RoR2/DLC4/Totem/ExplosionTotemDeath.prefab");
        Fireball = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/FusionCellDestructible/FusionCellExplosion.prefab");
        Breach = Addressables.LoadAssetAsync<GameObject>("RoR2/DLC2/Scorchling/VFXScorchlingBreachExplosion.prefab");
        Omni = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Common/VFX/OmniExplosionVFX.prefab");
        Behemoth = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/StickyBomb/BehemothVFX.prefab");
        Meteor = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Meteor/MeteorStrikeImpact.prefab");
        Nova = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Vagrant/VagrantNovaExplosion.prefab");
    }

    public override void Hook()
    {

    }

    public override void Prepare()
    {
    }

    readonly List<FallingTotem> totems = new();

    public override void Start(List<AbstractEvent> activeOtherEvents)
    {
        // Drops entries whose objects have already been destroyed, since those compare equal to
        // null, before new totems are added.
        totems.RemoveAll(totem => totem == null);
        // One totem per returned spot. HasRoomAbove rejects candidates that have a ceiling inside
        // the drop path.
        foreach (Vector3 landing in Helper.FindSpotsInZoneOrNearPlayers(MinTotemDistance, MinPlayerDistance, MaxPlayerDistance, HullMask.Golem, HasRoomAbove))
        {
            Spawn(landing);
        }
    }

    public override void Stop()
    {
        // Totems are not destroyed here. Each one finishes through its final landing, its death or
        // the grace deadline.
        totems.RemoveAll(totem => totem == null);
        foreach (FallingTotem totem in totems)
        {
            totem.ending = true;
        }
    }

    /// <summary>
    /// The totem drops straight down, so it needs open air above every spot it can land on.
    /// </summary>
    bool HasRoomAbove(Vector3 position)
    {
        // Uses the body prefab's capsule radius, and falls back to 1.5 when the prefab or collider
        // is missing.
        float radius = TotemRadius();
        float range = Mathf.Max(DropHeight, BounceHeight) + radius;
        // Casts a totem-sized sphere upward from just above the spot. Any world hit rejects the
        // spot. With DropHeight 50 and radius 1.5 the cast reaches 51.5 units.
        return !Physics.SphereCast(position + Vector3.up * (radius + 0.5f), radius, Vector3.up, out _, range, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
    }

    float TotemRadius()
    {
        GameObject body = TotemBody.WaitForCompletion();
        return body != null && body.TryGetComponent<CapsuleCollider>(out CapsuleCollider collider) ? collider.radius : 1.5f;
    }

    void Spawn(Vector3 landing)
    {
        GameObject body = TotemBody.WaitForCompletion();
        // Spawns DropHeight units above the landing spot, so gravity carries the totem down to its
        // first landing.
        Vector3 position = landing + Vector3.up * DropHeight;
        // One HealthDecay stack per second of Lifetime, here 30. The same value becomes the
        // totem's lifetime in seconds.
        int decayStacks = Mathf.Max(1, Mathf.RoundToInt(Lifetime));
        // Spawns on the Neutral team, which Explode skips, so the blasts never hit the totems
        // themselves.
        CharacterMaster master = Helper.SpawnWithoutAI(TotemMaster.WaitForCompletion(), body, position, Quaternion.Euler(0f, RoR2Application.rng.RangeFloat(0f, 360f), 0f), TeamIndex.Neutral, summoned =>
        {
            // The decay counts its health down to zero over the totem's lifetime.
            summoned.inventory.GiveItemPermanent(RoR2Content.Items.BoostHp, HealthStacks);
            summoned.inventory.GiveItemPermanent(RoR2Content.Items.HealthDecay, decayStacks);
        }, true);
        CharacterBody spawned = master != null ? master.GetBody() : null;
        // Without a body or motor the totem could not fall or bounce, so its master is destroyed
        // rather than left behind.
        if (spawned == null || spawned.characterMotor == null)
        {
            if (master != null) UnityEngine.Object.Destroy(master.gameObject);
            return;
        }
        // Recalculating first applies the BoostHp stacks to fullHealth, so the health set next
        // starts at the boosted maximum.
        spawned.RecalculateStats();
        spawned.healthComponent.Networkhealth = spawned.healthComponent.fullHealth;
        // Zeroed so that killing a totem grants no gold or experience.
        if (spawned.TryGetComponent<DeathRewards>(out DeathRewards rewards))
        {
            rewards.goldReward = 0;
            rewards.expReward = 0;
        }
        // Moves the body back to the drop position if the spawn placed it more than a unit away.
        if (Vector3.Distance(spawned.transform.position, position) > 1f)
        {
            spawned.characterMotor.Motor.SetPosition(position, true);
        }
        // Fields are filled after AddComponent. Awake has already found the body, and Start, which
        // subscribes to landings, runs later.
        FallingTotem totem = spawned.gameObject.AddComponent<FallingTotem>();
        totem.owner = this;
        totem.master = master;
        totem.landing = landing;
        totem.lifetime = decayStacks;
        totem.decayStacks = decayStacks;
        totems.Add(totem);
    }

    void Explode(FallingTotem totem, bool final)
    {
        // Centred on the feet, so the blast sits at ground level where the totem hit.
        Vector3 center = totem.body.footPosition;
        float radius = Mathf.Max(1f, final ? FinalExplosionRadius : ExplosionRadius);
        // The totems' own effects, layered with shared vanilla explosions.
        SpawnEffect(SlamEffect, center, radius);
        SpawnEffect(Fireball, center, radius);
        SpawnEffect(Breach, center, radius * 0.75f);
        SpawnEffect(Omni, center, radius);
        SpawnEffect(Behemoth, center, radius);
        SpawnEffect(Meteor, center, radius);
        if (final)
        {
            SpawnEffect(Nova, center, radius);
            SpawnEffect(DeathEffect, center, radius);
        }
        float damage = Helper.CommandoDamageAtMonsterLevel();
        // The nearest living player is credited with damage to monsters. Damage to players gets no
        // attacker.
        CharacterBody attacker = Helper.GetLivingPlayerBodies().OrderBy(player => (player.corePosition - center).sqrMagnitude).FirstOrDefault();
        float speed = final ? FinalKnockbackSpeed : KnockbackSpeed;
        // Iterates over a copy, so the loop is unaffected if the instance list changes while
        // damage is applied.
        foreach (CharacterBody body in CharacterBody.readOnlyInstancesList.ToList())
        {
            if (body == null || body.healthComponent == null || !body.healthComponent.alive || body.teamComponent.teamIndex == TeamIndex.Neutral)
            {
                continue;
            }
            Vector3 offset = body.corePosition - center;
            float distance = offset.magnitude;
            // A body counts if its radius reaches into the blast. Past the radius, the clamp keeps
            // its weight at 0.25.
            if (distance > radius + body.radius) continue;
            // Falloff example: with radius 15, a body 6 units away gets 1 - 0.75 × 0.4 = 0.7.
            float weight = 1f - 0.75f * Mathf.Clamp01(distance / radius);
            bool player = Helper.IsPlayersSide(body);
            // A body at the exact centre is pushed straight up instead of along a zero vector.
            Vector3 direction = offset.sqrMagnitude > 0.01f ? offset.normalized : Vector3.up;
            // Mass comes from the motor, otherwise from the rigidbody, otherwise defaults to 100.
            float mass = body.characterMotor != null ? body.characterMotor.mass : body.rigidbody != null ? body.rigidbody.mass : 100f;
            // The force points outward and is tilted upward. A procCoefficient of 0 keeps the
            // blast from triggering item effects.
            body.healthComponent.TakeDamage(new DamageInfo
            {
                damage = damage * (player ? PlayerDamage : MonsterDamage) / 100f * weight,
                attacker = player || attacker == null ? null : attacker.gameObject,
                inflictor = totem.gameObject,
                position = body.corePosition,
                force = (direction + Vector3.up * 0.5f).normalized * speed * weight * Mathf.Min(mass, MaxKnockbackMass),
                procCoefficient = 0f,
                damageColorIndex = DamageColorIndex.Item
            });
        }
    }

    static void SpawnEffect(AsyncOperationHandle<GameObject> effect, Vector3 origin, float scale)
    {
        GameObject prefab = effect.WaitForCompletion();
        if (prefab != null)
        {
            EffectManager.SpawnEffect(prefab, new EffectData { origin = origin, scale = scale }, true);
        }
    }

    void Land(FallingTotem totem)
    {
        // A totem flagged as ending does not bounce again; this landing becomes its final blast.
        if (totem.ending)
        {
            Explode(totem, true);
            Vanish(totem);
            return;
        }
        Explode(totem, false);
        CharacterMotor motor = totem.body.characterMotor;
        // Bounce speed follows v = sqrt(2gh), so the totem rises BounceHeight. With a gravity of
        // 30 this gives sqrt(2 × 30 × 25) ≈ 38.7 units per second.
        float gravity = Mathf.Max(0.01f, -Physics.gravity.y * motor.gravityScale);
        motor.velocity = Vector3.up * Mathf.Sqrt(2f * gravity * Mathf.Max(0f, BounceHeight));
        // Briefly ungrounds the motor so it does not stay snapped to the ground and cancel the
        // upward velocity.
        motor.Motor.ForceUnground(0.1f);
    }

    void Vanish(FallingTotem totem)
    {
        // Removed from the tracked list before its body and master are destroyed.
        totems.Remove(totem);
        CharacterMaster master = totem.master;
        UnityEngine.Object.Destroy(totem.body.gameObject);
        if (master != null)
        {
            UnityEngine.Object.Destroy(master.gameObject);
        }
    }

    /// <summary>
    /// Counts the totem's lifetime down, keeps it above its landing spot and decides
    /// when it is finished.
    /// </summary>
    class FallingTotem : MonoBehaviour
    {
        /// <summary>
        /// Seconds past lifetime before a totem that is still bouncing is forced to finish.
        /// </summary>
        const float GraceTime = 10f;
        /// <summary>
        /// Health fraction at or below which the totem counts as shot down.
        /// </summary>
        const float EndingHealthShare = 0.02f;

        public EventFallingTotems owner;
        public CharacterMaster master;
        public CharacterBody body;
        public Vector3 landing;
        public float lifetime;
        public int decayStacks;
        public bool ending;
        float age;
        bool gone;

        void Awake()
        {
            body = GetComponent<CharacterBody>();
        }
        void Start()
        {
            if (body != null && body.characterMotor != null)
            {
                // Landings drive the bounces. The handler is removed in OnDestroy so a destroyed
                // totem stops receiving them.
                body.characterMotor.onHitGroundAuthority += OnHitGround;
            }
        }
        void OnDestroy()
        {
            if (body != null && body.characterMotor != null)
            {
                body.characterMotor.onHitGroundAuthority -= OnHitGround;
            }
        }
        void OnHitGround(ref CharacterMotor.HitGroundInfo hitGroundInfo)
        {
            if (NetworkServer.active && !gone && owner != null)
            {
                // Set before Land, so a final landing, which destroys the totem, cannot be handled
                // twice.
                gone = ending;
                // Bounce until the timer runs out.
                owner.Land(this);
            }
        }

        void FixedUpdate()
        {
            // Only the server runs the timer and the position lock.
            if (!NetworkServer.active || gone || body == null)
            {
                return;
            }
            HealthComponent health = body.healthComponent;
            // A totem that is killed outright explodes and is removed at once, without waiting for
            // a landing.
            if (!health.alive)
            {
                gone = true;
                owner?.Explode(this, true);
                owner?.Vanish(this);
                return;
            }
            age += Time.fixedDeltaTime;
            if (age >= lifetime || health.combinedHealthFraction <= EndingHealthShare)
            {
                // Time is up, or it has been shot down.
                ending = true;
            }
            // Once the totem is ending, godMode and the removed decay stacks keep it alive until
            // its final landing. The godMode check makes this step run only once.
            if (ending && !health.godMode)
            {
                health.godMode = true;
                master?.inventory?.RemoveItemPermanent(RoR2Content.Items.HealthDecay, decayStacks);
            }
            // Measured from spawn, so even a totem shot down early finishes within lifetime plus
            // GraceTime, 40 seconds.
            if (age >= lifetime + GraceTime && owner != null)
            {
                gone = true;
                owner.Explode(this, true);
                owner.Vanish(this);
                return;
            }
            CharacterMotor motor = body.characterMotor;
            // Clears horizontal velocity and snaps the totem back over its landing spot, so every
            // bounce comes down in the same place.
            motor.velocity = new Vector3(0f, motor.velocity.y, 0f);
            Vector3 position = body.transform.position;
            if (new Vector2(position.x - landing.x, position.z - landing.z).sqrMagnitude > 0.01f)
            {
                motor.Motor.SetPosition(new Vector3(landing.x, position.y, landing.z), true);
            }
        }
    }
}
