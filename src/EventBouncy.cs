using BepInEx.Configuration;
using RoR2;
using RoR2.CharacterAI;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using Random = UnityEngine.Random;

namespace RandomEvents
{
    /// <summary>
    /// Everybody gets three Earthbound Vessels and a Breaching Fin without its long cooldown.
    /// Landing makes characters bounce up again, and only monsters that walk are allowed to spawn.
    /// Walking monsters hop about at random; aerial monsters are left out.
    /// </summary>
    public class EventBouncy : AbstractEvent
    {
        private const int VesselCount = 3;

        // Feathers given to monsters for extra jumps.
        private const int MonsterFeathers = 3;

        // Longest and shortest wait between hops, in seconds.
        private const float MinHopInterval = 0.5f;
        private const float MaxHopInterval = 3f;

        // How far a jumper may drift from where it last planted its feet before the leash pulls it back.
        private const float LeashLength = 10f;

        // Fraction of a landing's downward speed turned into the bounce-back.
        private const float BounceStrength = 0.6f;

        // Only impacts this hard count as hitting the ground properly.
        private const float MinBounceSpeed = 5f;

        // How firmly the leash pulls reaching characters home.
        private const float LeashSpring = 15f;

        // Bodies mid-bounce, so their landing is not counted again.
        private readonly HashSet<CharacterBody> bouncing = new HashSet<CharacterBody>();

        // Where each body's feet last were, kept so the leash measures how far it has drifted.
        private readonly Dictionary<CharacterMotor, Vector3> anchors = new Dictionary<CharacterMotor, Vector3>();

        // When each monster may hop next, so the interval holds between jumps rather than between frames.
        private readonly Dictionary<CharacterBody, float> nextHops = new Dictionary<CharacterBody, float>();

        public override EventTags Tags
        {
            get
            {
                return EventTags.ChangesMonsterSpawns | EventTags.ReliesOnGivenItems | EventTags.AffectsPlayerMovement;
            }
        }

        public override bool LoadCondition()
        {
            return true;
        }

        public override bool Condition(List<AbstractEvent> activeOtherEvents)
        {
            if (Helper.IsBossFight())
            {
                return false;
            }
            // Without either DLC there is nothing to give.
            if (!VesselsAvailable() && !FinsAvailable())
            {
                return false;
            }
            // Only walkers fit, so the stage must have some in its pool.
            return MonsterPool.GetChoices().Any(IsWalker);
        }

        public override string GetEventConfigName()
        {
            return "Bouncy";
        }

        public override string GetAnnouncement()
        {
            return Language.GetStringFormatted("ANNOUNCE_EVENT_BOUNCY");
        }

        public override string GetDescription()
        {
            return "All players get 3 Earthbound Vessels and a Breaching Fin without a cooldown. Only walking monsters spawn, and they jump around at random. Everyone who lands bounces off the ground once more.";
        }

        public override string GetPopupDescription()
        {
            return "Boing! You and the monsters bounce around.";
        }

        public override string GetConditionDescription()
        {
            return "Hallowed Concepts or Seekers of the Storm is enabled. Not during a boss fight. The stage has walking monsters.";
        }

        protected override void AddConfig(ConfigFile config)
        {
        }

        public override void Preload()
        {
        }

        public override void Hook()
        {
            // Gives the items as each body starts.
            CharacterBody.onBodyStartGlobal += CharacterBody_onBodyStartGlobal;

            // This drives whether a monster jumps this frame.
            On.RoR2.CharacterAI.BaseAI.UpdateBodyInputs += BaseAI_UpdateBodyInputs;

            // This holds the jumpers to where they landed, since nothing keeps a jump from drifting on.
            RoR2Application.onFixedUpdate += RoR2Application_onFixedUpdate;

            // Landings push the character back up, so everybody bounces off the floor after a hop.
            On.RoR2.GlobalEventManager.OnCharacterHitGroundServer += GlobalEventManager_OnCharacterHitGroundServer;
        }

