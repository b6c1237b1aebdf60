using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using static On.RoR2.CombatDirector.DirectorMoneyWave;

namespace RandomEvents
{
    // Every monster is given a Vengeful Spirit (DLC4), and fewer monsters spawn to make up for it.
    public class EventVengefulSpirits : AbstractEvent
    {
        // The share of monsters that still spawn.
        const float SpawnRate = 0.75f;

        public override EventTags Tags => EventTags.OnlyAffectsMonsters;

        public override bool LoadCondition() => true;

        public override bool Condition(List<AbstractEvent> activeOtherEvents)
        {
            if (Helper.IsBossFight()) return false;

            // The spirit needs its DLC.
            return DLC4Content.DLC4 != null && Run.instance != null && Run.instance.IsExpansionEnabled(DLC4Content.DLC4);
        }

        public override string GetEventConfigName() => "VengefulSpirits";

        public override string GetAnnouncement() => Language.GetStringFormatted("ANNOUNCE_EVENT_VENGEFUL_SPIRITS");

        public override string GetDescription() => "All monsters get a Vengeful Spirit, but a quarter fewer spawn.";

        public override string GetPopupDescription() => "All monsters get a Vengeful Spirit, but fewer spawn.";

        public override string GetConditionDescription() => "Hallowed Concepts is enabled. Not during a boss fight.";

        protected override void AddConfig(ConfigFile config)
        {

        }


        public override void Preload()
        {

        }

        public override void Hook()
        {
            CharacterBody.onBodyStartGlobal += CharacterBody_onBodyStartGlobal;
            // Fewer monsters spawn.
            Update += DirectorMoneyWave_Update;
        }

        private float DirectorMoneyWave_Update(orig_Update orig, CombatDirector.DirectorMoneyWave self, float deltaTime, float difficultyCoefficient)
        {
            var credits = orig(self, deltaTime, difficultyCoefficient);
            if (!NetworkServer.active || !IsActive()) return credits;

            // With 0.75 the director earns three quarters of its credits.
            return credits * Mathf.Max(0, SpawnRate);
        }

        private void CharacterBody_onBodyStartGlobal(CharacterBody body)
        {
            // Items are only given on the server.
            if (NetworkServer.active && IsActive()) GiveSpirit(body);
        }

        private void GiveSpirit(CharacterBody body)
        {
            var master = body != null ? body.master : null;

            // A master can have more than one body, so the spirit is given once per master instead.
            if (master == null || master.inventory == null || spirited.Contains(master) || body.teamComponent.teamIndex == TeamIndex.Player || body.teamComponent.teamIndex == TeamIndex.Neutral || body.bodyIndex == BodyCatalog.FindBodyIndex("VengefulSpiritFollowerBody")) return;

            // Minions, deployables and swarm members are left alone.
            if (master.minionOwnership.ownerMaster != null || master.GetComponent<Deployable>() != null || master.GetComponent<EventSwarmQueen.SwarmMember>() != null) return;

            // Bodies that spawn alongside other monsters get none.
            if (HelperBodies.Contains(BodyCatalog.GetBodyName(body.bodyIndex))) return;

            // Wisp souls get none.
            if (GlobalEventManager.CommonAssets.wispSoulMasterPrefabMasterComponent != null && master.masterIndex == GlobalEventManager.CommonAssets.wispSoulMasterPrefabMasterComponent.masterIndex) return;

            // One that already has a spirit keeps that one.
            if (master.inventory.GetItemCountEffective(DLC4Content.Items.VengefulSpirit) > 0 || master.inventory.GetItemCountEffective(DLC4Content.Items.VengefulSpiritRageMode) > 0) return;

            // Given permanently and taken back when the event stops.
            master.inventory.GiveItemPermanent(DLC4Content.Items.VengefulSpirit, 1);
            // Recorded so Stop takes back only the spirits this event gave.
            spirited.Add(master);
        }
        readonly List<CharacterMaster> spirited = new List<CharacterMaster>();
        // The Simulacrum wave whose credits Start cut, so Stop can give them back.
        InfiniteTowerWaveController scaledWave;

        // The bodies that are spawned along with another monster.
        private static readonly HashSet<string> HelperBodies = new HashSet<string>
        {
            "AffixEarthHealerBody", // Mending elites' healing orb.
            "UrchinTurretBody", // Malachite elites' urchins.
            "VoidInfestorBody" // Void Infestors.
        };

        public override void Prepare()
        {

        }

        public override void Start(List<AbstractEvent> activeOtherEvents)
        {
            // Masters from an earlier run of this event are forgotten, so Stop never touches them.
            spirited.Clear();

            // In a Simulacrum the wave's credits are cut by the same amount.
            if (Run.instance is InfiniteTowerRun && (Run.instance as InfiniteTowerRun).waveController != null)
            {
                // Start runs this cut once, on the wave that is already running.
                var factor = Mathf.Max(0, SpawnRate);
                (Run.instance as InfiniteTowerRun).waveController.totalWaveCredits *= factor;
                (Run.instance as InfiniteTowerRun).waveController.creditsPerSecond *= factor;
                scaledWave = (Run.instance as InfiniteTowerRun).waveController;
            }

            // Bodies alive before the event started get no start hook, so they are given spirits
            // here.
            foreach (var body in CharacterBody.readOnlyInstancesList) GiveSpirit(body);
        }

        public override void Stop()
        {
            // Exactly one item is taken from each master, matching the one that was given.
            foreach (var master in spirited)
            {
                // Masters destroyed since then are skipped.
                if (master == null || master.inventory == null) continue;

                var inventory = master.inventory;

                // Takes back the spirit this event gave, or the enraged one it turned into.
                if (inventory.GetItemCountPermanent(DLC4Content.Items.VengefulSpirit) > 0) inventory.RemoveItemPermanent(DLC4Content.Items.VengefulSpirit, 1);
                else if (inventory.GetItemCountPermanent(DLC4Content.Items.VengefulSpiritRageMode) > 0) inventory.RemoveItemPermanent(DLC4Content.Items.VengefulSpiritRageMode, 1);
            }
            spirited.Clear();
            Helper.RestoreWaveCredits(ref scaledWave, SpawnRate);
        }
    }
}
