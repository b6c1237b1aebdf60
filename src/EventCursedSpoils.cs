/*
 * Runs a server-side event in which each monster kill gives every living player one temporary item
 * rolled from the small-chest drop tiers. Damage that players take from non-player attackers
 * builds up per player and turns into temporary RoamingItemDisable items. Hook subscribes the two
 * handlers, and each returns early unless the server is active and the event is running. A
 * per-body dictionary carries leftover damage between hits; Start and Stop both clear it, and Stop
 * also clears what EventLoot granted for this event.
 */
using BepInEx.Configuration;
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RandomEvents
{
	public class EventCursedSpoils : AbstractEvent
	{
		/// <summary>
		/// Fraction of the computed max health that each hex costs.
		/// </summary>
		private const float HexDamage = 0.25f;

		public override EventTags Tags
		{
			get
			{
				return EventTags.OnlyAffectsMonsters;
			}
		}

		public override EventTags ExcludedTags
		{
			get
			{
				return EventTags.ReliesOnGivenItems;
			}
		}

		public override bool LoadCondition()
		{
			return true;
		}

		public override bool Condition(List<AbstractEvent> activeOtherEvents)
		{
			// The event can only be picked when the DLC4 expansion is enabled in the current run.
			return DLC4Content.DLC4 != null && Run.instance != null && Run.instance.IsExpansionEnabled(DLC4Content.DLC4);
		}

		public override string GetEventConfigName()
		{
			return "CursedSpoils";
		}

		public override string GetAnnouncement()
		{
			return Language.GetStringFormatted("ANNOUNCE_EVENT_CURSED_SPOILS");
		}

		public override string GetDescription()
		{
			return "Every kill gives each player a temporary item, but taking damage from monsters brings hexes that disable items.";
		}

		public override string GetPopupDescription()
		{
			return "Kills give temporary items, but monster hits bring hexes.";
		}

		public override string GetConditionDescription()
		{
			return "Hallowed Concepts is enabled.";
		}

		protected override void AddConfig(ConfigFile config)
		{
		}

		public override void Preload()
		{
		}

		public override void Hook()
		{
			GlobalEventManager.onCharacterDeathServer += GlobalEventManager_onCharacterDeathServer;
			GlobalEventManager.onServerDamageDealt += GlobalEventManager_onServerDamageDealt;
		}

		private void GlobalEventManager_onCharacterDeathServer(DamageReport damageReport)
		{
			// Any victim team except Player and Neutral counts as a monster kill here.
			if (!NetworkServer.active || !IsActive() || damageReport.victimBody == null || damageReport.victimTeamIndex == TeamIndex.Player || damageReport.victimTeamIndex == TeamIndex.Neutral || Run.instance == null)
			{
				return;
			}

			foreach (CharacterBody player in Helper.GetLivingPlayerBodies())
			{
				ItemIndex item = RollItem();
				if (item == ItemIndex.None)
				{
					// A failed roll exits the whole loop, so players later in the list also get no
					// item for this kill.
					return;
				}

				// Each player gets a separate roll, so players can receive different items.
				EventLoot.GetInventory(this, player).GiveTemporaryItem(item, 1);
				ItemOrb.FlySilently(damageReport.victimBody.corePosition, player.gameObject, item);
			}
		}

		private static ItemIndex RollItem()
		{
			WeightedSelection<List<PickupIndex>> selector = Run.instance.smallChestDropTierSelector;
			if (selector.Count == 0)
			{
				return ItemIndex.None;
			}

			// First picks a tier by weighted selection, then picks one entry from that tier's
			// list.
			List<PickupIndex> dropTable = selector.Evaluate(RoR2Application.rng.nextNormalizedFloat);
			if (dropTable == null || dropTable.Count == 0)
			{
				return ItemIndex.None;
			}

			PickupDef pickupDef = PickupCatalog.GetPickupDef(dropTable[RoR2Application.rng.RangeInt(0, dropTable.Count)]);
			return pickupDef?.itemIndex ?? ItemIndex.None;
		}

		private void GlobalEventManager_onServerDamageDealt(DamageReport damageReport)
		{
			CharacterBody victimBody = damageReport.victimBody;
			// Only counts positive damage to player-controlled bodies from attackers on a team
			// other than Player or None.
			if (!NetworkServer.active || !IsActive() || victimBody == null || !victimBody.isPlayerControlled || damageReport.damageDealt <= 0f || damageReport.attackerTeamIndex == TeamIndex.Player || damageReport.attackerTeamIndex == TeamIndex.None)
			{
				return;
			}

			// Uses base and per-level health only, so item bonuses don't raise the threshold. For
			// example, base 110 and growth 33 at level 3 give 176, so the threshold is 44.
			float maxHealth = victimBody.baseMaxHealth + victimBody.levelMaxHealth * (victimBody.level - 1f);
			// The floor of 1 keeps the loop below finite.
			float hexThreshold = Mathf.Max(1f, maxHealth * HexDamage);
			float accumulatedDamage = damageTaken.GetValueOrDefault(victimBody) + damageReport.damageDealt;
			int hexesToGive = 0;
			// For example, 30 stored plus a 100-damage hit is 130 against a threshold of 44, which
			// gives 2 hexes and stores 42.
			while (accumulatedDamage >= hexThreshold)
			{
				accumulatedDamage -= hexThreshold;
				hexesToGive++;
			}
			damageTaken[victimBody] = accumulatedDamage;

			if (hexesToGive > 0)
			{
				EventLoot.GetInventory(this, victimBody).GiveTemporaryItem(DLC4Content.Items.RoamingItemDisable.itemIndex, hexesToGive);
				// Orbs start at the attacker, or 4 units above the victim if there is no attacker
				// body.
				Vector3 flyFrom = damageReport.attackerBody != null ? damageReport.attackerBody.corePosition : victimBody.corePosition + Vector3.up * 4f;
				for (int i = 0; i < hexesToGive; i++)
				{
					ItemOrb.FlySilently(flyFrom, victimBody.gameObject, DLC4Content.Items.RoamingItemDisable.itemIndex);
				}
			}
		}

		public override void Prepare()
		{
		}

		public override void Start(List<AbstractEvent> activeOtherEvents)
		{
			damageTaken.Clear();
		}

		public override void Stop()
		{
			EventLoot.Clear(this);
			damageTaken.Clear();
		}

		/// <summary>
		/// Leftover damage per body, kept across hits until Start or Stop clears it.
		/// </summary>
		private readonly Dictionary<CharacterBody, float> damageTaken = new Dictionary<CharacterBody, float>();
	}
}
