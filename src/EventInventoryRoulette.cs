/*
 * Shuffles the living players and, through an ItemSwap, has each one borrow the items of the next
 * player in that order. Each player also gets armor buff stacks recorded in a BuffTracker. Armored
 * masters are remembered, so a body that starts again during the event gets the armor back. Stop
 * returns the items, removes the tracked buffs and forgets the masters.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace RandomEvents
{
    public class EventInventoryRoulette : AbstractEvent
    {
        public override EventTags Tags { get { return EventTags.SwapsOrSharesItems; } }
        public override EventTags ExcludedTags { get { return EventTags.SwapsOrSharesItems; } }

        public override bool LoadCondition()
        {
            return true;
        }

        public override bool Condition(List<AbstractEvent> activeOtherEvents)
        {
            TeleporterInteraction teleporter = TeleporterInteraction.instance;

            // Needs two living players, no boss fight, and a teleporter that is neither starting
            // nor charging; a missing teleporter is allowed.
            return Helper.GetLivingPlayerBodies().Count >= 2
                && !Helper.IsBossFight()
                && (teleporter == null || (!teleporter.isIdleToCharging && !teleporter.isCharging));
        }

        public override string GetEventConfigName()
        {
            return "InventoryRoulette";
        }

        public override string GetAnnouncement()
        {
            return Language.GetStringFormatted("ANNOUNCE_EVENT_INVENTORY_ROULETTE");
        }

        public override string GetDescription()
        {
            return "Every player gets the items of another player and 60 armor.";
        }

        public override string GetPopupDescription()
        {
            return "You get another player's items and extra armor for a while.";
        }

        public override string GetConditionDescription()
        {
            return "At least two players are alive. Not during the teleporter event or a boss fight.";
        }

        protected override void AddConfig(ConfigFile config)
        {
        }

        const int ArmorPerBuff = 20;
        const int Armor = 60;

        readonly ItemSwap itemSwap = new ItemSwap();
        readonly BuffTracker buffs = new BuffTracker();
        readonly HashSet<CharacterMaster> armored = new HashSet<CharacterMaster>();

        public override void Preload()
        {
        }

        public override void Hook()
        {
            CharacterBody.onBodyStartGlobal += CharacterBody_onBodyStartGlobal;
        }

        public override bool SuppressesHereticTransformation => true;

        private void CharacterBody_onBodyStartGlobal(CharacterBody body)
        {
            // Bodies that start while the event runs get the armor again.
            if (NetworkServer.active && IsActive() && body.master != null && armored.Contains(body.master))
            {
                AddArmor(body);
            }
        }

        private void AddArmor(CharacterBody body)
        {
            // Stack count is Armor / ArmorPerBuff rounded: 60 / 20 gives 3 stacks of the minor
            // armor buff, added through the tracker.
            for (int buffCount = Mathf.Max(0, Mathf.RoundToInt(Armor / (float)ArmorPerBuff)), index = 0; index < buffCount; index++)
            {
                buffs.Add(body, DLC4Content.Buffs.MinorArmorBuff);
            }
        }

        public override void Prepare()
        {
        }

        public override void Start(List<AbstractEvent> activeOtherEvents)
        {
            // Ordering by a fresh random float for each body shuffles the list.
            List<CharacterBody> bodies = Helper.GetLivingPlayerBodies().OrderBy(body => RoR2Application.rng.nextNormalizedFloat).ToList();

            if (bodies.Count < 2)
            {
                return;
            }

            List<CharacterMaster> masters = bodies.Select(body => body.master).ToList();
            // Rotates by one, so lenders[i] is the next master and the last wraps to the first.
            // Example: [A, B, C] lend from [B, C, A], which matches the pairs named in the chat
            // messages below.
            List<CharacterMaster> lenders = masters.Skip(1).Concat(masters.Take(1)).ToList();
            itemSwap.Lend(masters, lenders);

            for (int i = 0; i < bodies.Count; i++)
            {
                ChatHelper.SendEventMessage("EVENT_INVENTORY_ROULETTE_LENT", ChatHelper.GetColoredPlayerName(bodies[i]), ChatHelper.GetColoredPlayerName(bodies[(i + 1) % bodies.Count]));
                // Recording the master lets a respawned body get the armor again through
                // onBodyStartGlobal.
                armored.Add(bodies[i].master);
                AddArmor(bodies[i]);
            }
        }

        public override void Stop()
        {
            itemSwap.Return();
            buffs.RemoveAll();
            armored.Clear();
        }
    }
}
