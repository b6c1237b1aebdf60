using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace RandomEvents
{
    // Game queries that many events share.
    public static class Helper
    {
        // A new list on each call, so callers may keep or change it.
        public static List<CharacterBody> GetLivingPlayerBodies()
        {
            return PlayerCharacterMasterController.instances
                .Select(player => player.master ? player.master.GetBody() : null)
                .Where(body => body && body.healthComponent && body.healthComponent.alive)
                .ToList();
        }

        // The mod's own world-hazard damage, which has no attacker: it ignores armor and block.
        public static readonly DamageTypeCombo HazardDamageType = DamageType.BypassArmor | DamageType.BypassBlock;

        // A boss of a boss fight is alive.
        public static bool IsBossFight()
        {
            return CharacterMaster.readOnlyInstancesList.Any(master => master.isBoss && master.GetBody() && master.GetBody().healthComponent.alive);
        }

        // Players, and the minions and allies of a player, whatever team they are on now.
        public static bool IsPlayersSide(CharacterBody body)
        {
            CharacterMaster owner = body.master;
            while (owner && owner.minionOwnership.ownerMaster)
            {
                owner = owner.minionOwnership.ownerMaster;
            }
            return body.teamComponent.teamIndex == TeamIndex.Player || (owner && owner.playerCharacterMasterController);
        }

        // Only a prefab that the clients know can be spawned on the server and reach them.
        public static bool CanSpawnOnClients(GameObject prefab)
        {
            return prefab.GetComponent<NetworkIdentity>() != null;
        }

        // A Void Fields cell is one of the arena mission's null wards, while its holdout zone charges.
        public static bool TryGetVoidFieldsCell(out HoldoutZoneController cell)
        {
            cell = ArenaMissionController.instance ? ArenaMissionController.instance.nullWards.Where(ward => ward).Select(ward => ward.GetComponent<HoldoutZoneController>()).FirstOrDefault(zone => zone && zone.enabled) : null;
            return cell;
        }

        // A spot on the ground between min and max metres from the position, or null when the
        // floor below the spot tried is out of reach.
        public static Vector3? FindGroundPositionNear(Vector3 position, float min, float max)
        {
            Vector3 offset = Quaternion.AngleAxis(Random.Range(0f, 360f), Vector3.up) * Vector3.forward * Random.Range(min, max);
            return RaycastToFloor(position + offset);
        }

        // The floor below the position (or a little above it), or null when it is out of reach.
        public static Vector3? RaycastToFloor(Vector3 position)
        {
            return Physics.Raycast(position + Vector3.up * 10f, Vector3.down, out RaycastHit hit, 30f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? hit.point : null;
        }

        // Damage from the world rather than from a character.
        public static bool IsHazard(DamageInfo damageInfo)
        {
            DamageType hazard = HazardDamageType.damageType;
            return damageInfo.attacker == null && (damageInfo.damageType.damageType & hazard) == hazard;
        }

        // Commando's damage at the level of the strongest living player, or 0 when there is no
        // player or no Commando.
        public static float CommandoDamageAtPlayerLevel()
        {
            GameObject prefab = BodyCatalog.FindBodyPrefab("CommandoBody");
            List<CharacterBody> players = GetLivingPlayerBodies();
            if (!prefab || players.Count == 0)
            {
                return 0f;
            }
            return CommandoDamageAtLevel(prefab, players.Max(body => body.level));
        }

        // Commando's damage at the monster team's level, or 0 when there are no team levels or no
        // Commando.
        public static float CommandoDamageAtMonsterLevel()
        {
            GameObject prefab = BodyCatalog.FindBodyPrefab("CommandoBody");
            if (!prefab || !TeamManager.instance)
            {
                return 0f;
            }
            return CommandoDamageAtLevel(prefab, TeamManager.instance.GetTeamLevel(TeamIndex.Monster));
        }

        private static float CommandoDamageAtLevel(GameObject prefab, float level)
        {
            CharacterBody commando = prefab.GetComponent<CharacterBody>();
            return commando.baseDamage + commando.levelDamage * (level - 1f);
        }

        // A monster-team monster from the card at the position, elite when an elite is given;
        // null when the card makes none.
        public static CharacterMaster SpawnMonster(SpawnCard card, Vector3 position, EliteDef elite = null)
        {
            return new MasterSummon
            {
                masterPrefab = card.prefab,
                position = position,
                rotation = Quaternion.identity,
                teamIndexOverride = TeamIndex.Monster,
                ignoreTeamMemberLimit = true,
                useAmbientLevel = true,
                preSpawnSetupCallback = summoned =>
                {
                    if (elite != null && elite.eliteEquipmentDef != null)
                    {
                        summoned.inventory.SetEquipmentIndex(elite.eliteEquipmentDef.equipmentIndex);
                    }
                }
            }.Perform();
        }

        // The first combat director at work on the stage, or null when there is none.
        public static CombatDirector FindCombatDirector()
        {
            return CombatDirector.instancesList.FirstOrDefault();
        }

        // Gives the Simulacrum wave that an event's start scaled by factor its credits back, unless
        // the wave has ended since, and forgets it.
        public static void RestoreWaveCredits(ref InfiniteTowerWaveController wave, float factor)
        {
            if (wave != null)
            {
                wave.totalWaveCredits /= factor;
                wave.creditsPerSecond /= factor;
            }
            wave = null;
        }

        // The credits the combat directors have, and what their money waves pay them over one
        // event's duration at the current difficulty and player count: each interval a wave pays
        // interval × multiplier × (1 + 0.4 × difficulty) × (0.5 + 0.5 × players).
        public static float ExpectedMonsterCredits()
        {
            float difficulty = Run.instance ? Run.instance.difficultyCoefficient : 1f;
            int players = Run.instance ? Run.instance.participatingPlayerCount : 0;
            float perMultiplier = (1f + 0.4f * difficulty) * (0.5f + 0.5f * players) * ModConfig.EventDuration.Value;
            return CombatDirector.instancesList.Sum(director => director.monsterCredit + director.moneyWaves.Sum(wave => wave.multiplier) * perMultiplier);
        }

        // The zone the players must hold: the Simulacrum's safe ward, a charging Void Fields cell
        // or the charging teleporter's zone, with its radius.
        public static bool TryGetArena(out Vector3 center, out float radius)
        {
            HoldoutZoneController zone = Run.instance is InfiniteTowerRun towerRun && towerRun.safeWardController
                ? towerRun.safeWardController.holdoutZoneController
                : TryGetVoidFieldsCell(out HoldoutZoneController cell) ? cell
                : TeleporterInteraction.instance && TeleporterInteraction.instance.isCharging ? TeleporterInteraction.instance.holdoutZoneController : null;
            center = zone ? zone.transform.position : Vector3.zero;
            radius = zone ? zone.currentRadius : 0f;
            return zone;
        }

        // One spot per living player, a ground node that fits the hull: in the held zone when
        // there is one, else near the player. Spots keep minSpacing apart and pass the filter; a
        // player with no such spot gets none.
        public static IEnumerable<Vector3> FindSpotsInZoneOrNearPlayers(float minSpacing, float minPlayerDistance, float maxPlayerDistance, HullMask hull, Func<Vector3, bool> filter)
        {
            // The zone's nodes are the same for every player, so they are found once.
            List<Vector3> zoneNodes = TryGetArena(out Vector3 center, out float radius) ? FindNodePositions(center, 0f, radius, MapNodeGroup.GraphType.Ground, hull, NodeFlags.None, NodeFlags.None, false) : null;
            var spots = new List<Vector3>();
            foreach (CharacterBody player in GetLivingPlayerBodies())
            {
                List<Vector3> nodes = zoneNodes ?? FindNodePositions(player.footPosition, minPlayerDistance, maxPlayerDistance, MapNodeGroup.GraphType.Ground, hull, NodeFlags.None, NodeFlags.None, false);
                for (int attempt = 0; attempt < 10 && nodes.Count > 0; attempt++)
                {
                    Vector3 spot = nodes[Random.Range(0, nodes.Count)];
                    if (spots.All(other => Vector3.Distance(other, spot) >= minSpacing) && (filter == null || filter(spot)))
                    {
                        spots.Add(spot);
                        break;
                    }
                }
            }
            return spots;
        }

        // Copies of the prefab, each on a node of its own between the distances from the center
        // that fits the hull and the flags, each set up before it is spawned. The callers differ
        // on firstFlag; nothing here reads it.
        public static List<GameObject> ApproximatePlacement(GameObject prefab, Vector3 center, float minDistance, float maxDistance, int count, MapNodeGroup.GraphType graphType, HullClassification hull, bool firstFlag, NodeFlags requiredFlags, NodeFlags forbiddenFlags, bool preventOverhead, Action<GameObject> setup)
        {
            List<Vector3> nodes = FindNodePositions(center, minDistance, maxDistance, graphType, (HullMask)(1 << (int)hull), requiredFlags, forbiddenFlags, preventOverhead);
            var placed = new List<GameObject>();
            for (int i = 0; i < count && nodes.Count > 0; i++)
            {
                int chosen = Random.Range(0, nodes.Count);
                GameObject instance = Object.Instantiate(prefab, nodes[chosen], Quaternion.identity);
                nodes.RemoveAt(chosen);
                setup?.Invoke(instance);
                NetworkServer.Spawn(instance);
                placed.Add(instance);
            }
            return placed;
        }

        // The positions of the nodes of the scene's graph of that type between the distances from
        // the position that fit the hull and the flags; none when the scene has no such graph.
        private static List<Vector3> FindNodePositions(Vector3 position, float minDistance, float maxDistance, MapNodeGroup.GraphType graphType, HullMask hull, NodeFlags requiredFlags, NodeFlags forbiddenFlags, bool preventOverhead)
        {
            NodeGraph graph = SceneInfo.instance ? SceneInfo.instance.GetNodeGraph(graphType) : null;
            var positions = new List<Vector3>();
            if (graph == null)
            {
                return positions;
            }
            foreach (NodeGraph.NodeIndex node in graph.FindNodesInRangeWithFlagConditions(position, minDistance, maxDistance, hull, requiredFlags, forbiddenFlags, preventOverhead))
            {
                if (graph.GetNodePosition(node, out Vector3 nodePosition))
                {
                    positions.Add(nodePosition);
                }
            }
            return positions;
        }

        // A master and its body with no AI. beforeSpawn sets the master up, its items for
        // example, before the body comes. The callers differ on flag; nothing here reads it.
        public static CharacterMaster SpawnWithoutAI(GameObject masterPrefab, GameObject bodyPrefab, Vector3 position, Quaternion rotation, TeamIndex team, Action<CharacterMaster> beforeSpawn, bool flag)
        {
            CharacterMaster master = Object.Instantiate(masterPrefab).GetComponent<CharacterMaster>();
            if (!master)
            {
                return null;
            }
            foreach (BaseAI ai in master.AiComponents)
            {
                Object.Destroy(ai);
            }
            master.teamIndex = team;
            master.bodyPrefab = bodyPrefab;
            beforeSpawn?.Invoke(master);
            return master.SpawnBody(position, rotation) ? master : null;
        }

        // Each growth item adds a hundredth of the body's size and each shrink item takes one
        // away, so 0 or less means the items shrank the body to nothing.
        public static float ItemScale(Inventory inventory)
        {
            return 1f + (inventory.GetItemCountEffective(DLC4Content.Items.BoostCharacterScale) - inventory.GetItemCountEffective(DLC4Content.Items.ReduceCharacterScale)) / 100f;
        }

        // The shrink items to add so that the items' size comes down to the target, none when it
        // is already there or below.
        public static int ShrinkStacks(Inventory inventory, float targetScale)
        {
            return Mathf.Max(0, Mathf.RoundToInt((ItemScale(inventory) - targetScale) * 100f));
        }
    }
}
