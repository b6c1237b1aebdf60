/*
 * Turns the gold gat into a free weapon that knocks enemies upward and lowers their gravity while
 * this variant is active. Hook installs three game hooks and a fixed-update callback. The fire
 * hook refunds the wielder's money after each bullet, and the hit hook launches and lightens
 * enemies struck from a gold gat state. The teleport hook stops lightened non-player bodies from
 * being teleported back when they leave the map zone. Three collections share state: every
 * lightened body, the time of each body's latest hit, and bodies whose gravity is easing back to
 * normal, and Stop resets and clears them.
 */
using System.Collections.Generic;
using System.Linq;
using EntityStates.GoldGat;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace RandomEvents {
    public class ExperimentalCrowdfunder : ExperimentalEquipment
    {
        public override EquipmentDef EquipmentDef => RoR2Content.Equipment.GoldGat;
        public override string PopupDescription => "Free to use. Each hit launches a monster into the air and makes it lighter. Monsters knocked off the map die.";
        public override bool ReplacesAction => false;

        /// <summary>
        /// Every body lightened at least once; Stop restores gravity on these and the teleport hook
        /// checks them. Entries are only removed by Stop.
        /// </summary>
        readonly HashSet<CharacterBody> hitBodies = [];
        /// <summary>
        /// Time of each body's latest lightening hit; MakeHeavy moves a body to heavy once
        /// HeavyDelay seconds pass without a new hit.
        /// </summary>
        readonly Dictionary<CharacterBody, float> lastHit = [];
        /// <summary>
        /// Bodies set to HeavyGravityScale whose gravity is moving back to 1; a new hit removes a
        /// body so lightening takes over again.
        /// </summary>
        readonly HashSet<CharacterBody> heavy = [];
        /// <summary>
        /// With a decay of 1/1.5 per second, gravity falls from 3 back to 1 in 3 seconds; each hit
        /// lowers it by 0.1, and from 1 it reaches the 0.1 floor after nine hits.
        /// </summary>
        const float GravityStep = 0.1f, MinGravityScale = 0.1f,  HeavyGravityScale = 3f, HeavyDelay = 2f, HeavyDecayPerSecond = 1f / 1.5f;
        public override void Hook()
        {
            On.EntityStates.GoldGat.GoldGatFire.FireBullet += GoldGatFire_FireBullet;
            On.RoR2.GlobalEventManager.OnHitEnemy += GlobalEventManager_OnHitEnemy;
            On.RoR2.MapZone.CharacterEligibleForTeleport += MapZone_CharacterEligibleForTeleport;
            // Runs every fixed step, not only while this variant is active; MakeHeavy returns
            // early when nothing is tracked.
            RoR2Application.onFixedUpdate += MakeHeavy;
        }

        public override void FixedUpdatePlayer(CharacterBody body)
        {
            // Only an exact zero is raised to 1; any other balance is left as it is.
            if (body.master != null && body.master.money == 0)
                body.master.money = 1;
        }
        

        public override void Stop()
        {
            // Gravity is set to 1 rather than to whatever scale a body had before it was hit.
            foreach (var body in hitBodies)
            {
                if (body != null && body.characterMotor != null)
                    body.characterMotor.gravityScale = 1f;
            }
            hitBodies.Clear();
            lastHit.Clear();
            heavy.Clear();
        }

        void GoldGatFire_FireBullet(On.EntityStates.GoldGat.GoldGatFire.orig_FireBullet orig, GoldGatFire self)
        {
            // Non-experimental wielders and bodies without a master fire normally and pay as
            // usual.
            if (!IsExperimental(self.body) || self.bodyMaster == null)
            {
                orig(self);
                return;
            }
            // Money is read before the original call and written back after it, so whatever the
            // shot deducted is returned; any change made inside the call is also overwritten.
            var money = self.bodyMaster.money;
            orig(self);
            self.bodyMaster.money = money;
        }
        void GlobalEventManager_OnHitEnemy(On.RoR2.GlobalEventManager.orig_OnHitEnemy orig, GlobalEventManager self, DamageInfo damageInfo, GameObject victim)
        {
            // The original hit logic runs first, so procs and on-hit effects apply before the
            // launch.
            orig(self, damageInfo, victim);
            var attacker = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            // Only hits whose inflictor has a state machine currently in a gold gat state count,
            // so the wielder's other attacks leave enemies alone; same-team victims are skipped.
            if (damageInfo.rejected || victim == null || damageInfo.inflictor == null || !IsExperimental(attacker)
            || !damageInfo.inflictor.TryGetComponent(out EntityStateMachine stateMachine) || !(stateMachine.state is BaseGoldGatState)
            || !victim.TryGetComponent(out CharacterBody body) || body.teamComponent.teamIndex == attacker.teamComponent.teamIndex)
                return;
            Launch(attacker, body);
            // MakeLighter is independent of Launch, so a victim that Launch refuses (flagged or
            // immune) is still lightened if it has a motor.
            MakeLighter(body);
        }

        void MakeLighter(CharacterBody body)
        {
            if (body.characterMotor != null)
            {
                // Example: a body at scale 1 hit three times goes 0.9, 0.8, 0.7; a heavy body at 3
                // drops to 2.9, because the heavy phase is cancelled but its scale is not reset.
                body.characterMotor.gravityScale = Mathf.Max(MinGravityScale, body.characterMotor.gravityScale - GravityStep);
                lastHit[body] = Time.fixedTime;
                heavy.Remove(body);
            }
            // Added even without a motor, so the teleport hook still applies to such bodies.
            hitBodies.Add(body);
        }
        void MakeHeavy()
        {
            // Only the server changes gravity; clients and idle steps return at once.
            if ((lastHit.Count == 0 && heavy.Count == 0) || !NetworkServer.active)
                return;
            // Both loops iterate over copies because entries are removed inside them.
            foreach (var body in heavy.ToList())
            {
                if (body == null || body.characterMotor == null)
                {
                    heavy.Remove(body);
                    continue;
                }
                var motor = body.characterMotor;
                // MoveTowards moves by at most 1/1.5 × the step (about 0.013 at a 0.02 s step) and
                // lands exactly on 1, so the equality check below is reached.
                motor.gravityScale = Mathf.MoveTowards(motor.gravityScale, 1, HeavyDecayPerSecond * Time.fixedDeltaTime);
                if (motor.gravityScale == 1f)
                    heavy.Remove(body);
            }
            foreach (var (body, hitTime) in lastHit.ToList())
            {
                if (body == null || body.characterMotor == null)
                {
                    lastHit.Remove(body);
                    continue;
                }
                // A body left untouched for 2 seconds jumps straight to gravity 3 and starts
                // decaying on the next step, so a lightened enemy suddenly falls hard.
                if (Time.fixedTime - hitTime >= HeavyDelay)
                {
                    body.characterMotor.gravityScale = HeavyGravityScale;
                    lastHit.Remove(body);
                    heavy.Add(body);
                }
            }
        }
            
        /// <summary>
        /// Applies an upward and outward impulse scaled by the victim's mass, using
        /// KnockbackFinUtil's tuning values, stun and effect.
        /// </summary>
        static void Launch(CharacterBody attacker, CharacterBody body)
        {
            var motor = body.characterMotor;
            // Bodies with any of the masked flag bits set, or with the Immune buff, are not
            // launched.
            if (motor == null || (body.bodyFlags & (CharacterBody.BodyFlags)81920) != 0 || body.HasBuff(RoR2Content.Buffs.Immune))
                return;
            // Keeps at least one knock-up stack without lowering an existing count, and adds one
            // juggle count per hit.
            body.SetBuffCount(DLC2Content.Buffs.KnockUpHitEnemies.buffIndex, Mathf.Max(1, body.GetBuffCount(DLC2Content.Buffs.KnockUpHitEnemies)));
            body.AddBuff(DLC2Content.Buffs.KnockUpHitEnemiesJuggleCount);
            if (body.TryGetComponent(out SetStateOnHurt stunner))
                stunner.OverrideStun(KnockbackFinUtil.StunDuration);
            var knockbackFinScale = body.hullClassification switch
            {
                HullClassification.Golem => KnockbackFinUtil.golemLaunchEffectScale,
                HullClassification.BeetleQueen => KnockbackFinUtil.queenLaunchEffectScale,
                _ => KnockbackFinUtil.humanLaunchEffectScale
            };
            EffectManager.SpawnEffect(CharacterBody.CommonAssets.knockbackFinEffect, new EffectData
            {
                origin = body.transform.position,
                scale = knockbackFinScale
            }, true);
            var impulse = motor.mass * KnockbackFinUtil.victimMassMultiplier;
            if (body.isBoss)
                impulse *= KnockbackFinUtil.bossImpulseModifier;
            else if (body.isChampion)
                impulse *= KnockbackFinUtil.championImpulseModifier;
            var modifier = motor.isGrounded ? 1f : KnockbackFinUtil.juggleModifier01;
            // The vertical part also cancels downward velocity: mass 100 falling at −10 adds 1000
            // on top of impulse × modifier, while upward motion adds nothing.
            var y = impulse * modifier + -Mathf.Min(0f, motor.velocity.y) * motor.mass;
            var direction = body.corePosition - attacker.corePosition;
            // Flattening keeps the push horizontal; if attacker and victim share x and z,
            // normalized gives zero and only the vertical part applies.
            direction.y = 0;
            var xz = impulse * KnockbackFinUtil.knockBackardsRatio * modifier * direction.normalized;
            motor.ApplyForce(y * Vector3.up + xz, true, false);
        }

        bool MapZone_CharacterEligibleForTeleport(On.RoR2.MapZone.orig_CharacterEligibleForTeleport orig, MapZone self, CharacterBody characterBody)
        {
            // While this variant is active, lightened non-player bodies are refused the
            // out-of-bounds teleport, so they keep falling; every other case uses the original
            // check.
            if (IsActive() && characterBody != null && hitBodies.Contains(characterBody) && !characterBody.isPlayerControlled)
                return false;
            return orig(self, characterBody);
        }


    }
}
