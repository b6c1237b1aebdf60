/*
 * Scales gravity down on character bodies while the event runs and puts the original values back
 * afterwards. Start sweeps every existing body, and the onBodyStartGlobal hook catches bodies that
 * spawn later. Both paths go through LowerGravity, which records a motor's gravityScale in a
 * dictionary before halving it. Stop replays that dictionary and empties it, so it is the only
 * record of what must be undone.
 */
using BepInEx.Configuration;
using RoR2;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using static RoR2.CombatDirector;

namespace RandomEvents
{
	/// <summary>
	/// Halves gravity for every non-neutral body, players included, undoing it in Stop.
	/// </summary>
	public class EventReducedGravity : AbstractEvent
	{
		private const float GravityScale = 0.5f;
		/// <summary>
		/// Maps each altered motor to its gravityScale from before this event. A motor present as a
		/// key has already been scaled.
		/// </summary>
		private readonly Dictionary<CharacterMotor, float> gravityScales = new Dictionary<CharacterMotor, float>();

		public override bool LoadCondition()
		{
			return true;
		}

		public override bool Condition(List<AbstractEvent> activeOtherEvents)
		{
			return true;
		}

		public override string GetEventConfigName()
		{
			return "ReducedGravity";
		}

		public override string GetAnnouncement()
		{
			return Language.GetStringFormatted("ANNOUNCE_EVENT_REDUCED_GRAVITY");
		}

		public override string GetDescription()
		{
			return "Everyone falls at half the gravity.";
		}

		public override string GetPopupDescription()
		{
			return "Gravity is low: everyone falls slowly!";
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
		}

		public override void Hook()
		{
			CharacterBody.onBodyStartGlobal += CharacterBody_onBodyStartGlobal;
		}

		private void CharacterBody_onBodyStartGlobal(CharacterBody body)
		{
			if (NetworkServer.active && IsActive())
			{
				LowerGravity(body);
			}
		}

		private void LowerGravity(CharacterBody body)
		{
			CharacterMotor movement = body != null ? body.characterMotor : null;
			if (movement == null || body.teamComponent.teamIndex == TeamIndex.Neutral)
			{
				return;
			}
			// The key check makes a second visit a no-op. A motor reached by both Start's sweep
			// and the spawn hook goes from 1 to 0.5 once, not on to 0.25.
			if (!gravityScales.ContainsKey(movement))
			{
				gravityScales[movement] = movement.gravityScale;
				movement.gravityScale *= GravityScale;
			}
		}

		public override void Prepare()
		{
		}

		public override void Start(List<AbstractEvent> activeOtherEvents)
		{
			gravityScales.Clear();
			foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
			{
				LowerGravity(body);
			}
		}

		public override void Stop()
		{
			// Motors destroyed during the event compare equal to null under Unity's overloaded
			// operator and are skipped. Clear then drops their entries as well.
			foreach ((CharacterMotor movement, float gravityScale) in gravityScales)
			{
				if (movement != null)
				{
					movement.gravityScale = gravityScale;
				}
			}
			gravityScales.Clear();
		}
	}
}
