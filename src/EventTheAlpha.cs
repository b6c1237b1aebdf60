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

// one strong monster is made into an alpha - huge health, loud presence,
// and everyone else goes into a frenzy until it falls
public class EventTheAlpha : AbstractEvent
{
    // an item dropped when the alpha falls
    public enum AlphaDrop
    {
        None,
        White,
        Green,
        Red
    }

    AsyncOperationHandle<GameObject> BossCombatSquad;

    // how often the alpha and its allies are checked up on
    private const float UpdateInterval = 0.5f;

    // the directors' credit income is multiplied by this:
    // >1 more monsters; <1 fewer
    private const float SpawnRate = 0.75f;

    // how long to wait for the strongest monster among the candidates,
    // before settling for the next best one
    private const float WaitForStrongSeconds = 5f;

    // only monsters costing at least this much are worth becoming the alpha
    private const int MinimumCost = 30;

    // what the alpha drops when it falls
    private const AlphaDrop Drop = AlphaDrop.White;

    // the war cries handed out, taken back on stop
    private readonly BuffTracker buffs = new BuffTracker();

    // the strong monster currently serving as the alpha
    private CharacterMaster alpha;

    // the items given to the alpha, to be taken back when it falls
    private int addedBoostHp;
    private int addedScale;

    // the boss squad the alpha is tracked with, so the music reacts to it
    private GameObject squad;

    private bool alphaFallen;

    // the Simulacrum wave whose credits Start cut, so Stop can give them back
    private InfiniteTowerWaveController scaledWave;

    private float updateTimer;
    private float waitTimer;

    public override EventTags Tags => EventTags.OnlyAffectsMonsters;

    // how much bigger the alpha grows: the smaller its hull, the more
    private static int GetAddedScale(CharacterBody body)
    {
        switch (body.hullClassification)
        {
            case HullClassification.Human:
                return 150;
            case HullClassification.Golem:
                return 100;
            default:
                return 50;
        }
    }

    public override bool LoadCondition() { return true; }

    public override bool Condition(List<AbstractEvent> activeOtherEvents) { return true; }

    public override string GetEventConfigName() { return "TheAlpha"; }

    public override string GetAnnouncement() { return Language.GetStringFormatted("ANNOUNCE_EVENT_THE_ALPHA"); }

    public override string GetDescription() { return "A strong monster becomes a big alpha with ten times its health. While it lives, all other monsters are in a frenzy. It drops an item when killed."; }

    public override string GetPopupDescription() { return "Kill the alpha for an item! It drives the others into a frenzy."; }

    public override string GetConditionDescription() { return ""; }

    protected override void AddConfig(ConfigFile config) { }

    public override void Preload()
    {
        BossCombatSquad = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Core/BossCombatSquad.prefab");
    }

    public override void Hook()
    {
        RoR2Application.onFixedUpdate += RoR2Application_onFixedUpdate;
        GlobalEventManager.onCharacterDeathServer += GlobalEventManager_onCharacterDeathServer;
        On.RoR2.CombatDirector.DirectorMoneyWave.Update += DirectorMoneyWave_Update;
    }

    // the directors earn only a fraction of their credits
    private float DirectorMoneyWave_Update(On.RoR2.CombatDirector.DirectorMoneyWave.orig_Update orig, CombatDirector.DirectorMoneyWave self, float deltaTime, float difficultyCoefficient)
    {
        // orig always runs first. Its result is only scaled on the server while the event is
        // active.
        float credits = orig(self, deltaTime, difficultyCoefficient);

        if (!NetworkServer.active || !IsActive())
            return credits;

        // With 0.75, a tick that earned 4 credits yields 3. The clamp keeps the income from going
        // negative.
        return credits * Mathf.Max(0f, SpawnRate);
    }

    private void GlobalEventManager_onCharacterDeathServer(DamageReport damageReport)
    {
        // Only the alpha's own death, on the server, drops anything.
        if (!NetworkServer.active || !IsActive() || alpha == null || damageReport.victimMaster != alpha || damageReport.victimBody == null)
            return;
        if (Run.instance == null)
            return;

        // the alpha's gone - drop an item
        List<PickupIndex> dropList = Run.instance.availableTier1DropList;
        // A random tier-1 item is tossed straight up from the alpha's centre.
        if (dropList != null && dropList.Count > 0)
            PickupDropletController.CreatePickupDroplet(new UniquePickup(dropList[RoR2Application.rng.RangeInt(0, dropList.Count)]), damageReport.victimBody.corePosition, Vector3.up * 20f, false);
    }

