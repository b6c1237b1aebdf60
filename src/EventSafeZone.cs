/*
 * Keeps a moving safe zone in the arena on the server while the event is active. Every fifteen
 * seconds the current ward is replaced: three seconds beforehand a second ward appears elsewhere
 * at radius zero and grows while the current one shrinks. One fixed-update handler drives three
 * countdowns. They are the move timer, a one-second tick that gives Tonic Afflictions to living
 * players outside both wards and swaps them for pearls inside, and a faster tick that takes pearls
 * from players outside. Items go through the event's temporary inventories from EventLoot, and
 * Start must reset the timers before the handler runs.
 */
using BepInEx.Configuration;
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace RandomEvents
{
    public class EventSafeZone : AbstractEvent
    {
        public override EventTags Tags => EventTags.ReliesOnGivenItems;

        /// <summary>
        /// Loads start in Preload and are resolved with WaitForCompletion at first spawn or
        /// removal, so that first use may wait for loading to finish.
        /// </summary>
        private AsyncOperationHandle<GameObject> wardPrefab;
        private AsyncOperationHandle<GameObject> disappearEffectPrefab;
        private GameObject ward;
        /// <summary>
        /// Exists only during the warning window before a move. It counts as safe ground in
        /// IsInside just like the current ward.
        /// </summary>
        private GameObject nextWard;
        private readonly ScannerMarker marker = new ScannerMarker();
        private float moveTimer;
        private float tickTimer;
        /// <summary>
        /// Counts ticks, not seconds; Tick decrements it once per TickPeriod.
        /// </summary>
        private float afflictionTimer;
        private float pearlLossTimer;

        private const float TickPeriod = 1f;
        /// <summary>
        /// At 0.15 s per pearl, a player outside with the full 10 pearls loses them all in about
        /// 1.5 s.
        /// </summary>
        private const float PearlLossPeriod = 0.15f;
        private const float Radius = 10f;
        private const float MoveInterval = 15f;
        private const float WarningTime = 3f;
        /// <summary>
        /// Caps on the counts held in this event's temporary inventory per player; items from other
        /// sources are not counted.
        /// </summary>
        private const int MaxAfflictions = 20;
        /// <summary>
        /// Measured in ticks of TickPeriod, so with a one-second tick an affliction comes every
        /// second tick.
        /// </summary>
        private const float AfflictionInterval = 2f;
        private const int MaxPearls = 10;

        public override bool LoadCondition() { return true; }

        public override bool Condition(List<AbstractEvent> activeOtherEvents)
        {
            // Excludes waves whose index plus one is a multiple of 50, for example indexes 49 and
            // 99.
            if (Run.instance is InfiniteTowerRun tower && (tower.waveIndex + 1) % 50 == 0)
            {
                return false;
            }
            // The ward prefab is a DLC1 asset, so the expansion must be loaded and enabled for
            // this run, and an arena is needed to place wards.
            return DLC1Content.DLC1 != null
                && Run.instance != null
                && Run.instance.IsExpansionEnabled(DLC1Content.DLC1)
                && Helper.TryGetArena(out _, out _);
        }

        public override string GetEventConfigName() { return "SafeZone"; }

        public override string GetAnnouncement()
        {
            return Language.GetStringFormatted("ANNOUNCE_EVENT_SAFE_ZONE");
        }

        public override string GetDescription()
        {
            return "A small safe zone moves around. Outside it, players get Tonic Afflictions every 2 seconds. Inside it, they lose them and get Irradiant Pearls instead.";
        }

        public override string GetPopupDescription()
        {
            return "Stay in the moving safe zone to grow stronger!";
        }

        public override string GetConditionDescription()
        {
            return "Survivors of the Void is enabled. In the Simulacrum but not a super boss wave, in Void Fields, or while the teleporter charges.";
        }

        protected override void AddConfig(ConfigFile config)
        {
        }

        public override void Preload()
        {
            // Only starts the asynchronous loads; nothing waits for them here.
            wardPrefab = Addressables.LoadAssetAsync<GameObject>("RoR2/DLC1/VoidRaidCrab/VoidRaidSafeWard.prefab");
            disappearEffectPrefab = Addressables.LoadAssetAsync<GameObject>("RoR2/DLC1/VoidRaidCrab/VoidRaidSafeWardDisappearEffect.prefab");
            ScannerMarker.Preload();
        }

        public override void Hook()
        {
            RoR2Application.onFixedUpdate += RoR2Application_onFixedUpdate;
        }

        private void RoR2Application_onFixedUpdate()
        {
            // Runs only on the server. Clients see the wards through NetworkServer.Spawn and the
            // networked radius property.
            if (!ModConfig.Enabled.Value || !NetworkServer.active || !IsActive()) return;

            // With no arena, everything is torn down. When an arena returns, ward is null, so a
            // fresh ward spawns on the next frame.
            if (!Helper.TryGetArena(out Vector3 center, out float arenaRadius))
            {
                RemoveWard(ref ward);
                RemoveWard(ref nextWard);
                this.marker.Hide();
                EventLoot.Clear(this);
                return;
            }

            float radius = Mathf.Max(1f, Radius);
            float interval = Mathf.Max(1f, MoveInterval);
            // With the current constants this gives radius 10, interval 15 and warning min(3,
            // 14.5) = 3 seconds.
            float warningTime = Mathf.Clamp(WarningTime, 0f, interval - 0.5f);

            this.moveTimer -= Time.fixedDeltaTime;

            // Runs on the first frame after Start or after a teardown. If no position is found,
            // ward stays null and the spawn is retried on the next frame.
            if (ward == null)
            {
                this.moveTimer = interval;
                Vector3? position = FindPosition(center, arenaRadius, radius);
                ward = position != null ? SpawnWard(position.Value, radius) : null;
                if (position != null) this.marker.Show(position.Value);
            }
            else if (this.moveTimer <= 0f)
            {
                // Promotes nextWard even when its spawn failed. A null ward then makes the next
                // frame spawn a fresh one through the first branch.
                this.moveTimer = interval;
                RemoveWard(ref ward);
                ward = nextWard;
                nextWard = null;
                // The exact flag forces the full 10 m, because the last growth steps may have been
                // skipped by the 0.2 m tolerance.
                SetRadius(ward, radius, exact: true);
            }
            else if (this.moveTimer <= warningTime)
            {
                // Spawned once per window, retried each frame while placement keeps failing.
                if (nextWard == null)
                {
                    Vector3? position = FindPosition(center, arenaRadius, radius);
                    nextWard = position != null ? SpawnWard(position.Value, 0f) : null;
                    if (position != null) this.marker.Show(position.Value);
                }
                // Fraction falls from 1 to 0 as the timer runs from 3 to 0. At 1.5 s left both
                // wards are 5 m. The 0.01 floor avoids dividing by zero when warningTime is 0.
                float fraction = Mathf.Clamp01(this.moveTimer / Mathf.Max(0.01f, warningTime));
                SetRadius(nextWard, radius * (1f - fraction), exact: false); // grows
                SetRadius(ward, radius * fraction, exact: false); // shrinks
            }

            this.marker.Update();

            this.tickTimer -= Time.fixedDeltaTime;
            if (this.tickTimer <= 0f)
            {
                this.tickTimer = TickPeriod;
                Tick();
            }

            // Independent of the one-second tick, so pearls drain faster than they are gained.
            this.pearlLossTimer -= Time.fixedDeltaTime;
            if (this.pearlLossTimer <= 0f)
            {
                this.pearlLossTimer = PearlLossPeriod;
                LosePearls();
            }
        }

        private Vector3? FindPosition(Vector3 center, float arenaRadius, float radius)
        {
            // Keeps the ward's whole radius inside the arena horizontally; an arena of radius 60
            // allows centers up to 50 m out.
            float distance = Mathf.Max(0f, arenaRadius - radius);
            Vector3? position = null;
            // Makes up to 10 attempts and keeps the last one in range. It stops early at
            // the first position at least one radius away horizontally from the current ward. If
            // no attempt succeeds, it falls back to the floor below the center, which may also be
            // null.
            for (int i = 0; i < 10; i++)
            {
                Vector3? candidate = Helper.FindGroundPositionNear(center, 0f, distance);
                if (candidate == null || HorizontalDistance(candidate.Value, center) > distance) continue;
                position = candidate;
                if (ward == null || HorizontalDistance(candidate.Value, ward.transform.position) >= radius) break;
            }
            return position ?? Helper.RaycastToFloor(center);
        }

        /// <summary>
        /// The radius is set before NetworkServer.Spawn so the ward is sent with it. Returns null
        /// if the prefab failed to load, which callers treat as no ward.
        /// </summary>
        private GameObject SpawnWard(Vector3 position, float radius)
        {
            GameObject prefab = wardPrefab.WaitForCompletion();
            if (prefab == null) return null;
            GameObject instance = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
            if (instance.TryGetComponent(out VerticalTubeZone tube)) tube.Networkradius = radius;
            NetworkServer.Spawn(instance);
            return instance;
        }

        /// <summary>
        /// Without exact, changes of 0.2 m or less are skipped. For example, a current radius of
        /// 5.0 is left alone for a target of 5.1 but set for 5.3.
        /// </summary>
        private static void SetRadius(GameObject instance, float radius, bool exact = false)
        {
            if (instance != null
                && instance.TryGetComponent(out VerticalTubeZone tube)
                && (exact ? tube.radius != radius : Mathf.Abs(tube.radius - radius) > 0.2f))
            {
                tube.Networkradius = radius;
            }
        }

        /// <summary>
        /// Spawns the disappear effect, transmitted, at the ward's position before destroying it.
        /// The reference is always nulled, so callers can pass either ward unconditionally.
        /// </summary>
        private void RemoveWard(ref GameObject instance)
        {
            if (instance != null)
            {
                GameObject effect = disappearEffectPrefab.WaitForCompletion();
                if (effect != null)
                {
                    EffectManager.SpawnEffect(effect, new EffectData { origin = instance.transform.position }, true);
                }
                UnityEngine.Object.Destroy(instance);
            }
            instance = null;
        }

        /// <summary>
        /// During the warning window, standing in the growing new ward already counts as safe.
        /// </summary>
        private bool IsInside(CharacterBody body)
        {
            return IsInside(ward, body) || IsInside(nextWard, body);
        }

        private static bool IsInside(GameObject instance, CharacterBody body)
        {
            return instance != null
                && instance.TryGetComponent(out IZone zone)
                && zone.IsInBounds(body.footPosition);
        }

        /// <summary>
        /// Ignores height and compares only x and z.
        /// </summary>
        private static float HorizontalDistance(Vector3 a, Vector3 b)
        {
            return Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z));
        }

        private void Tick()
        {
            // Nothing is given or taken while no ward exists, for example while placement keeps
            // failing.
            if (ward == null) return;
            ItemIndex affliction = RoR2Content.Items.TonicAffliction.itemIndex;
            ItemIndex pearl = RoR2Content.Items.ShinyPearl.itemIndex;

            // Starting from 0 after Start, the first tick gives afflictions and sets the timer to
            // 2 then 1. The next tick skips and reaches 0, and the third gives again: one
            // affliction tick in two.
            bool giveAffliction = this.afflictionTimer <= 0f;
            if (giveAffliction) this.afflictionTimer += Mathf.Max(1f, AfflictionInterval);
            this.afflictionTimer--;

            foreach (CharacterBody body in Helper.GetLivingPlayerBodies())
            {
                if (body.inventory == null) continue;
                TemporaryInventory inventory = EventLoot.GetInventory(this, body);
                if (IsInside(body))
                {
                    // Inside either ward, all of this event's afflictions are removed at once and
                    // one pearl is added per tick up to the cap.
                    inventory.RemoveTemporaryItem(affliction, inventory.temporaryItems.GetValueOrDefault(affliction));
                    if (inventory.temporaryItems.GetValueOrDefault(pearl) < MaxPearls) inventory.GiveTemporaryItem(pearl, 1);
                }
                else if (giveAffliction && inventory.temporaryItems.GetValueOrDefault(affliction) < MaxAfflictions)
                {
                    inventory.GiveTemporaryItem(affliction, 1);
                }
            }
        }

        /// <summary>
        /// Takes one pearl per call from every living player outside both wards, using the same
        /// temporary inventory that Tick fills.
        /// </summary>
        private void LosePearls()
        {
            if (ward == null) return;
            ItemIndex pearl = RoR2Content.Items.ShinyPearl.itemIndex;
            foreach (CharacterBody body in Helper.GetLivingPlayerBodies())
            {
                if (body.inventory != null && !IsInside(body))
                {
                    EventLoot.GetInventory(this, body).RemoveTemporaryItem(pearl, 1);
                }
            }
        }

        public override void Prepare() { }

        public override void Start(List<AbstractEvent> activeOtherEvents)
        {
            // Forces the first frame to place a ward. Starting afflictionTimer at 0 makes the
            // first tick, one second in, give afflictions.
            this.moveTimer = 0f;
            this.tickTimer = TickPeriod;
            this.afflictionTimer = 0f;
            this.pearlLossTimer = PearlLossPeriod;
        }

        public override void Stop()
        {
            // Same teardown as a missing arena: both wards are removed with the effect, the marker
            // is hidden, and EventLoot.Clear is called for this event.
            RemoveWard(ref ward);
            RemoveWard(ref nextWard);
            this.marker.Hide();
            EventLoot.Clear(this);
        }
    }
}