        private void GlobalEventManager_OnCharacterHitGroundServer(On.RoR2.GlobalEventManager.orig_OnCharacterHitGroundServer orig, GlobalEventManager self, CharacterBody body, CharacterMotor.HitGroundInfo hitGroundInfo)
        {
            // The game's own landing handling runs first, and the bounce is added afterwards.
            orig.Invoke(self, body, hitGroundInfo);
            // Entries for bodies stopped by an earlier check stay in the set until Start or Stop
            // clears it. Remove runs only after those checks pass, so the landing that ends a
            // bounce clears the mark and gets no bounce of its own. Bounces therefore alternate
            // with plain landings.
            if (!NetworkServer.active || !IsActive() || body == null || body.healthComponent == null
                || !body.healthComponent.alive || body.characterMotor == null
                || body.characterMotor.isFlying || bouncing.Remove(body)
                || (body.bodyFlags & (CharacterBody.BodyFlags)0x14000) != CharacterBody.BodyFlags.None)
            {
                return;
            }
            // Only a real landing, not a step or a graze against the ground.
            float downward = -hitGroundInfo.velocity.y;
            // For example, a fall at 20 gives a push of 12, while a fall at 4 is under the minimum
            // and gives none. The Max keeps a negative strength from pushing downward.
            float force = downward * Mathf.Max(0f, BounceStrength);
            // A strength of zero also ends here, so no zero-force push or effect is ever made.
            if (downward < MinBounceSpeed || force <= 0f)
            {
                return;
            }
            // Straight up, scaled to the speed of the fall, with knockup immunity respected.
            PhysForceInfo info = PhysForceInfo.Create();
            info.force = Vector3.up * force;
            // Mass is treated as one, so the same fall lifts heavy and light bodies alike.
            info.massIsOne = true;
            // A grounded motor could otherwise hold the body to the floor against the push.
            info.ignoreGroundStick = true;
            info.respectKnockupImmune = true;
            body.healthComponent.TakeDamageForce(info);
            // Marked so that the landing ending this bounce is skipped.
            bouncing.Add(body);

            // The effect grows with hull size: BeetleQueen is largest, then Golem, and all others
            // get the human scale. The final true sends it to clients.
            EffectManager.SpawnEffect(CharacterBody.CommonAssets.knockbackFinEffect, new EffectData
            {
                origin = body.transform.position,
                scale = body.hullClassification == HullClassification.BeetleQueen ? KnockbackFinUtil.queenLaunchEffectScale
                    : (body.hullClassification == HullClassification.Golem ? KnockbackFinUtil.golemLaunchEffectScale : KnockbackFinUtil.humanLaunchEffectScale)
            }, true);
        }

        private static bool VesselsAvailable()
        {
            return DLC4Content.DLC4 != null && Run.instance != null && Run.instance.IsExpansionEnabled(DLC4Content.DLC4);
        }

        private static bool FinsAvailable()
        {
            ItemDef fin = DLC2Content.Items.KnockBackHitEnemies;
            // A fin that needs no expansion counts as available whenever a run exists.
            return fin != null && Run.instance != null && (fin.requiredExpansion == null || Run.instance.IsExpansionEnabled(fin.requiredExpansion));
        }

        private void RoR2Application_onFixedUpdate()
        {
            if (!NetworkServer.active || !IsActive())
            {
                return;
            }
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                CharacterMotor motor = body != null ? body.characterMotor : null;
                // Only motors this side has authority over are moved, so the velocity set below
                // takes effect. Player-side bodies are never leashed.
                if (motor == null || Helper.IsPlayersSide(body) || !motor.hasEffectiveAuthority || !body.healthComponent.alive)
                {
                    continue;
                }
                Vector3 position = body.transform.position;

                // Standing on solid ground is where it plants its feet, so re-anchor there.
                if (motor.isGrounded || !anchors.TryGetValue(motor, out Vector3 anchor))
                {
                    // A body first seen in mid-air is anchored where it is, so it is never pulled
                    // toward a stale point.
                    anchors[motor] = position;
                    continue;
                }
                // In the air, gentle homing keeps it within reach instead of crossing the arena.
                Vector3 offset = position - anchor;
                float distance = offset.magnitude;
                float leash = Mathf.Max(0f, LeashLength);
                // The zero check also keeps the division below from dividing by zero.
                if (distance <= leash || distance <= 0f)
                {
                    continue;
                }
                Vector3 direction = offset / distance;
                Vector3 velocity = motor.velocity;

                // Cancel the drift, so it is not merely pushed while it keeps drifting.
                float drift = Vector3.Dot(velocity, direction);
                // Only the outward part is removed, and any movement back toward the anchor is
                // kept.
                if (drift > 0f)
                {
                    velocity -= direction * drift;
                }
                // The pull grows with the overshoot. At 14 units from the anchor with a 0.02 s
                // step, the body loses 15 × 4 × 0.02 = 1.2 speed toward the outside each step.
                velocity -= direction * LeashSpring * (distance - leash) * Time.fixedDeltaTime;
                motor.velocity = velocity;
            }
        }

        private static bool IsWalker(WeightedSelection<DirectorCard>.ChoiceInfo choice)
        {
            SpawnCard spawnCard = choice.value != null ? choice.value.spawnCard : null;
            CharacterMaster master = spawnCard != null && spawnCard.prefab != null ? spawnCard.prefab.GetComponent<CharacterMaster>() : null;
            CharacterBody prefab = master != null && master.bodyPrefab != null ? master.bodyPrefab.GetComponent<CharacterBody>() : null;

            // Some speed to hop with, and placed on the ground graph.
            return choice.weight > 0f && prefab != null && prefab.baseMoveSpeed > 0f
                   && spawnCard.nodeGraphType == RoR2.Navigation.MapNodeGroup.GraphType.Ground;
        }

        private void CharacterBody_onBodyStartGlobal(CharacterBody body)
        {
            if (NetworkServer.active && IsActive())
            {
                GiveVessels(body);
                GiveFin(body);
                GiveFeathers(body);
            }
        }

