using RoR2;
using UnityEngine.Networking;

namespace RandomEvents
{
    public partial class EventMirroredEnemies
    {
        // A mirrored monster's hit on the players' side heals instead of hurting, and costs the
        // monster a fifth of its health. A player's direct hit on a mirrored monster leaves the
        // monster whole and hurts the player by the hit's share of the player's health, within the
        // bounds of GetReflectedFraction; other damage credited to a player (blasts, damage over
        // time, procs) reaches the monster as usual. Damage with no attacker, as from the fog, only
        // hastens a mirrored monster's decay.
        private void HealthComponent_TakeDamage(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo damageInfo)
        {
            CharacterBody attacker = damageInfo.attacker != null ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            CharacterBody victim = self.body;
            if (!NetworkServer.active || !IsActive() || mirrored.Count == 0 || victim == null)
            {
                orig(self, damageInfo);
                return;
            }
            if (attacker != null && mirrored.Contains(attacker) && Helper.IsPlayersSide(victim))
            {
                self.Heal(damageInfo.damage * HealMultiplier, damageInfo.procChainMask);
                Shatter(attacker, attacker.corePosition);
                if (attacker.healthComponent != null && attacker.healthComponent.alive)
                {
                    LoseHealth(attacker.healthComponent, victim);
                }
                return;
            }
            if (!mirrored.Contains(victim))
            {
                orig(self, damageInfo);
                return;
            }
            if (attacker != null && attacker.isPlayerControlled && attacker.healthComponent != null && attacker.healthComponent.alive && EventIndirectDamage.IsDirect(damageInfo))
            {
                Shatter(victim, damageInfo.position);
                HealthComponent player = attacker.healthComponent;
                float fraction = GetReflectedFraction(attacker, damageInfo.damage / player.fullCombinedHealth);
                if (fraction > 0f)
                {
                    player.TakeDamage(new DamageInfo
                    {
                        damage = fraction * player.fullCombinedHealth,
                        inflictor = victim.gameObject,
                        position = attacker.corePosition,
                        procCoefficient = 0f
                    });
                }
                return;
            }
            if (attacker == null)
            {
                SpeedUpDecay(victim);
                return;
            }
            orig(self, damageInfo);
        }
    }
}
