/*
 * On the server, while the event is active, each living body that has a master and is on a team
 * other than Player, Neutral or None is sorted in one of two ways. With a three-in-four chance it
 * is shielded; otherwise it is weakened to a quarter of its health and shield. Bodies already
 * present are sorted at Start, and bodies that start later are sorted as they start. A TakeDamage
 * hook cuts damage to shielded bodies and emits a throttled block sound. The death of an
 * unshielded enemy weakens the nearest shielded body, and Stop removes the tracked buffs and
 * clears all per-event state.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using RoR2;
using RoR2.Audio;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace RandomEvents
{
    /// <summary>
    /// 75% of the monsters are shielded (BeadArmor + SolusWingInvulnerability); shielded monsters take only 5% of the damage.
    /// The others have a quarter of their health. Killing an unshielded monster makes the nearest shielded one unshielded.
    /// </summary>
    public class EventShielded : AbstractEvent
    {
        /// <summary>
        /// Compared against a uniform roll in 0..1, so a roll of 0.6 shields the body and a roll of
        /// 0.8 weakens it.
        /// </summary>
        private const float ShieldedShare = 0.75f;
        /// <summary>
        /// Cap for weakened bodies as a share of full health and of full shield.
        /// </summary>
        private const float HealthFraction = 0.25f;
        /// <summary>
        /// Multiplier on incoming damage for shielded bodies: a 200-damage hit arrives as 10.
        /// </summary>
        private const float ShieldedDamageTaken = 0.05f;
        /// <summary>
        /// Minimum fixed-time gap per body between block sounds. With hits every 0.05 s, sounds
        /// play at 0, 0.15, 0.30 and so on.
        /// </summary>
        private const float BlockSoundInterval = 0.15f;
        private readonly BuffTracker buffs = new();
        /// <summary>
        /// Membership decides both damage reduction and which body the death handler can unshield.
        /// Entries for dead or destroyed bodies stay until the death handler prunes them.
        /// </summary>
        private readonly HashSet<CharacterBody> shielded = new();
        /// <summary>
        /// Fixed time of each body's last block sound; it is emptied only by Stop.
        /// </summary>
        private readonly Dictionary<CharacterBody, float> lastBlockSound = new();
        private NetworkSoundEventDef blockSound;

        public override EventTags Tags => EventTags.OnlyAffectsMonsters | EventTags.ChangesMonsterDamageTaken;
        public override EventTags ExcludedTags => EventTags.ChangesMonsterDamageTaken;

        public override bool LoadCondition()
        {
            return true;
        }

        public override bool Condition(List<AbstractEvent> activeOtherEvents)
        {
            var teleporter = TeleporterInteraction.instance;
            // True when the stage has no teleporter; false during a boss fight or while the
            // teleporter is charging or about to.
            return !Helper.IsBossFight() && (teleporter == null || (!teleporter.isIdleToCharging && !teleporter.isCharging));
        }

        public override string? GetEventConfigName()
        {
            return "Shielded";
        }

        public override string GetAnnouncement()
        {
            return Language.GetStringFormatted("ANNOUNCE_EVENT_SHIELDED");
        }

        public override string GetDescription()
        {
            return "Three quarters of the monsters are shielded and take only 5% of the damage. The others have a quarter of their health, and when one dies, the nearest shielded monster loses its shield.";
        }

        public override string GetPopupDescription()
        {
            return "Kill an unshielded monster to break the nearest shield.";
        }

        public override string GetConditionDescription()
        {
            return "Not during the teleporter event or a boss fight.";
        }

        protected override void AddConfig(ConfigFile config)
        {
        }

        public override void Preload()
        {
            // Loaded synchronously; PlayBlockSound checks for null before using it.
            blockSound = Addressables.LoadAssetAsync<NetworkSoundEventDef>("RoR2/Base/ArmorPlate/nseArmorPlateBlock.asset").WaitForCompletion();
        }

        public override void Hook()
        {
            CharacterBody.onBodyStartGlobal += CharacterBody_onBodyStartGlobal;
            GlobalEventManager.onCharacterDeathGlobal += GlobalEventManager_onCharacterDeathGlobal;
            On.RoR2.HealthComponent.TakeDamage += HealthComponent_TakeDamage;
        }

        private void HealthComponent_TakeDamage(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo damageInfo)
        {
            // The cut applies only on the server, only while the event runs, and only to bodies in
            // the shielded set. The original method is called in every case, so hits are never
            // dropped.
            if (ModConfig.Enabled.Value && NetworkServer.active && IsActive() && damageInfo != null && self.body != null && shielded.Contains(self.body))
            {
                // Scaling happens before orig, so everything orig does to the damage works on the
                // reduced value.
                damageInfo.damage *= Mathf.Clamp01(ShieldedDamageTaken);
                PlayBlockSound(self.body, damageInfo);
            }

            orig(self, damageInfo);
        }

        private static bool IsMonster(CharacterBody? body)
        {
            // Used both to choose which bodies get sorted and to prune set entries that have died
            // or been destroyed.
            return body != null
                && body.healthComponent != null
                && body.healthComponent.alive
                && body.master != null
                && body.teamComponent.teamIndex != TeamIndex.Player
                && body.teamComponent.teamIndex != TeamIndex.Neutral
                && body.teamComponent.teamIndex != TeamIndex.None;
        }

        private void CharacterBody_onBodyStartGlobal(CharacterBody body)
        {
            if (ModConfig.Enabled.Value && NetworkServer.active && IsActive() && IsMonster(body))
            {
                Assign(body);
            }
        }

        private void PlayBlockSound(CharacterBody body, DamageInfo damageInfo)
        {
            // The sound is skipped when the asset is missing, when the hit carries BypassBlock, or
            // when this body played one less than the interval ago.
            if (blockSound == null || damageInfo.damageType.damageType.HasFlag(DamageType.BypassBlock) || (lastBlockSound.TryGetValue(body, out float previousTime) && Time.fixedTime - previousTime < BlockSoundInterval))
            {
                return;
            }

            // The time is recorded only when a sound actually plays.
            lastBlockSound[body] = Time.fixedTime;
            EntitySoundManager.EmitSoundServer(blockSound.index, body.gameObject);
        }

        private void Assign(CharacterBody body)
        {
            // Bodies whose master has a SwarmMember component are never shielded; they are always
            // weakened.
            if (body.master.GetComponent<EventSwarmQueen.SwarmMember>() == null && RoR2Application.rng.nextNormalizedFloat < ShieldedShare)
            {
                Shield(body);
            }
            else
            {
                Weaken(body);
            }
        }

        private void Shield(CharacterBody body)
        {
            // Buffs go through the BuffTracker so that Stop can remove them all at once.
            shielded.Add(body);
            buffs.Add(body, RoR2.DLC3Content.Buffs.SolusWingInvulnerability);
            buffs.Add(body, RoR2.DLC2Content.Buffs.BeadArmor);
        }

        private void Weaken(CharacterBody body)
        {
            // Buffs are removed only from a body that was shielded, so freshly sorted bodies skip
            // the removal.
            if (shielded.Remove(body))
            {
                buffs.Remove(body, RoR2.DLC3Content.Buffs.SolusWingInvulnerability);
                buffs.Remove(body, RoR2.DLC2Content.Buffs.BeadArmor);
            }

            HealthComponent health = body.healthComponent;
            float fraction = Mathf.Clamp01(HealthFraction);
            // Health becomes min(current, full × 0.25) but never below 1, so weakening cannot
            // kill. With full 400: current 400 becomes 100, and current 60 stays 60.
            health.Networkhealth = Mathf.Max(1f, Mathf.Min(health.health, health.fullHealth * fraction));
            // Shield is capped the same way, with no floor.
            health.Networkshield = Mathf.Min(health.shield, health.fullShield * fraction);
        }

        private void GlobalEventManager_onCharacterDeathGlobal(DamageReport report)
        {
            // Only an unshielded victim outside the Player and Neutral teams breaks a shield; a
            // shielded body dying changes nothing.
            if (!ModConfig.Enabled.Value || !NetworkServer.active || !IsActive() || report.victimBody == null || shielded.Contains(report.victimBody) || report.victimBody.teamComponent.teamIndex == TeamIndex.Player || report.victimBody.teamComponent.teamIndex == TeamIndex.Neutral)
            {
                return;
            }

            // Pruning first keeps the nearest search from picking a corpse or destroyed body.
            shielded.RemoveWhere(body => !IsMonster(body));
            Vector3 position = report.victimBody.corePosition;
            // Squared distance orders bodies the same as distance. FirstOrDefault yields null when
            // no shielded body remains.
            CharacterBody nearest = shielded.OrderBy(body => (body.corePosition - position).sqrMagnitude).FirstOrDefault();
            if (nearest == null)
            {
                return;
            }

            // The orb runs from the victim's position to the chosen body. It is skipped without a
            // hurt box, but the weakening still happens.
            if (nearest.mainHurtBox != null)
            {
                RoR2.Orbs.OrbManager.instance.AddOrb(new RoR2.Orbs.VineOrb
                {
                    origin = position,
                    target = nearest.mainHurtBox,
                    splitDebuffInformation = new List<RoR2.Orbs.VineOrb.SplitDebuffInformation>()
                });
            }

            Weaken(nearest);
        }

        public override void Prepare()
        {
        }

        public override void Start(List<AbstractEvent> activeOtherEvents)
        {
            // Entries left over from earlier are dropped before the bodies already present are
            // sorted.
            shielded.Clear();
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList.Where(IsMonster).ToList())
            {
                Assign(body);
            }
        }

        public override void Stop()
        {
            // This removes only the buffs this event added, and the per-body sound times go with
            // it.
            buffs.RemoveAll();
            shielded.Clear();
            lastBlockSound.Clear();
        }
    }
}
