/*
 * Gives each player three Hexes of Ossification and a number of Topaz Brooches scaled to their
 * full combined health, as temporary items tracked through EventLoot for this event. Start hands
 * them to the players alive when the event begins, and the body-start hook covers player bodies
 * that start while it is active. GiveItems skips a body whose event inventory already holds Hexes,
 * so a body reached by both paths gets one set. Stop clears the event's loot.
 */
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using System.Collections.Generic;

namespace RandomEvents
{
    public class EventOssification : AbstractEvent
    {
        private const int HexCount = 3;
        private const float HealthPerBrooch = 15.0f;

        public override EventTags Tags => EventTags.ChangesMonsterHealth | EventTags.ReliesOnGivenItems;
        public override EventTags ExcludedTags => EventTags.ChangesMonsterHealth;

        public override bool LoadCondition()
        {
            return true;
        }

        public override bool Condition(List<AbstractEvent> activeOtherEvents)
        {
            // The event is offered only when the DLC4 expansion def exists, a run exists, and that
            // run has the expansion enabled. The null checks come first, so IsExpansionEnabled is
            // never called on a missing run.
            return DLC4Content.DLC4 != null && Run.instance != null && Run.instance.IsExpansionEnabled(DLC4Content.DLC4);
        }

        public override string GetEventConfigName()
        {
            return "Ossification";
        }

        public override string GetAnnouncement()
        {
            return Language.GetStringFormatted("ANNOUNCE_EVENT_OSSIFICATION");
        }

        public override string GetDescription()
        {
            return "All players get 3 Hexes of Ossification, so their kills give nearby monsters barrier, but also enough Topaz Brooches to fill their own barrier.";
        }

        public override string GetPopupDescription()
        {
            return "Kills give barrier to you and nearby monsters alike.";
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
            // This fires for every body that starts anywhere. Items are given only on the server
            // and only while the event is active, and GiveItems itself filters out bodies that are
            // not player-controlled.
            if (NetworkServer.active && IsActive())
            {
                GiveItems(body);
            }
        }

        private void GiveItems(CharacterBody body)
        {
            if (body == null || !body.isPlayerControlled || body.inventory == null)
            {
                return;
            }

            TemporaryInventory inventory = EventLoot.GetInventory(this, body);

            // If Hexes are already present, this body was handled before, so both items are
            // skipped. This keeps Start and the spawn hook from stacking a second set.
            if (inventory.temporaryItems.ContainsKey(DLC4Content.Items.BarrierEnemiesOnKill.itemIndex))
            {
                return;
            }

            int hexCount = Mathf.Max(0, HexCount);
            if (hexCount > 0)
            {
                inventory.GiveTemporaryItem(DLC4Content.Items.BarrierEnemiesOnKill.itemIndex, hexCount);
                // One orb per item type flies from four units above the body's center to the body,
                // whatever the count given.
                ItemOrb.Fly(body.corePosition + Vector3.up * 4.0f, body.gameObject, DLC4Content.Items.BarrierEnemiesOnKill.itemIndex);
            }

            // The brooch count is full combined health divided by 15, then rounded. A body with
            // 110 gets 110 / 15 = 7.33, so 7 brooches; below 7.5 health the count rounds to 0 and
            // none are given. Mathf.Max keeps the divisor at least 1.
            int brooches = Mathf.RoundToInt(body.healthComponent.fullCombinedHealth / Mathf.Max(1.0f, HealthPerBrooch));
            if (brooches > 0)
            {
                inventory.GiveTemporaryItem(RoR2Content.Items.BarrierOnKill.itemIndex, brooches);
                ItemOrb.Fly(body.corePosition + Vector3.up * 4.0f, body.gameObject, RoR2Content.Items.BarrierOnKill.itemIndex);
            }
        }

        public override void Prepare()
        {
        }

        public override void Start(List<AbstractEvent> activeOtherEvents)
        {
            foreach (CharacterBody playerBody in Helper.GetLivingPlayerBodies())
            {
                GiveItems(playerBody);
            }
        }

        public override void Stop()
        {
            // This drops everything EventLoot recorded for this event across all players.
            EventLoot.Clear(this);
        }
    }
}
