/*
 * Limits monster spawns to ground walkers that can sprint and gives every non-player, non-neutral
 * body a temporary SprintDamage item (Ritual Helmet). It keeps that item's charge buff topped up
 * and forces the AI to sprint, while cutting non-hazard damage to player-controlled bodies. Start
 * filters the monster pool with CanRun and equips existing bodies, and the spawn hook equips later
 * ones. GiveHelmet records bodies in a set, and a fixed-update timer refills their charges every
 * quarter second. Stop restores the pool and clears the temporary items through EventLoot.
 */
using BepInEx.Configuration;
using RoR2;
using RoR2.Navigation;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using static RoR2.CombatDirector;

namespace RandomEvents
{
	public class EventRitualHelmets : AbstractEvent
	{
		/// <summary>
		/// Multiplier on damage to player-controlled bodies. The description shows it as round((1 −
		/// 0.34) × 100) = 66% less.
		/// </summary>
		private const float DamageTakenMultiplier = 0.34f;
		private const bool ForceSprint = true;
		private const float ChargeInterval = 0.25f;
		/// <summary>
		/// Bodies this event equipped; only these get their charges refilled.
		/// </summary>
		private readonly HashSet<CharacterBody> helmeted = new HashSet<CharacterBody>();
		/// <summary>
		/// Counts down in fixed steps. When it reaches zero or below, a refill pass runs and the
		/// timer resets to ChargeInterval.
		/// </summary>
		private float chargeTimer;

		public override EventTags Tags => EventTags.OnlyAffectsMonsters | EventTags.ChangesMonsterSpawns;

		public override bool LoadCondition()
		{
			return true;
		}

		public override bool Condition(List<AbstractEvent> activeOtherEvents)
		{
			if (Helper.IsBossFight())
			{
				return false;
			}
			// The item and its buff come from the DLC4 content, so the event needs that expansion
			// loaded and enabled in the current run.
			if (!DLC4Content.DLC4 || !Run.instance || !Run.instance.IsExpansionEnabled(DLC4Content.DLC4))
			{
				return false;
			}
			// Requires at least one pool entry that passes CanRun, so the filter applied in Start
			// has a card to keep.
			return MonsterPool.GetChoices().Any(CanRun);
		}

		private static bool CanRun(WeightedSelection<DirectorCard>.ChoiceInfo choice)
		{
			// Rejects zero-weight or incomplete cards and cards that don't use the ground node
			// graph.
			if (choice.weight <= 0f || choice.value == null || choice.value.spawnCard == null || choice.value.spawnCard.nodeGraphType != MapNodeGroup.GraphType.Ground)
			{
				return false;
			}
			CharacterMaster master = choice.value.spawnCard.prefab != null ? choice.value.spawnCard.prefab.GetComponent<CharacterMaster>() : null;
			CharacterBody body = master != null && master.bodyPrefab != null ? master.bodyPrefab.GetComponent<CharacterBody>() : null;
			//Needs to be able to move at all
			if (body == null || body.baseMoveSpeed <= 0f || body.GetComponent<CharacterMotor>() == null)
			{
				return false;
			}
			//Worms have their own body state machine, Hermit Crabs slide instead of running
			if (body.GetComponent<WormBodyPositions2>() != null || body.name == "HermitCrabBody")
			{
				return false;
			}
			//Main state machine must be a ground state that actually reads the sprint input
			EntityStateMachine main = EntityStateMachine.FindByCustomName(body.gameObject, "Body");
			Type state = main != null ? main.mainStateType.stateType : null;
			// A missing Body machine or main state type rejects the card.
			return state != null && typeof(EntityStates.GenericCharacterMain).IsAssignableFrom(state);
		}

		public override string GetEventConfigName()
		{
			return "RitualHelmets";
		}

		public override string GetAnnouncement()
		{
			return Language.GetStringFormatted("ANNOUNCE_EVENT_RITUAL_HELMETS");
		}

		public override string GetDescription()
		{
			return "Only monsters that can sprint spawn, all with an always charged Ritual Helmet, but players take " + (int)Mathf.Round((1f - DamageTakenMultiplier) * 100f) + "% less damage.";
		}

		public override string GetPopupDescription()
		{
			return "All monsters wear a Ritual Helmet. You take much less damage.";
		}

		public override string GetConditionDescription()
		{
			return "Hallowed Concepts is enabled. Not during a boss fight. The stage has monsters that can sprint.";
		}

