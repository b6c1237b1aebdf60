/*
 * While an experimental holder has the LifeSteal buff, each of its hits that can proc also applies
 * SuperBleed stacks, scaled by the size of the hit against the attacker's damage stat. Fire plays
 * the activation effect and grants the buff for LeechDuration seconds. The OnHitEnemy hook runs
 * the original handler first and then adds the stacks.
 */
using RoR2;
using UnityEngine;

namespace RandomEvents {
    public class ExperimentalSuperMassiveLeech : ExperimentalEquipment {
        public override EquipmentDef EquipmentDef => RoR2Content.Equipment.LifestealOnHit;
        public override float CooldownScale => 0.25f;
        public override string PopupDescription => "Your hits heal you and cause hemorrhage.";

        const float LeechDuration = 8f;
        const int MaxStacksPerHit = 20;

        public override void Hook() {
            On.RoR2.GlobalEventManager.OnHitEnemy += GlobalEventManager_OnHitEnemy;
        }

        public override bool Fire(EquipmentSlot slot) {
            var owner = slot.characterBody;
            var effect = new EffectData {
                origin = owner.corePosition
            };
            effect.SetNetworkedObjectReference(owner.gameObject);
            EffectManager.SpawnEffect(LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/LifeStealOnHitActivation"), effect, transmit: true);
            owner.AddTimedBuff(RoR2Content.Buffs.LifeSteal, LeechDuration);
            return true;
        }

        void GlobalEventManager_OnHitEnemy(On.RoR2.GlobalEventManager.orig_OnHitEnemy orig, GlobalEventManager self, DamageInfo damageInfo, GameObject victim) {
            orig(self, damageInfo, victim);
            var attacker = damageInfo.attacker != null ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            // Skips hits from non-experimental or unbuffed attackers, hits with no proc
            // coefficient, rejected hits and hits without a victim.
            if (!IsExperimental(attacker) || !attacker.HasBuff(RoR2Content.Buffs.LifeSteal)
                || damageInfo.procCoefficient <= 0f || damageInfo.rejected || victim == null) return;

            // A crit is multiplied by the attacker's crit multiplier.
            float hitAtFullPower = damageInfo.damage * (damageInfo.crit ? attacker.critMultiplier : 1f);
            // The hit counts in multiples of the attacker's damage stat, which is floored at 1 so
            // the division cannot blow up. Damage 12 and a 36 hit give 3 stacks. Any hit gives at
            // least 1 stack and at most 20.
            int stacks = Mathf.Clamp(Mathf.RoundToInt(hitAtFullPower / Mathf.Max(1f, attacker.damage)), 1, MaxStacksPerHit);
            for (int i = 0; i < stacks; ++i) {
                // Each stack scales its damage multiplier by the hit's proc coefficient: 15 at
                // coefficient 1, 7.5 at 0.5.
                DotController.InflictDot(victim, damageInfo.attacker, damageInfo.inflictedHurtbox,
                    damageInfo.procChainMask, DotController.DotIndex.SuperBleed, 15f * damageInfo.procCoefficient);
            }
        }
    }
}
