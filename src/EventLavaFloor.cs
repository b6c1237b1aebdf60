/*
 * Runs a floor-is-lava event on the server. Every 0.25 s it checks each living player and counts
 * how long they have stood on the ground; once that passes the grace time, it burns them and
 * spawns short-lived fire at their feet. Fires are tracked with their expiry time and spaced apart
 * per player, expired ones are removed on each tick, and all of them are destroyed when the event
 * stops. Players get a temporary Hopoo Feather at start and whenever a player body starts while
 * the event runs, held in an inventory that EventLoot clears on stop.
 */
using BepInEx.Configuration;
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RandomEvents
{
    public class EventLavaFloor : AbstractEvent
    {
        const float UpdateInterval = 0.25f;
        const float FireSpacing = 3f;
        const float FireDuration = 3f;
        const float FireDamage = 0.5f;
        const float GraceTime = 0.5f;
        const float DamagePerSecond = 0.2f;
        const int Feathers = 1;

        /// <summary>
        /// Counts down in fixed-update steps; it starts at 0, so the first tick runs at once.
        /// </summary>
        float updateTimer = 0f;

        /// <summary>
        /// Seconds each player has been grounded, advanced in whole update intervals and reset to 0
        /// whenever the player is off the ground.
        /// </summary>
        private readonly Dictionary<CharacterBody, float> groundedTimes = [];
        /// <summary>
        /// Where each player last caused a fire and which fire that was, used to keep new fires at
        /// least FireSpacing from the previous one.
        /// </summary>
        private readonly Dictionary<CharacterBody, (Vector3 Position, GameObject? Fire)> lastFires = [];
        /// <summary>
        /// Every spawned fire, with the fixed time at which it is put out.
        /// </summary>
        private readonly List<(GameObject Fire, float DestroyTime)> fires = [];

        public override EventTags Tags => EventTags.ReliesOnGivenItems;

        public override bool LoadCondition() => true;

        public override bool Condition(List<AbstractEvent> activeOtherEvents) => true;

        public override string GetEventConfigName() => "LavaFloor";
        public override string GetAnnouncement() => Language.GetStringFormatted("ANNOUNCE_EVENT_LAVA_FLOOR");
        public override string GetDescription() =>
            "Players burn while on the ground for more than half a second, which also sets the ground on fire. " +
            "All players get a Hopoo Feather.";
        public override string GetPopupDescription() => "The floor is lava! You get a Hopoo Feather.";
        public override string GetConditionDescription() => "";
        protected override void AddConfig(ConfigFile config)
        {
        }

        public override void Preload()
        {
            FireEffects.Preload();
        }

        public override void Hook()
        {
            CharacterBody.onBodyStartGlobal += CharacterBody_onBodyStartGlobal;
            RoR2Application.onFixedUpdate += RoR2Application_onFixedUpdate;
        }

        private void CharacterBody_onBodyStartGlobal(CharacterBody body)
        {
            if (!ModConfig.Enabled.Value || !NetworkServer.active || !IsActive()) return;
            // Covers players who respawn or join after Start handed out feathers.
            if (body.isPlayerControlled) GiveFeathers(body);
        }

        private void GiveFeathers(CharacterBody body)
        {
            if (body.inventory != null)
            {
                EventLoot.GetInventory(this, body)
                    .GiveTemporaryItem(RoR2Content.Items.Feather.itemIndex, Feathers);

                ItemOrb.Fly(body.corePosition + Vector3.up * 5, body.gameObject, RoR2Content.Items.Feather.itemIndex);
            }
        }

        private void RoR2Application_onFixedUpdate()
        {
            if (!ModConfig.Enabled.Value || !NetworkServer.active || !IsActive()) return;

            updateTimer -= Time.fixedDeltaTime;
            if (updateTimer > 0) return;
            updateTimer = UpdateInterval;

            // Expired fires are cleared before new ones are placed on this tick.
            PutOutFires(false);

            foreach (CharacterBody player in Helper.GetLivingPlayerBodies())
            {
                if (player.characterMotor == null || !player.characterMotor.isGrounded)
                {
                    // Without a motor the player counts as airborne, so the timer restarts.
                    groundedTimes[player] = 0;
                }
                else
                {
                    // With 0.25 s steps the values go 0.25, 0.5, 0.75. The check is strict, so
                    // burning starts on the third grounded tick and then repeats on every tick
                    // after.
                    float grounded = groundedTimes.TryGetValue(player, out var value) ? value + UpdateInterval : UpdateInterval;
                    groundedTimes[player] = grounded;

                    if (grounded > GraceTime)
                    {
                        Burn(player);
                        SetGroundOnFire(player);
                    }
                }
            }
        }

        private void SetGroundOnFire(CharacterBody body)
        {
            Vector3 point = body.footPosition;

            // A new fire is skipped while the player's previous fire still exists and is closer
            // than 3 m; comparing squared lengths (9) avoids a square root. Once that fire is
            // gone, the next one can spawn anywhere.
            if (lastFires.TryGetValue(body, out var lastFire) && lastFire.Fire != null)
            {
                float sqrDistance = (lastFire.Position - point).sqrMagnitude;
                if (sqrDistance < FireSpacing * FireSpacing) return;
            }

            GameObject fire = UnityEngine.Object.Instantiate(FireEffects.FirePool.WaitForCompletion(), point, Quaternion.identity);

            if (fire.TryGetComponent(out TeamFilter teamFilter)) teamFilter.teamIndex = TeamIndex.Monster;
            if (fire.TryGetComponent(out RoR2.Projectile.ProjectileController controller)) controller.cannotBeDeleted = true;

            CharacterBody? survivor = BodyCatalog.FindBodyPrefab("CommandoBody")?.GetComponent<CharacterBody>();
            if (fire.TryGetComponent(out RoR2.Projectile.ProjectileDamage damage) && survivor != null)
            {
                // Damage follows a survivor's level scaling at the run's ambient level, halved.
                // For example, base 12 and per-level 2.4 at level 3 give (12 + 2.4 × 2) × 0.5 =
                // 8.4. If the prefab is not found, the fire keeps its prefab damage.
                damage.damage = (survivor.baseDamage + survivor.levelDamage * (Run.instance.ambientLevel - 1f)) * FireDamage;
                damage.crit = false;
            }

            NetworkServer.Spawn(fire);

            lastFires[body] = (point, fire);

            fires.Add((fire, Time.fixedTime + FireDuration));
        }

        /// <summary>
        /// With all false, only entries whose fire has expired or was already destroyed are
        /// removed. With all true, every fire is destroyed and the per-player spacing memory is
        /// cleared as well.
        /// </summary>
        private void PutOutFires(bool all)
        {
            fires.RemoveAll(entry =>
            {
                if (!all && entry.Fire != null && Time.fixedTime < entry.DestroyTime) return false;

                if (entry.Fire != null) UnityEngine.Object.Destroy(entry.Fire);

                return true;
            });

            if (all) lastFires.Clear();
        }

        private void Burn(CharacterBody body)
        {
            // The burning buff lasts 0.5 s and is renewed on every 0.25 s tick while the player
            // stays grounded.
            body.AddTimedBuff(RoR2Content.Buffs.OnFire, GraceTime);
            // Each tick takes 0.2 × 0.25 = 5% of the player's full combined health, about 20% per
            // second; proc coefficient 0 keeps it from triggering item effects.
            body.healthComponent.TakeDamage(new DamageInfo
            {
                damage = body.healthComponent.fullCombinedHealth * Mathf.Max(0, DamagePerSecond) * UpdateInterval,
                position = body.footPosition,
                damageType = Helper.HazardDamageType,
                procCoefficient = 0,
                damageColorIndex = DamageColorIndex.Item
            });
        }

        public override void Prepare()
        {
        }

        public override void Start(List<AbstractEvent> activeOtherEvents)
        {
            groundedTimes.Clear();

            foreach (CharacterBody player in Helper.GetLivingPlayerBodies())
            {
                GiveFeathers(player);
            }
        }

        public override void Stop()
        {
            groundedTimes.Clear();
            PutOutFires(true);
            EventLoot.Clear(this);
        }
    }
}
