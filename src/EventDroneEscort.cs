/*
 * Gives each living player a temporary drone ally for as long as the event runs. Start picks a
 * random eligible drone for each player, summons it with a copy of that player's inventory and
 * tags its master with EscortDrone. The body-start hook copies that tag onto each body the tagged
 * master spawns, and the drone death hook checks for the tag on the body. Stop destroys only the
 * drones recorded by the last Start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace RandomEvents
{

    public class EventDroneEscort : AbstractEvent
    {

        /// <summary>
        /// Masters summoned by the last Start. Entries can become null once Unity destroys the
        /// object, and Stop skips those.
        /// </summary>
        readonly List<CharacterMaster> drones = new List<CharacterMaster>();

        public override bool LoadCondition()
        {
            return true;
        }

        public override bool Condition(List<AbstractEvent> activeOtherEvents)
        {
            return GetDroneCandidates().Count > 0;
        }

        static List<DroneDef> GetDroneCandidates()
        {
            // Turret1 is always left out of the pool. Every other drone must exist, have a master
            // prefab and pass the expansion check.
            HashSet<DroneDef> excluded = new HashSet<DroneDef> { RoR2Content.DroneDefs.Turret1 };
            return DroneCatalog.allDroneDefs.Where(droneDef => droneDef != null && !excluded.Contains(droneDef) && droneDef.masterPrefab != null && droneDef.CheckRequiredExpansionEnabled(null)).ToList();
        }

        public override string GetEventConfigName()
        {
            return "DroneEscort";
        }

        public override string GetAnnouncement()
        {
            return Language.GetStringFormatted("ANNOUNCE_EVENT_DRONE_ESCORT");
        }

        public override string GetDescription()
        {
            return "Each player gets a random drone with their items.";
        }

        public override string GetPopupDescription()
        {
            return "A random drone with your items escorts you for a while.";
        }

        public override string GetConditionDescription()
        {
            return "";
        }

        protected override void AddConfig(ConfigFile config)
        {
            // No config.
        }

        public override void Preload()
        {
            // No preloading.
        }

        public override void Hook()
        {
            On.EntityStates.Drone.DeathState.OnEnter += DeathState_OnEnter;
            CharacterBody.onBodyStartGlobal += CharacterBody_onBodyStartGlobal;
        }

        void CharacterBody_onBodyStartGlobal(CharacterBody body)
        {
            // The marker is placed on the master, but the death hook looks for it on the body. So
            // each body that starts for a tagged master gets one too, and EnsureComponent avoids
            // adding a second copy.
            if (NetworkServer.active && body.master != null && body.master.GetComponent<EscortDrone>() != null)
            {
                body.gameObject.EnsureComponent<EscortDrone>();
            }
        }

        void DeathState_OnEnter(On.EntityStates.Drone.DeathState.orig_OnEnter orig, EntityStates.Drone.DeathState self)
        {
            // The original OnEnter runs first with the flag untouched, and the flag is changed
            // only for what follows.
            orig.Invoke(self);
            if (NetworkServer.active && self.characterBody != null && self.characterBody.GetComponent<EscortDrone>() != null)
            {
                self.spawnedRepairObject = true;
            }
        }

        /// <summary>
        /// Empty marker. Its presence on a master or a body is the only information it carries.
        /// </summary>
        public class EscortDrone : MonoBehaviour
        {
        }

        public override void Prepare()
        {
            // Nothing to prepare.
        }

        public override void Start(List<AbstractEvent> activeOtherEvents)
        {
            // Drones from an earlier Start that was never stopped are forgotten here, not
            // destroyed.
            drones.Clear();
            List<DroneDef> candidates = GetDroneCandidates();
            if (candidates.Count == 0)
            {
                return;
            }
            // MasterSummon copies the inventory onto the drone.
            foreach (CharacterBody body in Helper.GetLivingPlayerBodies())
            {
                // RangeInt's upper bound is exclusive, so with 3 candidates the index is 0, 1 or
                // 2.
                DroneDef droneDef = candidates[RoR2Application.rng.RangeInt(0, candidates.Count)];
                CharacterMaster master = new MasterSummon
                {
                    masterPrefab = droneDef.masterPrefab,
                    position = body.corePosition + Vector3.up * 2f,
                    rotation = body.transform.rotation,
                    summonerBodyObject = body.gameObject,
                    inventoryToCopy = body.inventory,
                    ignoreTeamMemberLimit = true,
                    useAmbientLevel = true,
                    enablePrintController = true
                }.Perform();
                // When Perform returns null, no drone is recorded for that player.
                if (master != null)
                {
                    master.gameObject.AddComponent<EscortDrone>();
                    // Equipment drones get one random entry from
                    // EventEquipmentOnly.EventEquipment, placed in the inventory's active
                    // equipment slot.
                    if (droneDef == RoR2Content.DroneDefs.EquipmentDrone)
                    {
                        EquipmentDef[] equipment = EventEquipmentOnly.EventEquipment;
                        master.inventory.SetEquipmentIndex(equipment[RoR2Application.rng.RangeInt(0, equipment.Length)].equipmentIndex, master.inventory.activeEquipmentLocation);
                    }
                    drones.Add(master);
                }
            }
        }

        public override void Stop()
        {
            foreach (CharacterMaster master in drones)
            {
                if (master != null)
                {
                    // Both the body and the master's GameObject are destroyed, so neither of them
                    // outlives the event.
                    master.DestroyBody();
                    UnityEngine.Object.Destroy(master.gameObject);
                }
            }
            drones.Clear();
        }
    }
}