        private void GiveFin(CharacterBody body)
        {
            if (body == null || !body.isPlayerControlled || body.inventory == null || !FinsAvailable())
            {
                return;
            }
            // The ContainsKey checks in these methods let Start and the body-start hook both call
            // them without the items stacking.
            TemporaryInventory inventory = EventLoot.GetInventory(this, body);

            // Kept if they already have one, such as by joining a session in progress.
            if (inventory.temporaryItems.ContainsKey(DLC2Content.Items.KnockBackHitEnemies.itemIndex))
            {
                return;
            }
            inventory.GiveTemporaryItem(DLC2Content.Items.KnockBackHitEnemies.itemIndex, 1);
            // The fin without cooldown comes from the newer expansion, so it needs that one on too.
            if (VesselsAvailable())
            {
                inventory.GiveTemporaryItem(DLC4Content.Items.KnockBackHitEnemiesNoCooldown.itemIndex, 1);
            }
            ItemOrb.Fly(body.corePosition, body.gameObject, DLC2Content.Items.KnockBackHitEnemies.itemIndex);
        }

        private void GiveVessels(CharacterBody body)
        {
            if (body == null || !body.isPlayerControlled || body.inventory == null || !VesselsAvailable())
            {
                return;
            }
            TemporaryInventory inventory = EventLoot.GetInventory(this, body);

            // Kept if they already have some.
            if (inventory.temporaryItems.ContainsKey(DLC4Content.Items.RechargeableJump.itemIndex))
            {
                return;
            }
            inventory.GiveTemporaryItem(DLC4Content.Items.RechargeableJump.itemIndex, VesselCount);
            // This orb starts four units above the fin's orb.
            ItemOrb.Fly(body.corePosition + Vector3.up * 4f, body.gameObject, DLC4Content.Items.RechargeableJump.itemIndex);
        }

        private void GiveFeathers(CharacterBody body)
        {
            // Player-side and neutral bodies get no feathers, and neither do bodies without a
            // motor.
            if (body == null || body.inventory == null || body.characterMotor == null || Helper.IsPlayersSide(body) || body.teamComponent.teamIndex == TeamIndex.Neutral)
            {
                return;
            }
            TemporaryInventory inventory = EventLoot.GetInventory(this, body);

            // Extra jumps for the monsters, given only once.
            if (!inventory.temporaryItems.ContainsKey(RoR2Content.Items.Feather.itemIndex))
            {
                inventory.GiveTemporaryItem(RoR2Content.Items.Feather.itemIndex, MonsterFeathers);
            }
        }

        private void BaseAI_UpdateBodyInputs(On.RoR2.CharacterAI.BaseAI.orig_UpdateBodyInputs orig, BaseAI self)
        {
            // The AI sets its own inputs first. Jump is only forced on top of them on a due frame,
            // and on other frames the AI's own choice stands.
            orig.Invoke(self);
            CharacterBody body = self.body;
            if (!NetworkServer.active || !IsActive() || Run.instance == null || body == null || self.bodyInputBank == null
                || body.characterMotor == null || Helper.IsPlayersSide(body) || body.teamComponent.teamIndex == TeamIndex.Neutral)
            {
                return;
            }
            // Run time is used, so a hop falls due in the same way on every machine's clock.
            float now = Run.instance.fixedTime;
            if (!nextHops.TryGetValue(body, out float hopAt))
            {
                // First frame of life, so the first hop is still random rather than instant.
                nextHops[body] = now + NextInterval();
                return;
            }
            // Not yet due, so no jump this frame.
            if (now < hopAt)
            {
                return;
            }
            nextHops[body] = now + NextInterval();

            self.bodyInputBank.jump.down = true;
        }

        private float NextInterval()
        {
            // The wait is at least 0.1 s, and the upper bound is never below the lower. With the
            // current constants it lies between 0.5 and 3 s.
            float minimum = Mathf.Max(0.1f, MinHopInterval);
            return RoR2Application.rng.RangeFloat(minimum, Mathf.Max(minimum, MaxHopInterval));
        }

        public override void Prepare()
        {
        }

        public override void Start(List<AbstractEvent> activeOtherEvents)
        {
            // Entries are keyed by body and only dropped here and in Stop, so they last for the
            // whole event.
            nextHops.Clear();
            bouncing.Clear();
            // The pool is filtered before items are handed out, so from now on only walkers are
            // drawn.
            MonsterPool.Filter(this, IsWalker);

            // Bodies already spawned before the event began.
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                // The body-start hook only catches bodies that start later, so bodies already
                // alive are given their items here.
                GiveVessels(body);
                GiveFin(body);
                GiveFeathers(body);
            }
        }

        public override void Stop()
        {
            // The pool is restored before the per-event state is dropped.
            MonsterPool.Restore(this);
            EventLoot.Clear(this);
            nextHops.Clear();
            anchors.Clear();
            bouncing.Clear();
        }
    }
}
