/*
 * When Helper.TryGetArena reports an arena, places free Halcyon beacons between 30% and 80% of the
 * arena radius from its center. Each purchase raises a counter, and when the counter reaches the
 * number of beacons placed, a gold Titan is spawned as an ally on the player team with the
 * enemies' item inventories copied onto it. The beacons list, the lit counter and the titan
 * reference are shared by Start, OnBeaconLit, SpawnTitan and Stop. Start resets them, and Stop
 * destroys everything the event created.
 */
using BepInEx.Configuration;
using RoR2;
using RoR2.Artifacts;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.Events;
using RoR2.Navigation;

#pragma warning disable CS1591, CS0067
namespace RandomEvents
{
    public class EventHalcyonBeacons : AbstractEvent
    {
        /// <summary>
        /// Only the beacons actually placed, which can be fewer than BeaconCount. OnBeaconLit
        /// compares against this count, not the constant.
        /// </summary>
        private readonly List<GameObject> beacons = new List<GameObject>();
        private const int BeaconCount = 4;
        private AsyncOperationHandle<GameObject> BeaconPrefab;
        /// <summary>
        /// Counts purchase events.
        /// </summary>
        private int lit;
        /// <summary>
        /// Set in the spawn callback. It blocks a second spawn and lets Stop destroy the ally.
        /// </summary>
        private CharacterMaster titan;

        public override bool LoadCondition()
        {
            return true;
        }

        public override EventTags ExcludedTags
        {
            get
            {
                return EventTags.PlayerVersusPlayer;
            }
        }

        /// <summary>
        /// Needs an arena, and the beacon prefab must be spawnable on clients. WaitForCompletion
        /// stalls until the load started in Preload finishes.
        /// </summary>
        public override bool Condition(List<AbstractEvent> activeOtherEvents)
        {
            return
                Helper.TryGetArena(out _, out _) &&
                Helper.CanSpawnOnClients(BeaconPrefab.WaitForCompletion());
        }

        public override string GetEventConfigName()
        {
            return "HalcyonBeacons";
        }

        public override string GetAnnouncement()
        {
            return Language.GetStringFormatted("ANNOUNCE_EVENT_HALCYON_BEACONS");
        }

        public override string GetDescription()
        {
            return "Four Halcyon Beacons appear, free to activate. Once all of them are lit, an Aurelionite fights for the players until the event ends.";
        }

        public override string GetPopupDescription()
        {
            return "Light all the Halcyon Beacons and Aurelionite fights for you!";
        }

        public override string GetConditionDescription()
        {
            return "In the Simulacrum, in Void Fields, or while the teleporter charges.";
        }

        protected override void AddConfig(ConfigFile config)
        {
        }

        public override void Preload()
        {
            BeaconPrefab = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/goldshores/GoldshoresBeacon.prefab");
        }

        public override void Hook()
        {
            // Nothing to hook.
        }

        /// <summary>
        /// With four beacons placed, lighting the fourth spawns the Titan. Once titan is set,
        /// further purchases do nothing.
        /// </summary>
        private void OnBeaconLit(Interactor interactor)
        {
            lit++;
            if (lit >= beacons.Count && titan == null)
            {
                SpawnTitan();
            }
        }

