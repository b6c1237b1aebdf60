// Stand-in for the game's monster spawning: the stage's monster pool (ClassicStageInfo, a weighted
// selection of director cards) and the combat director. Each fixed update (through the FixedUpdate
// hook) its money waves earn it
// credits (through the DirectorMoneyWave.Update hook), paid out every interval; once it
// spawns monsters, it spends them on the card drawn from the pool (drawn again when the pool no
// longer holds it), spawning each monster near a living player (a character card's setup callback
// prepares the master first); a manual wave spawns a given card's monsters at once. The
// teleporter's start asks it for a boss, drawn from the pool at that moment.
using System.Collections.Generic;
using System.Linq;
using RoR2.Navigation;
using UnityEngine;

namespace RoR2
{
    public class WeightedSelection<T>
    {
        public struct ChoiceInfo
        {
            public T value;
            public float weight;
        }

        private readonly List<ChoiceInfo> choices;

        public WeightedSelection(int capacity = 8)
        {
            choices = new List<ChoiceInfo>(capacity);
        }

        public int Count => choices.Count;

        public float totalWeight => choices.Sum(choice => choice.weight);

        public void AddChoice(T value, float weight) => choices.Add(new ChoiceInfo { value = value, weight = weight });

        public void AddChoice(ChoiceInfo choice) => choices.Add(choice);

        public ChoiceInfo GetChoice(int i) => choices[i];

        // The choice found at that fraction (0 to 1) of the total weight.
        public T Evaluate(float normalizedIndex)
        {
            float roll = normalizedIndex * totalWeight;
            foreach (ChoiceInfo choice in choices)
            {
                if (roll < choice.weight)
                {
                    return choice.value;
                }
                roll -= choice.weight;
            }
            return choices[choices.Count - 1].value;
        }
    }

    public class SpawnCard : ScriptableObject
    {
        public GameObject prefab;
        public int directorCreditCost;
        public MapNodeGroup.GraphType nodeGraphType;

        public struct SpawnResult
        {
            public bool success;
            public GameObject spawnedInstance;
        }
    }

    public class DirectorCard
    {
        public SpawnCard spawnCard;
        public int selectionWeight;
        public DirectorCore.MonsterSpawnDistance spawnDistance;

        public int cost => spawnCard.directorCreditCost;

        public SpawnCard GetSpawnCard() => spawnCard;

        // No card here waits for an unlock or a stage.
        public bool IsAvailable() => true;

        public bool CardIsValid() => spawnCard && spawnCard.prefab;
    }

    // The stage's monster pool, made from the stand-in content's stage monsters.
    public class ClassicStageInfo : MonoBehaviour
    {
        public static ClassicStageInfo instance { get; private set; }

        public WeightedSelection<DirectorCard> monsterSelection;

        private void Awake()
        {
            instance = this;
            monsterSelection = new WeightedSelection<DirectorCard>();
            foreach ((string body, int cost, bool walks) in GameContent.stageMonsters)
            {
                var card = ScriptableObject.CreateInstance<SpawnCard>();
                card.name = "csc" + body.Replace("Body", "");
                card.prefab = GameContent.MasterPrefab(BodyCatalog.FindBodyPrefab(body), false);
                card.directorCreditCost = cost;
                card.nodeGraphType = walks ? MapNodeGroup.GraphType.Ground : MapNodeGroup.GraphType.Air;
                monsterSelection.AddChoice(new DirectorCard { spawnCard = card }, 1f);
            }
        }
    }

    public class CombatDirector : MonoBehaviour
    {
        public const float baseEliteCostMultiplier = 6f;

        public static EliteTierDef[] eliteTiers;

        private static readonly List<CombatDirector> instances = new List<CombatDirector>();

        public float monsterCredit;
        // The squad its spawns join; the stage's director has none.
        public CombatSquad combatSquad;
        public DirectorMoneyWave[] moneyWaves = { new DirectorMoneyWave() };
        // Off until the host lets the director spawn: it only earns credits.
        public bool spawnsMonsters;
        private DirectorCard nextCard;
        private DirectorCard bossCard;

        public static List<CombatDirector> instancesList => instances;

        // The cards it draws from: the stage's monster pool.
        public WeightedSelection<DirectorCard> finalMonsterCardsSelection => ClassicStageInfo.instance ? ClassicStageInfo.instance.monsterSelection : null;

        private static CharacterBody LivingPlayer => PlayerCharacterMasterController.instances.Select(p => p.master.GetBody()).FirstOrDefault(body => body && body.healthComponent.alive);

