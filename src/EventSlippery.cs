/*
 * Gives every non-neutral character body three temporary stacks of the expansion's SlipperyGround
 * item while the event runs, and only when that expansion is enabled for the current run. Start
 * covers bodies that already exist. The onBodyStartGlobal handler, registered in Hook, covers
 * bodies that spawn later, but only on the server, with the mod enabled and the event active. Each
 * body's items go into a temporary inventory that EventLoot keys by this event, and Stop passes
 * this event to EventLoot.Clear. Player-controlled bodies also get an item orb as a visual cue.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using static RandomEvents.Log;

namespace RandomEvents
{
    public class EventSlippery : AbstractEvent
    {
        /// <summary>
        /// Stack count handed to each body; the description text also states 3, so both must change
        /// together.
        /// </summary>
        const int Hexes = 3;
        
        public override EventTags Tags => EventTags.ReliesOnGivenItems;

        public override bool LoadCondition()
        {
            return true;
        }

        public override bool Condition(List<AbstractEvent> activeOtherEvents)
        {
            // DLC4Content.DLC4 and Run.instance are null-checked first so IsExpansionEnabled is
            // never called on a missing run or expansion.
            return DLC4Content.DLC4 != null && Run.instance != null && Run.instance.IsExpansionEnabled(DLC4Content.DLC4);
        }

        public override string GetEventConfigName()
        {
            return "Slippery";
        }

        public override string GetAnnouncement()
        {
            return Language.GetStringFormatted(
                "ANNOUNCE_EVENT_SLIPPERY"
            );
        }

        public override string GetDescription()
        {
            return "All players and monsters get 3 Hexes of Acceleration, so all ground becomes slippery.";
        }

        public override string GetPopupDescription()
        {
            return "Everything is slippery, for you and the monsters!";
        }

        public override string GetConditionDescription()
        {
            return "Hallowed Concepts is enabled.";
        }

        protected override void AddConfig(ConfigFile config)
        {
        }

        public override void Preload()
        {
        }

        public override void Hook()
        {
            CharacterBody.onBodyStartGlobal += CharacterBody_onBodyStartGlobal;
        }

        private void CharacterBody_onBodyStartGlobal(CharacterBody body)
        {
            // Hook stays registered for the whole game, so this gate confines grants to the server
            // while the event is active.
            if (ModConfig.Enabled.Value && NetworkServer.active && IsActive())
            {
                GiveHexes(body);
            }
        }

        private void GiveHexes(CharacterBody body)
        {
            // Neutral-team bodies and bodies without an inventory get nothing.
            if (body != null && body.inventory != null && body.teamComponent.teamIndex != TeamIndex.Neutral)
            {
                // EventLoot supplies the temporary inventory tied to this event and body, which is
                // what lets Stop hand cleanup to EventLoot.Clear.
                TemporaryInventory inventory = EventLoot.GetInventory(this, body);
                inventory.GiveTemporaryItem(DLC4Content.Items.SlipperyGround.itemIndex, Hexes);
                if (body.isPlayerControlled)
                {
                    // The orb starts 5 units above the body's core and flies to it, showing the
                    // player what was received.
                    ItemOrb.Fly(
                        body.corePosition + Vector3.up * 5f,
                        body.gameObject,
                        DLC4Content.Items.SlipperyGround.itemIndex
                    );
                }
            }
        }

        public override void Prepare()
        {
        }

        public override void Start(List<AbstractEvent> activeOtherEvents)
        {
            // Bodies already alive at Start never fire onBodyStartGlobal, so they are handled
            // here.
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                GiveHexes(body);
            }
        }

        public override void Stop()
        {
            EventLoot.Clear(this);
        }
    }
}
