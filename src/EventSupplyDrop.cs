/*
 * Drops one Captain supply beacon beside each living player when the event starts, and the beacon
 * stays for the rest of the stage. Preload starts asynchronous Addressables loads of the beacon
 * prefabs. Start shuffles those handles, waits on each one it uses and pairs players with beacons
 * in the shuffled order. FindBeaconPosition picks a ground spot, inside the active holdout zone if
 * there is one, and DropBeacon sets the beacon's team, owner and impact damage before spawning it
 * on the network. Preload must run before Start, because Start only reads the handle list that
 * Preload fills.
 */
using BepInEx.Configuration;
using RoR2;
using RoR2.Projectile;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;
using Object = UnityEngine.Object;

namespace RandomEvents
{
	public class EventSupplyDrop : AbstractEvent
	{
		// Addressables for the Captain beacon prefabs.
		private static readonly string[] BeaconAddresses =
		{
			"RoR2/Base/Captain/CaptainSupplyDrop, Healing.prefab",
			"RoR2/Base/Captain/CaptainSupplyDrop, Shocking.prefab",
			"RoR2/Base/Captain/CaptainSupplyDrop, EquipmentRestock.prefab",
			"RoR2/Base/Captain/CaptainSupplyDrop, Hacking.prefab",
			"RoR2/Base/Captain/CaptainSupplyDrop, Plating.prefab"
		};

		/// <summary>
		/// Filled by Preload in address order; Start reads it but never loads anything itself.
		/// </summary>
		private readonly List<AsyncOperationHandle<GameObject>> beaconPrefabs = new List<AsyncOperationHandle<GameObject>>();

		public override bool LoadCondition() { return true; }
		public override bool Condition(List<AbstractEvent> activeOtherEvents) { return true; }
		public override string GetEventConfigName() { return "SupplyDrop"; }
		public override string GetAnnouncement() { return Language.GetStringFormatted("ANNOUNCE_EVENT_SUPPLY_DROP"); }
		public override string GetDescription() { return "A random Captain beacon drops next to each player and stays for the rest of the stage."; }
		public override string GetPopupDescription() { return "You get a random Captain beacon."; }
		public override string GetConditionDescription() { return ""; }
		protected override void AddConfig(ConfigFile config) { }

		public override void Preload()
		{
			foreach (string address in BeaconAddresses)
			{
				beaconPrefabs.Add(Addressables.LoadAssetAsync<GameObject>(address));
			}
		}

		public override void Hook() { }

		public override void Prepare() { }

		public override void Start(List<AbstractEvent> activeOtherEvents)
		{
			// Each handle gets a fresh random sort key, so the order of the five beacons is random
			// on each start.
			List<AsyncOperationHandle<GameObject>> shuffledPrefabs = beaconPrefabs
				.OrderBy(_ => RoR2Application.rng.nextNormalizedFloat)
				.ToList();

			// Match players to beacons with no beacon duplicates while distinct ones remain
			List<CharacterBody> bodies = Helper.GetLivingPlayerBodies();

			// Players wrap round the beacon list once it runs out: with seven players and five
			// prefabs, player 5 gets shuffled entry 0 and player 6 gets entry 1. WaitForCompletion
			// blocks until that load has finished.
			for (int i = 0; i < bodies.Count; i++)
			{
				DropBeacon(bodies[i],
					shuffledPrefabs[i % shuffledPrefabs.Count].WaitForCompletion(),
					FindBeaconPosition(bodies[i]));
			}
		}

		// Drops land next to the player. During a holdout, the safe ward of the infinite tower
		// or a charging teleporter, they land inside its zone.
		private static Vector3 FindBeaconPosition(CharacterBody body)
		{
			IZone zone = null;
			Vector3 center = Vector3.zero;
			float radius = 0f;

			// The infinite tower's safe ward is checked before the teleporter, so it wins when
			// both apply. With neither, zone stays null and any ground spot is accepted.
			if (Run.instance is InfiniteTowerRun towerRun && towerRun.safeWardController != null)
			{
				zone = towerRun.safeWardController.safeZone;
				center = towerRun.safeWardController.transform.position;
				radius = towerRun.safeWardController.holdoutZoneController.currentRadius;
			}
			else if (TeleporterInteraction.instance != null && TeleporterInteraction.instance.isCharging)
			{
				zone = TeleporterInteraction.instance.holdoutZoneController;
				center = TeleporterInteraction.instance.transform.position;
				radius = TeleporterInteraction.instance.holdoutZoneController.currentRadius;
			}

			// Up to five tries near the player's feet. A hit only counts if it also lies inside
			// the zone, when there is one.
			for (int i = 0; i < 5; i++)
			{
				Vector3? position = Helper.FindGroundPositionNear(body.footPosition, 4f, 10f);

				if (position.HasValue && (zone == null || zone.IsInBounds(position.Value)))
				{
					return position.Value;
				}
			}

			// Without a zone, five failed tries fall back to the player's own feet.
			if (zone == null)
			{
				return body.footPosition;
			}

			for (int i = 0; i < 5; i++)
			{
				// The second pass searches around the zone centre instead, out to 80% of its
				// current radius but never less than 1: a radius of 20 gives 16, and a radius of 0
				// gives 1.
				Vector3? position = Helper.FindGroundPositionNear(center, 0f, Mathf.Max(1f, radius * 0.8f));

				if (position.HasValue && zone.IsInBounds(position.Value))
				{
					return position.Value;
				}
			}

			// If the second pass also fails, the beacon lands on the zone centre itself.
			return center;
		}

		private void DropBeacon(CharacterBody owner, GameObject prefab, Vector3 position)
		{
			// A random yaw between 0 and 360 degrees turns each beacon a different way.
			GameObject beacon = Object.Instantiate(prefab, position, Quaternion.Euler(0f, RoR2Application.rng.RangeFloat(0f, 360f), 0f));
			beacon.GetComponent<TeamFilter>().teamIndex = owner.teamComponent.teamIndex;
			beacon.GetComponent<GenericOwnership>().ownerObject = owner.gameObject;
			ProjectileDamage damage = beacon.GetComponent<ProjectileDamage>();
			damage.crit = owner.RollCrit();
			// Impact damage scales the owner's damage stat by the Captain supply drop coefficient,
			// and crit is rolled once per drop from the owner.
			damage.damage = owner.damage * EntityStates.Captain.Weapon.CallSupplyDropBase.impactDamageCoefficient;
			damage.damageColorIndex = DamageColorIndex.Default;
			damage.force = EntityStates.Captain.Weapon.CallSupplyDropBase.impactDamageForce;
			damage.damageType = DamageType.Generic;
			// Spawned only after team, owner and damage are all set on the instance.
			NetworkServer.Spawn(beacon);
		}

		public override void Stop() { }
	}
}
