/*
 * Builds, for each AI monster body usable in the current run, the set of projectile prefabs its
 * skills can fire, by reflecting over the entity states its skill variants activate and reading
 * their GameObject and EntityStateGameObject fields. StartLoading begins async loads for
 * addressable references, and GetArsenals waits on them, filters every candidate through
 * IsSuitable and records per-body results in found. ReportIfUnknown checks fired projectiles
 * against found, and Swap puts a replacement into a FireProjectileInfo while carrying over speed
 * or fuse timing. Classifications, per-body references and load handles are cached in static
 * dictionaries that nothing here clears.
 */
using EntityStates;
using HG;
using RoR2;
using RoR2.AsyncManagement;
using RoR2.ExpansionManagement;
using RoR2.Projectile;
using RoR2.Skills;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace RandomEvents
{
    /// <summary>
    /// Finds the projectiles that monsters fire.
    /// </summary>
    public static class MonsterProjectiles
    {
        /// <summary>
        /// Projectile prefabs that some other catalog projectile references from its component
        /// fields; built on the first IsSuitable call and then reused.
        /// </summary>
        static HashSet<GameObject> children;
        /// <summary>
        /// Every catalog entity state type grouped by namespace, built on the first GetStates call.
        /// </summary>
        static Dictionary<string, List<Type>> statesByNamespace;

        /// <summary>
        /// Starts one Addressables load per distinct key across all monster bodies. Keys that
        /// already have a handle are skipped, so calling this again does not load twice.
        /// </summary>
        public static void StartLoading()
        {
            foreach (var body in GetMonsterBodies())
            {
                foreach (var key in GetReferences(body).keys)
                {
                    if (!loads.ContainsKey(key))
                    {
                        loads[key] = Addressables.LoadAssetAsync<GameObject>(key);
                    }
                }
            }
        }

        public static Dictionary<BodyIndex, List<GameObject>> GetArsenals()
        {
            // Load indexes loads[key] directly, so every key needs a handle before the Select
            // below runs. A missing handle would throw, and Load would turn that into null.
            StartLoading();
            var arsenals = new Dictionary<BodyIndex, List<GameObject>>();
            foreach (var body in GetMonsterBodies())
            {
                var (prefabs, keys) = GetReferences(body);
                // Load returns null for failed loads and non-projectiles, and IsSuitable rejects
                // null. Distinct drops a prefab that was reached both directly and by key.
                var arsenal = prefabs.Concat(keys.Select(Load)).Where(IsSuitable).Distinct().ToList();
                // Set even when the arsenal is empty, so ReportIfUnknown can tell a known body
                // with no suitable projectiles from a body that was never scanned.
                found[body.bodyIndex] = new HashSet<GameObject>(arsenal);
                if (arsenal.Count > 0)
                {
                    arsenals[body.bodyIndex] = arsenal;
                }
            }
            Log.LogInfo($"Found {arsenals.Values.Sum(arsenal => arsenal.Count)} projectiles of {arsenals.Count} monsters, out of {found.Count} monsters.");
            return arsenals;
        }

        /// <summary>
        /// Warns at most once per body and prefab pair. Before GetArsenals has filled found, it
        /// does nothing.
        /// </summary>
        public static void ReportIfUnknown(GameObject prefab, GameObject owner)
        {
            var body = owner != null ? owner.GetComponent<CharacterBody>() : null;
            // The reported.Add comes after the cheap checks and before the arsenal lookup, so
            // pairs that are known also get recorded, and later calls for them return here.
            if (body == null || found.Count == 0 || !IsSuitable(prefab) || !reported.Add((body.bodyIndex, prefab)))
            {
                return;
            }
            var known = found.TryGetValue(body.bodyIndex, out var arsenal);
            if (known && arsenal.Contains(prefab))
            {
                return;
            }
            // Lists each state machine's current state so the warning shows which state was active
            // when the projectile was fired.
            var states = string.Join(", ", owner.GetComponents<EntityStateMachine>()
                .Where(machine => machine.state != null)
                .Select(machine => machine.customName + ": " + machine.state.GetType().FullName));
            var reason = known ? "its skills didn't show it" : "it isn't one of the monsters found";
            Log.LogWarning($"Unknown monster projectile {prefab.name} ({GetMotion(prefab)}), fired by {BodyCatalog.GetBodyName(body.bodyIndex)}, {reason}. States: {states}.");
        }

        /// <summary>
        /// Blocks on the handle if it is not done yet. It keeps the result only if
        /// ProjectileCatalog registers it, and any exception, including a key with no handle, is
        /// logged and becomes null.
        /// </summary>
        static GameObject Load(object key)
        {
            try
            {
                var handle = loads[key];
                var prefab = handle.IsDone ? handle.Result : handle.WaitForCompletion();
                return prefab != null && ProjectileCatalog.GetProjectileIndex(prefab) >= 0 ? prefab : null;
            }
            catch (Exception e)
            {
                Log.LogDebug($"Could not load the projectile {key}: {e.Message}");
                return null;
            }
        }

        public static bool IsSuitable(GameObject prefab)
        {
            if (prefab == null)
            {
                return false;
            }
            if (children == null)
            {
                children = FindChildren();
            }
            // Rejects projectiles that another projectile references and those that Classify marks
            // Unsuitable.
            return !children.Contains(prefab) && GetMotion(prefab) != ProjectileMotion.Unsuitable;
        }

        /// <summary>
        /// Classify runs once per prefab, and the result is kept in motions.
        /// </summary>
        public static ProjectileMotion GetMotion(GameObject prefab)
        {
            if (!motions.TryGetValue(prefab, out var motion))
            {
                motion = Classify(prefab);
                motions[prefab] = motion;
            }
            return motion;
        }

        /// <summary>
        /// Marks a prefab Unsuitable if it has no ProjectileDamage, if its damage type includes
        /// VoidDeath, or if any component on it or its children, including inactive ones, has a
        /// type name in UnsuitableComponents. A prefab that passes counts as moving if it has a
        /// positive ProjectileSimple speed or an ApplyForceOnStart.
        /// </summary>
        static ProjectileMotion Classify(GameObject prefab)
        {
            if (!prefab.TryGetComponent<ProjectileDamage>(out var damage)
                || (damage.damageType.damageType & DamageType.VoidDeath) != 0
                || prefab.GetComponentsInChildren<Component>(true).Any(component => component != null && UnsuitableComponents.Contains(component.GetType().Name)))
            {
                return ProjectileMotion.Unsuitable;
            }
            var rigidbody = prefab.GetComponent<Rigidbody>();
            // A rigidbody counts as falling only if it uses gravity and is not kinematic.
            var falls = rigidbody != null && rigidbody.useGravity && !rigidbody.isKinematic;
            if (GetSpeed(prefab) > 0f || prefab.GetComponent<ApplyForceOnStart>() != null)
            {
                // Steering is checked before falling, so a steered projectile under gravity is
                // still Homing.
                if (prefab.GetComponent<ProjectileSteerTowardTarget>() != null)
                {
                    return ProjectileMotion.Homing;
                }
                return falls ? ProjectileMotion.Lobbed : ProjectileMotion.Straight;
            }
            // With no speed, a falling rigidbody still counts as Lobbed. For example, speed 0 with
            // gravity on and not kinematic gives Lobbed; with no rigidbody it gives Stationary.
            return falls ? ProjectileMotion.Lobbed : ProjectileMotion.Stationary;
        }

        public static bool IsMoving(ProjectileMotion motion)
        {
            return motion == ProjectileMotion.Straight || motion == ProjectileMotion.Homing || motion == ProjectileMotion.Lobbed;
        }

        /// <summary>
        /// Returns 0 when the prefab has no ProjectileSimple, which Classify treats as not
        /// launched.
        /// </summary>
        public static float GetSpeed(GameObject prefab)
        {
            if (!prefab.TryGetComponent<ProjectileSimple>(out var simple))
            {
                return 0f;
            }
            return simple.desiredForwardSpeed;
        }

        /// <summary>
        /// Takes the largest duration among the timing components present, or 0 if there are none.
        /// For example, an impact explosion lifetime of 3 and a DestroyOnTimer of 5 give 5. The
        /// ProjectileSimple lifetime counts only when its speed is not positive.
        /// </summary>
        public static float GetLifetime(GameObject prefab)
        {
            var lifetime = 0f;
            if (prefab.TryGetComponent<ProjectileImpactExplosion>(out var explosion))
            {
                lifetime = Mathf.Max(lifetime, explosion.lifetime);
            }
            if (prefab.TryGetComponent<ProjectileDotZone>(out var dotZone))
            {
                lifetime = Mathf.Max(lifetime, dotZone.lifetime);
            }
            if (prefab.TryGetComponent<ProjectileFuse>(out var fuse))
            {
                lifetime = Mathf.Max(lifetime, fuse.fuse);
            }
            if (prefab.TryGetComponent<DestroyOnTimer>(out var timer))
            {
                lifetime = Mathf.Max(lifetime, timer.duration);
            }
            if (prefab.TryGetComponent<ProjectileSimple>(out var simple) && GetSpeed(prefab) <= 0f)
            {
                lifetime = Mathf.Max(lifetime, simple.lifetime);
            }
            return lifetime;
        }

        /// <summary>
        /// Replaces the prefab in place and then adjusts the overrides so the replacement keeps the
        /// original's pacing.
        /// </summary>
        public static void Swap(ref FireProjectileInfo info, GameObject replacement, bool keepSpeed = true)
        {
            var original = info.projectilePrefab;
            var originalMotion = GetMotion(original);
            var replacementMotion = GetMotion(replacement);
            info.projectilePrefab = replacement;
            if (!keepSpeed)
            {
                info.speedOverride = -1f;
            }
            else if (IsMoving(originalMotion) && IsMoving(replacementMotion) && !info.useSpeedOverride && GetSpeed(original) > 0f)
            {
                info.speedOverride = GetSpeed(original);
            }
            // For two stationary projectiles, the original's lifetime becomes the replacement's
            // fuse. This happens only if the replacement has an impact explosion or fuse component
            // to use it.
            if (originalMotion == ProjectileMotion.Stationary && replacementMotion == ProjectileMotion.Stationary && !info.useFuseOverride && GetLifetime(original) > 0f)
            {
                if (replacement.GetComponent<ProjectileImpactExplosion>() != null || replacement.GetComponent<ProjectileFuse>() != null)
                {
                    info.fuseOverride = GetLifetime(original);
                }
            }
        }

        /// <summary>
        /// A null owner maps to TeamIndex.None and so is not a monster. Any team other than None,
        /// Neutral and Player counts.
        /// </summary>
        public static bool IsMonster(GameObject owner)
        {
            var team = owner != null ? TeamComponent.GetObjectTeam(owner) : TeamIndex.None;
            return team != TeamIndex.None && team != TeamIndex.Neutral && team != TeamIndex.Player;
        }

        /// <summary>
        /// Yields each body prefab of an AI master that is outside the Player, Neutral and None
        /// teams, does not belong to a survivor, and needs no expansion that is disabled. The seen
        /// set keeps a body shared by several masters to one entry. Enumeration is lazy, so the
        /// expansion check uses whatever Run.instance is current when the caller iterates.
        /// </summary>
        static IEnumerable<CharacterBody> GetMonsterBodies()
        {
            var seen = new HashSet<CharacterBody>();
            foreach (var master in MasterCatalog.allAiMasters)
            {
                var body = master != null && master.bodyPrefab != null ? master.bodyPrefab.GetComponent<CharacterBody>() : null;
                if (body != null
                    && master.teamIndex != TeamIndex.Player
                    && master.teamIndex != TeamIndex.Neutral
                    && master.teamIndex != TeamIndex.None
                    && SurvivorCatalog.FindSurvivorDefFromBody(body.gameObject) == null
                    && IsExpansionEnabled(master.gameObject)
                    && IsExpansionEnabled(body.gameObject)
                    && seen.Add(body))
                {
                    yield return body;
                }
            }
        }

        /// <summary>
        /// No component or no required expansion means enabled. A required expansion with no run
        /// active means disabled.
        /// </summary>
        static bool IsExpansionEnabled(GameObject prefab)
        {
            var requirement = prefab != null ? prefab.GetComponent<ExpansionRequirementComponent>() : null;
            return requirement == null
                || requirement.requiredExpansion == null
                || Run.instance != null && Run.instance.IsExpansionEnabled(requirement.requiredExpansion);
        }

        /// <summary>
        /// Cached per body prefab, so reflection runs once per body. A state whose fields can't be
        /// read is skipped, and the others still count.
        /// </summary>
        static (List<GameObject> prefabs, List<object> keys) GetReferences(CharacterBody body)
        {
            if (references.TryGetValue(body.gameObject, out var result))
            {
                return result;
            }
            var prefabs = new List<GameObject>();
            var keys = new List<object>();
            foreach (var state in GetStates(body))
            {
                try
                {
                    CollectReferences(state, prefabs, keys);
                }
                catch (Exception e)
                {
                    Log.LogDebug($"Could not read the projectiles of {state.FullName}: {e.Message}");
                }
            }
            result = (prefabs.Distinct().ToList(), keys.Distinct().ToList());
            references[body.gameObject] = result;
            return result;
        }

        /// <summary>
        /// Collects each skill variant's activation state. For any state outside the root
        /// EntityStates namespace, it also adds every catalog state in the same namespace, so
        /// states that are not activation states themselves get scanned too.
        /// </summary>
        static IEnumerable<Type> GetStates(CharacterBody body)
        {
            if (statesByNamespace == null)
            {
                statesByNamespace = Enumerable.Range(0, EntityStateCatalog.entityStateCount)
                    .Select(index => EntityStateCatalog.GetStateType((EntityStateIndex)index))
                    .Where(type => type != null && type.Namespace != null)
                    .GroupBy(type => type.Namespace)
                    .ToDictionary(group => group.Key, group => group.ToList());
            }
            var states = new HashSet<Type>();
            foreach (var skill in body.GetComponents<GenericSkill>())
            {
                if (skill.skillFamily == null)
                {
                    continue;
                }
                foreach (var variant in skill.skillFamily.variants)
                {
                    var stateType = variant.skillDef != null ? variant.skillDef.activationState.stateType : null;
                    if (stateType == null)
                    {
                        continue;
                    }
                    states.Add(stateType);
                    // The root namespace is excluded because joining it would add every state
                    // declared there to each body.
                    if (stateType.Namespace != null && stateType.Namespace != "EntityStates" && statesByNamespace.TryGetValue(stateType.Namespace, out var siblings))
                    {
                        states.UnionWith(siblings);
                    }
                }
            }
            return states;
        }

        /// <summary>
        /// Walks from the state type up to, but not including, EntityState, reading declared static
        /// and instance fields of the two reference types.
        /// </summary>
        static void CollectReferences(Type state, List<GameObject> prefabs, List<object> keys)
        {
            EntityState instance = null;
            for (var type = state; type != null && type != typeof(EntityState) && type != typeof(object); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static))
                {
                    if (field.FieldType != typeof(GameObject) && field.FieldType != typeof(EntityStateGameObject))
                    {
                        continue;
                    }
                    // An instance is made at most once, and only when the first instance field
                    // needs one. Abstract states can't be instantiated, so only their static
                    // fields are read.
                    if (!field.IsStatic && instance == null)
                    {
                        if (state.IsAbstract)
                        {
                            continue;
                        }
                        instance = EntityStateCatalog.InstantiateState(state);
                        if (instance == null)
                        {
                            continue;
                        }
                    }
                    var value = field.GetValue(field.IsStatic ? null : instance);
                    if (value is GameObject prefab)
                    {
                        // Only prefabs registered in ProjectileCatalog are kept.
                        if (prefab != null && ProjectileCatalog.GetProjectileIndex(prefab) >= 0)
                        {
                            prefabs.Add(prefab);
                        }
                    }
                    else if (value is EntityStateGameObject reference)
                    {
                        if (reference.directReference != null)
                        {
                            if (ProjectileCatalog.GetProjectileIndex(reference.directReference) >= 0)
                            {
                                prefabs.Add(reference.directReference);
                            }
                        }
                        else if (field.Name.IndexOf("projectile", StringComparison.OrdinalIgnoreCase) >= 0
                            && reference.addressableReference != null
                            && reference.addressableReference.RuntimeKeyIsValid())
                        {
                            keys.Add(reference.addressableReference.RuntimeKey);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gathers every catalog projectile that another catalog projectile references. A prefab
        /// referencing itself does not count. ToList forces the catalog scan to finish before the
        /// reflection over fields starts.
        /// </summary>
        static HashSet<GameObject> FindChildren()
        {
            return new HashSet<GameObject>(Enumerable.Range(0, ProjectileCatalog.projectilePrefabCount)
                .Select(index => ProjectileCatalog.GetProjectilePrefab(index))
                .Where(prefab => prefab != null)
                .ToList()
                .SelectMany(prefab => ReferencedObjects(prefab)
                    .Where(child => child != prefab && ProjectileCatalog.GetProjectileIndex(child) >= 0)));
        }

        /// <summary>
        /// Reads the fields of every MonoBehaviour on the prefab and its children, including
        /// inactive ones. Each class in the hierarchy up to MonoBehaviour is read, because
        /// DeclaredOnly returns only that level's fields.
        /// </summary>
        static IEnumerable<GameObject> ReferencedObjects(GameObject prefab)
        {
            foreach (var component in prefab.GetComponentsInChildren<MonoBehaviour>(true))
            {
                var type = component != null ? component.GetType() : null;
                while (type != null && type != typeof(MonoBehaviour))
                {
                    foreach (var field in type.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                    {
                        foreach (var child in GameObjectsIn(field.GetValue(component), 1))
                        {
                            yield return child;
                        }
                    }
                    type = type.BaseType;
                }
            }
        }

        /// <summary>
        /// Collections are flattened without using up depth. Strings are excluded because they
        /// enumerate as characters. Serializable non-Unity objects are opened one level: a field
        /// holding a serializable class with a GameObject field is found, but a GameObject nested
        /// two objects deep is not.
        /// </summary>
        static IEnumerable<GameObject> GameObjectsIn(object value, int depth)
        {
            if (value is GameObject gameObject)
            {
                if (gameObject != null)
                {
                    yield return gameObject;
                }
            }
            else if (value is System.Collections.IEnumerable items && !(value is string) && !(value is UnityEngine.Object))
            {
                foreach (var item in items)
                {
                    foreach (var child in GameObjectsIn(item, depth))
                    {
                        yield return child;
                    }
                }
            }
            else if (depth > 0 && value != null && !(value is UnityEngine.Object) && !value.GetType().IsPrimitive && value.GetType().IsSerializable)
            {
                foreach (var field in value.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                {
                    foreach (var child in GameObjectsIn(field.GetValue(value), depth - 1))
                    {
                        yield return child;
                    }
                }
            }
        }

        /// <summary>
        /// Matched by simple type name against every component on a prefab and its children. A
        /// single match makes the prefab Unsuitable.
        /// </summary>
        static readonly HashSet<string> UnsuitableComponents = new HashSet<string>
        {
            "BigMushProjectileSpawnCardOnImpact",
            "BoomerangProjectile",
            "CleaverProjectile",
            "DeathProjectile",
            "EntityStateMachine",
            "GatewayProjectileController",
            "GhostBladeProjectileController",
            "GhostBladeThrownProjectileController",
            "HookProjectileImpact",
            "JunkCubeController",
            "PalmBlastProjectileController",
            "ProjectileCharacterController",
            "ProjectileDeployToOwner",
            "ProjectileGrappleController",
            "ProjectileHurtOwnerOnDeath",
            "ProjectileHurtOwnerOnDeathWithOrb",
            "ProjectileInstantiateDeployable",
            "ProjectileInteractOnImpact",
            "ProjectileOrbitPoint",
            "ProjectileOwnerRemoteDetonate",
            "ProjectileReduceCooldownOnDestruction",
            "ProjectileSetHealthToOwnerHealth",
            "ProjectileSpawnCardOnImpact",
            "ProjectileSpawnDeployableImpact",
            "ProjectileSpawnMaster",
            "ProjectileTransferItem",
            "ProjectileTransferOwnershipOnBodyChanged",
            "ProvidenceMineController",
            "RolyPolyBoostedProjectileTimer",
            "SolusWingGravPulseProjectile",
            "SoulSearchController",
            "ThrownObjectProjectileController",
            "VehicleSeat",
            "YesChefProjectileTimer",
        };

        /// <summary>
        /// Memoized Classify results per prefab.
        /// </summary>
        static readonly Dictionary<GameObject, ProjectileMotion> motions = new Dictionary<GameObject, ProjectileMotion>();
        /// <summary>
        /// Reflected references per body prefab, stored as direct prefabs and addressable keys.
        /// </summary>
        static readonly Dictionary<GameObject, (List<GameObject> prefabs, List<object> keys)> references = new Dictionary<GameObject, (List<GameObject> prefabs, List<object> keys)>();
        /// <summary>
        /// One load handle per addressable key. StartLoading fills it and Load reads it.
        /// </summary>
        static readonly Dictionary<object, AsyncOperationHandle<GameObject>> loads = new Dictionary<object, AsyncOperationHandle<GameObject>>();
        /// <summary>
        /// Suitable projectiles per body from the latest GetArsenals call. When it is empty,
        /// ReportIfUnknown does nothing.
        /// </summary>
        static readonly Dictionary<BodyIndex, HashSet<GameObject>> found = new Dictionary<BodyIndex, HashSet<GameObject>>();
        /// <summary>
        /// Body and prefab pairs already checked by ReportIfUnknown, whether they were warned about
        /// or already known.
        /// </summary>
        static readonly HashSet<(BodyIndex, GameObject)> reported = new HashSet<(BodyIndex, GameObject)>();
    }
}
