/*
 * Turns monster hits on players into item theft while the event is active and gives the items back
 * later. On each server damage report where a non-player-team attacker damages a player-controlled
 * body, one stealable item is taken from the victim, given to the attacker as a temporary item
 * through EventLoot, and recorded as a (victim, item) pair under the attacker's master. When that
 * master dies, its pairs are removed and each item flies back to its victim. Stop returns whatever
 * is still held, without sound, and clears the event's loot inventories. Start must run first,
 * because it fills the set of stealable items and that set is empty before then.
 */
using BepInEx.Configuration;
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RandomEvents
{
    public class EventThieves : AbstractEvent
    {
        public override EventTags Tags => EventTags.OnlyAffectsMonsters;

        /// <summary>
        /// Seconds one attacker master must wait between two thefts, measured against
        /// Time.fixedTime.
        /// </summary>
        private const float StealCooldown = 0.5f;

        // Stolen items that haven't been given back yet, keyed by the thief's master.
        private readonly Dictionary<CharacterMaster, List<(CharacterMaster, ItemIndex)>> loot = new Dictionary<CharacterMaster, List<(CharacterMaster, ItemIndex)>>();
        /// <summary>
        /// Earliest Time.fixedTime at which each attacker master may steal again; an entry is
        /// written only after a successful theft.
        /// </summary>
        private readonly Dictionary<CharacterMaster, float> nextStealTimes = new Dictionary<CharacterMaster, float>();

        /// <summary>
        /// Replaced in Start by a snapshot of SafeItems.Get(), so no item can be stolen before the
        /// event has started.
        /// </summary>
        private HashSet<ItemIndex> stealableItems = new HashSet<ItemIndex>();

        public override bool LoadCondition()
        {
            return true;
        }

        public override bool Condition(List<AbstractEvent> activeOtherEvents)
        {
            return true;
        }

        public override string GetEventConfigName()
        {
            return "Thieves";
        }

        public override string GetAnnouncement()
        {
            return Language.GetStringFormatted("ANNOUNCE_EVENT_THIEVES");
        }

        public override string GetDescription()
        {
            return "Monsters that hit a player steal one of their items and use it. Kill the thief to get the items back.";
        }

        public override string GetPopupDescription()
        {
            return "Monster hits steal your items. Kill the thief to get them back!";
        }

        public override string GetConditionDescription()
        {
            return "";
        }

        protected override void AddConfig(ConfigFile config)
        {

        }

        public override void Preload()
        {

        }

        public override void Hook()
        {
            // Both handlers are subscribed once. The damage handler checks IsActive; the death
            // handler does not, and relies on Stop emptying loot.
            GlobalEventManager.onServerDamageDealt += GlobalEventManager_onServerDamageDealt;
            GlobalEventManager.onCharacterDeathGlobal += GlobalEventManager_onCharacterDeathGlobal;
        }

        private void GlobalEventManager_onServerDamageDealt(DamageReport report)
        {
            // A theft needs all of these: the server is running and the event is active, the
            // victim is player-controlled with a master, the attacker has a master, a body and an
            // inventory, the attacker's team is neither the player team nor the victim's team, and
            // the damage is positive.
            if (!ModConfig.Enabled.Value || !NetworkServer.active || !IsActive()
                || report.victimBody == null || !report.victimBody.isPlayerControlled || report.victimMaster == null
                || report.attackerMaster == null || report.attackerBody == null || report.attackerBody.inventory == null
                || report.attackerTeamIndex == TeamIndex.Player || report.attackerTeamIndex == report.victimTeamIndex
                || report.damageDealt <= 0f)
            {
                return;
            }

            CharacterMaster victim = report.victimMaster;

            // Example: a theft at fixedTime 10.0 sets the next time to 10.5, so a hit at 10.2
            // steals nothing, while a hit at exactly 10.5 passes because the check is strictly
            // less-than.
            if (nextStealTimes.TryGetValue(report.attackerMaster, out float nextStealTime) && Time.fixedTime < nextStealTime)
                return;

            // Candidates are the victim's items in acquisition order that are in the stealable set
            // and still have an effective count above zero.
            List<ItemIndex> available = victim.inventory.itemAcquisitionOrder.Where(itemIndex => stealableItems.Contains(itemIndex) && victim.inventory.GetItemCountEffective(itemIndex) > 0).ToList();

            if (available.Count == 0)
                return;

            // The cooldown starts only after something could be stolen, so hitting a player who
            // holds nothing stealable does not delay the next theft.
            nextStealTimes[report.attackerMaster] = Time.fixedTime + Mathf.Max(0f, StealCooldown);

            // Each candidate item type is equally likely, whatever its stack size; the upper bound
            // of RangeInt is exclusive.
            ItemIndex itemIndex = available[RoR2Application.rng.RangeInt(0, available.Count)];
            victim.inventory.GiveItemChanneled(itemIndex, -1);
            
            // The thief uses the stolen item as a temporary item in the inventory EventLoot keeps
            // for this event and body; EventLoot.Clear in Stop removes it.
            EventLoot.GetInventory(this, report.attackerBody).GiveTemporaryItem(itemIndex);

            ItemOrb.Fly(report.victimBody.corePosition, report.attackerBody.gameObject, itemIndex);

            // The list is created on the first theft. Each theft appends one pair, so an item
            // stolen twice is returned twice.
            if (!loot.TryGetValue(report.attackerMaster, out List<(CharacterMaster, ItemIndex)> stolen))
            {
                stolen = new List<(CharacterMaster, ItemIndex)>();
                loot[report.attackerMaster] = stolen;
            }

            stolen.Add((victim, itemIndex));
        }

        // Hands back the loot of a monster that has died.
        private void GlobalEventManager_onCharacterDeathGlobal(DamageReport report)
        {
            // Only masters with recorded loot are handled. No IsActive check is made here.
            if (!NetworkServer.active || report.victimMaster == null || !loot.TryGetValue(report.victimMaster, out List<(CharacterMaster, ItemIndex)> stolen))
                return;

            // The entry is removed before the items are returned, so a second death report for the
            // same master returns nothing.
            loot.Remove(report.victimMaster);


            // If the body is already gone, the origin is null; the items are still returned, but
            // no orb flies.
            Vector3? origin = report.victimBody != null ? report.victimBody.corePosition : (Vector3?)null;

            foreach ((CharacterMaster victim, ItemIndex itemIndex) in stolen)
                GiveBack(victim, itemIndex, origin, silently: false);
        }

        /// <summary>
        /// Adds one of the item back to the victim. If the victim's master or inventory is gone,
        /// the item is dropped. An orb flies from the origin only when both the origin and the
        /// victim's body exist, and silently selects the quiet variant.
        /// </summary>
        private static void GiveBack(CharacterMaster victim, ItemIndex itemIndex, Vector3? origin, bool silently)
        {
            if (victim == null || victim.inventory == null)
                return;

            victim.inventory.GiveItemChanneled(itemIndex);

            CharacterBody body = victim.GetBody();

            if (origin.HasValue && body != null && silently)
                ItemOrb.FlySilently(origin.Value, body.gameObject, itemIndex);
            else if (origin.HasValue && body != null)
                ItemOrb.Fly(origin.Value, body.gameObject, itemIndex);
        }

        public override void Prepare()
        {

        }

        public override void Start(List<AbstractEvent> activeOtherEvents)
        {
            loot.Clear();
            nextStealTimes.Clear();
            // A new set replaces the old one, so items that become safe or unsafe between runs are
            // taken into account at the next Start.
            stealableItems = new HashSet<ItemIndex>(SafeItems.Get());
        }

        public override void Stop()
        {
            // Orbs start at the thief's current body when it still exists; a destroyed thief still
            // has its loot returned, just without orbs.
            foreach ((CharacterMaster thief, List<(CharacterMaster, ItemIndex)> stolen) in loot)
            {
                CharacterBody body = thief != null ? thief.GetBody() : null;

                foreach ((CharacterMaster victim, ItemIndex itemIndex) in stolen)
                    GiveBack(victim, itemIndex, body != null ? body.corePosition : (Vector3?)null, silently: true);
            }

            loot.Clear();
            nextStealTimes.Clear();

            // Removes the temporary items the thieves were using.
            EventLoot.Clear(this);
        }
    }
}
