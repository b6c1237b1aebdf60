/*
 * Keeps a Milky Chrysalis jetpack attachment on qualifying bodies while the event is active. Start
 * wings every body that already exists, the body-start hook wings bodies that appear later, and a
 * fixed-update tick renews each tracked body's jetpack every RenewInterval seconds. Stop destroys
 * the attachments and clears the tracking. The winged dictionary holds each body's last renewal
 * time and also keeps a body from being winged twice. Preload loads the jetpack prefab, and
 * Condition requires that prefab to be loaded and spawnable on clients.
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
    /// <summary>Players, their allies and monsters that are neither flying nor large keep a Milky Chrysalis up for the whole event.</summary>
    public class EventWingedMonsters : AbstractEvent
	{
		private const float RenewInterval = 10f; // renews the wings before they run out

		private GameObject jetpackPrefab;
		/// <summary>
		/// Maps each body to the Time.fixedTime of its last Use.
		/// </summary>
		private readonly Dictionary<CharacterBody, float> winged = new Dictionary<CharacterBody, float>();

		public override EventTags Tags => EventTags.OnlyAffectsMonsters;

		public override bool LoadCondition()
		{
			return true;
		}

		public override bool Condition(List<AbstractEvent> activeOtherEvents)
		{
			return jetpackPrefab != null && Helper.CanSpawnOnClients(jetpackPrefab);
		}

		public override string GetEventConfigName() => "WingedMonsters";

		public override string GetAnnouncement()
		{
			return Language.GetStringFormatted("ANNOUNCE_EVENT_WINGED_MONSTERS");
		}

		public override string GetDescription()
		{
			return "Monsters, players and their allies keep using Milky Chrysalis, so they fly for the whole event. Large monsters keep walking.";
		}

		public override string GetPopupDescription()
		{
			return "Everyone has grown wings, the monsters too!";
		}

		public override string GetConditionDescription()
		{
			return "";
		}

		protected override void AddConfig(ConfigFile config)
		{
		}

		public override void Preload()
		{
			jetpackPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/NetworkedObjects/BodyAttachments/JetpackController");
		}

		public override void Hook()
		{
			CharacterBody.onBodyStartGlobal += CharacterBody_onBodyStartGlobal;
			RoR2Application.onFixedUpdate += RoR2Application_onFixedUpdate;
		}

		public override void Prepare()
		{
		}

		public override void Start(List<AbstractEvent> activeOtherEvents)
		{
			winged.Clear();
			foreach (CharacterBody body in CharacterBody.readOnlyInstancesList.ToList())
			{
				GiveWings(body);
			}
		}

		public override void Stop()
		{
			// Bodies destroyed since they were winged compare equal to null and are skipped.
			foreach (CharacterBody body in winged.Keys)
			{
				JetpackController jet = body != null ? JetpackController.FindJetpackController(body.gameObject) : null;
				if (jet != null)
				{
					UnityEngine.Object.Destroy(jet.gameObject);
				}
			}

			winged.Clear();
		}

		private void CharacterBody_onBodyStartGlobal(CharacterBody body)
		{
			if (NetworkServer.active && IsActive())
			{
				GiveWings(body);
			}
		}

		private void GiveWings(CharacterBody body)
		{
			// Player-controlled bodies always qualify. Other bodies are excluded if they are
			// flying, have the large BeetleQueen hull, or are on the neutral team. Bodies already
			// tracked are skipped.
			if (body == null || body.master == null || body.characterMotor == null || body.healthComponent == null
				|| !body.healthComponent.alive || (!body.isPlayerControlled && (body.characterMotor.isFlying || body.hullClassification == HullClassification.BeetleQueen || body.teamComponent.teamIndex == TeamIndex.Neutral)) || winged.ContainsKey(body))
			{
				return;
			}

			// The time is stamped before the first Use, so renewal counts from this moment.
			winged[body] = Time.fixedTime;
			Use(body);
		}

		private void Use(CharacterBody body)
		{
			// An existing jetpack only has its timer reset, so a second attachment is not added.
			JetpackController jet = JetpackController.FindJetpackController(body.gameObject);
			if (jet != null)
			{
				jet.ResetTimer();
				return;
			}

			GameObject instance = UnityEngine.Object.Instantiate(jetpackPrefab);
			instance.GetComponent<NetworkedBodyAttachment>().AttachToGameObjectAndSpawn(body.gameObject);
		}

		private void RoR2Application_onFixedUpdate()
		{
			// The tick also stops whenever the mod's global Enabled setting is off.
			if (!ModConfig.Enabled.Value || !NetworkServer.active || !IsActive() || winged.Count == 0)
			{
				return;
			}

			float time = Time.fixedTime;
			// The loop runs over a copy of the keys because entries are removed or reassigned
			// inside it.
			foreach (CharacterBody body in winged.Keys.ToList())
			{
				if (body == null || body.healthComponent == null || !body.healthComponent.alive)
				{
					winged.Remove(body);
					continue;
				}

				// Example: a body winged at 3.0 is renewed at fixed time 13.0 (13.0 − 3.0 = 10 ≥
				// 10) and is then stamped 13.0.
				if (time - winged[body] >= RenewInterval)
				{
					winged[body] = time;
					Use(body);
				}
			}
		}
	}
}
