/*
 * Classifies the monster behind a director card by looking at its body prefab, for use in weighing
 * which monsters a spawn pool can produce. GetBody walks from the card to the body, and
 * LeavesCorpse and FiresProjectiles both start from it. Each of those two keeps its own static
 * cache, keyed by the body prefab's GameObject, so the reflection work runs once per prefab.
 * LeavesCorpse reads the body's death state type, and FiresProjectiles reads the default primary
 * and secondary skills. WeightShare then turns either test into the fraction of a selection's
 * positive weight that passes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using UnityEngine;
using UnityEngine.AddressableAssets;
using RoR2;
using RoR2.CharacterAI;

namespace RandomEvents
{
    public static class MonsterTraits
    {
        public static CharacterBody GetBody(DirectorCard card)
        {
            // Any missing link in the chain gives null, and so does a prefab with no
            // CharacterMaster component.
            CharacterMaster master = card != null && card.spawnCard != null && card.spawnCard.prefab != null
                ? card.spawnCard.prefab.GetComponent<CharacterMaster>()
                : null;
            // A master whose body prefab has no CharacterBody also yields null, so callers only
            // need one null check.
            return master != null && master.bodyPrefab != null ? master.bodyPrefab.GetComponent<CharacterBody>() : null;
        }

        /// <summary>
        /// Matched against the death state's Type.FullName, so entries must be full
        /// namespace-qualified names. A state listed here counts as leaving no corpse even if it
        /// derives from GenericCharacterDeath.
        /// </summary>
        private static readonly HashSet<string> CorpselessDeathStates = new HashSet<string>
        {
            "EntityStates.AcidLarva.Death",
            "EntityStates.Acolyte.DeathState",
            "EntityStates.AffixEarthHealer.DeathState",
            "EntityStates.Assassin2.DeathState",
            "EntityStates.BeetleQueenMonster.BeetleWardDeath",
            "EntityStates.Bell.DeathState",
            "EntityStates.BigMush.DeathState",
            "EntityStates.BrotherMonster.BrotherPhantom.DeathState",
            "EntityStates.BrotherMonster.InstantDeathState",
            "EntityStates.BrotherMonster.KarmaSpire.DeathState",
            "EntityStates.BrotherMonster.SkyLeapDeathState",
            "EntityStates.BrotherMonster.Throne.Death",
            "EntityStates.ChampRushReaper.DeathState",
            "EntityStates.ChampRushReaper.PhaseTransitionDeathState",
            "EntityStates.ChildMonster.DeathState",
            "EntityStates.ClayBoss.DeathState",
            "EntityStates.DefectiveUnit.DeathState",
            "EntityStates.DreamDemon.Death",
            "EntityStates.Drone.DeathState",
            "EntityStates.Drone.DTDroneDeathState",
            "EntityStates.Drone.MegaDroneDeathState",
            "EntityStates.ExtractedSoul.AcolyteExtractedSoul.DeathState",
            "EntityStates.ExtractorUnit.DeathState",
            "EntityStates.FalseSonBoss.BrokenCrystalDeathState",
            "EntityStates.FalseSonBoss.CrystalDeathState",
            "EntityStates.FalseSonBoss.SkyJumpDeathState",
            "EntityStates.Fauna.BirdsharkDeathState",
            "EntityStates.FlyingVermin.FallingDeath",
            "EntityStates.GreaterWispMonster.DeathState",
            "EntityStates.Gup.BaseSplitDeath",
            "EntityStates.Hollowman.DeathState",
            "EntityStates.ImpBossMonster.DeathState",
            "EntityStates.ImpMonster.DeathState",
            "EntityStates.IronHauler.DeathState",
            "EntityStates.JellyfishMonster.DeathState",
            "EntityStates.JellyfishMonster.JellyNova",
            "EntityStates.JunkCube.DeathState",
            "EntityStates.LilReaper.DeathState",
            "EntityStates.LunarExploderMonster.DeathState",
            "EntityStates.LunarWisp.DeathState",
            "EntityStates.LynxArcher.ShadowClone.DeathState",
            "EntityStates.MagmaWorm.DeathState",
            "EntityStates.MajorConstruct.Death",
            "EntityStates.MinePod.DeathState",
            "EntityStates.MinorConstruct.DeathState",
            "EntityStates.NullifierMonster.DeathState",
            "EntityStates.ParentMonster.DeathState",
            "EntityStates.Providence.DeathState",
            "EntityStates.ProvidenceShadowClone.ProvidenceShadowCloneDeath",
            "EntityStates.Reaper.DeathState",
            "EntityStates.RoboBallBoss.DeathState",
            "EntityStates.ScavMonster.Death",
            "EntityStates.Scorchling.DeathState",
            "EntityStates.SolusAmalgamator.DeathState",
            "EntityStates.SolusMine.Detonate",
            "EntityStates.SolusWing.DeathState",
            "EntityStates.SpiritMonster.DeathState",
            "EntityStates.Tanker.DeathState",
            "EntityStates.Tanker.GreasePuddle.GreasePuddleDeath",
            "EntityStates.Thruster.DeathState",
            "EntityStates.TitanMonster.DeathState",
            "EntityStates.Totem.DeathState",
            "EntityStates.Totem.Pillar.DeathState",
            "EntityStates.VagrantMonster.DeathState",
            "EntityStates.VoidBarnacle.DeathState",
            "EntityStates.VoidInfestor.Death",
            "EntityStates.VoidJailer.DeathState",
            "EntityStates.VoidMegaCrab.DeathState",
            "EntityStates.VoidRaidCrab.DeathState",
            "EntityStates.VoidRaidCrab.EscapeDeath",
            "EntityStates.VultureHunter.DeathExplodeAirState",
            "EntityStates.Wake.Death",
            "EntityStates.Wisp1Monster.DeathState",
            "EntityStates.WorkerUnit.DeathState"
        };

        /// <summary>
        /// Both caches are keyed by the body prefab shared by every card that spawns it, and
        /// nothing here removes entries.
        /// </summary>
        private static readonly Dictionary<GameObject, bool> leavesCorpse = new Dictionary<GameObject, bool>();
        private static readonly Dictionary<GameObject, bool> firesProjectiles = new Dictionary<GameObject, bool>();

        public static bool LeavesCorpse(DirectorCard card)
        {
            CharacterBody body = GetBody(card);
            if (body == null)
            {
                // A card without a resolvable body is reported as false and is not cached.
                return false;
            }

            if (!leavesCorpse.TryGetValue(body.gameObject, out bool result))
            {
                // A body with no CharacterDeathBehavior, or one whose death state has no type,
                // ends up with a null type and so counts as leaving no corpse.
                Type type = body.TryGetComponent(out CharacterDeathBehavior behavior) ? behavior.deathState.stateType : null;
                // All three conditions must hold: a known type, derived from
                // GenericCharacterDeath, and not named in CorpselessDeathStates.
                result = type != null
                    && typeof(GenericCharacterDeath).IsAssignableFrom(type)
                    && !CorpselessDeathStates.Contains(type.FullName);
                // False results are cached too, so later calls for the same prefab skip the
                // component lookup.
                leavesCorpse[body.gameObject] = result;
            }

            return result;
        }

        public static bool FiresProjectiles(DirectorCard card)
        {
            CharacterBody body = GetBody(card);
            if (body == null)
            {
                return false;
            }

            if (!firesProjectiles.TryGetValue(body.gameObject, out bool result))
            {
                SkillLocator skills = body.GetComponent<SkillLocator>();
                // Only the primary and secondary slots are checked, and the secondary is only
                // looked at when the primary does not fire projectiles.
                result = skills != null && (SkillFiresProjectiles(skills.primary) || SkillFiresProjectiles(skills.secondary));
                firesProjectiles[body.gameObject] = result;
            }

            return result;
        }

        private static bool SkillFiresProjectiles(GenericSkill skill)
        {
            // Only the family's default skill is inspected, not its other variants. An empty
            // variants array or a missing family means no skill, so the slot counts as not firing
            // projectiles.
            RoR2.Skills.SkillDef skillDef = skill != null && skill.skillFamily != null && skill.skillFamily.variants.Length > 0
                ? skill.skillFamily.defaultSkillDef
                : null;
            // The skill's activation state type decides the answer through the Type overload
            // below.
            return skillDef != null && FiresProjectiles(skillDef.activationState.stateType);
        }

        /// <summary>
        /// True for a state that fires projectiles itself, or for a Charge state whose matching Fire state in the same namespace does.
        /// </summary>
        private static bool FiresProjectiles(Type state)
        {
            if (state == null)
            {
                return false;
            }
            // Either inheriting from GenericProjectileBaseState or holding a projectile-named
            // GameObject field counts as firing projectiles.
            if (typeof(GenericProjectileBaseState).IsAssignableFrom(state) || HasProjectileField(state))
            {
                return true;
            }
            // Only states whose name begins with "Charge" get the companion lookup; everything
            // else that failed the test above is false.
            if (!state.Name.StartsWith("Charge"))
            {
                return false;
            }

            // For a state named Ns.ChargeLaser this builds "Ns.FireLaser" and asks the same
            // assembly for it. GetType gives null when no such type exists.
            Type companion = state.Assembly.GetType(state.Namespace + ".Fire" + state.Name.Substring("Charge".Length));
            // The companion gets the same two tests but no companion lookup of its own, so the
            // search goes only one step.
            return companion != null && companion != state && (typeof(GenericProjectileBaseState).IsAssignableFrom(companion) || HasProjectileField(companion));
        }

        /// <summary>
        /// Looks for a GameObject field with "projectile" in its name, declared on the state or on any of its bases below EntityState.
        /// </summary>
        private static bool HasProjectileField(Type state)
        {
            // Walks up the base types and stops before EntityState, so fields declared on
            // EntityState and its ancestors are never scanned.
            for (Type scan = state; scan != null && scan != typeof(EntityState); scan = scan.BaseType)
            {
                // DeclaredOnly makes each type report only its own fields, which the walk up the
                // base types needs so that inherited ones are not read twice. Static and
                // non-public fields are included.
                foreach (System.Reflection.FieldInfo field in scan.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.DeclaredOnly))
                {
                    // The match is a case-insensitive substring, so "projectilePrefab" and
                    // "ProjectileObject" both count. Fields of other types, such as GameObject
                    // arrays, do not.
                    if (field.FieldType == typeof(GameObject) && field.Name.IndexOf("projectile", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>The share of positive weight that belongs to the choices passing the test.</summary>
        public static float WeightShare(IEnumerable<WeightedSelection<DirectorCard>.ChoiceInfo> choices, Func<DirectorCard, bool> test)
        {
            // Cards that are null or have zero or negative weight are dropped before totalling, so
            // they affect neither side of the ratio.
            List<WeightedSelection<DirectorCard>.ChoiceInfo> entries = choices
                .Where(choice => choice.value != null && choice.weight > 0)
                .ToList();
            float total = entries.Sum(choice => choice.weight);
            // For weights 3 and 1 where only the card with weight 1 passes, this gives 1 / 4 =
            // 0.25. An empty or all-zero list returns 0 instead of dividing by zero.
            return total > 0 ? entries.Where(choice => test(choice.value)).Sum(choice => choice.weight) / total : 0;
        }
    }
}
