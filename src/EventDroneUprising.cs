/*
 * Replaces the director's monster pool with drones while the event runs, and weakens those drones
 * in combat. Start builds one spawn card per eligible drone master, costed by tier, and hands the
 * set to MonsterPool. Building a card also records the body's cost in droneCosts, and the hooks
 * use that record to recognise drones. When such a body starts outside the player team, it is
 * slowed, buffed and tagged with HostileDrone; the damage hook then scales up the damage it takes
 * and meters the damage it deals. Stop restores the pool and destroys the tagged non-player drones
 * still alive.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using EntityStates.Drone;
using RoR2;
using RoR2.ExpansionManagement;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.Networking;

namespace RandomEvents
{

    public class EventDroneUprising : AbstractEvent
    {
        // Hostile drones deal this fraction of the damage a same-cost monster does.
        const float DamageMultiplier = 0.5f;
        /// <summary>
        /// Length of the damage burst a drone can store. LimitDamage never uses less than 0.1
        /// seconds.
        /// </summary>
        const float BurstSeconds = 1f;

        /// <summary>
        /// Passed to Slowdown.Apply together with MoveSpeedMultiplier each time a hostile drone
        /// body starts.
        /// </summary>
        const float FireRateMultiplier = 0.5f;
        const float MoveSpeedMultiplier = 0.5f;
        /// <summary>
        /// Health itself is not scaled. Incoming damage is divided by this value, so 0.25 makes a
        /// 100-damage hit count as 400.
        /// </summary>
        const float HealthMultiplier = 0.25f;

        // The same-cost reference monster.
        const float TemplarDamagePerSecondCoefficient = 6.5f;
        /// <summary>
        /// Together with the coefficient above, these give a level 1 reference monster 6.5 × 16 =
        /// 104 damage per second at a cost of 125.
        /// </summary>
        const float TemplarBaseDamage = 16f;
        const float TemplarLevelDamage = 3.2f;
        const float TemplarCost = 125f;

        /// <summary>
        /// Candidates whose master's body prefab has this name are dropped.
        /// </summary>
        const string FreezeDroneBody = "CopycatDroneBody";

        // Bodies with this flag use the ground node graph.
        const int GroundGraphBodyFlag = 1 << 25;

        public override EventTags Tags => EventTags.OnlyAffectsMonsters | EventTags.ChangesMonsterSpawns;
        public override EventTags ExcludedTags => EventTags.ChangesMonsterSpawns | EventTags.SpawnsExtraMonsters;

        /// <summary>
        /// Spawn cards cached by master prefab. Once a card is built, it keeps the cost it was
        /// built with.
        /// </summary>
        readonly Dictionary<GameObject, CharacterSpawnCard> spawnCards = new Dictionary<GameObject, CharacterSpawnCard>();

        /// <summary>
        /// Cost of each body that has a spawn card. A body index missing from here is not treated
        /// as a hostile drone, and its hits are not limited.
        /// </summary>
        readonly Dictionary<BodyIndex, int> droneCosts = new Dictionary<BodyIndex, int>();

        /// <summary>
        /// On a master, it means the master has been armed once. On a body, it turns on the damage
        /// rules and holds that drone's damage budget.
        /// </summary>
        public class HostileDrone : MonoBehaviour
        {
            /// <summary>
            /// Stored damage, refilled at the drone's per-second rate. A crit draws on it at the
            /// crit multiplier.
            /// </summary>
            public float budget;
            /// <summary>
            /// Time.fixedTime of the last limited hit. A negative value means no hit yet, so the
            /// first hit starts with a full budget.
            /// </summary>
            public float lastSpent = -1f;
        }

        public override bool LoadCondition()
        {
            return true;
        }

        public override bool Condition(List<AbstractEvent> activeOtherEvents)
        {
            return !Helper.IsBossFight() && GetDroneCandidates().Count > 0;
        }

        // Summoned drone bodies added to the candidates through their masters.
        static readonly string[] SummonedBodies =
        {
            "BackupDroneBody",
            "DroneCommanderBody",
            "DTGunnerDroneBody",
            "DTHaulerDroneBody",
            "EngiTurretBody",
            "EngiWalkerTurretBody"
        };

        static List<(GameObject masterPrefab, int cost)> GetDroneCandidates()
        {
            // Turret and beetle drone types, plus the junk and cleanup drones, are left out. Tier
            // 3 drones cost 120, tier 2 drones 40 and all others 15.
            List<(GameObject masterPrefab, int cost)> candidates = DroneCatalog.allDroneDefs.Where(droneDef => droneDef != null && droneDef.masterPrefab != null && droneDef.CheckRequiredExpansionEnabled(null) && droneDef.droneType != DroneType.Turret && droneDef.droneType != DroneType.Beetle && droneDef != DLC3Content.DroneDefs.JunkDrone && droneDef != DLC3Content.DroneDefs.CleanupDrone).Select(droneDef => (droneDef.masterPrefab, droneDef.tier == ItemTier.Tier3 ? 120 : droneDef.tier == ItemTier.Tier2 ? 40 : 15)).ToList();
            foreach (string bodyName in SummonedBodies)
            {
                BodyIndex bodyIndex = BodyCatalog.FindBodyIndex(bodyName);
                // A body name that isn't in the catalog, or has no AI master, gives a null prefab
                // and is skipped.
                MasterCatalog.MasterIndex masterIndex = bodyIndex != BodyIndex.None ? MasterCatalog.FindAiMasterIndexForBody(bodyIndex) : MasterCatalog.MasterIndex.none;
                GameObject masterPrefab = masterIndex != MasterCatalog.MasterIndex.none ? MasterCatalog.GetMasterPrefab(masterIndex) : null;
                if (masterPrefab != null && IsExpansionEnabled(masterPrefab) && IsExpansionEnabled(BodyCatalog.GetBodyPrefab(bodyIndex)))
                {
                    candidates.Add((masterPrefab, 40));
                }
            }
            // GroupBy keeps the first entry for each master prefab. A master found both in the
            // drone catalog and through SummonedBodies therefore keeps its catalog cost, not 40.
            return candidates.Where(candidate => candidate.masterPrefab.GetComponent<CharacterMaster>()?.bodyPrefab?.name != FreezeDroneBody).GroupBy(candidate => candidate.masterPrefab).Select(group => group.First()).ToList();
        }

        static bool IsExpansionEnabled(GameObject prefab)
        {
            ExpansionRequirementComponent component = prefab != null ? prefab.GetComponent<ExpansionRequirementComponent>() : null;
            // Prefabs without a requirement pass. Prefabs with one pass only while a run exists
            // and has that expansion enabled.
            return component == null || component.requiredExpansion == null || (Run.instance != null && Run.instance.IsExpansionEnabled(component.requiredExpansion));
        }

        CharacterSpawnCard GetSpawnCard(GameObject masterPrefab, int cost)
        {
            if (spawnCards.TryGetValue(masterPrefab, out CharacterSpawnCard card))
            {
                return card;
            }
            CharacterMaster master = masterPrefab.GetComponent<CharacterMaster>();
            CharacterBody body = master != null && master.bodyPrefab != null ? master.bodyPrefab.GetComponent<CharacterBody>() : null;
            // A master whose body prefab lacks a CharacterBody gets no card and is not cached, so
            // it is checked again on every Start.
            if (body == null)
            {
                return null;
            }
            card = ScriptableObject.CreateInstance<CharacterSpawnCard>();
            card.name = "cscHostile" + masterPrefab.name;
            card.prefab = masterPrefab;
            // Characters must be sent to the clients.
            card.sendOverNetwork = true;
            card.hullSize = body.hullClassification;
            // Bodies with the ground flag or a character motor walk; the rest fly.
            card.nodeGraphType = ((int)body.bodyFlags & GroundGraphBodyFlag) != 0 || body.GetComponent<CharacterMotor>() != null ? MapNodeGroup.GraphType.Ground : MapNodeGroup.GraphType.Air;
            card.forbiddenFlags = NodeFlags.NoCharacterSpawn;
            card.directorCreditCost = cost;
            spawnCards[masterPrefab] = card;
            // Recording the cost here is what lets the body-start and damage hooks recognise this
            // body.
            droneCosts[body.bodyIndex] = cost;
            return card;
        }

        void HealthComponent_TakeDamage(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo damageInfo)
        {
            // Hostile drones take damage as if they had HealthMultiplier of their health.
            if (NetworkServer.active && IsActive() && damageInfo != null && self.GetComponent<HostileDrone>() != null)
            {
                // This applies to every hit on a hostile drone, whatever its source, and happens
                // before the attacker limit below.
                damageInfo.damage /= Mathf.Clamp(HealthMultiplier, 0.01f, 1f);
            }
            // Limit the hostile drones' damage to other teams.
            CharacterBody attacker = damageInfo != null && damageInfo.attacker != null ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            // Only hits against another team are metered. Damage between members of the same team
            // passes unchanged.
            if (NetworkServer.active && attacker != null && attacker.TryGetComponent(out HostileDrone drone) && self.body != null && self.body.teamComponent.teamIndex != attacker.teamComponent.teamIndex)
            {
                LimitDamage(drone, attacker, damageInfo);
            }
            orig.Invoke(self, damageInfo);
        }

        // A token bucket: refills at the cost's damage per second, caps at BurstSeconds
        // of it, and a hit keeps only what is left.
        void LimitDamage(HostileDrone drone, CharacterBody body, DamageInfo damageInfo)
        {
            // Attackers without a recorded cost keep their full damage.
            if (!droneCosts.TryGetValue(body.bodyIndex, out int cost))
            {
                return;
            }
            float damagePerSecond = GetDamagePerSecond(body, cost);
            float capacity = damagePerSecond * Mathf.Max(BurstSeconds, 0.1f);
            float now = Time.fixedTime;
            // Example: with cost 40, level 1 and no damage bonus, the rate is 16.64 per second and
            // the cap is 16.64. The first hit starts from the cap, and a hit 0.1 s after the
            // budget was emptied finds 1.664.
            drone.budget = drone.lastSpent < 0f ? capacity : Mathf.Min(capacity, drone.budget + damagePerSecond * (now - drone.lastSpent));
            drone.lastSpent = now;
            // Crits spend the budget at the crit multiplier.
            float critMultiplier = damageInfo.crit ? Mathf.Max(1f, body.critMultiplier) : 1f;
            // Each hit is also capped at DamageMultiplier of its own damage. A 20-damage hit on a
            // full budget of 16.64 deals 10 and leaves 6.64. A crit with multiplier 2 then deals
            // at most 3.32 and empties the budget.
            float damage = Mathf.Clamp(drone.budget / critMultiplier, 0f, damageInfo.damage * Mathf.Max(0f, DamageMultiplier));
            drone.budget -= damage * critMultiplier;
            damageInfo.damage = damage;
        }

        // Damage per second of a same-cost monster, scaled by the drone's own damage
        // bonuses and by DamageMultiplier.
        float GetDamagePerSecond(CharacterBody drone, int cost)
        {
            float levelsAboveFirst = Mathf.Max(0f, drone.level - 1f);
            float monsterDamage = TemplarBaseDamage + TemplarLevelDamage * levelsAboveFirst;
            float droneDamage = drone.baseDamage + drone.levelDamage * levelsAboveFirst;
            // Ratio of the drone's current damage to its base-plus-level damage, so bonuses that
            // raise drone damage by 50% raise the rate by 50%. When the computed base is zero, the
            // factor is 1.
            float droneFactor = droneDamage > 0f ? drone.damage / droneDamage : 1f;
            // Example: cost 40, level 1, factor 1 gives 6.5 × 16 × 40 / 125 × 0.5 = 16.64 per
            // second.
            return TemplarDamagePerSecondCoefficient * monsterDamage * droneFactor * cost / TemplarCost * Mathf.Max(0f, DamageMultiplier);
        }

        void CharacterBody_onBodyStartGlobal(CharacterBody body)
        {
            // Only drone bodies outside the player team; new ones only while the event is active.
            if (!NetworkServer.active || body.master == null || body.teamComponent.teamIndex == TeamIndex.Player || !droneCosts.ContainsKey(body.bodyIndex))
            {
                return;
            }
            bool wasHostile = body.master.GetComponent<HostileDrone>() != null;
            // A body whose master is already tagged is armed even after the event ends. A new
            // master is armed only while the event is active.
            if (!wasHostile && !IsActive())
            {
                return;
            }
            // The tag, slowdown and buffs live on the body, so they are reapplied to each body the
            // master spawns.
            body.gameObject.EnsureComponent<HostileDrone>();
            Slowdown.Apply(body, FireRateMultiplier, MoveSpeedMultiplier);
            body.AddBuff(RoR2Content.Buffs.FullCrit);
            body.AddBuff(DLC3Content.Buffs.ShieldTankDamage);
            // Arm each drone master only once.
            if (wasHostile)
            {
                return;
            }
            // This master tag is what makes later bodies of the same master count as hostile.
            body.master.gameObject.AddComponent<HostileDrone>();
            // Equipment drones without equipment get a random one.
            if (body.bodyIndex == BodyCatalog.FindBodyIndex("EquipmentDroneBody") && body.inventory.currentEquipmentIndex == EquipmentIndex.None)
            {
                EquipmentDef[] equipment = EventEquipmentOnly.EventEquipment;
                body.inventory.SetEquipmentIndex(equipment[RoR2Application.rng.RangeInt(0, equipment.Length)].equipmentIndex, body.inventory.activeEquipmentLocation);
            }
        }

        void CharacterBody_RecalculateStats(On.RoR2.CharacterBody.orig_RecalculateStats orig, CharacterBody self)
        {
            orig.Invoke(self);
            // Take back the crit chance of the FullCrit buff.
            if (self.HasBuff(RoR2Content.Buffs.FullCrit) && self.GetComponent<HostileDrone>() != null)
            {
                // Takes 100 off the crit chance, floored at zero, so 105 becomes 5 and 30 becomes
                // 0.
                self.crit = Mathf.Max(0f, self.crit - 100f);
            }
        }

        void DeathState_OnImpactServer(On.EntityStates.Drone.DeathState.orig_OnImpactServer orig, DeathState self, Vector3 contactPoint)
        {
            // Dead hostile drones skip the impact handling.
            if (self.characterBody != null && self.characterBody.GetComponent<HostileDrone>() != null)
            {
                return;
            }
            orig.Invoke(self, contactPoint);
        }

        public override void Preload() { }

        public override void Hook()
        {
            CharacterBody.onBodyStartGlobal += CharacterBody_onBodyStartGlobal;
            On.EntityStates.Drone.DeathState.OnImpactServer += DeathState_OnImpactServer;
            On.RoR2.HealthComponent.TakeDamage += HealthComponent_TakeDamage;
            On.RoR2.CharacterBody.RecalculateStats += CharacterBody_RecalculateStats;
        }

        public override void Prepare() { }

        // Replace the monsters with the drones, picked by the director by cost.
        public override void Start(List<AbstractEvent> activeOtherEvents)
        {
            // Every drone gets the same weight. The difference between drones comes only from each
            // card's directorCreditCost.
            WeightedSelection<DirectorCard> selection = new WeightedSelection<DirectorCard>();
            foreach ((GameObject masterPrefab, int cost) in GetDroneCandidates())
            {
                CharacterSpawnCard card = GetSpawnCard(masterPrefab, cost);
                if (card != null)
                {
                    selection.AddChoice(new DirectorCard
                    {
                        spawnCard = card,
                        selectionWeight = 1,
                        spawnDistance = DirectorCore.MonsterSpawnDistance.Standard
                    }, 1f);
                }
            }
            // Stop passes the same event to MonsterPool.Restore.
            MonsterPool.Replace(this, selection);
        }

        // Restore the monster pool and remove the hostile drones still alive.
        public override void Stop()
        {
            MonsterPool.Restore(this);
            // Iterates over a copy, so destroying bodies inside the loop cannot disturb the
            // enumeration.
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList.ToList())
            {
                // Tagged bodies on the player team are left alone.
                if (body != null && body.GetComponent<HostileDrone>() != null && body.teamComponent.teamIndex != TeamIndex.Player)
                {
                    if (body.master != null)
                    {
                        // The master is destroyed along with the body. A body with no master is
                        // destroyed on its own.
                        UnityEngine.Object.Destroy(body.master.gameObject);
                    }
                    UnityEngine.Object.Destroy(body.gameObject);
                }
            }
        }

        public override string GetEventConfigName() { return "DroneUprising"; }
        public override string GetAnnouncement() { return Language.GetStringFormatted("ANNOUNCE_EVENT_DRONE_UPRISING"); }
        public override string GetDescription() { return "Hostile drones spawn instead of monsters. They have less health, fire half as often and deal about half as much damage as monsters that cost the same."; }
        public override string GetPopupDescription() { return "The drones have turned on you!"; }
        public override string GetConditionDescription() { return "Not during a boss fight."; }

        protected override void AddConfig(ConfigFile config) { }
    }
}
