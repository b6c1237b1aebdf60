/*
 * Haunts each living player on a per-player timer. Each haunt places a random opened chest or
 * barrel 10 to 25 units away, then summons a Poltergeist monster above it, targeted at that player
 * and holding the object as its seated passenger. The fixed-update scheduler decides when haunts
 * happen: it uses a slow interval normally and a fast one inside two waves spaced evenly over the
 * configured event duration. Spawned objects carry a HauntedObject marker, so the throw-end and
 * death hooks destroy only this event's objects. A 30-second timer removes any object left over,
 * and Stop destroys those still in the spawned list.
 */
using BepInEx.Configuration;
using EntityStates;
using HG;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Projectile;
using RoR2.Navigation;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace RandomEvents
{
    // Opened chests and barrels appear around each player, each carried by a Poltergeist that throws
    // it at the player. Killing the Poltergeist removes the object.
    public class EventPoltergeist : AbstractEvent
    {
        /// <summary>
        /// This is an empty marker component. Both hooks test for it before destroying a passenger,
        /// which leaves objects carried by other Poltergeists alone.
        /// </summary>
        public class HauntedObject : MonoBehaviour
        {
        }

        /// <summary>
        /// The scheduler checks players only once per 0.1 s of fixed time, so haunt times
        /// effectively land on that grid.
        /// </summary>
        private const float UpdateInterval = 0.1f;
        private const float MinDistance = 10.0f;
        private const float MaxDistance = 25.0f;
        private const float ObjectLifetime = 30.0f;
        private const float MinInterval = 6.0f;
        private const float MaxInterval = 12.0f;
        // Two waves, spread over the event, with more frequent haunts.
        private const int Waves = 2;
        private const float WaveDuration = 8.0f;
        private const float WaveMinInterval = 0.1f;
        private const float WaveMaxInterval = 0.6f;
        // Openable interactables, which includes opened chests and barrels. Some have several
        // variants rather than one prefab.
        private static readonly string[] Interactables =
        {
            "RoR2/Base/Chest1/Chest1.prefab", // Small chest
            "RoR2/Base/Chest2/Chest2.prefab", // Large chest
            "RoR2/Base/Barrel1/Barrel1.prefab", // Barrel
            "RoR2/Base/EquipmentBarrel/EquipmentBarrel.prefab", // Equipment barrel
            "RoR2/Base/LunarChest/LunarChest.prefab", // Lunar pod
            "RoR2/Base/CategoryChest/CategoryChestDamage.prefab", // Damage chest
            "RoR2/Base/CategoryChest/CategoryChestHealing.prefab", // Healing chest
            "RoR2/Base/CategoryChest/CategoryChestUtility.prefab", // Utility chest
        };

        /// <summary>
        /// This holds the fixed time captured in Start; wave windows are measured from it.
        /// </summary>
        private float startTime;

        public override bool LoadCondition()
        {
            return true;
        }

        public override bool Condition(List<AbstractEvent> activeOtherEvents)
        {
            return DLC4Content.DLC4 != null && Run.instance != null && Run.instance.IsExpansionEnabled(DLC4Content.DLC4);
        }

        public override string GetEventConfigName()
        {
            return "Poltergeist";
        }

        public override string GetAnnouncement()
        {
            return Language.GetStringFormatted("ANNOUNCE_EVENT_POLTERGEIST");
        }

        public override string GetDescription()
        {
            return "Opened chests and barrels keep appearing around each player. They are haunted and get thrown at the player. They come every 6 to 12 seconds, and every 0.1 to 0.6 seconds during two waves. They vanish as they land, or right away when their Poltergeist is killed.";
        }

        public override string GetPopupDescription()
        {
            return "Haunted chests and barrels fly at you!";
        }

        public override string GetConditionDescription()
        {
            return "Hallowed Concepts is enabled.";
        }

        protected override void AddConfig(ConfigFile config)
        {
        }

        private readonly List<AsyncOperationHandle<GameObject>> interactablePrefabs = new List<AsyncOperationHandle<GameObject>>();
        private AsyncOperationHandle<GameObject> PoltergeistMaster;
        /// <summary>
        /// Holds the next haunt time for each player body. A body missing from this map gets a
        /// short first delay instead of an immediate haunt.
        /// </summary>
        private readonly Dictionary<CharacterBody, float> nextHaunts = new Dictionary<CharacterBody, float>();
        /// <summary>
        /// Holds the objects placed by Haunt, so Stop can destroy any still present. Destroyed
        /// entries are pruned on each update.
        /// </summary>
        private readonly List<GameObject> spawned = new List<GameObject>();
        private float updateTimer;

        public override void Preload()
        {
            foreach (string interactable in Interactables)
            {
                interactablePrefabs.Add(Addressables.LoadAssetAsync<GameObject>(interactable));
            }
            PoltergeistMaster = Addressables.LoadAssetAsync<GameObject>("RoR2/DLC4/HexHaunting/PoltergeistMaster.prefab");
        }

        public override void Hook()
        {
            RoR2Application.onFixedUpdate += RoR2Application_onFixedUpdate;
            On.RoR2.Projectile.ThrownObjectProjectileController.EjectPassengerToFinalPosition += ThrownObjectProjectileController_EjectPassengerToFinalPosition;
            On.EntityStates.Poltergeist.DeathState.OnEnter += PoltergeistDeathState_OnEnter;
        }

        // When a Poltergeist is killed, it ejects its haunted object, which is removed.
        private void PoltergeistDeathState_OnEnter(On.EntityStates.Poltergeist.DeathState.orig_OnEnter orig, EntityStates.Poltergeist.DeathState self)
        {
            // This acts only on the server, only when the Poltergeist's master records a killer
            // body, and only if its seat holds a passenger. The passenger is ejected before being
            // destroyed, so the seat no longer refers to it.
            if (NetworkServer.active && self.characterBody != null && self.characterBody.master != null && self.characterBody.master.GetKillerBodyIndex() != BodyIndex.None && self.gameObject.TryGetComponent(out VehicleSeat seat) && seat.hasPassenger)
            {
                GameObject passenger = seat.passengerBodyObject;
                if (passenger.GetComponent<HauntedObject>() != null)
                {
                    seat.EjectPassenger();
                    UnityEngine.Object.Destroy(passenger);
                }
            }

            orig(self);
        }

        // A haunted object ejected when its throw ends is destroyed.
        private void ThrownObjectProjectileController_EjectPassengerToFinalPosition(On.RoR2.Projectile.ThrownObjectProjectileController.orig_EjectPassengerToFinalPosition orig, ThrownObjectProjectileController self)
        {
            // The passenger is read before orig runs, and that same object is the one checked and
            // destroyed afterwards.
            GameObject passenger = self.passenger;

            orig(self);

            if (NetworkServer.active && passenger != null && passenger.GetComponent<HauntedObject>() != null)
            {
                UnityEngine.Object.Destroy(passenger);
            }
        }

        private float NextInterval(float now)
        {
            bool wave = IsInWave(now);
            // Inside a wave the interval is drawn from 0.1 to 0.6 s, otherwise from 6 to 12 s. The
            // Max calls keep min at least 0.1 and max at least min.
            float min = Mathf.Max(WaveMinInterval, wave ? WaveMinInterval : MinInterval);
            float max = Mathf.Max(min, wave ? WaveMaxInterval : MaxInterval);
            return RoR2Application.rng.RangeFloat(min, max);
        }

        // True while the event is inside one of its waves.
        private bool IsInWave(float now)
        {
            int waves = Mathf.Max(0, Waves);
            float duration = Mathf.Max(1.0f, ModConfig.EventDuration.Value);
            float elapsed = now - startTime;
            for (int wave = 0; wave < waves; wave++)
            {
                // Wave centers split the duration evenly. With a 60 s duration the centers fall at
                // 15 s and 45 s elapsed, and each window spans 4 s on either side, so 11–19 s and
                // 41–49 s count as waves. The duration is clamped to at least 1 s.
                float center = duration * (wave + 0.5f) / waves;
                if (Mathf.Abs(elapsed - center) <= WaveDuration * 0.5f)
                {
                    return true;
                }
            }
            return false;
        }

        // The time of the next haunt: after the normal interval, or earlier at the first half-second
        // step where a wave begins.
        private float NextHaunt(float now)
        {
            float normalHaunt = now + NextInterval(now);
            // Example with a 60 s duration: at 8 s elapsed with a drawn interval of 10 s, the
            // normal haunt is at 18 s. Stepping 8.5, 9.0 and so on first lands inside a wave at 11
            // s, so 11 s is returned. When now is already inside a wave, no step can return early.
            for (float t = now + 0.5f; t < normalHaunt; t += 0.5f)
            {
                if (IsInWave(t) && !IsInWave(now))
                {
                    return t;
                }
            }
            return normalHaunt;
        }

        private void RoR2Application_onFixedUpdate()
        {
            if (!NetworkServer.active || !IsActive()) return;

            updateTimer -= Time.fixedDeltaTime;
            if (updateTimer > 0.0f) return;
            updateTimer = UpdateInterval;

            // Unity reports destroyed objects as null, so objects removed by timers or hooks drop
            // out of the list here.
            spawned.RemoveAll(obj => obj == null);

            float now = Time.fixedTime;
            foreach (CharacterBody player in Helper.GetLivingPlayerBodies())
            {
                if (!nextHaunts.TryGetValue(player, out float nextHaunt))
                {
                    // A player seen for the first time gets a first haunt 1 to 3 s later, and
                    // nothing spawns for them this tick.
                    nextHaunts[player] = now + RoR2Application.rng.RangeFloat(1.0f, 3.0f);
                    continue;
                }

                if (now < nextHaunt) continue;

                // The next time is stored before Haunt runs, so a haunt that fails to place or
                // summon still waits for the next scheduled time.
                nextHaunts[player] = NextHaunt(now);
                Haunt(player);
            }
        }

        // Places an opened chest or barrel near the player, summons a Poltergeist that targets the
        // player and seats the object in it.
        private void Haunt(CharacterBody player)
        {
            // WaitForCompletion blocks until the Preload load finishes. RangeInt's upper bound is
            // exclusive, so any loaded prefab can be picked.
            GameObject prefab = interactablePrefabs[RoR2Application.rng.RangeInt(0, interactablePrefabs.Count)].WaitForCompletion();
            GameObject masterPrefab = PoltergeistMaster.WaitForCompletion();
            if (prefab == null || masterPrefab == null || !Helper.CanSpawnOnClients(prefab) || !Helper.CanSpawnOnClients(masterPrefab)) return;

            // One instance is placed on ground nodes 10 to 25 units from the player's feet.
            // SetUsed is handed to the placement helper to mark the interactable opened.
            List<GameObject> placements = Helper.ApproximatePlacement(prefab, player.footPosition, MinDistance, MaxDistance, 1, MapNodeGroup.GraphType.Ground, HullClassification.Human, false, NodeFlags.None, NodeFlags.NoCharacterSpawn, true,
                SetUsed);
            if (placements.Count == 0) return;

            GameObject prefabInstance = placements[0];
            // The object is recorded first, so Stop can remove it even if the summon below fails.
            // Its timer destroys it after 30 s if no hook does so first.
            spawned.Add(prefabInstance);
            prefabInstance.AddComponent<HauntedObject>();
            prefabInstance.AddComponent<DestroyOnTimer>().duration = ObjectLifetime;

            if (prefabInstance.TryGetComponent(out EntityStateMachine stateMachine))
            {
                // Objects that have a state machine are switched to the barrel's Opened state.
                stateMachine.SetNextState(new EntityStates.Barrel.Opened());
            }

            // The Poltergeist is summoned 2 units above the object, on the monster team, ignoring
            // the team member limit and at the ambient level.
            CharacterMaster master = new MasterSummon
            {
                masterPrefab = masterPrefab,
                position = prefabInstance.transform.position + Vector3.up * 2.0f,
                rotation = Quaternion.identity,
                teamIndexOverride = TeamIndex.Monster,
                ignoreTeamMemberLimit = true,
                useAmbientLevel = true
            }.Perform();
            if (master == null) return;

            if (master.TryGetComponent(out BaseAI baseAI))
            {
                baseAI.SetCustomTargetGameObject(player.gameObject);
            }

            GameObject body = master.GetBodyObject();
            // If the body has no seat, the object stays where it was placed until its timer or
            // Stop removes it.
            if (body != null && body.TryGetComponent(out VehicleSeat seat))
            {
                seat.AssignPassenger(prefabInstance);
            }
        }

        /// <summary>
        /// Marks whichever of the purchase, chest and barrel components the object has as
        /// unavailable or opened, so the spawned copy shows as already used.
        /// </summary>
        private static void SetUsed(GameObject interactable)
        {
            if (interactable.TryGetComponent(out PurchaseInteraction purchaseInteraction))
            {
                purchaseInteraction.available = false;
            }

            if (interactable.TryGetComponent(out ChestBehavior chestBehavior))
            {
                chestBehavior.isChestOpened = true;
            }

            if (interactable.TryGetComponent(out BarrelInteraction barrelInteraction))
            {
                barrelInteraction.opened = true;
            }
        }

        public override void Prepare()
        {
        }

        public override void Start(List<AbstractEvent> activeOtherEvents)
        {
            nextHaunts.Clear();
            spawned.Clear();
            updateTimer = 0.0f;
            // Resetting startTime restarts the wave timing from this moment.
            startTime = Time.fixedTime;
        }

        public override void Stop()
        {
            foreach (GameObject obj in spawned)
            {
                if (obj != null) UnityEngine.Object.Destroy(obj);
            }
            spawned.Clear();
            nextHaunts.Clear();
        }
    }
}
