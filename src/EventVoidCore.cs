using System.Collections.Generic;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace RandomEvents
{
    // Void fog grows from the middle of the zone the players must hold, so only its outer ring
    // stays safe. The fog is a networked zone whose radius the server sets, so clients see it grow.
    public class EventVoidCore : AbstractEvent
    {
        // How often the fog hurts and marks those inside it.
        const float TickPeriod = 0.5f;

        // How long the fog takes to reach its maximum radius.
        const float GrowDuration = 30f;

        // The share of the zone's size the fog reaches, as its radius.
        const float MaxRadiusShare = 0.5f;


        // The health lost per second in the fog, before anything else.
        const float HealthFractionPerSecond = 0.1f;

        // How much each second already spent in the fog adds to the drain.
        const float RampPerSecond = 0.1f;


        // The zone whose radius is synced to clients.
        AsyncOperationHandle<GameObject> zonePrefab;

        GameObject zone;
        SphereZone sphere;
        float age;
        float tickTimer;

        // How long each body has been standing in the fog.
        readonly Dictionary<CharacterBody, float> exposure = new Dictionary<CharacterBody, float>();

        public override bool LoadCondition() => true;

        public override bool Condition(List<AbstractEvent> activeOtherEvents)
        {
            // Only whether the arena exists matters here; its position and size are ignored.
            return Helper.TryGetArena(out _, out _);
        }

        public override string GetEventConfigName() => "VoidCore";

        public override string GetAnnouncement() => Language.GetStringFormatted("ANNOUNCE_EVENT_VOID_CORE");

        public override string GetDescription() => "Void fog fills the middle half of the zone the players hold, so only its outer ring is safe.";

        public override string GetPopupDescription() => "Void fog is spreading from the center. Stay in the outer ring!";

        public override string GetConditionDescription() => "In the Simulacrum, in Void Fields, or while the teleporter charges.";

        protected override void AddConfig(ConfigFile config)
        {

        }

        public override void Preload()
        {
            zonePrefab = Addressables.LoadAssetAsync<GameObject>("RoR2/DLC4/DreadFogSafeZone.prefab");
        }

        public override void Hook()
        {
            RoR2Application.onFixedUpdate += RoR2Application_onFixedUpdate;
        }

        private void RoR2Application_onFixedUpdate()
        {
            if (!ModConfig.Enabled.Value || !NetworkServer.active || !IsActive()) return;

            Vector3 center;
            float zoneSize;

            // Without one there is no zone to reach across, so the fog simply goes away.
            if (!Helper.TryGetArena(out center, out zoneSize))
            {
                // The return comes before age is advanced, so the fog keeps its size while there
                // is no arena.
                RemoveZone();
                return;
            }

            // Grown from nothing, so the fog is a surprise rather than a fence there from the start.
            age += Time.fixedDeltaTime;
            // Max(0.1) avoids dividing by zero. For example, after 15 s of 30 with a zone size of
            // 60, the radius is 0.5 × 0.5 × 60 = 15.
            float radius = Mathf.Clamp01(age / Mathf.Max(0.1f, GrowDuration)) * Mathf.Max(0, MaxRadiusShare) * zoneSize;

            UpdateZone(center, radius);

            tickTimer -= Time.fixedDeltaTime;
            // Damage comes every 0.5 s, while the fog's size follows every physics step.
            if (tickTimer <= 0)
            {
                tickTimer = TickPeriod;
                DamageInFog(center, radius);
            }
        }

        // Keeps one zone alive, resizing it rather than making a new one, and recreating it only
        // when the players' zone moves.
        private void UpdateZone(Vector3 center, float radius)
        {
            // A zone more than 1 m from the new center is replaced instead of moved.
            if (zone != null && Vector3.Distance(zone.transform.position, center) > 1f) RemoveZone();

            if (zone == null)
            {
                var prefab = zonePrefab.WaitForCompletion();
                // With no prefab there is no zone; creating it is tried again on the next update.
                if (prefab == null) return;

                zone = UnityEngine.Object.Instantiate(prefab, center, Quaternion.identity);
                sphere = zone.GetComponent<SphereZone>();
                // The radius is set before Spawn so clients get the right size from the start.
                if (sphere != null) sphere.Networkradius = radius;

                NetworkServer.Spawn(zone);
            }

            // Small changes are left alone, so syncing the radius does not pile up.
            if (sphere != null && Mathf.Abs(sphere.radius - radius) > 0.2f) sphere.Networkradius = radius;
        }

        private void RemoveZone()
        {
            if (zone != null) UnityEngine.Object.Destroy(zone);
            zone = null;
            sphere = null;
        }

        // Drains and marks every living player inside the fog, more the longer they stay; drones
        // take half.
        private void DamageInFog(Vector3 center, float radius)
        {
            var inside = new HashSet<CharacterBody>();

            foreach (var player in TeamComponent.GetTeamMembers(TeamIndex.Player))
            {
                var body = player != null ? player.body : null;
                if (body == null || body.healthComponent == null || !body.healthComponent.alive) continue;
                // Squared distances are compared, so no square root is needed.
                if ((body.corePosition - center).sqrMagnitude > radius * radius) continue;

                inside.Add(body);

                float standingFor;
                // The first tick inside counts as zero, and each later tick adds 0.5 s.
                exposure[body] = exposure.TryGetValue(body, out standingFor) ? standingFor + TickPeriod : 0;

                // For example, with 200 combined health: 0.1 × 1 × 0.5 × 200 = 10 on entering, and
                // 0.1 × 1.5 × 0.5 × 200 = 15 after 5 s inside.
                var damage = Mathf.Max(0, HealthFractionPerSecond) * (1 + exposure[body] * Mathf.Max(0, RampPerSecond)) * TickPeriod * body.healthComponent.fullCombinedHealth;
                if (body.IsDrone) damage *= 0.5f;

                body.healthComponent.TakeDamage(new DamageInfo
                {
                    damage = damage,
                    position = body.corePosition,
                    damageType = Helper.HazardDamageType,
                    damageColorIndex = DamageColorIndex.Void
                });

                // 0.6 s is just longer than the 0.5 s tick, so the mark stays on while a body is
                // inside and fades soon after it leaves.
                body.AddTimedBuff(RoR2Content.Buffs.VoidFogMild, 0.6f);
            }

            // Anyone who left the fog starts again from zero next time.
            foreach (var body in new List<CharacterBody>(exposure.Keys))
            {
                // The keys were copied to a list first, since the dictionary cannot be changed
                // while it is walked.
                if (!inside.Contains(body)) exposure.Remove(body);
            }
        }

        public override void Prepare()
        {

        }

        public override void Start(List<AbstractEvent> activeOtherEvents)
        {
            age = 0;
            // Starting at a full period gives players half a second before the first hit.
            tickTimer = TickPeriod;
            exposure.Clear();
        }

        public override void Stop()
        {
            // The networked zone is destroyed here, so no fog outlasts the event.
            RemoveZone();
            exposure.Clear();
        }
    }
}