    private void RoR2Application_onFixedUpdate()
    {
        if (!NetworkServer.active || !IsActive())
            return;

        updateTimer -= Time.fixedDeltaTime;
        if (updateTimer > 0f)
            return;

        updateTimer = UpdateInterval;
        // Counts down by 0.5 per check, so the 5-second wait for a strong candidate ends after ten
        // checks.
        waitTimer -= UpdateInterval;

        // alpha is null both before the first pick and after it fell. alphaFallen keeps a second
        // alpha from being chosen while the event runs. An alpha whose master was destroyed is not
        // null here, so its fall is still handled below.
        if (alpha is null)
        {
            // choose the alpha once, and give it to the boss squad
            if (!alphaFallen)
                ChooseAlpha();
            return;
        }

        CharacterBody alphaBody = alpha.GetBody();
        // A destroyed or dead alpha ends the frenzy and hands back everything the event gave out.
        if (alphaBody == null || !alphaBody.healthComponent.alive)
        {
            AlphaFallen();
            return;
        }

        // the alpha sets the other monsters of its team in a frenzy -
        // each gets a war cry and an Alien Head
        foreach (CharacterBody body in CharacterBody.instancesList)
        {
            if (!body || body == alphaBody)
                continue;
            if (body.teamComponent.teamIndex != alphaBody.teamComponent.teamIndex || !body.healthComponent.alive)
                continue;

            // Checked first so each body holds a single war cry from the tracker.
            if (!buffs.Has(body, RoR2Content.Buffs.TeamWarCry))
                buffs.Add(body, RoR2Content.Buffs.TeamWarCry);

            if (body.inventory)
            {
                TemporaryInventory inventory = EventLoot.GetInventory(this, body);
                // One Alien Head per body, not another every half second.
                if (!inventory.temporaryItems.ContainsKey(RoR2Content.Items.AlienHead.itemIndex))
                    inventory.GiveTemporaryItem(RoR2Content.Items.AlienHead.itemIndex, 1);
            }
        }
    }

    // what a monster costs the director - 1 when it's unknown
    private static float GetCost(CharacterBody body)
    {
        if (body.cost > 0f)
            return body.cost;

        // for ordinary monsters the cost lives on their cards instead
        WeightedSelection<DirectorCard> monsters = ClassicStageInfo.instance?.monsterSelection;
        for (int i = 0; monsters != null && i < monsters.Count; i++)
        {
            SpawnCard card = monsters.GetChoice(i).value?.GetSpawnCard();
            CharacterMaster master = card != null && card.prefab != null ? card.prefab.GetComponent<CharacterMaster>() : null;
            if (master != null && master.bodyPrefab != null && master.bodyPrefab.GetComponent<CharacterBody>().bodyIndex == body.bodyIndex)
                return card.directorCreditCost;
        }

        // Unknown costs come out as 1, below MinimumCost, so such monsters can only win after the
        // wait runs out.
        return 1f;
    }

    // pick the strongest enemy currently around and give it the alpha treatment
    private void ChooseAlpha()
    {
        // wait for a strong candidate for a little while; after that just
        // settle for the strongest one there is
        List<(CharacterBody body, float strength)> candidates = CharacterBody.instancesList
            .Where(body => body != null && body.master != null && !body.master.isBoss && !body.isPlayerControlled && body.teamComponent.teamIndex == TeamIndex.Monster && body.healthComponent.alive)
            .Select(body => (body, strength: GetCost(body)))
            .ToList();
        if (candidates.Count == 0)
            return;

        List<(CharacterBody body, float strength)> strongEnough = candidates.Where(candidate => candidate.strength >= MinimumCost).ToList();
        CharacterBody pick;

        if (strongEnough.Count > 0)
        {
            WeightedSelection<CharacterBody> selection = new WeightedSelection<CharacterBody>(8);
            foreach ((CharacterBody body, float strength) in strongEnough)
                selection.AddChoice(body, strength * strength);
            pick = selection.Evaluate(RoR2Application.rng.nextNormalizedFloat);
        }
        else if (waitTimer <= 0f)
        {
            // Once the wait is over, the costliest candidate wins outright, even below
            // MinimumCost.
            pick = candidates.OrderByDescending(candidate => candidate.strength).First().body;
        }
        else
        {
            // keep looking for a strong candidate
            return;
        }

        alpha = pick.master;

        // ten times the health: 90 percentage, +9 for each stack already there
        addedBoostHp = 90 + 9 * alpha.inventory.GetItemCountPermanent(RoR2Content.Items.BoostHp);
        alpha.inventory.GiveItemPermanent(RoR2Content.Items.BoostHp, addedBoostHp);

        // and bigger, by how large it already is
        addedScale = GetAddedScale(pick);
        // The stack count is kept in addedScale so the same number can be removed later.
        alpha.inventory.GiveItemPermanent(DLC4Content.Items.BoostCharacterScale, addedScale);

        // track the alpha with a boss squad, so boss finders and the music
        // react to it the way they would to a real boss
        squad = UnityEngine.Object.Instantiate(BossCombatSquad.WaitForCompletion());
        squad.GetComponent<BossGroup>().dropPosition = null;
        squad.GetComponent<CombatSquad>().delayDefeat = true;
        NetworkServer.Spawn(squad);
        squad.GetComponent<CombatSquad>().AddMember(alpha);

        ChatHelper.SendEventMessage("EVENT_THE_ALPHA_CHOSEN", Util.GetBestBodyName(pick.gameObject));
    }

