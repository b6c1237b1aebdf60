/*
 * Swaps survivors and items among players, or turns a lone player into a random other survivor,
 * until the event stops. Start picks participants in a rotation where each player can use the next
 * player's body. It lends items along that rotation and puts a SurvivorSwapComponent on each
 * master to hold the borrowed body prefab and loadout. Hooks stop the game from restoring the
 * original body while that component is enabled, skip Enigma's body-start handling while the event
 * runs, and give a lone player's bodies armor buffs. Stop returns items and buffs, then disables
 * and destroys the components; their OnDisable restores body, loadout and microbot count.
 */
using BepInEx.Configuration;
using HG;
using RoR2;
using RoR2.ExpansionManagement;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RandomEvents
{
	public class EventSurvivorSwap : AbstractEvent
	{
		private const int ArmorBuffs = 2;

		private readonly ItemSwap itemSwap = new ItemSwap();
		private readonly BuffTracker buffs = new BuffTracker();

		private CharacterMaster aloneMaster;

		public override EventTags Tags => EventTags.SwapsOrSharesItems | EventTags.ChangesPlayerBody;
		public override EventTags ExcludedTags => EventTags.SwapsOrSharesItems | EventTags.ChangesPlayerBody;

		public override bool LoadCondition() { return true; }

		// The event never runs during the teleporter event or a boss fight.
		public override bool Condition(List<AbstractEvent> activeOtherEvents)
		{
			TeleporterInteraction teleporter = TeleporterInteraction.instance;

			// The event is refused during a boss fight and while the teleporter is
			// idle-to-charging or charging.
			if (Helper.IsBossFight() || (teleporter != null && (teleporter.isIdleToCharging || teleporter.isCharging)))
			{
				return false;
			}

			List<CharacterBody> participants = GetParticipants();

			// Either a swap between at least two players, or being alone with another survivor available
			return participants.Count >= 2 ||
				(participants.Count == 1 && GetSurvivorCandidates(participants[0].master).Count > 0);
		}

		public override string GetEventConfigName() { return "SurvivorSwap"; }

		public override string GetAnnouncement() { return Language.GetStringFormatted("ANNOUNCE_EVENT_SURVIVOR_SWAP"); }

		public override string GetDescription()
		{
			return "Players swap survivors and items with each other. Alone, you become a random survivor.";
		}

		public override string GetPopupDescription() { return "Swap survivors and items with another player!"; }

		public override string GetConditionDescription() { return "Not during the teleporter event or a boss fight."; }

		protected override void AddConfig(ConfigFile config) { }

		public override void Preload() { }

		public override void Hook()
		{
			On.RoR2.CharacterMaster.RestoreOriginalBodyPrefab += CharacterMaster_RestoreOriginalBodyPrefab;
			CharacterBody.onBodyStartGlobal += CharacterBody_onBodyStartGlobal;
			On.RoR2.Artifacts.EnigmaArtifactManager.OnPlayerCharacterBodyStartServer += EnigmaArtifactManager_OnPlayerCharacterBodyStartServer;
		}

		public override bool SuppressesHereticTransformation => true;

		private void CharacterBody_onBodyStartGlobal(CharacterBody body)
		{
			// This fires for every body that starts, but only bodies of the lone swapped player
			// get buffs, including bodies from later respawns. The tracker records each buff so
			// Stop can remove them all.
			if (NetworkServer.active && IsActive() && aloneMaster != null && body.master == aloneMaster)
			{
				for (int i = 0; i < ArmorBuffs; i++)
				{
					buffs.Add(body, DLC4Content.Buffs.MinorArmorBuff);
				}
			}
		}

		// The original body must not be restored while the swap component is enabled.
		private void CharacterMaster_RestoreOriginalBodyPrefab(On.RoR2.CharacterMaster.orig_RestoreOriginalBodyPrefab orig, CharacterMaster self)
		{
			// Returning early keeps the borrowed body prefab in place. Once Stop disables the
			// component, the call goes through to the game again.
			if (NetworkServer.active && self.TryGetComponent(out SurvivorSwapComponent component) && component.enabled)
			{
				return;
			}

			orig(self);
		}

		// Enigma's handling of player body starts is skipped while the event is active.
		private void EnigmaArtifactManager_OnPlayerCharacterBodyStartServer(On.RoR2.Artifacts.EnigmaArtifactManager.orig_OnPlayerCharacterBodyStartServer orig, CharacterBody characterBody)
		{
			if (!IsActive())
			{
				orig(characterBody);
			}
		}

		private static bool CanUseBody(CharacterMaster master, GameObject bodyPrefab)
		{
			ExpansionRequirementComponent requirement = bodyPrefab.GetComponent<ExpansionRequirementComponent>();

			// A body counts as usable when its prefab has no expansion requirement, when the
			// master is not player-controlled, or when the requirement accepts the player.
			return requirement == null || master.playerCharacterMasterController == null || requirement.PlayerCanUseBody(master.playerCharacterMasterController);
		}

		// Living players whose body is their master's survivor body.
		// A random order where everyone can use the next player's body is preferred.
		private static List<CharacterBody> GetParticipants()
		{
			// Only players whose current body matches their master's body prefab and is a survivor
			// take part, so anyone in some other body is left out.
			List<CharacterBody> bodies = Helper.GetLivingPlayerBodies()
				.Where(body =>
					body.master.bodyPrefab != null &&
					SurvivorCatalog.GetSurvivorIndexFromBodyIndex(body.bodyIndex) != SurvivorIndex.None &&
					BodyCatalog.FindBodyIndex(body.master.bodyPrefab) == body.bodyIndex)
				.ToList();

			// Up to 20 random orders are tried for a valid rotation
			for (int attempt = 0; attempt < 20; attempt++)
			{
				List<CharacterBody> order = bodies.OrderBy(_ => RoR2Application.rng.nextNormalizedFloat).ToList();

				// The check wraps round. With players A, B and C, A must be able to use B's body,
				// B must use C's, and C must use A's. With no players, All is true and the empty
				// order is returned.
				bool valid = Enumerable.Range(0, order.Count).All(i =>
					CanUseBody(order[i].master, order[(i + 1) % order.Count].master.bodyPrefab));

				if (valid)
				{
					return order;
				}
			}

			// Otherwise only players who can use every other player's body take part
			return bodies
				.Where(body => bodies.All(other => CanUseBody(body.master, other.master.bodyPrefab)))
				.OrderBy(_ => RoR2Application.rng.nextNormalizedFloat)
				.ToList();
		}

		// No hidden survivors, none the player already is and nothing whose unlockable or expansion the player lacks.
		private static List<SurvivorDef> GetSurvivorCandidates(CharacterMaster master)
		{
			// For a master without a player controller the network user is null, and the
			// unlockable check below is skipped.
			NetworkUser networkUser = master.playerCharacterMasterController != null ? master.playerCharacterMasterController.networkUser : null;

			return SurvivorCatalog.orderedSurvivorDefs
				.Where(survivorDef =>
				{
					if (survivorDef == null || survivorDef.hidden || survivorDef.bodyPrefab == null ||
						survivorDef.bodyPrefab == master.bodyPrefab ||
						(survivorDef.unlockableDef != null && networkUser != null && !networkUser.unlockables.Contains(survivorDef.unlockableDef)))
					{
						return false;
					}

					// Bodies the player cannot use are left out
					if (!CanUseBody(master, survivorDef.bodyPrefab))
					{
						return false;
					}

					ExpansionDef expansion = survivorDef.GetRequiredExpansion();

					// A survivor that needs an expansion only counts when a run exists and that
					// expansion is enabled in it.
					return expansion == null || (Run.instance != null && Run.instance.IsExpansionEnabled(expansion));
				})
				.ToList();
		}

		private static string GetSurvivorName(GameObject bodyPrefab)
		{
			return Language.GetString(bodyPrefab.GetComponent<CharacterBody>().baseNameToken);
		}

		private static void Swap(CharacterMaster master, GameObject bodyPrefab, Loadout loadout)
		{
			// EnsureComponent reuses an existing swap component, so a second swap still restores
			// the body recorded by the first.
			master.gameObject.EnsureComponent<SurvivorSwapComponent>().SetSurvivor(bodyPrefab, loadout);

			CharacterBody body = master.GetBody();

			if (body != null)
			{
				// Respawning at the current position and rotation applies the new body at once. A
				// master with no body only gets the new prefab for its next spawn.
				master.Respawn(body.transform.position, body.transform.rotation, false);
			}
		}

		public override void Prepare() { }

		public override void Start(List<AbstractEvent> activeOtherEvents)
		{
			List<CharacterBody> participants = GetParticipants();

			if (participants.Count >= 2)
			{
				List<CharacterMaster> masters = participants.Select(body => body.master).ToList();
				List<string> names = participants.Select(ChatHelper.GetColoredPlayerName).ToList();

				// Each player takes the survivor of the next one in the rotation
				List<CharacterMaster> others = masters.Skip(1).Concat(masters.Take(1)).ToList();
				List<GameObject> bodyPrefabs = others.Select(other => other.bodyPrefab).ToList();

				// Copies of the other players' loadouts, returned after the swap
				List<Loadout> loadouts = others.Select(other =>
				{
					Loadout copy = Loadout.RequestInstance();
					other.loadout.Copy(copy);
					return copy;
				}).ToList();

				itemSwap.Lend(masters, others);

				for (int i = 0; i < masters.Count; i++)
				{
					Swap(masters[i], bodyPrefabs[i], loadouts[i]);
					Loadout.ReturnInstance(loadouts[i]);

					// The message names the player, the survivor they take, and the next player in
					// the rotation, whose survivor it was.
					ChatHelper.SendEventMessage("EVENT_SURVIVOR_SWAP_TAKES", names[i], GetSurvivorName(bodyPrefabs[i]), names[(i + 1) % names.Count]);
				}
			}
			else if (participants.Count == 1)
			{
				CharacterMaster master = participants[0].master;
				List<SurvivorDef> candidates = GetSurvivorCandidates(master);

				if (candidates.Count > 0)
				{
					SurvivorDef survivor = candidates[RoR2Application.rng.RangeInt(0, candidates.Count)];

					ChatHelper.SendEventMessage("EVENT_SURVIVOR_SWAP_RANDOM", ChatHelper.GetColoredPlayerName(participants[0]), GetSurvivorName(survivor.bodyPrefab));

					// aloneMaster must be set before Swap: its respawn starts the new body, and
					// the body-start hook only buffs that body if aloneMaster already matches.
					aloneMaster = master;
					// A null loadout leaves the player's own loadout in place, and the component
					// saves no copy to restore.
					Swap(master, survivor.bodyPrefab, null);
				}
			}
		}

		public override void Stop()
		{
			itemSwap.Return();
			aloneMaster = null;
			buffs.RemoveAll();

			foreach (PlayerCharacterMasterController playerMasterController in PlayerCharacterMasterController.instances)
			{
				if (playerMasterController.master != null && playerMasterController.master.TryGetComponent(out SurvivorSwapComponent component))
				{
					CharacterBody body = playerMasterController.master.GetBody();
					// This must be read before the component is disabled, because OnDisable clears
					// the prefab that IsSwappedBody compares against.
					bool swapped = body != null && component.IsSwappedBody(body);

					// Disabling first runs OnDisable's restoration right away, and the
					// original-body hook then lets calls through. Destroy alone would only take
					// effect at the end of the frame.
					component.enabled = false;
					Object.Destroy(component);

					// Back to the own survivor, while the stage is still going
					if (swapped && Stage.instance != null && !Stage.instance.completed)
					{
						playerMasterController.master.Respawn(body.transform.position, body.transform.rotation, false);
					}
				}
			}
		}

		// Keeps the swapped body until the event ends, then restores the owner's survivor.
		public class SurvivorSwapComponent : MonoBehaviour
		{
			/// <summary>
			/// Set only on the first SetSurvivor call, so repeated swaps still restore the player's
			/// own first body.
			/// </summary>
			private GameObject ownBodyPrefab;
			private GameObject survivorBodyPrefab;
			private Loadout ownLoadout;

			// Microbot count from before the swap, any added by the swap are taken out again
			private int microbotsBefore = -1;

			public void SetSurvivor(GameObject bodyPrefab, Loadout loadout)
			{
				CharacterMaster master = GetComponent<CharacterMaster>();

				if (ownBodyPrefab == null)
				{
					ownBodyPrefab = master.bodyPrefab;
					microbotsBefore = master.inventory != null ? master.inventory.GetItemCountPermanent(RoR2Content.Items.CaptainDefenseMatrix) : -1;

					if (!master.originalBodyPrefab)
					{
						master.SetBaseBodyHandlingConfig(null, ownBodyPrefab, true);
					}
				}

				// The own loadout is kept to be restored later
				if (loadout != null && ownLoadout == null)
				{
					ownLoadout = Loadout.RequestInstance();
					master.loadout.Copy(ownLoadout);
				}

				survivorBodyPrefab = bodyPrefab;
				master.bodyPrefab = bodyPrefab;

				if (loadout != null)
				{
					master.SetLoadoutServer(loadout);
				}
			}

			public bool IsSwappedBody(CharacterBody body)
			{
				return survivorBodyPrefab != null && BodyCatalog.FindBodyIndex(survivorBodyPrefab) == body.bodyIndex;
			}

			private void FixedUpdate()
			{
				CharacterMaster master = GetComponent<CharacterMaster>();

				// The swapped survivor stays the master's body prefab
				if (survivorBodyPrefab != null && master.bodyPrefab != survivorBodyPrefab)
				{
					master.bodyPrefab = survivorBodyPrefab;
				}
			}

			private void OnDisable()
			{
				CharacterMaster master = GetComponent<CharacterMaster>();

				if (master && ownBodyPrefab)
				{
					// Puts back body handling for the player's own body, using the default
					// unlockables-check preset, both as the base config and as the active one.
					BodyHandlingConfig config = new BodyHandlingConfig(ownBodyPrefab.GetComponent<CharacterBody>().bodyIndex, BodyHandlingPresetIndex.DefaultUnlockablesCheck);
					master.SetBaseBodyHandlingConfig(config, ownBodyPrefab, true);
					master.PushBodyHandlingConfig(config, ownBodyPrefab, true);
				}

				if (master && ownLoadout != null)
				{
					master.SetLoadoutServer(ownLoadout);
				}

				// Take out the microbots that swapping in added
				if (master && master.inventory != null && microbotsBefore >= 0)
				{
					// Only the increase is removed. For example, a count of 1 before and 3 now
					// removes 2, and a count equal to or below the earlier one removes nothing.
					int added = master.inventory.GetItemCountPermanent(RoR2Content.Items.CaptainDefenseMatrix) - microbotsBefore;

					if (added > 0)
					{
						master.inventory.RemoveItemPermanent(RoR2Content.Items.CaptainDefenseMatrix, added);
					}

					microbotsBefore = -1;
				}

				// The saved loadout goes back to the pool only after it has been applied above.
				if (ownLoadout != null)
				{
					Loadout.ReturnInstance(ownLoadout);
					ownLoadout = null;
				}

				// Clearing this stops FixedUpdate from forcing the borrowed body and makes
				// IsSwappedBody return false.
				survivorBodyPrefab = null;
			}
		}
	}
}
