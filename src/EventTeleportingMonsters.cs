/*
 * While the event is active, the server runs a pass every quarter second that gives each eligible
 * non-player monster its own random jump time and teleports it once that time has passed. A jump
 * picks a random node from the scene's ground or air node graph that lies in a ring around the
 * monster and fits its hull, moves the body there and plays a blink flash at both ends. The
 * schedule dictionary is shared by the update pass, Start and Stop, and entries for destroyed or
 * dead bodies are pruned after each pass.
 */
using BepInEx.Configuration;
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace RandomEvents;

// monsters vanish and surface somewhere else, as long as there's ground to stand on nearby
public class EventTeleportingMonsters : AbstractEvent
{
    // how often the monsters are checked for a jump
    private const float UpdateInterval = 0.25f;

    /// <summary>
    /// Loaded in Preload; ShowBlink blocks on WaitForCompletion, so Preload must have run before
    /// the first teleport.
    /// </summary>
    private AsyncOperationHandle<GameObject> BlinkEffect;

    // how often a monster teleports: somewhere between these
    private const float MinInterval = 5f;
    private const float MaxInterval = 10f;

    // how far away a monster may teleport to
    private const float MinDistance = 8f;
    private const float MaxDistance = 20f;

    // every monster's next scheduled jump
    private readonly Dictionary<CharacterBody, float> nextTeleports = new Dictionary<CharacterBody, float>();

    private float updateTimer;

    public override EventTags Tags => EventTags.OnlyAffectsMonsters;

    public override bool LoadCondition() { return true; }

    public override bool Condition(List<AbstractEvent> activeOtherEvents) { return true; }

    public override string GetEventConfigName() { return "TeleportingMonsters"; }

    public override string GetAnnouncement() { return Language.GetStringFormatted("ANNOUNCE_EVENT_TELEPORTING_MONSTERS"); }

    public override string GetDescription() { return "Monsters teleport to a random spot nearby every 5 to 10 seconds."; }

    public override string GetPopupDescription() { return "The monsters keep teleporting around."; }

    public override string GetConditionDescription() { return ""; }

    protected override void AddConfig(ConfigFile config) { }

    public override void Preload()
    {
        BlinkEffect = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Imp/ImpBlinkEffect.prefab");
    }

    public override void Hook()
    {
        RoR2Application.onFixedUpdate += RoR2Application_onFixedUpdate;
    }

    /// <summary>
    /// The 0.5 floor keeps every interval positive, and the outer Max keeps the range from
    /// inverting if the constants are changed; with 5 and 10 each jump lands 5 to 10 seconds after
    /// the last.
    /// </summary>
    private float NextInterval()
    {
        float shortest = Mathf.Max(0.5f, MinInterval);
        return RoR2Application.rng.RangeFloat(shortest, Mathf.Max(shortest, MaxInterval));
    }

    private void RoR2Application_onFixedUpdate()
    {
        if (!NetworkServer.active || !IsActive())
            return;

        // Counts down by fixed steps; Start zeroes the timer, so the first pass runs on the first
        // fixed update after the event starts.
        updateTimer -= Time.fixedDeltaTime;
        if (updateTimer > 0f)
            return;
        updateTimer = UpdateInterval;

        float now = Time.fixedTime;
        // Iterates over a copy, so bodies spawned or destroyed during the pass don't break the
        // enumeration.
        foreach (CharacterBody body in CharacterBody.readOnlyInstancesList.ToList())
        {
            if (!CanTeleport(body))
                continue;

            // every monster gets its own schedule so they don't all jump together
            if (!nextTeleports.TryGetValue(body, out float next))
            {
                // A monster seen for the first time is only scheduled, so it waits at least one
                // full interval before its first jump.
                nextTeleports[body] = now + NextInterval();
                continue;
            }

            if (now < next)
                continue;

            // The next jump is scheduled before the teleport, so a jump that finds no node still
            // waits a full interval before trying again.
            nextTeleports[body] = now + NextInterval();
            Teleport(body);
        }

        // forget the dead and the gone
        foreach (CharacterBody gone in nextTeleports.Keys
            .Where(body => body == null || !body.healthComponent.alive)
            .ToList())
            nextTeleports.Remove(gone);
    }

    private static bool CanTeleport(CharacterBody body)
    {
        if (!body || !body.master || !body.healthComponent || !body.healthComponent.alive)
            return false;

        // Bodies without a team, on no team or on the neutral team are never moved.
        if (!body.teamComponent || body.teamComponent.teamIndex == TeamIndex.None || body.teamComponent.teamIndex == TeamIndex.Neutral)
            return false;
        if (Helper.IsPlayersSide(body))
            return false;

        if (body.currentVehicle)
            return false;
        if ((body.bodyFlags & (CharacterBody.BodyFlags)0x10000) != 0)
            return false;

        // Only bodies driven by a CharacterMotor or a RigidbodyMotor can be moved.
        return body.characterMotor || body.GetComponent<RigidbodyMotor>();
    }

    // jump to a stretch of ground (or air, for flyers) nearby that the body fits in
    private void Teleport(CharacterBody body)
    {
        // A body without a CharacterMotor, such as one driven only by a RigidbodyMotor, is treated
        // as a flyer and uses the air graph.
        bool airborne = !body.characterMotor || body.characterMotor.isFlying;

        SceneInfo sceneInfo = SceneInfo.instance;
        RoR2.Navigation.NodeGraph graph = sceneInfo ? sceneInfo.GetNodeGraph(airborne ? RoR2.Navigation.MapNodeGroup.GraphType.Air : RoR2.Navigation.MapNodeGroup.GraphType.Ground) : null;
        if (graph == null)
            return;

        float minDistance = Mathf.Max(0f, MinDistance);

        // Searches 8 to 20 units from the feet, keeps only nodes whose hull mask includes the
        // body's hull class, and skips nodes flagged NoCharacterSpawn.
        List<RoR2.Navigation.NodeGraph.NodeIndex> nodes = graph.FindNodesInRangeWithFlagConditions(
            body.footPosition,
            minDistance,
            Mathf.Max(minDistance, MaxDistance),
            (HullMask)(1 << (int)body.hullClassification),
            RoR2.Navigation.NodeFlags.None,
            RoR2.Navigation.NodeFlags.NoCharacterSpawn,
            false);
        // No fitting node means no jump this time; the body simply waits for its next scheduled
        // try.
        if (nodes.Count == 0)
            return;

        RoR2.Navigation.NodeGraph.NodeIndex chosen = nodes[RoR2Application.rng.RangeInt(0, nodes.Count)];
        if (!graph.GetNodePosition(chosen, out Vector3 position))
            return;

        Vector3 departure = body.corePosition;
        // where the body's center ends up
        Vector3 arrival = position + (body.corePosition - body.footPosition);

        // The flash is shown at the old spot before the move and at the new spot after it, both
        // facing the direction of travel.
        ShowBlink(departure, arrival - departure);
        TeleportHelper.TeleportBody(body, position);
        ShowBlink(arrival, arrival - departure);
    }

    // the flash imps leave behind when they blink away
    private void ShowBlink(Vector3 position, Vector3 direction)
    {
        EffectManager.SpawnEffect(BlinkEffect.WaitForCompletion(), new EffectData
        {
            origin = position,
            rotation = Util.QuaternionSafeLookRotation(direction),
        }, true);
    }

    public override void Prepare() { }

    public override void Start(List<AbstractEvent> activeOtherEvents)
    {
        nextTeleports.Clear();
        updateTimer = 0f;
    }

    public override void Stop()
    {
        nextTeleports.Clear();
    }
}