    private void AlphaFallen()
    {
        // everything the event gave out goes back
        RemoveBoosts();
        buffs.RemoveAll();
        EventLoot.Clear(this);

        if (squad != null)
        {
            UnityEngine.Object.Destroy(squad);
            squad = null;
        }

        alpha = null;
        alphaFallen = true;
        ChatHelper.SendEventMessage("EVENT_THE_ALPHA_FALLEN");
    }

    private void RemoveBoosts()
    {
        if (alpha != null && alpha.inventory != null)
        {
            // Takes back exactly the stacks added, leaving any the alpha held before. Needs alpha
            // still set, so it has to run before alpha is cleared.
            alpha.inventory.RemoveItemPermanent(RoR2Content.Items.BoostHp, addedBoostHp);
            alpha.inventory.RemoveItemPermanent(DLC4Content.Items.BoostCharacterScale, addedScale);
        }
    }

    public override void Prepare() { }

    public override void Start(List<AbstractEvent> activeOtherEvents)
    {
        alpha = null;
        alphaFallen = false;

        updateTimer = 0f;
        waitTimer = WaitForStrongSeconds;

        // Spawned before any pick, so a strong candidate can be around by the time choosing
        // starts.
        SpawnStrongMonster();

        // the infinite tower's waves have their own credits -
        // they get only a fraction of them too
        if (Run.instance is InfiniteTowerRun infiniteRun && infiniteRun.waveController != null)
        {
            float rate = Mathf.Max(0f, SpawnRate);
            // Applied once per start: 100 wave credits become 75.
            infiniteRun.waveController.totalWaveCredits *= rate;
            infiniteRun.waveController.creditsPerSecond *= rate;
            scaledWave = infiniteRun.waveController;
        }
    }

    // a big monster joins before the alpha is chosen, so there's
    // a strong candidate around
    private void SpawnStrongMonster()
    {
        // prefer a director that has no combat squad of its own
        List<CombatDirector> directors = CombatDirector.instancesList.Where(director => director != null && director.isActiveAndEnabled).ToList();
        // A director without a combat squad of its own is preferred. Otherwise the first active
        // one is used.
        CombatDirector director = directors.FirstOrDefault(d => d.combatSquad == null) ?? directors.FirstOrDefault();
        WeightedSelection<DirectorCard> monsterCards = director?.finalMonsterCardsSelection;
        if (monsterCards is null)
            return;

        // the director's own available cards with their weights,
        // leaving out the champions
        List<(DirectorCard card, float weight)> choices = new List<(DirectorCard card, float weight)>();
        for (int i = 0; i < monsterCards.Count; i++)
        {
            WeightedSelection<DirectorCard>.ChoiceInfo choice = monsterCards.GetChoice(i);
            DirectorCard card = choice.value;
            if (card is null || !card.IsAvailable() || !card.CardIsValid())
                continue;

            CharacterMaster master = card.GetSpawnCard().prefab.GetComponent<CharacterMaster>();
            CharacterBody body = master != null && master.bodyPrefab != null ? master.bodyPrefab.GetComponent<CharacterBody>() : null;
            // Champions are left out, as are cards whose prefab has no body.
            if (body == null || body.isChampion)
                continue;

            choices.Add((card, choice.weight));
        }
        if (choices.Count == 0)
            return;

        // preferably big, threatening monsters: pick among those that cost at
        // least the minimum, weighted by their cost
        List<(DirectorCard card, float weight)> big = choices.Where(choice => choice.card.cost >= MinimumCost).ToList();
        DirectorCard pick;

        if (big.Count > 0)
        {
            // Weight is the card's weight times its cost, so a weight-1 card costing 60 counts as
            // much as a weight-2 card costing 30.
            WeightedSelection<DirectorCard> selection = new WeightedSelection<DirectorCard>(8);
            foreach ((DirectorCard card, float weight) in big)
                selection.AddChoice(card, weight * card.cost);
            pick = selection.Evaluate(RoR2Application.rng.nextNormalizedFloat);
        }
        else
        {
            // settle for the biggest monster there is
            pick = choices.OrderByDescending(choice => choice.card.cost).First().card;
        }

        // The wave is given credits equal to the chosen card's cost.
        director.StartManualMonsterWave(pick.cost, pick, 0f);
    }

    public override void Stop()
    {
        buffs.RemoveAll();
        EventLoot.Clear(this);
        // Before alpha is cleared, or the added stacks can't be found to take back.
        RemoveBoosts();

        if (squad != null)
        {
            UnityEngine.Object.Destroy(squad);
            squad = null;
        }

        alpha = null;
        Helper.RestoreWaveCredits(ref scaledWave, SpawnRate);
    }
}
