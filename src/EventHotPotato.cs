/*
 * Runs a timed event in which one character carries a bomb that changes hands on contact and
 * finally explodes. On the server, each fixed step of an active event checks the carrier, hands
 * the bomb to the nearest character if the carrier is missing or dead, counts down the last
 * seconds with sound and chat, pulses an effect around the carrier, and passes the bomb to the
 * nearest eligible body in reach once the pass cooldown has run out. Start picks the first carrier
 * and fixes the detonation time; Detonate spawns a MiniNuke on the ground below the carrier and
 * then kills a player carrier. MiniNuke deals pulsed damage, knockback and a core burn while its
 * coroutines play a layered mushroom-cloud effect.
 */
using BepInEx.Configuration;
using RoR2;
using RoR2.Audio;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace RandomEvents
{
    /// <summary>
    /// A randomly chosen player carries a bomb. Touching another player (or, as a player,
    /// any monster) passes it on, with a short cooldown between passes. Near the end of
    /// the event the bomb explodes like a mini nuke and kills a player carrier.
    /// </summary>
    public class EventHotPotato : AbstractEvent
    {
        /// <summary>
        /// True while the bomb deals the lethal damage to its carrier.
        /// </summary>
        public static bool KillingCarrier { get; private set; }

        const float DetonationShare = 0.75f; // Fraction of the event timer before detonation.
        /// <summary>
        /// Number of final seconds that get a sound and chat countdown; it is also the shortest
        /// possible delay before detonation.
        /// </summary>
        const int CountdownSeconds = 5;
        /// <summary>
        /// Extra reach beyond the two bodies' radii within which a touch passes the bomb.
        /// </summary>
        const float PassDistance = 3.5f;
        /// <summary>
        /// Seconds after each hand-off before the bomb can move again, so it cannot bounce straight
        /// back.
        /// </summary>
        const float PassCooldown = 1.5f;
        public const float NukeRadius = 40f;
        /// <summary>
        /// Fraction of the nuke's damage taken by bodies on the nuke's own team (0.02 means 2%).
        /// </summary>
        public const float PlayerDamage = 0.02f;

        static AsyncOperationHandle<GameObject> TickEffect; // Pulse, scaled by the carrier's size.
        static AsyncOperationHandle<GameObject> Beeper; // Sticky bomb with its behavior stripped.
        /// <summary>
        /// Tracks the marker buffs put on the current carrier so they can be removed when it
        /// changes.
        /// </summary>
        readonly BuffTracker buffs = new BuffTracker();
        AsyncOperationHandle<NetworkSoundEventDef> WarningSound;

        CharacterBody holder; // Carrier of the bomb.
        CharacterBody lastPlayerHolder; // Last player to carry it - gets credit for the detonation.
        /// <summary>
        /// Refreshed every step so that a replacement carrier can be chosen near where the last one
        /// was, even after its body is gone.
        /// </summary>
        Vector3 lastHolderPosition;
        float detonationTime; // Fixed time.
        /// <summary>
        /// Last whole second announced; it starts one above CountdownSeconds, so the first
        /// announcement comes at 5.
        /// </summary>
        int countdown;
        /// <summary>
        /// Counts down from PassCooldown; a pass is only tried once it reaches zero or below.
        /// </summary>
        float passTimer;
        /// <summary>
        /// Seconds until the next tick pulse; zero makes the new carrier pulse on the next step.
        /// </summary>
        float tickTimer;
        /// <summary>
        /// Set by Detonate so the update loop stops working for the rest of the event.
        /// </summary>
        bool detonated;

        public override EventTags Tags => EventTags.MarksPlayers;
        public override EventTags ExcludedTags => EventTags.MarksPlayers;
        public override bool LoadCondition() => true;

        /// <summary>
        /// The event needs at least one living player and no boss fight, and the teleporter must be
        /// absent or neither charging nor about to charge.
        /// </summary>
        public override bool Condition(List<AbstractEvent> activeOtherEvents)
        {
            var teleporter = TeleporterInteraction.instance;
            return Helper.GetLivingPlayerBodies().Count >= 1
                && !Helper.IsBossFight()
                // Too little time to pass it around two or three times during the teleporter event.
                && (teleporter == null || (!teleporter.isIdleToCharging && !teleporter.isCharging));
        }

        public override string GetEventConfigName() => "HotPotato";
        public override string GetAnnouncement() => Language.GetStringFormatted("ANNOUNCE_EVENT_HOT_POTATO");
        public override string GetDescription() => "A player carries a bomb, which goes to any player or monster they touch. Near the end of the event it explodes like a mini nuke.";
        public override string GetPopupDescription() => "Pass the bomb by touching someone before it explodes!";
        public override string GetConditionDescription() => "Not during the teleporter event or a boss fight.";

        protected override void AddConfig(ConfigFile config)
        {
        }

        /// <summary>
        /// The asset handles are awaited later with WaitForCompletion, so loading them here keeps
        /// the first use from stalling.
        /// </summary>
        public override void Preload()
        {
            PreloadBombTick();
            WarningSound = Addressables.LoadAssetAsync<NetworkSoundEventDef>("RoR2/Base/Nullifier/nseNullifierAttack1BombPreDetonate.asset");
            MiniNuke.Preload();
        }

        public override void Hook()
        {
            RoR2Application.onFixedUpdate += RoR2Application_onFixedUpdate;
            FireEffects.Hook();
        }

        void RoR2Application_onFixedUpdate()
        {
            // All bomb logic runs only on the server, and only while the event is active and has
            // not detonated.
            if (!NetworkServer.active || !IsActive() || detonated) return;

            // If the carrier is gone or dead, the bomb goes to the nearest character.
            if (holder == null || !holder.healthComponent.alive)
            {
                // With no current carrier, the nearest living character to the last known position
                // gets the bomb; if none exists the step returns early, so the detonation check
                // waits until someone can carry it.
                var replacement = GetCharacters(null).OrderBy(body => (body.corePosition - lastHolderPosition).sqrMagnitude).FirstOrDefault();
                if (replacement == null) return;
                // The pass message is only sent when a dead body still exists to name.
                if (holder != null) ChatHelper.SendEventMessage("EVENT_HOT_POTATO_PASSED", ChatHelper.GetColoredPlayerName(holder), ChatHelper.GetColoredPlayerName(replacement));
                GiveBomb(replacement);
            }
            lastHolderPosition = holder.corePosition;

            // Example: with 4.3 s left, seconds becomes 5, which is below the starting countdown
            // of 6, so the warning naming the carrier is sent; later values 4, 3, 2 and 1 send
            // plain countdown messages.
            float timeLeft = detonationTime - Time.fixedTime;
            if (timeLeft <= 0f)
            {
                Detonate();
                return;
            }

            int seconds = Mathf.CeilToInt(timeLeft);
            if (seconds < countdown)
            {
                countdown = seconds;
                // Each change of the announced second at or below five plays the warning sound on
                // the carrier.
                if (countdown <= CountdownSeconds) EntitySoundManager.EmitSoundServer(WarningSound.WaitForCompletion().index, holder.gameObject);
                if (countdown == CountdownSeconds) ChatHelper.SendEventMessage("EVENT_HOT_POTATO_WARNING", ChatHelper.GetColoredPlayerName(holder), countdown);
                else ChatHelper.SendEventMessage("EVENT_HOT_POTATO_COUNTDOWN", countdown);
            }

            Tick(timeLeft);

            passTimer -= Time.fixedDeltaTime;
            if (passTimer <= 0f)
            {
                // A player carrier can pass to any eligible character, but a monster carrier can
                // only pass to players; among bodies within reach, the closest one wins.
                var other = GetCharacters(holder)
                    .Where(body => holder.isPlayerControlled || body.isPlayerControlled)
                    .Where(body => (body.corePosition - holder.corePosition).magnitude <= PassDistance + body.radius + holder.radius)
                    .OrderBy(body => (body.corePosition - holder.corePosition).sqrMagnitude)
                    .FirstOrDefault();
                if (other != null)
                {
                    ChatHelper.SendEventMessage("EVENT_HOT_POTATO_PASSED", ChatHelper.GetColoredPlayerName(holder), ChatHelper.GetColoredPlayerName(other));
                    GiveBomb(other);
                }
            }
        }

        /// <summary>
        /// Returns living bodies with a master on a real team, leaving out the excluded body and
        /// any non-player body on the player team, so allies and drones never receive the bomb.
        /// </summary>
        static IEnumerable<CharacterBody> GetCharacters(CharacterBody except)
        {
            return CharacterBody.readOnlyInstancesList.Where(body => body != null && body != except
                && body.healthComponent != null && body.healthComponent.alive
                && body.teamComponent.teamIndex != TeamIndex.Neutral && body.teamComponent.teamIndex != TeamIndex.None
                && (body.isPlayerControlled || body.teamComponent.teamIndex != TeamIndex.Player)
                && body.master != null);
        }

        /// <summary>
        /// The pulse interval shrinks as detonation nears: Lerp clamps its input, so 10 s or more
        /// left gives 1 s, 5 s gives 0.55 s, and almost zero gives 0.1 s.
        /// </summary>
        void Tick(float timeLeft)
        {
            tickTimer -= Time.fixedDeltaTime;
            if (tickTimer > 0f) return;
            tickTimer = Mathf.Lerp(0.1f, 1f, timeLeft / 10f);
            // The pulse is scaled to twice the carrier's radius so that it shows around bodies of
            // any size.
            BombTick(holder.corePosition, holder.radius * 2f);
        }

        public static void PreloadBombTick()
        {
            // Checking the handle's validity keeps repeated calls from starting new loads.
            if (TickEffect.IsValid()) return;
            TickEffect = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Common/VFX/OmniExplosionVFXQuick.prefab");
            Beeper = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/StickyBomb/StickyBomb.prefab");
        }

        public static void BombTick(Vector3 position, float scale)
        {
            // Passing true sends the effect to clients as well.
            EffectManager.SpawnEffect(TickEffect.WaitForCompletion(), new EffectData { origin = position, scale = scale }, true);
            Beep(position);
        }

        /// <summary>
        /// Spawns a sticky-bomb model for its look and sound only: its projectile behaviours,
        /// colliders and physics are switched off and its damage set to zero, then it is networked
        /// and removed after 0.3 s.
        /// </summary>
        static void Beep(Vector3 position)
        {
            var instance = Object.Instantiate(Beeper.WaitForCompletion(), position, Quaternion.identity);
            foreach (var behaviour in new[] { instance.GetComponent<RoR2.Projectile.ProjectileImpactExplosion>() as Behaviour, instance.GetComponent<RoR2.Projectile.ProjectileStickOnImpact>() as Behaviour,
                instance.GetComponent<RoR2.Projectile.ProjectileSimple>() as Behaviour }) { if (behaviour != null) behaviour.enabled = false; }
            foreach (var collider in instance.GetComponents<Collider>()) collider.enabled = false;
            if (instance.TryGetComponent(out Rigidbody rigidbody)) rigidbody.isKinematic = true;
            if (instance.TryGetComponent(out RoR2.Projectile.ProjectileDamage projectileDamage)) projectileDamage.damage = 0f;
            NetworkServer.Spawn(instance);
            Object.Destroy(instance, 0.3f);
        }

        /// <summary>
        /// Strips the tracked buffs before marking the new body, so only one carrier is marked at a
        /// time, and restarts both the pulse and the pass cooldown.
        /// </summary>
        void GiveBomb(CharacterBody body)
        {
            buffs.RemoveAll();
            holder = body;
            // Monster carriers do not replace the player who gets credit for the detonation.
            if (body.isPlayerControlled) lastPlayerHolder = body;
            tickTimer = 0f;
            buffs.Add(holder, DLC4Content.Buffs.WakeTarget);
            buffs.Add(holder, DLC4Content.Buffs.Brutal);
            passTimer = PassCooldown;
        }

        void Detonate()
        {
            // The flag is set first so that later steps skip even if something below fails.
            detonated = true;
            var carrier = holder;
            buffs.RemoveAll();
            holder = null;

            ChatHelper.SendEventMessage("EVENT_HOT_POTATO_EXPLODED", ChatHelper.GetColoredPlayerName(carrier));

            // The blast is centred on the world surface up to 50 units below the carrier, falling
            // back to its feet when the ray hits nothing, so a carrier in the air does not put
            // ground zero in mid-air.
            var ground = Physics.Raycast(carrier.corePosition, Vector3.down, out var hit, 50f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? hit.point : carrier.footPosition;
            // Kill credit goes to the last player carrier only while that player is alive;
            // otherwise the nuke has no attacker and falls back to the player team.
            var attacker = lastPlayerHolder != null && lastPlayerHolder.healthComponent.alive ? lastPlayerHolder.gameObject : null;
            var nuke = Nuke(ground, NukeRadius, PlayerDamage, attacker);
            float baseDamage = Helper.CommandoDamageAtPlayerLevel();
            // A positive level-based damage value replaces the default base damage the nuke would
            // otherwise look up by itself.
            if (baseDamage > 0f) nuke.baseDamageOverride = baseDamage;

            // Only a player carrier is killed outright; a monster carrier only faces the blast.
            if (carrier.isPlayerControlled && carrier.healthComponent != null && carrier.healthComponent.alive)
            {
                KillingCarrier = true;
                // Damage equal to full combined health, bypassing armor, block and one-shot
                // protection, is meant to be lethal; KillingCarrier is true only during this call,
                // and the finally block resets it even if the call throws.
                try { carrier.healthComponent.TakeDamage(new DamageInfo { damage = carrier.healthComponent.fullCombinedHealth, attacker = null, position = carrier.corePosition, damageType = DamageType.BypassArmor | DamageType.BypassBlock | DamageType.BypassOneShotProtection, procCoefficient = 0f, damageColorIndex = DamageColorIndex.Item }); }
                finally { KillingCarrier = false; }
            }
        }

        /// <summary>
        /// Builds a MiniNuke on a new object and fills its fields straight after AddComponent,
        /// before Unity calls its Start; the team comes from the attacker and falls back to the
        /// player team when there is none or it has no team.
        /// </summary>
        public static MiniNuke Nuke(Vector3 groundZero, float radius, float playerShare, GameObject attacker, DamageSource damageSource = DamageSource.NoneSpecified)
        {
            var instance = new GameObject("RandomEventsMiniNuke").AddComponent<MiniNuke>();
            instance.groundZero = groundZero;
            instance.radius = radius;
            instance.attacker = attacker;
            instance.playerShare = playerShare;
            instance.damageSource = damageSource;
            var team = attacker != null ? TeamComponent.GetObjectTeam(attacker) : TeamIndex.None;
            instance.team = team != TeamIndex.None ? team : TeamIndex.Player;
            return instance;
        }

        public override void Prepare()
        {
        }

        public override void Start(List<AbstractEvent> activeOtherEvents)
        {
            holder = null;
            lastPlayerHolder = null;
            detonated = false;
            // Example: an event duration of 60 s gives detonation after 45 s; a duration too short
            // for its 75% to reach CountdownSeconds still gives 5 s.
            detonationTime = Time.fixedTime + Mathf.Max(CountdownSeconds, ModConfig.EventDuration.Value * DetonationShare);
            countdown = CountdownSeconds + 1;
            var players = Helper.GetLivingPlayerBodies();
            if (players.Count > 0)
            {
                // The first carrier is a uniformly random living player; with no players, holder
                // stays null and the update loop picks the nearest character later.
                var chosen = players[RoR2Application.rng.RangeInt(0, players.Count)];
                GiveBomb(chosen);
                lastHolderPosition = chosen.corePosition;
                ChatHelper.SendEventMessage("EVENT_HOT_POTATO_NEW_BOMB", ChatHelper.GetColoredPlayerName(chosen), Mathf.RoundToInt(detonationTime - Time.fixedTime));
            }
        }

        public override void Stop()
        {
            // Removes the carrier's marker buffs when the event ends, whether or not the bomb went
            // off.
            buffs.RemoveAll();
            holder = null;
            lastPlayerHolder = null;
        }

        /// <summary>
        /// A mushroom cloud built from existing effects. Damages and pushes everything
        /// around ground zero in pulses, burns the core and leaves a ground fire behind.
        /// </summary>
        public class MiniNuke : MonoBehaviour
        {
            /// <summary>
            /// Lifetime of the nuke object and its ground fire; the core burn also stops at this
            /// age.
            /// </summary>
            const float FireDuration = 10f;
            const float PulseInterval = 0.5f;
            const float FlashDepth = 15f;
            const float SunDuration = 4f;
            /// <summary>
            /// Pulse 0 is the shockwave, pulses 1 to 8 are full and pulses 9 to 12 (after
            /// SunDuration) are weak.
            /// </summary>
            const int Pulses = 13;
            const float WeakPulseShare = 0.5f;
            const float ShockwaveShare = 5f;
            public const float ShockwaveRadius = 80f;
            /// <summary>
            /// Total damage multiplier spread over all pulses: at ground zero the pulse weights add
            /// up to exactly base damage times 3000.
            /// </summary>
            const float ExplosionDamage = 3000f;
            const float CoreBurnDamage = 60f;
            const float FireRadius = 15f;
            const float CoreRadius = 8f;
            const float CoreTickInterval = 0.25f;

            static AsyncOperationHandle<GameObject> Flash;
            static AsyncOperationHandle<GameObject> Nova;
            static AsyncOperationHandle<GameObject> Fireball;
            static AsyncOperationHandle<GameObject> Breach;
            static AsyncOperationHandle<GameObject> Omni;
            static AsyncOperationHandle<GameObject> Behemoth;
            static AsyncOperationHandle<GameObject> Meteor;

            public Vector3 groundZero;
            public float radius;
            public GameObject attacker;
            public float playerShare;
            public DamageSource damageSource;
            public TeamIndex team = TeamIndex.Player;
            /// <summary>
            /// When set, replaces the attacker-based lookup in BaseDamage.
            /// </summary>
            public float? baseDamageOverride;

            float age;
            int pulsesDone;
            float coreTimer;

            public static void Preload()
            {
                // Fire effects are loaded before the guard, so they are requested even when the
                // nuke's own handles are already valid.
                FireEffects.Preload();
                if (Flash.IsValid()) return;
                Flash = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Captain/CaptainAirstrikeAltImpact.prefab");
                Nova = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Vagrant/VagrantNovaExplosion.prefab");
                Fireball = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/FusionCellDestructible/FusionCellExplosion.prefab");
                Breach = Addressables.LoadAssetAsync<GameObject>("RoR2/DLC2/Scorchling/VFXScorchlingBreachExplosion.prefab");
                Omni = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Common/VFX/OmniExplosionVFX.prefab");
                Behemoth = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/StickyBomb/BehemothVFX.prefab");
                Meteor = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Meteor/MeteorStrikeImpact.prefab");
            }

            void Start()
            {
                // The four coroutines run at the same time and only spawn visuals; damage comes
                // from FixedUpdate.
                StartCoroutine(Flashes());
                StartCoroutine(FireballAndShockwave());
                StartCoroutine(Stem());
                StartCoroutine(Cap());

                var fire = new GameObject("RandomEventsMiniNukeFire").AddComponent<GroundFire>();
                fire.center = groundZero;
                fire.radius = FireRadius;
                fire.duration = FireDuration;
                fire.sunHeight = 8f;
                fire.sunDuration = SunDuration;
                // Destroying the object after FireDuration also stops any coroutines still
                // running.
                Destroy(gameObject, FireDuration);
            }

            void FixedUpdate()
            {
                if (!NetworkServer.active) return;

                age += Time.fixedDeltaTime;
                // The loop catches up on every pulse whose time has come, 0.5 s apart starting at
                // age zero, so a long step cannot skip one; the last pulse fires at 6 s.
                while (pulsesDone < Pulses && age >= pulsesDone * PulseInterval)
                {
                    Pulse(pulsesDone == 0, pulsesDone * PulseInterval > SunDuration);
                    pulsesDone++;
                }

                coreTimer -= Time.fixedDeltaTime;
                // coreTimer starts at zero, so the core burns on the first step and then every
                // 0.25 s for 10 s.
                if (coreTimer <= 0f && age < FireDuration)
                {
                    coreTimer = CoreTickInterval;
                    BurnCore();
                }
            }

            float BaseDamage()
            {
                if (baseDamageOverride.HasValue) return baseDamageOverride.Value;
                var body = attacker != null ? attacker.GetComponent<CharacterBody>() : null;
                // The attacker's own damage is used only while its body lives; otherwise the
                // highest damage among living players is used, or 0 when there are none.
                return body != null && body.healthComponent.alive ? body.damage : Helper.GetLivingPlayerBodies().Select(player => player.damage).DefaultIfEmpty(0f).Max();
            }

            static bool IsHit(CharacterBody body) => body != null && body.healthComponent != null && body.healthComponent.alive && body.teamComponent.teamIndex != TeamIndex.Neutral;

            void Pulse(bool shockwave, bool weak)
            {
                // Example: pulsesToSun is 9, so the divisor is 5 + 8 + 4 × 0.5 = 15, giving the
                // shockwave 5/15, each full pulse 1/15 and each weak pulse 0.5/15, which add up to
                // 1.
                int pulsesToSun = (int)(SunDuration / PulseInterval) + 1;
                float weight = (shockwave ? ShockwaveShare : weak ? WeakPulseShare : 1f) / (ShockwaveShare + (pulsesToSun - 1) + (Pulses - pulsesToSun) * WeakPulseShare);
                float baseDamage = BaseDamage();
                // The shockwave reaches further than the other pulses.
                float radius = shockwave ? Mathf.Max(this.radius, ShockwaveRadius) : this.radius;
                // The instance list is copied first, since deaths caused inside the loop can
                // change it.
                foreach (var body in CharacterBody.readOnlyInstancesList.ToList())
                {
                    if (!IsHit(body)) continue;
                    var offset = body.corePosition - groundZero;
                    float distance = offset.magnitude;
                    if (distance > radius + body.radius) continue;

                    // Falls off to a quarter at the edge of the radius.
                    float proximity = 1f - EventHotPotato.DetonationShare * Mathf.Clamp01(distance / radius);
                    // A body sitting almost at ground zero has no usable direction, so it is
                    // pushed straight up.
                    var direction = offset.sqrMagnitude > 0.01f ? offset.normalized : Vector3.up;
                    float mass = body.characterMotor != null ? body.characterMotor.mass : body.rigidbody != null ? body.rigidbody.mass : 100f;
                    float force = shockwave ? CoreBurnDamage : weak ? FlashDepth / 3f : FireDuration;
                    // The push is tilted upward and scaled by mass capped at 1000, with strength
                    // 60 for the shockwave, 10 for full pulses and 5 for weak ones.
                    var push = (direction + Vector3.up * 0.4f).normalized * force * proximity * Mathf.Min(mass, 1000f);

                    bool friendly = body.teamComponent.teamIndex == team;
                    // With no share for its own team, same-team bodies are only pushed; otherwise
                    // they take playerShare of the damage with no attacker, so a teammate gets no
                    // kill credit.
                    if (friendly && playerShare <= 0f) body.healthComponent.TakeDamageForce(push, false, false);
                    else body.healthComponent.TakeDamage(new DamageInfo { damage = baseDamage * ExplosionDamage * weight * proximity * (friendly ? playerShare : 1f), attacker = friendly ? null : attacker, inflictor = gameObject, position = body.corePosition, force = push, damageType = new DamageTypeCombo(DamageType.BypassArmor | DamageType.BypassBlock | (shockwave ? DamageType.BypassOneShotProtection : DamageType.Generic), DamageTypeExtended.Generic, damageSource), procCoefficient = 0f, damageColorIndex = DamageColorIndex.Item });
                }
            }

            void BurnCore()
            {
                float baseDamage = BaseDamage();
                foreach (var body in CharacterBody.readOnlyInstancesList.ToList())
                {
                    if (body == null || body.healthComponent == null || !body.healthComponent.alive || body.teamComponent.teamIndex == TeamIndex.Neutral) continue;
                    float distance = (body.corePosition - groundZero).magnitude;
                    if (distance > CoreRadius + body.radius) continue;

                    bool friendly = body.teamComponent.teamIndex == team;
                    // Each tick deals base × 60 × 0.25 / 10 = 1.5 × base, so about 40 ticks add up
                    // to 60 × base inside the core; same-team bodies take only playerShare of
                    // that.
                    float damage = baseDamage * CoreBurnDamage * CoreTickInterval / FireDuration * (friendly ? playerShare : 1f);
                    // A zero share skips same-team bodies entirely.
                    if (damage <= 0f) continue;

                    body.healthComponent.TakeDamage(new DamageInfo { damage = damage, attacker = friendly ? null : attacker, inflictor = gameObject, position = body.corePosition, damageType = new DamageTypeCombo(DamageType.BypassArmor | DamageType.BypassBlock, DamageTypeExtended.Generic, damageSource), procCoefficient = 0f, damageColorIndex = DamageColorIndex.Item });
                }
            }

            void Spawn(AsyncOperationHandle<GameObject> effect, float scale, float spread, float minHeight = 0f, float maxHeight = 0f)
            {
                // Places the effect at a random point inside a horizontal disk of radius spread,
                // at a random height between the two bounds.
                var offset = Random.insideUnitCircle * spread;
                Spawn(effect, groundZero + new Vector3(offset.x, Random.Range(minHeight, maxHeight), offset.y), scale);
            }

            static void Spawn(AsyncOperationHandle<GameObject> effect, Vector3 position, float scale)
            {
                // Each effect gets a random yaw so that repeated effects do not line up.
                EffectManager.SpawnEffect(effect.WaitForCompletion(), new EffectData { origin = position, scale = scale, rotation = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) }, true);
            }

            IEnumerator Flashes()
            {
                // The flash is placed 15 units below ground zero, and the nova is sized to the
                // 40-unit nuke radius.
                Spawn(Flash, groundZero + Vector3.down * FlashDepth, 1f);
                Spawn(Nova, groundZero, EventHotPotato.NukeRadius);
                Spawn(Fireball, groundZero, 30f);
                // PassCooldown is 1.5, so the second nova comes 1.5 s later.
                yield return new WaitForSeconds(EventHotPotato.PassCooldown);
                // A second, smaller nova follows.
                Spawn(Nova, groundZero, 20f);
            }

            IEnumerator FireballAndShockwave()
            {
                for (int i = 0; i < 7; i++)
                {
                    // Seven bursts 0.1 s apart alternate Fireball and Behemoth at scale 10 to 15,
                    // 1 to 4 units above ground.
                    Spawn(i % 2 == 0 ? Fireball : Behemoth, Random.Range(FireDuration, FlashDepth), 5f, 1f, 4f);
                    // For the first six bursts a growing number of breach effects, 6 up to 16, are
                    // scattered over a disk that widens from 6 to 21 units.
                    if (i < 6) for (int j = 0; j < 6 + 2 * i; j++) Spawn(Breach, 4f, 6f + 3f * i);
                    yield return new WaitForSeconds(PulseInterval / 5f);
                }
            }

            IEnumerator Stem()
            {
                // The stem starts 0.3 s after the blast and rises from 2 to 14 units high over 1.7
                // s.
                yield return new WaitForSeconds(PulseInterval * 0.6f);
                float time = 0f;
                while (time < 1.7f)
                {
                    float height = Mathf.Lerp(2f, 14f, time / 1.7f);
                    Spawn(Omni, 6f, 4f, height - 2f, height + 2f);
                    Spawn(time % 0.15f < 0.075f ? Fireball : Behemoth, 5f, 4f, height - 4f, height);
                    // Steps are 0.075 s until time reaches 1.2 and 0.15 s after that.
                    float step = time + 0.3f < EventHotPotato.PassCooldown ? 0.075f : 0.15f;
                    time += step;
                    yield return new WaitForSeconds(step);
                }
            }

            IEnumerator Cap()
            {
                // The cap forms 1.5 s after the blast and churns for about 4.5 s in steps of 0.12
                // s.
                yield return new WaitForSeconds(EventHotPotato.PassCooldown);
                float rumbleTimer = 0f;
                float time = 0f;
                while (time < 4.5f)
                {
                    float progress = time / 4.5f;
                    // Three random effects per step for the first 70% of the cap, then one,
                    // thinning out towards the end.
                    int bursts = progress < 0.7f ? 3 : 1;
                    for (int i = 0; i < bursts; i++)
                    {
                        switch (Random.Range(0, 3))
                        {
                            // Cap effects spread over a disk of radius 12 at heights of 6 to 18
                            // units.
                            case 0: Spawn(Fireball, Random.Range(8f, 12f), FlashDepth * 0.8f, 6f, FlashDepth + 3f); break;
                            case 1: Spawn(Breach, 5f, FlashDepth * 0.8f, 6f, FlashDepth + 3f); break;
                            default: Spawn(Omni, 8f, FlashDepth * 0.8f, 6f, FlashDepth + 3f); break;
                        }
                    }
                    if (Random.value < 0.3f) Spawn(Behemoth, 8f, 8f, FlashDepth - 1f, FlashDepth + 5f);
                    rumbleTimer -= 0.12f;
                    // Resetting the timer to 1 while it drops by 0.12 per step plays the meteor
                    // impact every ninth step, about every 1.08 s, during the first 80% of the
                    // cap.
                    if (rumbleTimer <= 0f && progress < 0.8f)
                    {
                        rumbleTimer = 1f;
                        Spawn(Meteor, groundZero, 1f);
                    }
                    yield return new WaitForSeconds(0.12f);
                    time += 0.12f;
                }
            }
        }
    }
}
