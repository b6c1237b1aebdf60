/*
 * Makes monsters raise and drop a shield bubble together on a fixed cycle. While the bubble is up,
 * nearby player-side projectiles are turned back at their shooters and projectile hits on the
 * monsters are blocked. A server fixed-update tick works out the phase from the time since Start
 * and adds or removes the EngiShield buff on each monster whose state differs from that phase. It
 * tracks shielded bodies in a set and then scans live projectiles against them. A TakeDamage hook
 * rejects projectile hits on tracked, buffed bodies, and Stop strips the buff from every tracked
 * body.
 */
using BepInEx.Configuration;
using RoR2;
using RoR2.Projectile;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using static RoR2.CombatDirector;

namespace RandomEvents
{
	public class EventReflector : AbstractEvent
	{
		private const float ReflectMargin = 3f;
		private const float MinReflectSpeed = 5f;
		private const float ShieldDuration = 5f;
		private const float PauseDuration = 5f;
		private const float ReflectedDamage = 0.5f;
		/// <summary>
		/// Monsters this event has put into the up phase. Damage rejection, reflection and Stop all
		/// check this set, so an EngiShield buff gained some other way isn't treated as the bubble.
		/// </summary>
		private readonly HashSet<CharacterBody> shielded = new HashSet<CharacterBody>();
		/// <summary>
		/// Time.fixedTime at Start, the origin of the on/off cycle.
		/// </summary>
		private float startTime;

		public override EventTags Tags => EventTags.OnlyAffectsMonsters | EventTags.ChangesMonsterDamageTaken | EventTags.ChangesMonsterHealth;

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
			return "Reflector";
		}

		public override string GetAnnouncement()
		{
			return Language.GetStringFormatted("ANNOUNCE_EVENT_REFLECTOR");
		}

		public override string GetDescription()
		{
			return "All monsters raise a shield bubble together for " + ShieldDuration + " seconds every " + (ShieldDuration + PauseDuration) + " seconds. While it is up, they have extra shield, projectiles can't hurt them and projectiles that come close fly back at whoever fired them, with half the monster's damage.";
		}

		public override string GetPopupDescription()
		{
			return "Shielded monsters reflect your projectiles!";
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
			RoR2Application.onFixedUpdate += RoR2Application_onFixedUpdate;
			On.RoR2.HealthComponent.TakeDamage += HealthComponent_TakeDamage;
		}

		private static bool IsMonster(CharacterBody body)
		{
			return body != null && body.master != null && body.healthComponent != null && body.healthComponent.alive && body.teamComponent != null && body.teamComponent.teamIndex != TeamIndex.Neutral && body.teamComponent.teamIndex != TeamIndex.None && !Helper.IsPlayersSide(body);
		}

		private bool IsUp(float now)
		{
			// With the constants, up = 5 and cycle = 10. For example, 13 s after Start gives 13 %
			// 10 = 3 < 5 (up), and 17 s gives 7 (down). The 0.5 floors keep the cycle above zero
			// so the modulo always has a positive divisor.
			float up = Mathf.Max(0.5f, ShieldDuration);
			float cycle = up + Mathf.Max(0.5f, PauseDuration);
			return (now - startTime) % cycle < up;
		}

		private void RoR2Application_onFixedUpdate()
		{
			if (!NetworkServer.active || !IsActive())
			{
				return;
			}
			bool up = IsUp(Time.fixedTime);
			// Drops destroyed or dead bodies before the pass, so the set holds only live monsters.
			shielded.RemoveWhere(body => body == null || !body.healthComponent.alive);
			// A copy is iterated so the live instance list can't change underneath the loop.
			foreach (CharacterBody body in CharacterBody.readOnlyInstancesList.ToList())
			{
				// Comparing membership with the phase skips bodies already in the wanted state.
				// Buffs therefore change only on a phase switch or when a monster first shows up.
				if (!IsMonster(body) || shielded.Contains(body) == up)
				{
					continue;
				}
				if (up)
				{
					shielded.Add(body);
				}
				else
				{
					shielded.Remove(body);
				}
				SetShield(body, up);
			}
			// Runs every tick. In the down phase the set is emptied above, so it returns at once.
			ReflectProjectiles();
		}

		private static void SetShield(CharacterBody body, bool up)
		{
			if (up)
			{
				if (!body.HasBuff(RoR2Content.Buffs.EngiShield))
				{
					body.AddBuff(RoR2Content.Buffs.EngiShield);
				}
				// Stats are recalculated first so the buff's extra shield is in the maximum before
				// the full recharge fills it.
				body.RecalculateStats();
				body.healthComponent.RechargeShieldFull();
			}
			else if (body.HasBuff(RoR2Content.Buffs.EngiShield))
			{
				body.RemoveBuff(RoR2Content.Buffs.EngiShield);
			}
		}

		private static bool IsShielded(CharacterBody body)
		{
			return body != null && body.HasBuff(RoR2Content.Buffs.EngiShield) && body.healthComponent != null && body.healthComponent.alive;
		}

