/*
 * Slows every non-player body while the event runs: it adds three slow buffs through a BuffTracker
 * and lowers attack speed through Slowdown. Start covers the bodies already alive, and
 * onBodyStartGlobal covers bodies spawned later, on the server only and only while the event is
 * active and the mod is enabled. Stop removes every tracked buff and resets the attack speed of
 * each body it slowed to 1.
 */
using BepInEx.Configuration;
using RoR2;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RandomEvents
{
    public class EventTimeWarp : AbstractEvent
    {
        public override EventTags Tags => EventTags.OnlyAffectsMonsters;

        /// <summary>
        /// The three buffs are all applied together. slows[0] also serves as the marker that a body
        /// has already been slowed.
        /// </summary>
        private static readonly BuffDef[] slows = { RoR2Content.Buffs.Slow60, RoR2Content.Buffs.Slow80, RoR2Content.Buffs.Slow50 };
        /// <summary>
        /// Attack speed factor of about 0.345, which makes each attack take about 2.9 times as
        /// long.
        /// </summary>
        private const float AttackSpeedMultiplier = 0.34482756f;

        /// <summary>
        /// Records the buffs it adds, so RemoveAll in Stop undoes exactly those.
        /// </summary>
        private readonly BuffTracker buffs = new BuffTracker();
        /// <summary>
        /// Bodies whose attack speed was changed; only these are reset in Stop.
        /// </summary>
        private readonly HashSet<CharacterBody> slowedAttacks = new HashSet<CharacterBody>();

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
            return "TimeWarp";
        }

        public override string GetAnnouncement()
        {
            return Language.GetStringFormatted("ANNOUNCE_EVENT_TIME_WARP");
        }

        public override string GetDescription()
        {
            return "All monsters move, attack and recharge at about a third of their speed.";
        }

        public override string GetPopupDescription()
        {
            return "Time slows down for the monsters!";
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
            CharacterBody.onBodyStartGlobal += CharacterBody_onBodyStartGlobal;
        }

        private void CharacterBody_onBodyStartGlobal(CharacterBody body)
        {
            if (ModConfig.Enabled.Value && NetworkServer.active && IsActive())
                Slow(body);
        }

        private void Slow(CharacterBody body)
        {
            // The check on slows[0] makes Slow run once per body, even when Start and the spawn
            // hook both see the same body.
            if (body.teamComponent.teamIndex == TeamIndex.Player || buffs.Has(body, slows[0]))
                return;

            foreach (BuffDef buff in slows)
                buffs.Add(body, buff);

            Slowdown.ApplyAttackSpeed(body, AttackSpeedMultiplier);

            slowedAttacks.Add(body);
        }

        public override void Prepare()
        {

        }

        public override void Start(List<AbstractEvent> activeOtherEvents)
        {
            // Unlike the spawn hook, Start does not check ModConfig.Enabled.
            foreach (CharacterBody body in CharacterBody.instancesList)
            {
                if (body != null)
                    Slow(body);
            }
        }

        public override void Stop()
        {
            buffs.RemoveAll();

            foreach (CharacterBody body in slowedAttacks)
            {
                // Unity's overloaded truth test skips bodies that have been destroyed since they
                // were slowed.
                if (body)
                    Slowdown.ApplyAttackSpeed(body, 1f);
            }

            slowedAttacks.Clear();
        }
    }
}
