using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RandomEvents
{
    // The parts of the ExplodingCorpses event that other events share: the blast a monster's
    // corpse sets off, and whether the players can fight such monsters from afar.
    public class EventExplodingCorpses
    {
        private const float ExplosionRadius = 8f;
        private const float DamageCoefficient = 3f;
        private const float KnockbackSpeed = 20f;

        // Survivors that fight only up close.
        private static readonly HashSet<string> MeleeSurvivors = new HashSet<string> { "MercBody", "LoaderBody", "CrocoBody" };

        // True when players are alive and none of them fights only up close.
        public static bool PlayersFightAtRange()
        {
            List<CharacterBody> players = Helper.GetLivingPlayerBodies();
            return players.Count > 0 && players.All(player => !MeleeSurvivors.Contains(BodyCatalog.GetBodyName(player.bodyIndex)));
        }

        // The corpse blows up: bodies hostile to the attacker within the blast, which grows with
        // the corpse's size, take three times the corpse's damage and are thrown away from it.
        public static void Detonate(CharacterBody body, GameObject attacker)
        {
            Vector3 center = body.corePosition;
            float radius = ExplosionRadius + body.radius;
            TeamIndex team = attacker != null && attacker.TryGetComponent(out CharacterBody attackerBody) ? attackerBody.teamComponent.teamIndex : body.teamComponent.teamIndex;
            GameObject effect = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Common/VFX/OmniExplosionVFX.prefab").WaitForCompletion();
            EffectManager.SpawnEffect(effect, new EffectData { origin = center, scale = radius }, true);
            foreach (CharacterBody victim in CharacterBody.readOnlyInstancesList.ToList())
            {
                if (victim == null || victim == body || !victim.healthComponent.alive || victim.teamComponent.teamIndex == team || victim.teamComponent.teamIndex == TeamIndex.Neutral
                    || Vector3.Distance(victim.corePosition, center) > radius + victim.radius)
                {
                    continue;
                }
                Vector3 direction = (victim.corePosition - center).sqrMagnitude > 0.01f ? (victim.corePosition - center).normalized : Vector3.up;
                float mass = victim.characterMotor != null ? victim.characterMotor.mass : 100f;
                victim.healthComponent.TakeDamage(new DamageInfo
                {
                    attacker = attacker,
                    inflictor = body.gameObject,
                    damage = body.damage * DamageCoefficient,
                    position = victim.corePosition,
                    force = (direction + Vector3.up).normalized * KnockbackSpeed * mass,
                    procCoefficient = 0f
                });
            }
        }
    }
}
