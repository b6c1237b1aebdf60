/*
 * Adds Void Infestors to the monster spawn pool while the event runs, and moves infestors that
 * spawn on the monster team onto the void team. Start copies the current pool's choices, adds an
 * infestor card weighted to a fixed share of the total weight, and installs the new pool through
 * MonsterPool.Replace; Stop hands the same owner back to Restore. The spawn card is built on first
 * lookup and cached in spawnCard, and both Condition and Start look it up. The body-start hook
 * acts only on the server while the event is active.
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
    /// <summary>The Void Infestor from Survivors of the Void joins the pool, making up about a third of all spawns. Monsters they leap at turn into void elites.</summary>
    public class EventVoidInfection : AbstractEvent
	{
		/// <summary>
		/// Start clamps this to 0..0.95, so the divisor 1 - share never reaches zero.
		/// </summary>
		private const float InfestorShare = 0.33f; // fraction of all spawns that become Void Infestors

		private CharacterSpawnCard spawnCard;

		public override EventTags Tags => EventTags.OnlyAffectsMonsters | EventTags.ChangesMonsterSpawns;

		public override bool LoadCondition()
		{
			return true;
		}

		public override bool Condition(List<AbstractEvent> activeOtherEvents)
		{
			return !Helper.IsBossFight() && DLC1Content.DLC1 != null && Run.instance != null && Run.instance.IsExpansionEnabled(DLC1Content.DLC1) && MonsterPool.GetChoices().Count > 0 && GetSpawnCard() != null;
		}

		public override string GetEventConfigName() => "VoidInfection";

		public override string GetAnnouncement()
		{
			return Language.GetStringFormatted("ANNOUNCE_EVENT_VOID_INFECTION");
		}

		public override string GetDescription()
		{
			return "Void Infestors join the monsters, about a third of them. The monsters they leap at turn into void elites that fight everyone.";
		}

		public override string GetPopupDescription()
		{
			return "Void Infestors are everywhere, turning monsters into void elites!";
		}

		public override string GetConditionDescription()
		{
			return "Survivors of the Void is enabled. Not during a boss fight.";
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
		}

		/// <summary>A spawn card built around the VoidInfestorMaster prefab.</summary>
		private CharacterSpawnCard GetSpawnCard()
		{
			// If the master prefab isn't found, nothing is cached and the next call tries again.
			if (spawnCard == null)
			{
				GameObject master = MasterCatalog.FindMasterPrefab("VoidInfestorMaster");
				if (master == null)
				{
					return null;
				}

				spawnCard = ScriptableObject.CreateInstance<CharacterSpawnCard>();
				spawnCard.name = "cscVoidInfestor";
				spawnCard.prefab = master;
				spawnCard.sendOverNetwork = true;
				spawnCard.hullSize = HullClassification.Human;
				spawnCard.nodeGraphType = global::RoR2.Navigation.MapNodeGroup.GraphType.Ground;
				spawnCard.forbiddenFlags = global::RoR2.Navigation.NodeFlags.NoCharacterSpawn;
				spawnCard.directorCreditCost = 5;
			}

			return spawnCard;
		}

		private void CharacterBody_onBodyStartGlobal(CharacterBody body)
		{
			// Team changes are made on the server only.
			if (!NetworkServer.active || !IsActive() || body == null || body.master == null || body.teamComponent == null)
			{
				return;
			}

			// Only infestors on the monster team are switched. The master's team and the live
			// body's team component are both set.
			if (body.teamComponent.teamIndex == TeamIndex.Monster && body.bodyIndex == BodyCatalog.FindBodyIndex("VoidInfestorBody"))
			{
				body.master.teamIndex = TeamIndex.Void;
				body.teamComponent.teamIndex = TeamIndex.Void;
			}
		}

		public override void Prepare()
		{
		}

		public override void Start(List<AbstractEvent> activeOtherEvents)
		{
			// With the SingleMonsterType artifact enabled, the pool is left untouched.
			if (RunArtifactManager.instance != null && RunArtifactManager.instance.IsArtifactEnabled(RoR2Content.Artifacts.SingleMonsterType))
			{
				return;
			}

			List<WeightedSelection<DirectorCard>.ChoiceInfo> choices = MonsterPool.GetChoices();
			float share = Mathf.Clamp(InfestorShare, 0f, 0.95f);
			float total = choices.Sum(choice => choice.weight);

			// solving w / (total + w) = share keeps the normal mix and gives the infestors their share
			if (total <= 0f || share <= 0f || GetSpawnCard() == null)
			{
				return;
			}

			// The existing choices keep their own weights. Only the infestor card is added on top.
			WeightedSelection<DirectorCard> pool = new WeightedSelection<DirectorCard>(8);
			foreach (WeightedSelection<DirectorCard>.ChoiceInfo choice in choices)
			{
				pool.AddChoice(choice);
			}
			// Worked example: with a total of 12 and a share of 0.33, the weight is 12 × 0.33 /
			// 0.67 ≈ 5.91, and 5.91 / 17.91 ≈ 0.33.
			pool.AddChoice(new DirectorCard
			{
				spawnCard = GetSpawnCard(),
				selectionWeight = 1,
				spawnDistance = global::RoR2.DirectorCore.MonsterSpawnDistance.Standard
			}, total * share / (1f - share));

			// This event is passed as the owner, matching the Restore call in Stop.
			MonsterPool.Replace(this, pool);
		}

		public override void Stop()
		{
			MonsterPool.Restore(this);
		}
	}
}
