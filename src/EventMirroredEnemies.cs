/*
 * Marks some monsters as mirrored on the server and keeps that status consistent with their
 * summoners. Start and the body-start hook run TryMirror. It picks non-player, non-neutral bodies
 * at a 30% chance, or copies the summoner's status for minions recorded by the RememberSummoner
 * wrappers around MasterSpawnSlotController spawns. Mirrored bodies get buffs, a shield item and
 * health decay stacks. They are hidden from target searches that leave out the player team, from
 * siphon targets, and from player allies' AI targets. The mirrored set is static so IsMirrored
 * needs no instance, and Stop strips the buffs, clears every per-body table and empties the set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace RandomEvents
{
    public partial class EventMirroredEnemies : AbstractEvent
    {
        /// <summary>
        /// Chance for each unsummoned body to be mirrored, compared in TryMirror against a uniform
        /// random float.
        /// </summary>
        private const float MirrorChance = 0.3f;
        /// <summary>
        /// Share of the monster's full combined health that LoseHealth removes in one call.
        /// </summary>
        private const float HealthLossPerHit = 0.2f;
        private const float HealMultiplier = 1f;
        /// <summary>
        /// Per-player limits on the reflected fractions summed within one window; see
        /// GetReflectedFraction.
        /// </summary>
        private const float ReflectedDamageCap = 0.2f;
        private const float ReflectedDamageMinimum = 0.05f;
        /// <summary>
        /// Number of temporary HealthDecay stacks a newly mirrored body starts with.
        /// </summary>
        private const int DecayTime = 60;
        /// <summary>
        /// Minimum seconds between two shatter effects on the same body.
        /// </summary>
        private const float ShatterInterval = 0.3f;

        /// <summary>
        /// Static so that IsMirrored works without an instance; Start and Stop both clear it.
        /// </summary>
        private static readonly HashSet<CharacterBody> mirrored = new HashSet<CharacterBody>();
        /// <summary>
        /// Maps each spawned master to the body that summoned it. RememberSummoner fills it, and
        /// TryMirror and IsSummoned read it.
        /// </summary>
        private readonly Dictionary<CharacterMaster, CharacterBody> summoners = new Dictionary<CharacterMaster, CharacterBody>();

        private AsyncOperationHandle<GameObject> ShatterEffect;

        /// <summary>
        /// Per-body times of the last shatter effect and the last decay speedup, used as cooldowns.
        /// </summary>
        private readonly Dictionary<CharacterBody, float> lastShatter = new Dictionary<CharacterBody, float>();
        private readonly Dictionary<CharacterBody, float> lastFogDecay = new Dictionary<CharacterBody, float>();
        /// <summary>
        /// SpeedUpDecay removes up to this many decay stacks per call, but never takes the count
        /// below ShortestDecayTime.
        /// </summary>
        private const int FogDecaySpeedup = 5;
        private const int ShortestDecayTime = 5;

        /// <summary>
        /// For each player, the start time of the current one-second window and the sum of
        /// fractions reflected within it.
        /// </summary>
        private readonly Dictionary<CharacterBody, (float second, float damageReflected)> reflectedThisSecond = new Dictionary<CharacterBody, (float, float)>();

        public override EventTags Tags => EventTags.OnlyAffectsMonsters | EventTags.ChangesMonsterDamageTaken;
        public override EventTags ExcludedTags => EventTags.ChangesMonsterDamageTaken;

        public override bool LoadCondition()
        {
            // always load
            return true;
        }

        public override bool Condition(List<AbstractEvent> activeOtherEvents)
        {
            return true;
        }

        public override string GetEventConfigName()
        {
            return "MirroredEnemies";
        }

        public override string GetAnnouncement()
        {
            return Language.GetStringFormatted("ANNOUNCE_EVENT_MIRRORED_ENEMIES");
        }

        public override string GetDescription()
        {
            return "Some monsters are mirrored: their health decays, their hits heal players instead of hurting them, and players' direct hits on them hurt the players instead.";
        }

        public override string GetPopupDescription()
        {
            return "Mirrored monsters heal you. Shooting them hurts you!";
        }

        public override string GetConditionDescription()
        {
            return "";
        }

        protected override void AddConfig(ConfigFile config)
        {
            // cannot configure
        }

        public override void Preload()
        {
            ShatterEffect = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Common/VFX/BrittleDeath.prefab");
        }

        public override void Hook()
        {
            CharacterBody.onBodyStartGlobal += CharacterBody_onBodyStartGlobal;
            On.RoR2.HealthComponent.TakeDamage += HealthComponent_TakeDamage;
            On.RoR2.BullseyeSearch.RefreshCandidates += BullseyeSearch_RefreshCandidates;
            On.RoR2.SphereSearch.SearchData.FilterByHurtBoxTeam += SearchData_FilterByHurtBoxTeam;
            On.RoR2.SiphonNearbyController.SearchForTargets += SiphonNearbyController_SearchForTargets;
            On.RoR2.CharacterAI.BaseAI.ManagedFixedUpdate += BaseAI_ManagedFixedUpdate;
            On.RoR2.MasterSpawnSlotController.SpawnRandomOpen += MasterSpawnSlotController_SpawnRandomOpen;
            On.RoR2.MasterSpawnSlotController.SpawnAllOpen += MasterSpawnSlotController_SpawnAllOpen;
        }

        private void BullseyeSearch_RefreshCandidates(On.RoR2.BullseyeSearch.orig_RefreshCandidates orig, BullseyeSearch self)
        {
            orig(self);

            // Runs after orig has gathered candidates. Searches whose team filter leaves out
            // players, such as those aimed at monsters, lose every mirrored body.
            if (mirrored.Count > 0 && IsActive() && !self.teamMaskFilter.HasTeam(TeamIndex.Player))
            {
                foreach (CharacterBody body in mirrored)
                    if (body != null)
                        self.FilterOutGameObject(body.gameObject);
            }
        }

        private void SearchData_FilterByHurtBoxTeam(On.RoR2.SphereSearch.SearchData.orig_FilterByHurtBoxTeam orig, ref SphereSearch.SearchData self, TeamMask teamMask)
        {
            orig(ref self, teamMask);

            if (mirrored.Count > 0 && IsActive() && !teamMask.HasTeam(TeamIndex.Player))
            {
                // Walks backwards so that RemoveCandidate cannot shift an unvisited candidate into
                // an index already passed.
                for (int i = self.candidatesCount - 1; i >= 0; i--)
                {
                    var hurtBox = self.GetCandidate(i).hurtBox;
                    if (hurtBox != null && hurtBox.healthComponent != null && mirrored.Contains(hurtBox.healthComponent.body))
                        self.RemoveCandidate(i);
                }
            }
        }

        private void SiphonNearbyController_SearchForTargets(On.RoR2.SiphonNearbyController.orig_SearchForTargets orig, SiphonNearbyController self, List<HurtBox> dest)
        {
            orig(self, dest);

            // Applies no matter which team the siphon targets.
            if (mirrored.Count > 0 && IsActive())
                dest.RemoveAll(hurtBox => hurtBox != null && hurtBox.healthComponent != null && mirrored.Contains(hurtBox.healthComponent.body));
        }

        private void BaseAI_ManagedFixedUpdate(On.RoR2.CharacterAI.BaseAI.orig_ManagedFixedUpdate orig, BaseAI self, float deltaTime)
        {
            // Runs before orig so the AI picks a different target in this same update.
            if (mirrored.Count > 0 && IsActive() && self.currentEnemy != null && self.currentEnemy.characterBody != null
                && mirrored.Contains(self.currentEnemy.characterBody) && self.master != null
                && self.master.teamIndex == TeamIndex.Player)
            {
                // player allies don't keep a mirrored monster as their target
                self.currentEnemy.Reset();
            }
            orig(self, deltaTime);
        }

        private void CharacterBody_onBodyStartGlobal(CharacterBody body)
        {
            if (NetworkServer.active && IsActive())
                TryMirror(body);
        }

        private void MasterSpawnSlotController_SpawnRandomOpen(On.RoR2.MasterSpawnSlotController.orig_SpawnRandomOpen orig, MasterSpawnSlotController self, int spawnCount, Xoroshiro128Plus rng, GameObject summonerBodyObject, Action<MasterSpawnSlotController.ISlot, SpawnCard.SpawnResult> callback)
        {
            orig(self, spawnCount, rng, summonerBodyObject, RememberSummoner(summonerBodyObject, callback));
        }

        private void MasterSpawnSlotController_SpawnAllOpen(On.RoR2.MasterSpawnSlotController.orig_SpawnAllOpen orig, MasterSpawnSlotController self, GameObject summonerBodyObject, Xoroshiro128Plus rng, Action<MasterSpawnSlotController.ISlot, SpawnCard.SpawnResult> callback)
        {
            orig(self, summonerBodyObject, rng, RememberSummoner(summonerBodyObject, callback));
        }

        private Action<MasterSpawnSlotController.ISlot, SpawnCard.SpawnResult> RememberSummoner(GameObject summonerBodyObject, Action<MasterSpawnSlotController.ISlot, SpawnCard.SpawnResult> callback)
        {
            // Wraps the caller's callback. The original callback runs for every result, whether or
            // not a summoner was recorded.
            return (MasterSpawnSlotController.ISlot slot, SpawnCard.SpawnResult result) =>
            {
                if (NetworkServer.active && result.success && result.spawnedInstance != null
                    && summonerBodyObject != null
                    && result.spawnedInstance.TryGetComponent<CharacterMaster>(out CharacterMaster spawnedMaster)
                    && summonerBodyObject.TryGetComponent<CharacterBody>(out CharacterBody summonerBody))
                {
                    // prune summoners that have since been destroyed
                    summoners.Keys.Where(key => key == null).ToList().ForEach(key => summoners.Remove(key));
                    summoners[spawnedMaster] = summonerBody;
                }
                callback?.Invoke(slot, result);
            };
        }

        private bool IsSummoned(CharacterBody body)
        {
            // True only for masters spawned by a recorded summoner while the spawn hooks were in
            // place.
            return body != null && body.master != null && summoners.ContainsKey(body.master);
        }

        public static bool IsMirrored(CharacterBody body)
        {
            return mirrored.Contains(body);
        }

        private void TryMirror(CharacterBody body)
        {
            // Players, neutral bodies, bodies already mirrored, ghosts and revived zombies are
            // never mirrored.
            if (body == null
                || body.healthComponent == null
                || body.teamComponent.teamIndex == TeamIndex.Player
                || body.teamComponent.teamIndex == TeamIndex.Neutral
                || mirrored.Contains(body)
                || body.GetComponent<EventGhosts.GhostComponent>() != null
                || (body.master != null && body.master.TryGetComponent(out EventZombies.ZombieComponent zombie) && zombie.revived)) // how maintain those health decay stacks?!
            {
                return;
            }
            // a summoned body is mirrored iff its summoner is;
            // a body that is not summoned at all mirrors on its own
            if ((body.master != null && summoners.TryGetValue(body.master, out CharacterBody summoner)
                    ? summoner != null && mirrored.Contains(summoner)
                    : RoR2Application.rng.nextNormalizedFloat < MirrorChance))
            {
                // Added to the set before the inventory check, so a body without an inventory
                // counts as mirrored but gets none of the buffs or items below.
                mirrored.Add(body);
                if (body.inventory == null)
                    return;

                // lunar so their healing and heckliness aren't blessed/cursed by the event's random wave
                body.AddBuff(RoR2Content.Buffs.LunarShell);
                body.AddBuff(DLC3Content.Buffs.SolusWingInvulnerability);
                EventLoot.GetInventory(this, body).GiveTemporaryItem(DLC3Content.Items.ShieldBooster.itemIndex, 1); // star gate shield
                // Stats are recalculated before recharging so that the refill uses the shield
                // capacity that includes the new item.
                body.RecalculateStats();
                body.healthComponent.RechargeShieldFull();

                // SpeedUpDecay later removes stacks from this starting count.
                EventLoot.GetInventory(this, body).GiveTemporaryItem(RoR2Content.Items.HealthDecay.itemIndex, DecayTime);
            }
        }

        private void SpeedUpDecay(CharacterBody body)
        {
            float now = Time.fixedTime;
            // At most once per second for each body. For example, 60 stacks lose 5 to become 55,
            // and 7 stacks lose only 2 to reach the floor of 5. At 5 stacks or fewer, speedup is
            // not positive and nothing is removed.
            if (body.inventory == null
                || (lastFogDecay.TryGetValue(body, out float last) && now - last < 1f)) // cooling off
                return;
            lastFogDecay[body] = now;

            var inventory = EventLoot.GetInventory(this, body);
            int decayTime = inventory.temporaryItems.GetValueOrDefault(RoR2Content.Items.HealthDecay.itemIndex, 0);
            int speedup = Mathf.Min(FogDecaySpeedup, decayTime - ShortestDecayTime);
            if (speedup > 0)
                inventory.RemoveTemporaryItem(RoR2Content.Items.HealthDecay.itemIndex, speedup);
        }

        private void Shatter(CharacterBody body, Vector3 position)
        {
            // show some damage effect visually, damage suddenly becomes healing, and who wants to listen to the jelly fish scream death at 25ms intervals...
            float now = Time.fixedTime;
            if (lastShatter.TryGetValue(body, out float last) && now - last < ShatterInterval) // not too many effects
                return;
            lastShatter[body] = now;

            // WaitForCompletion blocks until the Preload handle finishes. The effect is scaled to
            // the body's radius and spawned with transmit set.
            var effectPrefab = ShatterEffect.WaitForCompletion();
            if (effectPrefab != null)
                EffectManager.SpawnEffect(effectPrefab, new EffectData { origin = position, scale = body.radius }, true);
        }

        private float GetReflectedFraction(CharacterBody player, float fraction)
        {
            // at most 20% of damage may ever be reflected within a second (checked on damage before reflection)
            float now = Time.fixedTime;
            // The window starts at the first reflection and is fixed rather than sliding: it
            // resets only once a full second has passed since its start.
            if (!reflectedThisSecond.TryGetValue(player, out var reflected) || now - reflected.second >= 1f)
                reflected = (now, 0f);
            // Example in a fresh window: a 0.01 fraction is raised to 0.05. A later 0.18 fraction
            // is cut to 0.15, so the total reaches 0.2, and any further hit that second returns 0.
            fraction = Mathf.Max(fraction, ReflectedDamageMinimum - reflected.damageReflected); // very generous, before the 20% rule
            fraction = Mathf.Clamp(fraction, 0f, Mathf.Max(0f, ReflectedDamageCap - reflected.damageReflected));
            // The value stored is the clamped one, so the sum for a window never passes 0.2.
            reflectedThisSecond[player] = (reflected.second, reflected.damageReflected + fraction);
            return fraction;
        }

        private void LoseHealth(HealthComponent healthComponent, CharacterBody healed)
        {
            // Example: a full combined health of 500 gives a loss of 100. With barrier 30 and
            // shield 50, both are emptied and health drops by the remaining 20.
            float damage = healthComponent.fullCombinedHealth * HealthLossPerHit;
            if (damage >= healthComponent.combinedHealth)
            {
                // The healed player is passed as both killer and attacker.
                healthComponent.Suicide(healed.gameObject, healed.gameObject);
                return;
            }
            // Barrier absorbs the loss first, then shield; the rest comes from health.
            float fromBarrier = Mathf.Min(damage, healthComponent.barrier);
            // The Network setters are used for these writes rather than plain fields.
            healthComponent.Networkbarrier = healthComponent.barrier - fromBarrier;
            damage -= fromBarrier;
            float fromShield = Mathf.Min(damage, healthComponent.shield);
            healthComponent.Networkshield = healthComponent.shield - fromShield;
            damage -= fromShield;
            healthComponent.Networkhealth = healthComponent.health - damage;
        }

        public override void Prepare()
        {
            // nothing to prepare
        }

        public override void Start(List<AbstractEvent> activeOtherEvents)
        {
            mirrored.Clear();
            // OrderBy sorts false before true, so each non-summoned body is decided before any
            // summoned body looks up its summoner.
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList.OrderBy(IsSummoned).ToList()) // summoners first, and they only pass mirroring on
                TryMirror(body);
        }

        public override void Stop()
        {
            reflectedThisSecond.Clear();
            lastShatter.Clear();
            lastFogDecay.Clear();
            EventLoot.Clear(this);

            // Each buff is removed only if present, and the null checks skip destroyed bodies
            // still in the set.
            foreach (CharacterBody body in mirrored)
            {
                if (body != null && body.HasBuff(RoR2Content.Buffs.LunarShell))
                    body.RemoveBuff(RoR2Content.Buffs.LunarShell);
                if (body != null && body.HasBuff(DLC3Content.Buffs.SolusWingInvulnerability))
                    body.RemoveBuff(DLC3Content.Buffs.SolusWingInvulnerability);
                if (body != null && body.healthComponent != null)
                {
                    body.RecalculateStats(); // no shield
                    // Once recalculated without the shield item, the current shield is cut down to
                    // the new maximum.
                    body.healthComponent.Networkshield = Mathf.Min(body.healthComponent.shield, body.healthComponent.fullShield);
                }
            }
            mirrored.Clear();
        }
    }
}
