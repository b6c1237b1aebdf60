/*
 * Supplies the numbers and per-player rules for the Juggernaut variant of the tag event. The
 * tagged player holds the role, is invincible and gets the role buffs, and every other player
 * counts as a chaser. Damage factors and monster targeting depend on who is tagged, and the shared
 * tag mechanics come from the base class.
 */
using BepInEx.Configuration;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using RoR2;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RandomEvents
{
    public class EventJuggernaut : TagEvent
    {
        private const float DamageMultiplierPerPlayer = 1f;
        private const float OthersDamageMultiplier = 0.2f;

        public override string GetEventConfigName() => "Juggernaut";
        public override string GetAnnouncement() => Language.GetStringFormatted("ANNOUNCE_EVENT_JUGGERNAUT");
        public override string GetDescription() => "One player is the invincible Juggernaut and deals as much damage as all players together, while the others deal only a fifth. " +
            "Monsters ignore the Juggernaut and attack the others. Whoever touches the Juggernaut becomes the Juggernaut.";
        public override string GetPopupDescription() => "Touch the Juggernaut to become the invincible Juggernaut!";
        protected override void AddConfig(ConfigFile config)
        {
            base.AddConfig(config);
        }

        protected override string TaggedMessageToken => "EVENT_JUGGERNAUT_CHOSEN";
        protected override RoR2.BuffDef[] RoleBuffs => new RoR2.BuffDef[]
        {
            RoR2.RoR2Content.Buffs.LunarDetonationCharge,
            RoR2.RoR2Content.Buffs.Immune
        };

        protected override bool IsChaser(CharacterBody player) => player != tagged;
        protected override bool IsInvincible(CharacterBody player) => player == tagged;
        protected override float UnownedAllyDamageFactor => Mathf.Max(0, OthersDamageMultiplier);

        /// <summary>
        /// With 4 players, the tagged one deals 1 × 4 = 4 times damage and everyone else deals 0.2
        /// times; Mathf.Max keeps both factors from going negative.
        /// </summary>
        protected override float DamageFactor(CharacterBody player, int playerCount)
            => player == tagged ? Mathf.Max(0, DamageMultiplierPerPlayer) * playerCount : Mathf.Max(0, OthersDamageMultiplier);

        /// <summary>
        /// A monster aiming at the tagged player is pointed at the first other player in the list.
        /// Null is returned for any other target, and also when the list holds no other player.
        /// </summary>
        protected override CharacterBody? RedirectMonster(CharacterBody current, List<CharacterBody> players)
            => current == tagged ? players.FirstOrDefault(player => player != tagged) : null;
    }
}
