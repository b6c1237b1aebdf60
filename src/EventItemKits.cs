/*
 * Picks one item kit per event and gives it as temporary items to every player and to every
 * non-neutral body not on the players' side, while scaling those enemies' damage by the kit's
 * multiplier. Prepare chooses a random kit whose item string is not blank and parses it into a set
 * of item indices. Start hands the kit to every living body, and a body-start hook covers bodies
 * spawned later. While the event is active, a hook blocks any item transformation whose result is
 * one of the kit's items. Stop destroys each body's ItemKitComponent, whose OnDisable destroys its
 * temporary inventory, and clears the chosen kit.
 */
using BepInEx.Configuration;
using HG;
using ItemStringParser;
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RandomEvents
{
    public class EventItemKits : AbstractEvent
    {
        public override EventTags Tags => EventTags.ReliesOnGivenItems;

        /// <summary>
        /// Filled from DefaultKits in AddConfig.
        /// </summary>
        private readonly List<Kit> kits = new List<Kit>();
        /// <summary>
        /// Chosen by Prepare and reset to null by Stop or when no kit is usable; every hook and
        /// GiveKit check it before acting.
        /// </summary>
        private Kit kit;
        /// <summary>
        /// Item indices of the chosen kit, rebuilt by Prepare and used to block transformations
        /// into kit items.
        /// </summary>
        private readonly HashSet<ItemIndex> kitItemIndices = new HashSet<ItemIndex>();

        public override bool LoadCondition() => true;
        public override bool Condition(List<AbstractEvent> activeOtherEvents) => GetKits().Count > 0;

        public override string GetEventConfigName() => "ItemKits";
        /// <summary>
        /// Before a kit has been chosen, the announcement falls back to the first default kit's
        /// name.
        /// </summary>
        public override string GetAnnouncement() => Language.GetStringFormatted("ANNOUNCE_EVENT_ITEM_KITS", kit?.name ?? DefaultKits[0].Item1);
        public override string GetDescription() => "All players and monsters get the same random item kit, e.g. Glass Cannon. Monsters deal less damage, depending on the kit.";
        public override string GetPopupDescription() => "You and the monsters get this kit's items.";
        public override string GetConditionDescription() => "At least one kit has items.";

        protected override void AddConfig(ConfigFile config)
        {
            foreach ((string name, string items, float monsterDamage) in DefaultKits)
            {
                kits.Add(new Kit() { name = name, items = items, monsterDamage = monsterDamage });
            }
        }

        public override void Preload() { }

        public override void Hook()
        {
            CharacterBody.onBodyStartGlobal += CharacterBody_onBodyStartGlobal;
            On.RoR2.HealthComponent.TakeDamage += HealthComponent_TakeDamage;
            On.RoR2.Inventory.ItemTransformation.TryTransform += ItemTransformation_TryTransform;
        }

        private void CharacterBody_onBodyStartGlobal(CharacterBody body)
        {
            // Only the server hands out kits, and only while the mod is enabled and this event is
            // active.
            if (ModConfig.Enabled.Value && NetworkServer.active && IsActive()) GiveKit(body);
        }

        private void GiveKit(CharacterBody body)
        {
            // Bodies without a team component and Neutral-team bodies never get a kit.
            if (kit == null || !body || !body.teamComponent || body.teamComponent.teamIndex == TeamIndex.Neutral) return;

            // Player-controlled bodies and bodies not on the players' side get the kit, so allies
            // such as minions on the players' side are skipped; item orbs are shown only for
            // players.
            if (body.isPlayerControlled || !Helper.IsPlayersSide(body))
            {
                body.gameObject.EnsureComponent<ItemKitComponent>().Give(kit.items, body.isPlayerControlled);
            }
        }

        private void HealthComponent_TakeDamage(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo damageInfo)
        {
            // Scales damage only when the attacker has a CharacterBody, is not on the players'
            // side and is not Neutral. With Glass Cannon at 0.25, a 100-damage hit becomes 25, and
            // the clamp turns a negative multiplier into zero damage.
            if (NetworkServer.active && IsActive() && kit != null && damageInfo != null && damageInfo.attacker && damageInfo.attacker.TryGetComponent(out CharacterBody attacker)
                && !Helper.IsPlayersSide(attacker) && attacker.teamComponent.teamIndex != TeamIndex.Neutral)
            {
                damageInfo.damage *= Mathf.Max(0, kit.monsterDamage);
            }

            orig(self, damageInfo);
        }

        private bool ItemTransformation_TryTransform(On.RoR2.Inventory.ItemTransformation.orig_TryTransform orig, ref Inventory.ItemTransformation self, Inventory inventory, out Inventory.ItemTransformation.TryTransformResult result)
        {
            // Returning false with a default result reports that no transformation happened, so
            // nothing can be transformed into a kit item.
            if (NetworkServer.active && IsActive() && kitItemIndices.Contains(self.newItemIndex))
            {
                result = default;
                return false;
            }

            return orig(ref self, inventory, out result);
        }

        /// <summary>
        /// Kits with a blank item string are unusable, and Condition requires at least one usable
        /// kit.
        /// </summary>
        private List<Kit> GetKits() => kits.Where(kit => !string.IsNullOrWhiteSpace(kit.items)).ToList();

        public override void Prepare()
        {
            var usableKits = GetKits();
            // RangeInt excludes its upper bound, so with the eight default kits the index falls in
            // 0 to 7.
            kit = usableKits.Count > 0 ? usableKits[RoR2Application.rng.RangeInt(0, usableKits.Count)] : null;
            kitItemIndices.Clear();
            if (kit != null)
            {
                Dictionary<PickupIndex, int> parsed = [];
                // Only the parsed keys are used here, because the block list needs to know which
                // items are in the kit, not how many.
                ItemStringParser.ItemStringParser.ParseItemString(kit.items, parsed, Log._logSource);
                foreach (PickupIndex pickupIndex in parsed.Keys)
                {
                    ItemIndex itemIndex = PickupCatalog.GetPickupDef(pickupIndex)?.itemIndex ?? ItemIndex.None;
                    if (itemIndex != ItemIndex.None)
                    {
                        kitItemIndices.Add(itemIndex);
                    }
                }
            }
        }

        public override void Start(List<AbstractEvent> activeOtherEvents)
        {
            // Prepare runs here if it has not already chosen a kit.
            if (kit == null) Prepare();
            // Loops over a copy of the body list, not the live list.
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList.ToList())
            {
                if (body.healthComponent && body.healthComponent.alive) GiveKit(body);
            }
        }

        public override void Stop()
        {
            foreach (CharacterBody body in CharacterBody.instancesList)
            {
                if (body && body.TryGetComponent(out ItemKitComponent kitComponent))
                {
                    UnityEngine.Object.Destroy(kitComponent);
                }
            }

            kit = null;
            kitItemIndices.Clear();
        }

        /// <summary>
        /// Each entry holds a kit name, an item string in which "10xCritGlasses" means ten of that
        /// item and "&amp;" joins items, and the monster damage multiplier.
        /// </summary>
        private static readonly (string, string, float)[] DefaultKits =
        [
            (  "Glass Cannon",
                "LunarDagger & 10xCritGlasses",
                0.25f
            ),
            (  "Bleed",
                "10xBleedOnHit & 3xCritGlasses & BleedOnHitAndExplode",
                0.5f
            ),
            (  "Bounce House",
                "5xFeather & 5xJumpBoost & FallBoots",
                1f
            ),
            (  "Proc Party",
                "3xChainLightning & 5xStickyBomb & 3xMissile & 3xIgniteOnKill",
                0.5f
            ),
            (  "Speedster",
                "5xHoof & 5xSprintBonus & 5xSyringe",
                0.7f
            ),
            (  "Tank",
                "5xBear & 10xArmorPlate & 10xFlatHealth & 2xKnurl",
                1f
            ),
            (  "Elemental",
                "2xFireRing & 2xIceRing & FireballsOnHit & LightningStrikeOnHit",
                0.5f
            ),
            (  "Behemoths",
                "3xBehemoth & ExplodeOnDeath & ExplodeOnDeathVoid",
                0.5f
            ),
        ];

        private class Kit
        {
            public string name;
            public string items;
            public float monsterDamage;
        }

        /// <summary>
        /// Holds at most one temporary inventory per body: Give returns early once one exists, so a
        /// body that starts again or meets Start and the spawn hook keeps a single grant.
        /// </summary>
        public class ItemKitComponent : MonoBehaviour
        {
            private TemporaryInventory inventory;

            public void Give(string itemString, bool showOrbs)
            {
                CharacterBody body = GetComponent<CharacterBody>();
                if (inventory || string.IsNullOrWhiteSpace(itemString) || !body || !body.inventory) return;

                inventory = gameObject.AddComponent<TemporaryInventory>();
                Dictionary<PickupIndex, int> parsed = [];
                ItemStringParser.ItemStringParser.ParseItemString(itemString, parsed, Log._logSource);
                foreach ((PickupIndex pickupIndex, int amount) in parsed)
                {
                    ItemIndex itemIndex = PickupCatalog.GetPickupDef(pickupIndex)?.itemIndex ?? ItemIndex.None;
                    // Pickups that are not items map to ItemIndex.None and are skipped, as are
                    // zero or negative amounts.
                    if (itemIndex != ItemIndex.None && amount > 0)
                    {
                        inventory.GiveTemporaryItem(itemIndex, amount);
                        if (showOrbs) ItemOrb.Fly(body.corePosition, body.gameObject, itemIndex);
                    }
                }
            }

            /// <summary>
            /// Runs when Stop destroys this component and when the object is disabled, removing the
            /// temporary inventory that holds the kit.
            /// </summary>
            private void OnDisable()
            {
                if (inventory)
                {
                    Destroy(inventory);
                }
            }
        }
    }
}
