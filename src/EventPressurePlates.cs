/*
 * Places two pressure plates in the arena at Start, with the second 10 to 18 units from the first,
 * and checks them on every fixed update on the server. When each plate has a living player
 * standing on it in the same tick, both plates are destroyed. Every living player then receives 20
 * of each band as temporary items tracked through EventLoot, and a chat message names the two
 * pressers. Clearing the plate list on reward makes later checks return early, so the reward is
 * given once. Stop removes any remaining plates and clears the event's loot.
 */
using BepInEx.Configuration;
using HG;
using RoR2;
using RoR2.Navigation;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace RandomEvents
{
    // Two pressure plates appear in the arena. When players stand on both at the same time, every
    // player gets 20 Kjaro's Bands and 20 Runald's Bands.
    public class EventPressurePlates : AbstractEvent
    {
        private const int BandCount = 20;
        private const float MinPlateDistance = 10.0f;
        private const float MaxPlateDistance = 18.0f;

        public override EventTags ExcludedTags => EventTags.PlayerVersusPlayer;

        public override bool LoadCondition()
        {
            return true;
        }

        public override bool Condition(List<AbstractEvent> activeOtherEvents)
        {
            // The event needs two living players, an arena, and a plate prefab that can spawn on
            // clients. WaitForCompletion blocks until the Preload load ends.
            return Helper.GetLivingPlayerBodies().Count >= 2 && Helper.TryGetArena(out _, out _) && Helper.CanSpawnOnClients(PlatePrefab.WaitForCompletion());
        }

        public override string GetEventConfigName()
        {
            return "PressurePlates";
        }

        public override string GetAnnouncement()
        {
            return Language.GetStringFormatted("ANNOUNCE_EVENT_PRESSURE_PLATES");
        }

        public override string GetDescription()
        {
            return "Two pressure plates appear. Once players stand on both at the same time, every player gets 20 Kjaro's Bands and 20 Runald's Bands.";
        }

        public override string GetPopupDescription()
        {
            return "Stand on both pressure plates at once for Bands!";
        }

        public override string GetConditionDescription()
        {
            return "At least two players are alive. In the Simulacrum, in Void Fields, or while the teleporter charges.";
        }

        protected override void AddConfig(ConfigFile config)
        {
        }

        private AsyncOperationHandle<GameObject> PlatePrefab;
        private readonly List<GameObject> plates = new List<GameObject>();

        public override void Preload()
        {
            PlatePrefab = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/goolake/GLPressurePlate.prefab");
        }

        public override void Hook()
        {
            RoR2Application.onFixedUpdate += RoR2Application_onFixedUpdate;
        }

        private void RoR2Application_onFixedUpdate()
        {
            // A missing or destroyed plate stops all checks. So does an empty list, whether after
            // a reward or after a failed Start.
            if (!ModConfig.Enabled.Value || !NetworkServer.active || !IsActive() || plates.Count < 2 || plates.Any(plate => plate == null))
            {
                return;
            }

            List<CharacterBody> players = Helper.GetLivingPlayerBodies();
            // For each plate this takes the first living player standing on it, or null. For
            // example, [A, null] when only one plate is pressed gives no reward.
            List<CharacterBody> pressers = plates.Select(plate => players.FirstOrDefault(player => IsOn(player, plate))).ToList();
            if (pressers.All(presser => presser != null))
            {
                Reward(pressers);
            }
        }

        private static bool IsOn(CharacterBody player, GameObject plate)
        {
            // Without a PressurePlateController, the radius defaults to 1. The player's radius is
            // added, so with radius 1 and a player radius of 0.5 the feet must be within 1.5 units
            // of the plate's center.
            float radius = plate.TryGetComponent(out PressurePlateController controller) ? controller.overlapSphereRadius : 1.0f;
            return Vector3.Distance(player.footPosition, plate.transform.position) <= radius + player.radius;
        }

        private void Reward(List<CharacterBody> pressers)
        {
            // The position is read before the plates are destroyed and is used as the origin of
            // every item orb.
            Vector3 reference = plates[0].transform.position;
            foreach (GameObject plate in plates)
            {
                UnityEngine.Object.Destroy(plate);
            }
            plates.Clear();

            // All living players are rewarded, not only the two pressers.
            foreach (CharacterBody player in Helper.GetLivingPlayerBodies())
            {
                TemporaryInventory inventory = EventLoot.GetInventory(this, player);
                inventory.GiveTemporaryItem(RoR2Content.Items.FireRing.itemIndex, BandCount);
                inventory.GiveTemporaryItem(RoR2Content.Items.IceRing.itemIndex, BandCount);
                ItemOrb.Fly(reference, player.gameObject, RoR2Content.Items.FireRing.itemIndex);
                ItemOrb.Fly(reference, player.gameObject, RoR2Content.Items.IceRing.itemIndex);
            }

            // The pressers list has one entry per plate, so indices 0 and 1 always exist here.
            ChatHelper.SendEventMessage("EVENT_PRESSURE_PLATES_PRESSED", ChatHelper.GetColoredPlayerName(pressers[0]), ChatHelper.GetColoredPlayerName(pressers[1]));
        }

        public override void Prepare()
        {
        }

        public override void Start(List<AbstractEvent> activeOtherEvents)
        {
            plates.Clear();

            if (!Helper.TryGetArena(out Vector3 center, out float radius))
            {
                return;
            }

            GameObject plateObject = PlatePrefab.WaitForCompletion();

            // The first plate goes within 60% of the arena radius from the arena's center.
            GameObject first = Helper.ApproximatePlacement(plateObject, center, 0.0f, radius * 0.6f, 1, MapNodeGroup.GraphType.Ground, HullClassification.Human, true, NodeFlags.None, NodeFlags.NoCharacterSpawn, true, null).FirstOrDefault();
            if (first == null) return;

            GameObject second = Helper.ApproximatePlacement(plateObject, first.transform.position, MinPlateDistance, MaxPlateDistance, 1, MapNodeGroup.GraphType.Ground, HullClassification.Human, true, NodeFlags.None, NodeFlags.NoCharacterSpawn, true, null)
                .FirstOrDefault();
            // Without a second plate, the first is destroyed and the list stays empty, so the
            // event never checks or rewards.
            if (second == null)
            {
                UnityEngine.Object.Destroy(first);
                return;
            }

            plates.Add(first);
            plates.Add(second);
        }

        public override void Stop()
        {
            foreach (GameObject plate in plates)
            {
                if (plate != null) UnityEngine.Object.Destroy(plate);
            }
            plates.Clear();

            // This drops the bands EventLoot recorded for this event.
            EventLoot.Clear(this);
        }
    }
}
