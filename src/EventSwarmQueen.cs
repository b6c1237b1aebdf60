using BepInEx.Configuration;
using RoR2;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace RandomEvents;

// every monster that spawns brings an armed swarm along
public class EventSwarmQueen : AbstractEvent
{
    // how far from the spawner the swarm appears
    private const float SpreadRadius = 3f;

    // how many monsters each swarm has
    private const int SwarmSize = 3;

    private AsyncOperationHandle<CharacterSpawnCard> Beetle;
    private AsyncOperationHandle<CharacterSpawnCard> LesserWisp;

    public override EventTags Tags => EventTags.OnlyAffectsMonsters
            | EventTags.SpawnsExtraMonsters;

    // growing on top of everything else is what kills a run
    public override EventTags ExcludedTags => EventTags.ChangesMonsterSize;

    public override bool LoadCondition() { return true; }

    public override bool Condition(List<AbstractEvent> activeOtherEvents) { return true; }

    public override string GetEventConfigName() { return "SwarmQueen"; }

    public override string GetAnnouncement() { return Language.GetStringFormatted("ANNOUNCE_EVENT_SWARM_QUEEN"); }

    public override string GetDescription() { return "Every monster that spawns brings 3 Beetles along, or 3 Lesser Wisps if it flies."; }

    public override string GetPopupDescription() { return "Every monster brings a swarm of Beetles or Lesser Wisps along."; }

    public override string GetConditionDescription() { return ""; }

    protected override void AddConfig(ConfigFile config) { }

    public override void Preload()
    {
        Beetle = Addressables.LoadAssetAsync<CharacterSpawnCard>("RoR2/Base/Beetle/cscBeetle.asset");
        LesserWisp = Addressables.LoadAssetAsync<CharacterSpawnCard>("RoR2/Base/Wisp/cscLesserWisp.asset");
    }

    public override void Hook()
    {
        CharacterBody.onBodyStartGlobal += CharacterBody_onBodyStartGlobal;
    }

    // every monster that appears brings a swarm along
    private void CharacterBody_onBodyStartGlobal(CharacterBody body)
    {
        if (!ModConfig.Enabled.Value || !NetworkServer.active || !IsActive())
            return;

        CharacterMaster master = body.master;
        // Bosses and bodies without a master never bring a swarm.
        if (!master || body.isBoss || master.isBoss)
            return;

        // never recruit the player's side or the neutrals
        if (body.teamComponent.teamIndex == TeamIndex.Player || body.teamComponent.teamIndex == TeamIndex.Neutral)
            return;

        // minions, deployables and monsters grown by this event are left out,
        // or every swarm would give birth to another swarm
        if (master.minionOwnership.ownerMaster)
            return;
        if (master.GetComponent<Deployable>())
            return;
        if (master.GetComponent<SwarmMember>())
            return;
        if (master.GetComponent<EventMitosis.MitosisSplit>())
            return;
        if (master.TryGetComponent(out EventZombies.ZombieComponent zombie) && zombie.revived)
            return;

        // every spawn of the same kind of monster in this run
        swarmsPerBody.TryGetValue(body.bodyIndex, out int copies);
        copies++;
        swarmsPerBody[body.bodyIndex] = copies;
        // Only the first three swarms per body kind are logged, then the 10th, 100th and 1000th,
        // so long runs don't flood the log.
        if (copies <= SwarmSize || copies == 10 || copies == 100 || copies == 1000)
            Log.LogInfo($"SwarmQueen: swarm number {copies} for {BodyCatalog.GetBodyName(body.bodyIndex)} ({master.name}, team {body.teamComponent.teamIndex}).");

        // the swarm - Beetles on the ground, Lesser Wisps up in the air
        bool airborne = body.isFlying;
        // Blocks until the card has loaded if the request from Preload is still pending.
        CharacterSpawnCard memberCard = airborne ? LesserWisp.WaitForCompletion() : Beetle.WaitForCompletion();
        // Flyers' swarms start at the body's centre so Lesser Wisps appear in the air. Ground
        // swarms start at the feet.
        Vector3 origin = airborne ? body.corePosition : body.footPosition;
        for (int member = 0; member < SwarmSize; member++)
        {
            // evenly spread on a circle just outside the spawner
            float angle = 360f * member / Mathf.Max(1, SwarmSize);
            // Members land at 0, 120 and 240 degrees, each body.radius + 3 from the origin. A
            // spawner of radius 1 gets them 4 units out, clear of its own hull.
            Vector3 offset = Quaternion.Euler(0f, angle, 0f) * Vector3.forward * (body.radius + SpreadRadius);

            CharacterMaster summon = Helper.SpawnMonster(memberCard, origin + offset, null);
            // The marker goes on the member's master, which the guard above checks, so members
            // never bring a swarm of their own.
            if (summon)
                summon.gameObject.AddComponent<SwarmMember>();
        }
    }

    public override void Prepare() { }

    public override void Start(List<AbstractEvent> activeOtherEvents)
    {
        // Counts start again from zero each time the event starts.
        swarmsPerBody.Clear();
    }

    public override void Stop() { }

    // how many swarms each kind of body brought along this run
    private readonly Dictionary<BodyIndex, int> swarmsPerBody = new Dictionary<BodyIndex, int>();

    // a monster brought along by this event; it brings no swarm of its own
    public class SwarmMember : MonoBehaviour { }
}
