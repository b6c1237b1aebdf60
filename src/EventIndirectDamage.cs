/*
 * While the event is active on the server, direct hits from players on other teams deal zero
 * damage, so only proc chains, damage over time and hits with the listed damage colours still
 * hurt. Each player body also gets a TemporaryInventory component filled with randomly rolled
 * on-hit items. The roll happens once per master and is reused for that player's later bodies. The
 * per-body map makes giving run once per body and lets Stop destroy each component.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace RandomEvents
{
    public class EventIndirectDamage : AbstractEvent
    {
        /// <summary>
        /// A hit with any of these damage colours counts as not direct and keeps its damage.
        /// </summary>
        private static readonly DamageColorIndex[] IndirectDamageColors = new DamageColorIndex[]
        {
            DamageColorIndex.Blight,
            DamageColorIndex.Bleed,
            DamageColorIndex.DeathMark,
            DamageColorIndex.DoppelgangerRoyalHoof,
            DamageColorIndex.Error,
            DamageColorIndex.FallDamage,
            DamageColorIndex.GravitationalAnomaly,
            DamageColorIndex.Heavybody,
            DamageColorIndex.Item,
            DamageColorIndex.Poison,
            DamageColorIndex.ProcBonusCoefficient,
            DamageColorIndex.ProcFruit,
            DamageColorIndex.Stack,
            DamageColorIndex.WormAfterburner,
        };

        /// <summary>
        /// Because this is an expression-bodied property, a new array is built on each access, so
        /// the content defs are read at call time. GetCandidates skips null entries.
        /// </summary>
        private static ItemDef[] OnHitItems => new ItemDef[]
        {
            RoR2Content.Items.BleedOnHit,
            RoR2Content.Items.StickyBomb,
            RoR2Content.Items.ChainLightning,
            RoR2Content.Items.Missile,
            RoR2Content.Items.FireRing,
            RoR2Content.Items.IceRing,
            DLC2Content.Items.StunAndPierce,
            DLC3Content.Items.SharedSuffering,
            DLC4Content.Items.WispOnKill,
            DLC4Content.Items.DreamDemon,
            DLC4Content.Items.CausticPheromones,
        };

        public override EventTags Tags { get { return EventTags.ReliesOnGivenItems; } }

        /// <summary>
        /// Numbers of rolls per tier. Rolls can repeat, so a player may get fewer distinct items
        /// than this.
        /// </summary>
        private const int CommonItems = 10;
        private const int UncommonItems = 5;

        public override bool LoadCondition()
        {
            return true;
        }

        public override bool Condition(List<AbstractEvent> activeOtherEvents)
        {
            return GetCandidates(ItemTier.Tier1).Count > 0 || GetCandidates(ItemTier.Tier2).Count > 0;
        }

        public override string GetEventConfigName()
        {
            return "IndirectDamage";
        }

        public override string GetAnnouncement()
        {
            return Language.GetStringFormatted("ANNOUNCE_EVENT_INDIRECT_DAMAGE");
        }

        public override string GetDescription()
        {
            return "Players' hits deal no damage, but their item effects and damage over time still do. All players get 10 common and 5 uncommon items with on-hit effects.";
        }

        public override string GetPopupDescription()
        {
            return "Only your item effects deal damage. You get on-hit items.";
        }

        public override string GetConditionDescription()
        {
            return "At least one common or uncommon item with an on-hit effect is available.";
        }

        protected override void AddConfig(ConfigFile config)
        {
        }

        readonly Dictionary<CharacterMaster, List<ItemIndex>> rolledItems = new Dictionary<CharacterMaster, List<ItemIndex>>();
        readonly Dictionary<CharacterBody, TemporaryInventory> inventories = new Dictionary<CharacterBody, TemporaryInventory>();

        public override void Preload()
        {
        }

        public override void Hook()
        {
            On.RoR2.HealthComponent.TakeDamage += HealthComponent_TakeDamage;
            CharacterBody.onBodyStartGlobal += CharacterBody_onBodyStartGlobal;
        }

        private void HealthComponent_TakeDamage(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo damageInfo)
        {
            // Applies only to player-controlled attackers hitting a body on another team with a
            // direct hit. The hit still goes through TakeDamage at zero damage, and the original
            // amount is restored afterwards.
            if (ModConfig.Enabled.Value && NetworkServer.active && IsActive() && damageInfo != null && damageInfo.attacker != null && self.body != null
                && damageInfo.attacker.TryGetComponent(out CharacterBody attacker) && attacker.isPlayerControlled && attacker.teamComponent.teamIndex != self.body.teamComponent.teamIndex
                && IsDirect(damageInfo))
            {
                float damage = damageInfo.damage;
                damageInfo.damage = 0f;
                orig(self, damageInfo);
                damageInfo.damage = damage;
                return;
            }

            orig(self, damageInfo);
        }

        /// <summary>
        /// A direct hit is one the player landed with their own attack - not a proc chain, a DoT or a hit
        /// with an indirect damage colour.
        /// </summary>
        internal static bool IsDirect(DamageInfo damageInfo)
        {
            // All four checks must hold; a non-zero proc chain mask marks a hit produced by a
            // proc.
            return damageInfo.procChainMask.mask == 0
                && damageInfo.dotIndex == DotController.DotIndex.None
                && (damageInfo.damageType.damageType & DamageType.DoT) == 0
                && !IndirectDamageColors.Contains(damageInfo.damageColorIndex);
        }

        private void CharacterBody_onBodyStartGlobal(CharacterBody body)
        {
            // Covers bodies that spawn or respawn while the event runs.
            if (ModConfig.Enabled.Value && NetworkServer.active && IsActive() && body.isPlayerControlled && body.master != null)
            {
                GiveItems(body);
            }
        }

        private static List<ItemIndex> GetCandidates(ItemTier tier)
        {
            // Without a run, availability is not checked; inside a run, only items available in
            // that run are kept.
            return OnHitItems.Where(itemDef => itemDef != null && itemDef.tier == tier && (Run.instance == null || Run.instance.availableItems.Contains(itemDef.itemIndex)))
                .Select(itemDef => itemDef.itemIndex)
                .ToList();
        }

        /// <summary>
        /// Picks with replacement, and yields nothing when there are no candidates. The iterator is
        /// lazy, so the candidates are computed when GiveItems enumerates it. Example: with 3
        /// common candidates, 10 rolls give 10 picks from those 3.
        /// </summary>
        private static IEnumerable<ItemIndex> Roll(ItemTier tier, int count)
        {
            List<ItemIndex> candidates = GetCandidates(tier);

            for (int i = 0; candidates.Count > 0 && i < count; i++)
            {
                yield return candidates[RoR2Application.rng.RangeInt(0, candidates.Count)];
            }
        }

        private void GiveItems(CharacterBody body)
        {
            // Skips bodies without an inventory and bodies already given items.
            if (body.inventory == null || inventories.ContainsKey(body))
            {
                return;
            }

            // Roll once per player; a respawned body keeps its items.
            if (!rolledItems.TryGetValue(body.master, out List<ItemIndex> items))
            {
                items = Roll(ItemTier.Tier1, CommonItems).Concat(Roll(ItemTier.Tier2, UncommonItems)).ToList();
                rolledItems[body.master] = items;
            }

            // The component is recorded per body so Stop can destroy it later.
            TemporaryInventory inventory = body.gameObject.AddComponent<TemporaryInventory>();
            inventories[body] = inventory;

            // Grouping gives each item once with its full count and sends one orb per distinct
            // item. Example: rolls [A, A, B] give A×2 and B×1 with two orbs.
            foreach (IGrouping<ItemIndex, ItemIndex> stack in items.GroupBy(itemIndex => itemIndex))
            {
                inventory.GiveTemporaryItem(stack.Key, stack.Count());
                ItemOrb.Fly(body.corePosition + Vector3.up * 5f, body.gameObject, stack.Key);
            }
        }

        public override void Prepare()
        {
        }

        public override void Start(List<AbstractEvent> activeOtherEvents)
        {
            // Both maps are emptied before giving, so every player gets a fresh roll on each
            // activation.
            rolledItems.Clear();
            inventories.Clear();

            foreach (CharacterBody body in Helper.GetLivingPlayerBodies())
            {
                GiveItems(body);
            }
        }

        public override void Stop()
        {
            foreach (TemporaryInventory inventory in inventories.Values)
            {
                // Components already destroyed along with their bodies compare equal to null and
                // are skipped.
                if (inventory != null)
                {
                    Object.Destroy(inventory);
                }
            }

            inventories.Clear();
            rolledItems.Clear();
        }
    }
}