        public class EliteTierDef
        {
            public float costMultiplier;
            public EliteDef[] eliteTypes;
        }

        private void OnEnable() => instances.Add(this);

        private void OnDisable() => instances.Remove(this);

        private void FixedUpdate() => On.RoR2.CombatDirector.fixedUpdate.Chain<On.RoR2.CombatDirector.orig_FixedUpdate>(self =>
        {
            float difficulty = Run.instance ? Run.instance.difficultyCoefficient : 1f;
            foreach (DirectorMoneyWave wave in self.moneyWaves)
            {
                self.monsterCredit += wave.Update(Time.fixedDeltaTime, difficulty);
            }
            if (self.spawnsMonsters)
            {
                self.Spend();
            }
        }, (hook, next) => self => hook(next, self))(this);

        // The card drawn from the pool is spawned once the credits pay for it, and the next one
        // is drawn then; a boss card goes first.
        private void Spend()
        {
            WeightedSelection<DirectorCard> pool = finalMonsterCardsSelection;
            // A card that the pool no longer holds, after an event changed the pool, is drawn again.
            if (nextCard != null && (pool == null || !Enumerable.Range(0, pool.Count).Any(i => pool.GetChoice(i).value == nextCard)))
            {
                nextCard = null;
            }
            nextCard ??= pool != null && pool.Count > 0 ? pool.Evaluate(Random.value) : null;
            DirectorCard card = bossCard ?? nextCard;
            CharacterBody player = LivingPlayer;
            if (card == null || monsterCredit < card.cost || !player)
            {
                return;
            }
            monsterCredit -= card.cost;
            SpawnNear(player, card, card == bossCard);
            if (card == bossCard)
            {
                bossCard = null;
            }
            else
            {
                nextCard = null;
            }
        }

        // A card's monster 10 to 20 m from the player, costing the card's credits.
        private static void SpawnNear(CharacterBody player, DirectorCard card, bool boss)
        {
            var master = Instantiate(card.spawnCard.prefab).GetComponent<CharacterMaster>();
            master.isBoss = boss;
            (card.spawnCard as CharacterSpawnCard)?.GetPreSpawnSetupCallback()?.Invoke(master);
            Vector3 offset = Quaternion.AngleAxis(Random.Range(0f, 360f), Vector3.up) * Vector3.forward * Random.Range(10f, 20f);
            master.SpawnBody(player.transform.position + offset, Quaternion.identity).cost = card.cost;
        }

        // A wave beside the credits it earns: as many of the card's monsters as the wave's credits
        // pay for come at once near a living player, whatever the delay.
        public void StartManualMonsterWave(int monsterCredit, DirectorCard monsterCard, float delay)
        {
            CharacterBody player = LivingPlayer;
            for (int i = 0; player && i < monsterCredit / monsterCard.cost; i++)
            {
                SpawnNear(player, monsterCard, false);
            }
        }

        public void SetNextSpawnAsBoss() => On.RoR2.CombatDirector.setNextSpawnAsBoss.Chain<On.RoR2.CombatDirector.orig_SetNextSpawnAsBoss>(self => self.bossCard = ClassicStageInfo.instance.monsterSelection.Evaluate(Random.value), (hook, next) => self => hook(next, self))(this);

        // Every interval it earns interval × multiplier × (1 + 0.4 × difficulty) × (0.5 + 0.5 ×
        // players) credits, and pays out the whole credits it has earned.
        public class DirectorMoneyWave
        {
            public float interval = 1f;
            public float multiplier = 1f;
            private float timer;
            private float earned;

            public float Update(float deltaTime, float difficultyCoefficient) => On.RoR2.CombatDirector.DirectorMoneyWave.update.Chain<On.RoR2.CombatDirector.DirectorMoneyWave.orig_Update>((self, time, difficulty) => self.Pay(time, difficulty), (hook, next) => (self, time, difficulty) => hook(next, self, time, difficulty))(this, deltaTime, difficultyCoefficient);

            private float Pay(float deltaTime, float difficultyCoefficient)
            {
                timer += deltaTime;
                if (timer < interval)
                {
                    return 0f;
                }
                timer -= interval;
                earned += interval * multiplier * (1f + 0.4f * difficultyCoefficient) * (0.5f + 0.5f * Run.instance.participatingPlayerCount);
                float paid = Mathf.FloorToInt(earned);
                earned -= paid;
                return paid;
            }
        }
    }
}

namespace RoR2.Navigation
{
    public static class MapNodeGroup
    {
        public enum GraphType
        {
            Ground,
            Air
        }
    }
}
