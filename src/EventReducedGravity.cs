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
	/// Halves gravity for non-player, non-neutral bodies and gives player bodies TeamInvisibility
	/// plus extra armor-debuff and slow stacks, undoing all of it in Stop.
	/// </summary>
	public class EventReducedGravity : AbstractEvent
	{
		private const int ArmorDebuffStacks = 100;
		private const int SlowStacks = 8;
		private const float GravityScale = 0.5f;
		/// <summary>
		/// Records players that already got their stacks, so a body reached by both Start and
		/// onBodyStartGlobal is only debuffed once.
		/// </summary>
		private readonly HashSet<CharacterBody> cloaked = new HashSet<CharacterBody>();
		/// <summary>
		/// Keeps each motor's own scale so Stop restores it exactly, even if it was not 1.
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
			// Neutral bodies and bodies without a motor are left alone.
			if (movement == null || body.teamComponent.teamIndex == TeamIndex.Neutral)
			{
				return;
			}
			if (body.isPlayerControlled)
			{
				if (cloaked.Add(body))
				{
					body.AddBuff(DLC4Content.Buffs.TeamInvisibility);
					// Adds to the existing counts instead of overwriting them, so stacks from
					// other sources survive; Stop subtracts the same amounts.
					body.SetBuffCount(DLC1Content.Buffs.PermanentDebuff.buffIndex, body.GetBuffCount(DLC1Content.Buffs.PermanentDebuff) + ArmorDebuffStacks);
					body.SetBuffCount(DLC3Content.Buffs.Slow10Stacking.buffIndex, body.GetBuffCount(DLC3Content.Buffs.Slow10Stacking) + SlowStacks);
				}
			}
			else if (!gravityScales.ContainsKey(movement))
			{
				// The original is stored before scaling, and the ContainsKey check stops a second
				// halving (1 to 0.5 to 0.25).
				gravityScales[movement] = movement.gravityScale;
				movement.gravityScale *= GravityScale;
			}
		}

		public override void Prepare()
		{
		}

		public override void Start(List<AbstractEvent> activeOtherEvents)
		{
			// Drops records from a previous run before the current bodies are processed.
			cloaked.Clear();
			gravityScales.Clear();
			foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
			{
				LowerGravity(body);
			}
		}

		public override void Stop()
		{
			foreach (CharacterBody body in cloaked)
			{
				// Destroyed Unity objects compare equal to null and are skipped.
				if (body == null)
				{
					continue;
				}
				if (body.HasBuff(DLC4Content.Buffs.TeamInvisibility))
				{
					body.RemoveBuff(DLC4Content.Buffs.TeamInvisibility);
				}
				// Clamped so the count never goes negative if stacks were already removed
				// elsewhere.
				body.SetBuffCount(DLC1Content.Buffs.PermanentDebuff.buffIndex, Mathf.Max(0, body.GetBuffCount(DLC1Content.Buffs.PermanentDebuff) - ArmorDebuffStacks));
				body.SetBuffCount(DLC3Content.Buffs.Slow10Stacking.buffIndex, Mathf.Max(0, body.GetBuffCount(DLC3Content.Buffs.Slow10Stacking) - SlowStacks));
			}
			cloaked.Clear();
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
