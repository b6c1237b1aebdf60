/*
 * While active, drops batches of random items on the ground around living players on a fixed
 * timer, and lets monsters take them. Start snapshots the eligible items and zeroes the spawn
 * timer, so the first batch drops on the next server fixed update. The fixed-update handler then
 * runs the monster check every quarter second and a spawn every two seconds. Drops, monster grabs
 * and pickup ages all go through EventLoot, which Stop clears for this event. In an
 * InfiniteTowerRun that has a safe ward, items land inside the ward's safe zone instead of near a
 * player.
 */
using BepInEx.Configuration;
using RoR2;
using RoR2.Navigation;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RandomEvents
{
    public class EventItemRush : AbstractEvent
    {
        /// <summary>
        /// Positions of drops from the last RecentDropTime seconds, checked together with
        /// EventLoot's live pickups when spacing new drops.
        /// </summary>
        private readonly List<(Vector3 position, float time)> recentDrops = [];
        private List<ItemIndex> items = [];

        private const float SpawnInterval = 2f;
        private const int ItemsPerSpawn = 3;
        private const float MonsterGrabRadius = 5f;
        private const float StealTime = 10f;
        private const float StealRange = 30f;
        private const float MonsterCheckInterval = 0.25f;
        private float monsterCheckTimer = 0f;
        private const float ItemSpacing = 4f;
        private const int PositionAttempts = 5;
        private const float RecentDropTime = 5f;
        private float spawnTimer;

        public override bool LoadCondition() => true;
        public override bool Condition(List<AbstractEvent> activeOtherEvents) => GetItems().Count > 0;

        /// <summary>
        /// Keeps safe items whose tier has no tier def, uses the default pickup rules, or is
        /// AssignedAtRuntime or FoodTier.
        /// </summary>
        private static List<ItemIndex> GetItems() => SafeItems.Get().Where(item => {
            ItemTier tier = ItemCatalog.GetItemDef(item).tier;
            ItemTierDef itemTierDef = ItemTierCatalog.GetItemTierDef(tier);
            return itemTierDef == null || itemTierDef.pickupRules == ItemTierDef.PickupRules.Default || tier == ItemTier.AssignedAtRuntime || tier == ItemTier.FoodTier;
        }).ToList();

        public override string GetEventConfigName() => "ItemRush";
        public override string GetAnnouncement() => Language.GetStringFormatted("ANNOUNCE_EVENT_ITEM_RUSH");
        public override string GetDescription() => "Items appear around the players. Monsters nearby take them too, so grab them first.";
        public override string GetPopupDescription() => "Items appear around you. Grab them before the monsters do!";
        public override string GetConditionDescription() => "At least one item is not in the setting Unsafe Items.";

        protected override void AddConfig(ConfigFile config)
        {
        }

        public override void Preload() { }

        public override void Hook()
        {
            RoR2Application.onFixedUpdate += RoR2Application_onFixedUpdate;
        }

        private void RoR2Application_onFixedUpdate()
        {
            // An empty item list makes the handler do nothing, as it does before Start and after
            // Stop.
            if (!NetworkServer.active || !IsActive() || items.Count == 0) return;

            monsterCheckTimer -= Time.fixedDeltaTime;
            if (monsterCheckTimer <= 0f)
            {
                monsterCheckTimer = MonsterCheckInterval;
                LetMonstersTakeItems();
            }

            spawnTimer -= Time.fixedDeltaTime;
            if (spawnTimer > 0f) return;
            // The 0.1 second floor keeps the timer from resetting to zero or less, which would
            // spawn on every fixed update.
            spawnTimer = Mathf.Max(0.1f, SpawnInterval);

            List<CharacterBody> players = Helper.GetLivingPlayerBodies();
            if (players.Count == 0) return;

            // Drops older than five seconds no longer count toward spacing.
            recentDrops.RemoveAll(drop => Time.fixedTime - drop.time > RecentDropTime);
            List<Vector3> spawnedPositions = EventLoot.GetPickups(this).Select(entry => entry.pickup.transform.position)
                .Concat(recentDrops.Select(drop => drop.position)).ToList();
            for (int i = 0; i < ItemsPerSpawn; i++)
            {
                Vector3? position = null;
                // Up to five tries per item, each around a randomly chosen living player; a
                // candidate within ItemSpacing (squared comparison against 16) of any pickup or
                // recent drop is rejected.
                for (int attempt = 0; attempt < PositionAttempts && !position.HasValue; attempt++)
                {
                    Vector3? candidate = FindItemPosition(players[RoR2Application.rng.RangeInt(0, players.Count)]);
                    if (!candidate.HasValue || !spawnedPositions.All(other => (other - candidate.Value).sqrMagnitude >= ItemSpacing * ItemSpacing)) continue;
                    position = candidate;
                }

                // If every try fails, that item is skipped, so a batch can hold fewer than three
                // items.
                if (!position.HasValue) continue;
                // Recording the position here keeps the later items of the same batch spaced from
                // this one.
                spawnedPositions.Add(position.Value);
                recentDrops.Add((position.Value, Time.fixedTime));

                ItemIndex item = items[RoR2Application.rng.RangeInt(0, items.Count)];
                // Spawns two units above the chosen ground point with an upward launch.
                EventLoot.Drop(this, PickupCatalog.FindPickupIndex(item), position.Value + Vector3.up * 2f, Vector3.up * 10f, true);
            }
        }

        private void LetMonstersTakeItems()
        {
            List<(GenericPickupController pickup, float age)> pickups = EventLoot.GetPickups(this);
            if (pickups.Count == 0) return;

            List<CharacterBody> monsters = CharacterBody.readOnlyInstancesList.Where(body =>
                body != null &&
                body.healthComponent.alive &&
                !Helper.IsPlayersSide(body) &&
                body.teamComponent.teamIndex != TeamIndex.Neutral).ToList();
            if (monsters.Count == 0) return;

            foreach ((var pickup, var age) in pickups)
            {
                Vector3 position = pickup.transform.position;
                CharacterBody closestMonster = monsters.OrderBy(body => (body.corePosition - position).sqrMagnitude).First();
                float distance = (closestMonster.corePosition - position).magnitude;
                // A monster takes a pickup when it is within 5 units, or when the pickup is at
                // least 10 seconds old and the monster is within 30. For example, a 12-second-old
                // pickup with the closest monster 20 units away is taken, but at 8 seconds it
                // stays.
                bool stealTime = age >= StealTime && distance <= StealRange;
                if (distance > MonsterGrabRadius && !stealTime) continue;
                EventLoot.GiveToMonster(pickup, closestMonster);
            }
        }

        private static Vector3? FindItemPosition(CharacterBody player)
        {
            // Outside an InfiniteTowerRun, or without a safe ward, the item goes on ground 10 to
            // 40 units from the player's feet.
            if (Run.instance is not InfiniteTowerRun infiniteTowerRun || !infiniteTowerRun.safeWardController)
            {
                return Helper.FindGroundPositionNear(player.footPosition, min: 10f, max: 40f);
            }

            InfiniteTowerSafeWardController safeWardController = infiniteTowerRun.safeWardController;
            // Keeps drops within 90% of the holdout zone's current radius, at least 1; a radius of
            // 20 gives 18.
            float spawnRadius = Mathf.Max(1f, safeWardController.holdoutZoneController.currentRadius * 0.9f);
            for (int i = 0; i < PositionAttempts; i++)
            {
                Vector3? candidate = Helper.FindGroundPositionNear(safeWardController.transform.position, min: 0f, max: spawnRadius);
                if (candidate.HasValue && safeWardController.safeZone.IsInBounds(candidate.Value))
                {
                    return candidate;
                }
            }

            // Null when no candidate lay inside the safe zone; the caller counts this as a failed
            // try.
            return null;
        }

        public override void Prepare()
        {
        }

        public override void Start(List<AbstractEvent> activeOtherEvents)
        {
            items = GetItems();
            spawnTimer = 0f;
        }

        public override void Stop()
        {
            EventLoot.Clear(this);
            items = [];
        }
    }
}
