/*
 * Runs a random event that picks one experimental equipment and hands it to every living player,
 * and to any player body that spawns while the event is active. Prepare chooses Current from the
 * entries that have a definition, are available, have their expansion enabled, and can fight when
 * an equipment-only event is upcoming or active. Giving a body its gear attaches an
 * ExperimentalComponent, which may add a TemporaryEquipment and, on the server, drives the
 * equipment's per-player fixed update. A hook on PerformEquipmentAction sends uses of the current
 * equipment to its Fire method. Stop removes the components, stops each equipment and clears
 * Current.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace RandomEvents {
    // Everyone receives the same experimental class of equipment. The equipment is configured
    // with a shortened cooldown and a brand new effect that does not exist on the normal equipment.
    public class EventExperimentalEquipment : AbstractEvent {
        /// <summary>
        /// Null until Prepare or Start picks an entry, and null again after Stop. Both handlers and
        /// Give check it, so a null value turns the event's effects off.
        /// </summary>
        public ExperimentalEquipment Current { get; private set; }
        /// <summary>
        /// The pool Prepare draws from. Preload points each entry's Event back at this instance.
        /// </summary>
        private readonly List<ExperimentalEquipment> equipments = new List<ExperimentalEquipment> {
            new ExperimentalRoyalCapacitor(),
            new ExperimentalDisposableMissileLauncher(),
            new ExperimentalRadarScanner(),
            new ExperimentalSuperMassiveLeech(),
            new ExperimentalForgiveMePlease(),
            new ExperimentalCrowdfunder(),
            new ExperimentalMolotov(),
            new ExperimentalSawmerang(),
            new ExperimentalForeignFruit(),
            new ExperimentalPrimordialCube(),
            new ExperimentalPreonAccumulator(),
            new ExperimentalGnarledWoodsprite(),
            new ExperimentalGlowingMeteorite(),
        };

        public override EventTags Tags => EventTags.PicksEquipment;
        /// <summary>
        /// The excluded set also contains this event's own PicksEquipment tag.
        /// </summary>
        public override EventTags ExcludedTags => EventTags.SwapsEquipmentOnUse | EventTags.PicksEquipment;

        public override bool LoadCondition() {
            return true;
        }

        public override bool Condition(List<AbstractEvent> activeOtherEvents) {
            // Fails if Artifact of Enigma is among the enabled artifacts.
            return !RunArtifactManager.enabledArtifactsEnumerable.Any(artifact => artifact == RoR2Content.Artifacts.Enigma)
              && !Helper.IsBossFight();
        }

        protected override float DefaultWeight => 2f;

        public override string GetEventConfigName() {
            return "ExperimentalEquipment";
        }

        public override string GetAnnouncement() {
            // Falls back to the first entry while nothing is prepared, so the text always names an
            // equipment.
            return Language.GetStringFormatted("ANNOUNCE_EVENT_EXPERIMENTAL_EQUIPMENT", Language.GetString((Current ?? equipments[0]).EquipmentDef.nameToken));
        }

        public override string GetDescription() {
            return "All players get the same experimental equipment, with a shorter cooldown and a new effect:\n"
                + "- Royal Capacitor: inflates the targeted monster until it explodes, bosses too.\n"
                + "- Disposable Missile Launcher: zaps every monster nearby with chain lightning and a lightning strike.\n"
                + "- Radar Scanner: sends out a shockwave that hurts, stuns and knocks back monsters.\n"
                + "- Super Massive Leech: your hits heal you and cause hemorrhage.\n"
                + "- Forgive Me Please: the doll walks straight ahead, then explodes like a mini nuke.\n"
                + "- Crowdfunder: free to use. Each hit launches a monster into the air, and monsters knocked off the map die.\n"
                + "- Molotov (6-Pack): one bottle that flares up like a sun, blasting everything nearby and setting what it sees ablaze.\n"
                + "- Sawmerang: one blade that hunts monsters.\n"
                + "- Foreign Fruit: fully heals you and makes you much stronger and bigger for a while. Eat more to stack it.\n"
                + "- Primordial Cube: opens a rift that swallows monsters, then bursts.\n"
                + "- Preon Accumulator: fires a poison orb that bursts into void bombs, each hunting down a monster.\n"
                + "- Glowing Meteorite, only with Alloyed Collective and Hallowed Concepts: bowls a giant black Solus Mine that rolls through the monsters, hurting and knocking them away, and explodes when it comes to rest, runs out of health or after 10 seconds.\n"
                + "- Gnarled Woodsprite, only with more than one player: send it to another player, who has no cooldowns and Spinel Tonic's boost without the downside while it stays with them.";
        }

        public override string GetPopupDescription() {
            // Uses the same fallback as GetAnnouncement.
            return (Current ?? equipments[0]).PopupDescription;
        }

        public override string GetConditionDescription() {
            return "Not during a boss fight. Artifact of Enigma is inactive.";
        }

        protected override void AddConfig(ConfigFile config) {
        }

        public override void Preload() {
            foreach(var experimental in equipments) {
                // Event is set before Preload runs, so each entry can reach this event during its
                // own setup.
                experimental.Event = this;
                experimental.Preload();
            }
        }

        public override void Hook() {
            CharacterBody.onBodyStartGlobal += CharacterBody_onBodyStartGlobal;
            // Both hooks are installed once and stay in place. The guards inside each handler
            // decide per call whether the event applies.
            On.RoR2.EquipmentSlot.PerformEquipmentAction += EquipmentSlot_PerformEquipmentAction;

            foreach(var experimental in equipments) {
                experimental.Hook();
            }
        }

        private void CharacterBody_onBodyStartGlobal(CharacterBody body) {
            // Lets players who spawn or respawn mid-event get the equipment too, on the server
            // only.
            if(!ModConfig.Enabled.Value || !NetworkServer.active || !IsActive() || !body.isPlayerControlled) {
                return;
            }

            Give(body);
        }

        private void Give(CharacterBody body) {
            // Give is idempotent. A body that already has the component is skipped, so calls from
            // Start and from body start never stack two components.
            if(body.inventory == null
              || Current == null
              || body.GetComponent<ExperimentalComponent>() != null) {
                return;
            }

            var component = body.gameObject.AddComponent<ExperimentalComponent>();
            // Passes false while an equipment-only event is active. The component then tracks the
            // experimental for its fixed update but adds no temporary equipment.
            component.Setup(Current, EventEquipmentOnly.Find(RandomEvents.instance.m_activeEvents) == null);
        }

        private bool IsExperimental(EquipmentSlot slot, EquipmentDef def) {
            // Every check must pass. If any one fails, the normal equipment action runs instead.
            return ModConfig.Enabled.Value
                && NetworkServer.active
                && IsActive()
                && Current != null
                && def == Current.EquipmentDef
                && Current.ReplacesAction
                && slot.characterBody != null
                && slot.characterBody.GetComponent<ExperimentalComponent>() != null;
        }

        private bool EquipmentSlot_PerformEquipmentAction(On.RoR2.EquipmentSlot.orig_PerformEquipmentAction orig, EquipmentSlot self, EquipmentDef def) {
            // A disabled slot also takes the original path, so the experimental effect never fires
            // from it.
            if(!IsExperimental(self, def) || self.equipmentDisabled) {
                return orig(self, def);
            }

            // Fire's result is returned as the action's result in place of the original's.
            return Current.Fire(self);
        }

        public override void Prepare() {
            // Upcoming events are checked as well as active ones, because Prepare can run before
            // an equipment-only event has started.
            bool withoutSkills = EventEquipmentOnly.Find(RandomEvents.instance.m_upcomingEvents.Concat(RandomEvents.instance.m_activeEvents)) != null;
            var valid = equipments.Where(experimental => {
                return experimental.EquipmentDef != null
                    && experimental.IsAvailable
                    && (experimental.EquipmentDef.requiredExpansion == null
                    || Run.instance == null
                    || Run.instance.IsExpansionEnabled(experimental.EquipmentDef.requiredExpansion))
                    && (!withoutSkills || experimental.CanFight);
            }).ToList();

            // Picks one filtered entry at random. For example, if 2 of the 13 entries fail the
            // filter, the pick comes from the remaining 11.
            Current = valid[RoR2Application.rng.RangeInt(0, valid.Count)];
        }

        public override void Start(List<AbstractEvent> activeOtherEvents) {
            // Keeps a choice made earlier by Prepare, so it matches the name already shown in the
            // announcement and popup.
            if(Current == null) {
                Prepare();
            }

            foreach(var body in Helper.GetLivingPlayerBodies()) {
                Give(body);
            }
        }

        public override void Stop() {
            // Scans all bodies, not only living players, so dead or non-player bodies that hold
            // the component are cleared as well.
            foreach(var body in CharacterBody.instancesList) {
                if(body != null && body.TryGetComponent(out ExperimentalComponent component)) {
                    Object.Destroy(component);
                }
            }

            foreach(var experimental in equipments) {
                experimental.Stop();
            }

            // Clearing Current makes IsExperimental false and turns Give into a no-op until the
            // next Prepare.
            Current = null;
        }

        /// <summary>
        /// Marks a body as having received this event's equipment, and owns any temporary equipment
        /// added for it.
        /// </summary>
        public class ExperimentalComponent : MonoBehaviour {
            private TemporaryEquipment equipment;
            private ExperimentalEquipment experimental;

            public void Setup(ExperimentalEquipment experimentalEquipment, bool giveEquipment) {
                experimental = experimentalEquipment;

                if(!giveEquipment) {
                    return;
                }

                equipment = gameObject.AddComponent<TemporaryEquipment>();
                // The cooldown is scaled by the chosen experimental's CooldownScale.
                equipment.cooldownScale = experimental.CooldownScale;
                equipment.refillCharges = true;
                equipment.SetTemporaryEquipment(experimental.EquipmentDef.equipmentIndex);
            }

            private void FixedUpdate() {
                // FixedUpdatePlayer runs only on the server, only after Setup, and only while a
                // CharacterBody sits on the same object.
                if(NetworkServer.active && experimental != null && TryGetComponent(out CharacterBody body)) {
                    experimental.FixedUpdatePlayer(body);
                }
            }

            private void OnDisable() {
                // Destroying this component in Stop also disables it, so the temporary equipment
                // is removed along with it.
                if(equipment != null) {
                    Object.Destroy(equipment);
                }
            }
        }
    }
}
