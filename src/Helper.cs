using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.Networking;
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

        // A Void Fields cell is a holdout zone of the arena's mission, while it charges.
        public static bool TryGetVoidFieldsCell(out HoldoutZoneController cell)
        {
            cell = ArenaMissionController.instance ? ArenaMissionController.instance.GetComponent<HoldoutZoneController>() : null;
            return cell && cell.enabled;
        }

        // A spot on the ground between min and max metres from the position, or null when the
        // floor below the spot tried is out of reach.
        public static Vector3? FindGroundPositionNear(Vector3 position, float min, float max)
        {
            Vector3 offset = Quaternion.AngleAxis(Random.Range(0f, 360f), Vector3.up) * Vector3.forward * Random.Range(min, max);
            return Physics.Raycast(position + offset + Vector3.up * 10f, Vector3.down, out RaycastHit hit, 30f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? hit.point : null;
        }

        // Spots for things that fall or stand among the players: while the teleporter charges, one
        // in its zone per living player, else one minPlayerDistance to maxPlayerDistance from each
        // living player. Spots keep minSpacing apart, fit the hull and pass the filter (if any).
        public static IEnumerable<Vector3> FindSpotsInZoneOrNearPlayers(float minSpacing, float minPlayerDistance, float maxPlayerDistance, HullMask hull, Func<Vector3, bool> filter)
        {
            NodeGraph graph = SceneInfo.instance ? SceneInfo.instance.GetNodeGraph(MapNodeGroup.GraphType.Ground) : null;
            var spots = new List<Vector3>();
            if (graph == null)
            {
                return spots;
            }
            HoldoutZoneController zone = TeleporterInteraction.instance && TeleporterInteraction.instance.isCharging ? TeleporterInteraction.instance.holdoutZoneController : null;
            foreach (CharacterBody player in GetLivingPlayerBodies())
            {
                List<NodeGraph.NodeIndex> nodes = zone
                    ? graph.FindNodesInRangeWithFlagConditions(zone.transform.position, 0f, zone.currentRadius, hull, NodeFlags.None, NodeFlags.NoCharacterSpawn, false)
                    : graph.FindNodesInRangeWithFlagConditions(player.footPosition, minPlayerDistance, maxPlayerDistance, hull, NodeFlags.None, NodeFlags.NoCharacterSpawn, false);
                // Tried in random order, so the spots differ from one call to the next.
                foreach (NodeGraph.NodeIndex node in nodes.OrderBy(_ => RoR2Application.rng.nextNormalizedFloat))
                {
                    if (graph.GetNodePosition(node, out Vector3 spot) && spots.All(other => Vector3.Distance(other, spot) >= minSpacing) && (filter == null || filter(spot)))
                    {
                        spots.Add(spot);
                        break;
                    }
                }
            }
            return spots;
        }

        // The master and body, on the team, with no AI; beforeSpawn sets up the master before its
        // body appears. Null when the master prefab makes none.
        public static CharacterMaster SpawnWithoutAI(GameObject masterPrefab, GameObject bodyPrefab, Vector3 position, Quaternion rotation, TeamIndex team, Action<CharacterMaster> beforeSpawn, bool useAmbientLevel)
        {
            return new MasterSummon
            {
                masterPrefab = masterPrefab,
                position = position,
                rotation = rotation,
                teamIndexOverride = team,
                ignoreTeamMemberLimit = true,
                useAmbientLevel = useAmbientLevel,
                preSpawnSetupCallback = master =>
                {
                    master.bodyPrefab = bodyPrefab;
                    foreach (RoR2.CharacterAI.BaseAI ai in master.AiComponents)
                    {
                        UnityEngine.Object.Destroy(ai);
                    }
                    beforeSpawn?.Invoke(master);
                }
            }.Perform();
        }

        // Up to count copies of the prefab on nodes of the graph between the two distances from the
        // center, each set up (when setup is given) before it is spawned on the network.
        public static List<GameObject> ApproximatePlacement(GameObject prefab, Vector3 center, float minDistance, float maxDistance, int count, MapNodeGroup.GraphType graphType, HullClassification hull, bool preventOverhead, NodeFlags requiredFlags, NodeFlags forbiddenFlags, bool networkSpawn, Action<GameObject> setup)
        {
            var placed = new List<GameObject>();
            NodeGraph graph = SceneInfo.instance ? SceneInfo.instance.GetNodeGraph(graphType) : null;
            if (graph == null)
            {
                return placed;
            }
            List<NodeGraph.NodeIndex> nodes = graph.FindNodesInRangeWithFlagConditions(center, minDistance, maxDistance, (HullMask)(1 << (int)hull), requiredFlags, forbiddenFlags, preventOverhead);
            foreach (NodeGraph.NodeIndex node in nodes.OrderBy(_ => RoR2Application.rng.nextNormalizedFloat).Take(count))
            {
                if (graph.GetNodePosition(node, out Vector3 position))
                {
                    GameObject instance = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
                    setup?.Invoke(instance);
                    if (networkSpawn)
                    {
                        UnityEngine.Networking.NetworkServer.Spawn(instance);
                    }
                    placed.Add(instance);
                }
            }
            return placed;
        }

        // Commando's damage at the monsters' level, or 0 without a run.
        public static float CommandoDamageAtMonsterLevel()
        {
            GameObject commando = BodyCatalog.FindBodyPrefab("CommandoBody");
            if (!Run.instance || commando == null || !commando.TryGetComponent(out CharacterBody body))
            {
                return 0f;
            }
            return body.baseDamage + body.levelDamage * (Run.instance.ambientLevel - 1f);
        }

        // A monster-team monster from the card at the position, elite when an elite is given;
        // null when the card makes none.
        public static CharacterMaster SpawnMonster(SpawnCard card, Vector3 position, EliteDef elite = null)
        {
            CharacterMaster master = new MasterSummon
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
            return master;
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