		protected override void AddConfig(ConfigFile config)
		{
		}

		public override void Preload()
		{
		}

		public override void Hook()
		{
			CharacterBody.onBodyStartGlobal += CharacterBody_onBodyStartGlobal;
			On.RoR2.HealthComponent.TakeDamage += HealthComponent_TakeDamage;
			On.RoR2.CharacterAI.BaseAI.UpdateBodyInputs += BaseAI_UpdateBodyInputs;
			RoR2Application.onFixedUpdate += RoR2Application_onFixedUpdate;
		}

		private void RoR2Application_onFixedUpdate()
		{
			if (!NetworkServer.active || !IsActive())
			{
				return;
			}
			chargeTimer -= Time.fixedDeltaTime;
			if (chargeTimer > 0f)
			{
				return;
			}
			// The timer is reset rather than carried over. With a 0.02 s step, 0.25 takes 13 steps
			// to reach zero or below, so a pass runs about every 0.26 s. The first tick after
			// Start runs at once because the timer starts at 0.
			chargeTimer = ChargeInterval;
			// Destroyed bodies are pruned; dead ones stay in the set but are skipped below.
			helmeted.RemoveWhere(body => body == null);
			foreach (CharacterBody body in helmeted)
			{
				// The count is raised only when it is below maxCharges, so a full stack isn't
				// rewritten each pass.
				if (body.healthComponent.alive && body.GetBuffCount(DLC4Content.Buffs.SprintDamageReady) < EntityStates.SprintDamage.Inactive.maxCharges)
				{
					body.SetBuffCount(DLC4Content.Buffs.SprintDamageReady.buffIndex, EntityStates.SprintDamage.Inactive.maxCharges);
				}
			}
		}

		private void CharacterBody_onBodyStartGlobal(CharacterBody body)
		{
			if (NetworkServer.active && IsActive())
			{
				GiveHelmet(body);
			}
		}

		private void GiveHelmet(CharacterBody body)
		{
			// Skips player and neutral teams and any body that already has the item. A body
			// reached by both Start and the spawn hook gets one helmet, and bodies holding the
			// item from elsewhere never enter the set or get refills.
			if (body != null && body.inventory != null && body.teamComponent.teamIndex != TeamIndex.Player && body.teamComponent.teamIndex != TeamIndex.Neutral && body.inventory.GetItemCountEffective(DLC4Content.Items.SprintDamage) <= 0)
			{
				// Given through EventLoot under this event, the same key Stop passes to
				// EventLoot.Clear.
				EventLoot.GetInventory(this, body).GiveTemporaryItem(DLC4Content.Items.SprintDamage.itemIndex);
				helmeted.Add(body);
			}
		}

		private void HealthComponent_TakeDamage(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo damageInfo)
		{
			// Hazard damage passes at full strength. Otherwise a 100-damage hit on a player
			// becomes 34.
			if (NetworkServer.active && IsActive() && damageInfo != null && self.body != null && self.body.isPlayerControlled && !Helper.IsHazard(damageInfo))
			{
				damageInfo.damage *= Mathf.Max(0f, DamageTakenMultiplier);
			}
			orig(self, damageInfo);
		}

		private void BaseAI_UpdateBodyInputs(On.RoR2.CharacterAI.BaseAI.orig_UpdateBodyInputs orig, RoR2.CharacterAI.BaseAI self)
		{
			// orig runs first, so the forced sprint overrides whatever the AI chose. This check
			// covers any AI body holding the item, not just members of the set, and isn't limited
			// to the server.
			orig(self);
			if (IsActive() && self.body != null && self.bodyInputBank != null && self.body.inventory != null && self.body.inventory.GetItemCountEffective(DLC4Content.Items.SprintDamage) > 0)
			{
				self.bodyInputBank.sprint.down = true;
				self.bodyInputBank.rawSprintInput.down = true;
			}
		}

		public override void Prepare()
		{
		}

		public override void Start(List<AbstractEvent> activeOtherEvents)
		{
			helmeted.Clear();
			chargeTimer = 0f;
			// Bodies already alive are equipped even if their card fails CanRun; the filter only
			// affects spawns.
			MonsterPool.Filter(this, CanRun);
			foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
			{
				GiveHelmet(body);
			}
		}

		public override void Stop()
		{
			// Undoes both changes keyed by this event: the pool filter and the temporary items
			// handed out.
			MonsterPool.Restore(this);
			EventLoot.Clear(this);
			helmeted.Clear();
		}
	}
}
