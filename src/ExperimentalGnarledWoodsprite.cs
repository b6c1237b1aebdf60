/*
 * Gives the woodsprite equipment a side effect. While its healing follower is attached to another
 * living player, that player gets NoCooldowns and TonicBuff through a BuffTracker.
 * FixedUpdatePlayer first drops entries whose owner died, then looks up the owner's follower,
 * caching it per owner. When the follower's target changes, the buffs move from the old target to
 * the new one. boosted maps each owner to the player it boosts, and Stop removes every added buff
 * and clears both maps.
 */
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RandomEvents
{
    public class ExperimentalGnarledWoodsprite : ExperimentalEquipment
    {
        private static readonly BuffDef[] Boosts = new[] { RoR2Content.Buffs.NoCooldowns, RoR2Content.Buffs.TonicBuff };
        private readonly BuffTracker buffs = new();
        private readonly Dictionary<CharacterBody, CharacterBody> boosted = new();
        private readonly Dictionary<CharacterBody, HealingFollowerController> followers = new();
        public override EquipmentDef EquipmentDef => RoR2Content.Equipment.PassiveHealing;
        public override string PopupDescription => "Send it to another player: while it stays with them, they have no cooldowns and Spinel Tonic's boost without the downside.";
        public override bool CanFight => false;
        public override bool IsAvailable => PlayerCharacterMasterController.instances.Count(player => player.isConnected) > 1;
        public override bool ReplacesAction => false;

        public override void FixedUpdatePlayer(CharacterBody body)
        {
            // The list is copied first because entries are removed while iterating; a destroyed
            // owner compares equal to null.
            foreach (var owner in boosted.Keys.Where(owner => owner == null || !owner.healthComponent.alive).ToList())
            {
                foreach (var boost in Boosts) buffs.Remove(boosted[owner], boost);
                boosted.Remove(owner);
            }
            var target = Target(body);
            boosted.TryGetValue(body, out var previous);
            // When the target is unchanged, including none both times, there is nothing to move.
            if (previous == target) return;
            if (previous != null) foreach (var boost in Boosts) buffs.Remove(previous, boost);
            if (target != null)
            {
                foreach (var boost in Boosts) buffs.Add(target, boost);
                boosted[body] = target;
            }
            else boosted.Remove(body);
        }

        private CharacterBody Target(CharacterBody owner)
        {
            if (!followers.TryGetValue(owner, out var follower) || follower == null)
            {
                // Scans the scene for a follower owned by this body and caches it until it is
                // destroyed.
                follower = UnityEngine.Object.FindObjectsOfType<HealingFollowerController>().FirstOrDefault(candidate => candidate.ownerBodyObject == owner.gameObject);
                if (follower == null) return null;
                followers[owner] = follower;
            }
            var target = follower.targetBodyObject != null ? follower.targetBodyObject.GetComponent<CharacterBody>() : null;
            // Only another living, player-controlled body counts as a target.
            return target != null && target != owner && target.isPlayerControlled && target.healthComponent != null && target.healthComponent.alive ? target : null;
        }

        public override void Stop()
        {
            buffs.RemoveAll();
            boosted.Clear();
            followers.Clear();
        }
    }
}
