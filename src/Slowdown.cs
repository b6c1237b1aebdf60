/*
 * Keeps per-body attack and movement speed multipliers in a component and applies them after the
 * game's stat recalculation, through a hook installed by Hook. Apply adds or reuses the component
 * and marks stats dirty so the hook runs. ApplyAttackSpeed keeps any movement multiplier already
 * set. A multiplier of exactly 1, or of zero or less, leaves its stat untouched.
 */
using HG;
using RoR2;
using UnityEngine;

namespace RandomEvents
{
    // Multiplies the attack and movement speed of the body it is on.
    public class Slowdown : MonoBehaviour
    {
        public float attackSpeedMultiplier = 1f;
        public float moveSpeedMultiplier = 1f;
        
        public static void Hook()
        {
            On.RoR2.CharacterBody.RecalculateStats += CharacterBody_RecalculateStats;
        }
        
        public static void Apply(CharacterBody body, float attackSpeedMultiplier, float moveSpeedMultiplier = 1f)
        {
            Slowdown slowdown = body.gameObject.EnsureComponent<Slowdown>();
            slowdown.attackSpeedMultiplier = attackSpeedMultiplier;
            slowdown.moveSpeedMultiplier = moveSpeedMultiplier;
            // Without this, the new multipliers would only take effect at the body's next stat
            // recalculation.
            body.MarkAllStatsDirty();
        }
        
        // Slows the attack speed without letting go of the movement speed.
        public static void ApplyAttackSpeed(CharacterBody body, float attackSpeedMultiplier)
        {
            // With no component yet, the movement multiplier defaults to 1, which means unchanged.
            float moveSpeedMultiplier = body.TryGetComponent(out Slowdown slowdown) ? slowdown.moveSpeedMultiplier : 1f;
            Apply(body, attackSpeedMultiplier, moveSpeedMultiplier);
        }
        
        static void CharacterBody_RecalculateStats(On.RoR2.CharacterBody.orig_RecalculateStats orig, CharacterBody self)
        {
            // The original runs first, so the multipliers scale the values it just computed.
            orig.Invoke(self);
            
            if (!self.TryGetComponent(out Slowdown slowdown))
            {
                return;
            }
            
            // A movement multiplier of zero or less is ignored rather than stopping the body.
            if (slowdown.moveSpeedMultiplier > 0f && slowdown.moveSpeedMultiplier != 1f)
            {
                self.moveSpeed *= slowdown.moveSpeedMultiplier;
            }
            if (slowdown.attackSpeedMultiplier <= 0f || slowdown.attackSpeedMultiplier == 1f)
            {
                return;
            }
            
            // The skill cooldowns get longer by the same factor.
            self.attackSpeed *= slowdown.attackSpeedMultiplier;
            if (!self.skillLocator)
            {
                return;
            }
            
            foreach (GenericSkill skill in new[]
            {
                self.skillLocator.primaryBonusStockSkill,
                self.skillLocator.secondaryBonusStockSkill,
                self.skillLocator.utilityBonusStockSkill,
                self.skillLocator.specialBonusStockSkill
            })
            {
                if (skill)
                {
                    // Only the bonus-stock skill slots are scaled. With a multiplier of 0.5,
                    // attack speed halves and cooldownScale is divided by 0.5, so a 4 s cooldown
                    // becomes 8 s.
                    skill.cooldownScale /= slowdown.attackSpeedMultiplier;
                }
            }
        }
    }
}