		private void ReflectProjectiles()
		{
			// A body counts only if it is both tracked and still holds the buff.
			List<CharacterBody> bubbles = shielded.Where(IsShielded).ToList();
			if (bubbles.Count == 0)
			{
				return;
			}
			foreach (ProjectileController projectile in InstanceTracker.GetInstancesList<ProjectileController>().ToList())
			{
				if (projectile == null || projectile.owner == null)
				{
					continue;
				}
				// Keeps only projectiles with a team filter and a rigidbody whose owner is on the
				// players' side.
				if (!projectile.TryGetComponent(out TeamFilter teamFilter) || !projectile.owner.TryGetComponent(out CharacterBody shooter) || !Helper.IsPlayersSide(shooter) || !projectile.TryGetComponent(out Rigidbody rigidbody))
				{
					continue;
				}
				// Projectiles slower than 5 units per second are ignored. Comparing squared
				// lengths avoids a square root.
				if (rigidbody.velocity.sqrMagnitude < MinReflectSpeed * MinReflectSpeed)
				{
					continue;
				}
				Vector3 point = projectile.transform.position;
				foreach (CharacterBody monster in bubbles)
				{
					float radius = monster.bestFitRadius + ReflectMargin;
					// The bubble radius is the body's fit radius plus 3. A projectile already on
					// the monster's team, such as one reflected earlier, is skipped, which stops
					// it from bouncing again.
					if (teamFilter.teamIndex == monster.teamComponent.teamIndex || (point - monster.corePosition).sqrMagnitude > radius * radius)
					{
						continue;
					}
					Reflect(projectile, teamFilter, rigidbody, shooter, monster, ReflectedDamage);
					// Each projectile is reflected by at most one bubble per tick; the first match
					// wins.
					break;
				}
			}
		}

		private static void Reflect(ProjectileController projectile, TeamFilter teamFilter, Rigidbody rigidbody, CharacterBody shooter, CharacterBody monster, float damageMultiplier)
		{
			Vector3 direction = (shooter.corePosition - projectile.transform.position).normalized;
			// When the projectile sits on the shooter's core, normalized returns zero. The
			// projectile then reverses its own velocity instead.
			if (direction.sqrMagnitude < 0.01f)
			{
				direction = -rigidbody.velocity.normalized;
			}
			// Only the heading changes; the speed is kept.
			float speed = rigidbody.velocity.magnitude;
			projectile.transform.forward = direction;
			rigidbody.velocity = direction * speed;
			// Owner and team move to the monster, so later hits count for the monster's team
			// rather than the shooter's.
			projectile.Networkowner = monster.gameObject;
			teamFilter.teamIndex = monster.teamComponent.teamIndex;
			if (projectile.TryGetComponent(out ProjectileDamage projectileDamage))
			{
				// Damage is recomputed from the monster, not the shooter. A monster with 20 damage
				// gives 20 × 0.5 = 10, and never a crit.
				projectileDamage.damage = monster.damage * Mathf.Max(0f, damageMultiplier);
				projectileDamage.crit = false;
			}
			if (projectile.TryGetComponent(out ProjectileTargetComponent target))
			{
				target.target = null;
			}
			// With the target cleared and homing or target-finding components disabled, the
			// projectile keeps its new straight course instead of turning back to a target.
			foreach (Behaviour component in new Behaviour[]
			{
				projectile.GetComponent<MissileController>(),
				projectile.GetComponent<ProjectileSteerTowardTarget>(),
				projectile.GetComponent<ProjectileDirectionalTargetFinder>(),
				projectile.GetComponent<ProjectileSphereTargetFinder>(),
				projectile.GetComponent<ProjectileWightSphereTargetFinder>(),
				projectile.GetComponent<ProjectileColliderTargetFinder>()
			})
			{
				if (component != null)
				{
					component.enabled = false;
				}
			}
		}

		private void HealthComponent_TakeDamage(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo damageInfo)
		{
			// Only hits whose inflictor is a projectile are rejected, and only on bodies that are
			// both tracked and buffed. Other hits still land.
			if (NetworkServer.active && IsActive() && damageInfo != null && damageInfo.inflictor != null && IsShielded(self.body) && damageInfo.inflictor.GetComponent<ProjectileController>() != null && shielded.Contains(self.body))
			{
				damageInfo.rejected = true;
			}
			orig(self, damageInfo);
		}

		public override void Prepare()
		{
		}

		public override void Start(List<AbstractEvent> activeOtherEvents)
		{
			// Resetting the set and the cycle origin makes each run begin in the up phase.
			shielded.Clear();
			startTime = Time.fixedTime;
		}

		public override void Stop()
		{
			foreach (CharacterBody body in shielded)
			{
				if (body != null)
				{
					SetShield(body, false);
				}
			}
			shielded.Clear();
		}
	}
}