        /// <summary>
        /// Gives up if the spawn card fails to load or the arena is gone. Otherwise it places the
        /// Titan near the arena center, within the arena radius.
        /// </summary>
        private void SpawnTitan()
        {
            var spawnCard = RoR2.LegacyResourcesAPI.Load<CharacterSpawnCard>("SpawnCards/CharacterSpawnCards/cscTitanGoldAlly");
            if (spawnCard == null || !Helper.TryGetArena(out Vector3 arenaPosition, out float arenaRadius))
            {
                return;
            }

            var directorPlacementRule = new DirectorPlacementRule
            {
                placementMode = DirectorPlacementRule.PlacementMode.Approximate,
                minDistance = 0f,
                maxDistance = arenaRadius,
                position = arenaPosition
            };
            // Ignores the team member limit and forces the Player team, so the Titan fights for
            // the players.
            var directorSpawnRequest = new DirectorSpawnRequest(
                spawnCard,
                directorPlacementRule,
                RoR2Application.rng
            )
            {
                ignoreTeamMemberLimit = true,
                teamIndexOverride = TeamIndex.Player,
            };
            directorSpawnRequest.onSpawnedServer = delegate (SpawnCard.SpawnResult result)
            {
                if (!result.success || result.spawnedInstance == null || !result.spawnedInstance.TryGetComponent<CharacterMaster>(out CharacterMaster master))
                {
                    return;
                }
                titan = master;
                // Copies items from whichever enemy inventories exist, so the ally carries the
                // same items the enemies get. Null inventories are skipped.
                foreach (var inventory in new[] {
                                MonsterTeamGainsItemsArtifactManager.monsterTeamInventory,
                                (Run.instance as InfiniteTowerRun)?.enemyInventory,
                                ArenaMissionController.instance?.inventory,
                                })
                {
                    if (inventory != null)
                    {
                        master.inventory.AddItemsFrom(inventory);
                    }
                }
                // Sets the same flag bit on every body the master starts later and on the body it
                // already has.
                master.onBodyStart += (CharacterBody body) =>
                {
                    body.bodyFlags |= (CharacterBody.BodyFlags)(1 << 26);
                };
                CharacterBody titanBody = master.GetBody();
                if (titanBody != null)
                {
                    titanBody.bodyFlags |= (CharacterBody.BodyFlags)(1 << 26);
                }
                ChatHelper.SendEventMessage("EVENT_HALCYON_BEACONS_AURELIONITE");
            };
            DirectorCore.instance.TrySpawnObject(directorSpawnRequest);
        }

        public override void Prepare()
        {
            // Nothing to prepare.
        }

        /// <summary>
        /// Resets state before placing beacons, so counts from an earlier run never carry over.
        /// Without an arena, no beacons are placed.
        /// </summary>
        public override void Start(List<AbstractEvent> activeOtherEvents)
        {
            beacons.Clear();
            lit = 0;
            titan = null;

            if (!Helper.TryGetArena(out Vector3 arena, out float arenaRadius))
            {
                return;
            }

            // Beacons are spread between 0.3 and 0.8 of the arena radius on the ground graph, for
            // a human-sized hull, avoiding nodes flagged NoCharacterSpawn.
            beacons.AddRange(Helper.ApproximatePlacement(
                BeaconPrefab.WaitForCompletion(),
                arena,
                arenaRadius * 0.3f,
                arenaRadius * 0.8f,
                BeaconCount,
                MapNodeGroup.GraphType.Ground,
                HullClassification.Human,
                true,
                NodeFlags.None,
                NodeFlags.NoCharacterSpawn,
                true,
                delegate (GameObject beacon)
                {
                    // Makes each beacon free and routes its purchase to OnBeaconLit.
                    PurchaseInteraction purchaseInteraction = beacon.GetComponent<PurchaseInteraction>();
                    purchaseInteraction.costType = CostTypeIndex.None;
                    purchaseInteraction.cost = 0;
                    purchaseInteraction.onPurchase.AddListener(OnBeaconLit);
                }
            ));
        }

        /// <summary>
        /// Destroys the remaining beacons, then the Titan's body and its master. Clearing titan
        /// lets the next Start begin fresh.
        /// </summary>
        public override void Stop()
        {
            foreach (GameObject beacon in beacons)
            {
                if (beacon != null)
                {
                    UnityEngine.Object.Destroy(beacon);
                }
            }
            beacons.Clear();

            if (titan != null)
            {
                CharacterBody body = titan.GetBody();
                if (body != null)
                {
                    UnityEngine.Object.Destroy(body.gameObject);
                }
                UnityEngine.Object.Destroy(titan.gameObject);
            }
            titan = null;
        }
    }
}
