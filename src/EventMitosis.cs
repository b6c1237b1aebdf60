/*
 * Runs an event in which monsters split into weaker relatives when they die. At start, FindSplits
 * pairs each strong body in the current monster pool with its weak card from Pairs. It keeps that
 * map in the shared splits field and filters the pool down to the strong bodies. On the server,
 * the death hook looks the dying body up in splits. It spawns GetSplitCount copies of the weak
 * card in a ring, with the victim's elite type and brief immunity. Stop restores the pool and
 * empties the map.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace RandomEvents
{
    /// <summary>Monsters only spawn species that divide into a weaker variant when they die.</summary>
    public class EventMitosis : AbstractEvent
    {
        /// <summary>
        /// Upper bound on copies per death; GetSplitCount still returns at least 2 even if this is
        /// set lower.
        /// </summary>
        const int MaxSplits = 10;
        /// <summary>
        /// Condition requires enough expected credits for this many of the cheapest strong monster.
        /// </summary>
        const int MinSpawns = 3;
        /// <summary>
        /// Seconds of the Immune buff on each copy, so one hit does not clear a freshly spawned
        /// ring.
        /// </summary>
        const float SplitImmunity = 3f;

        /// <summary>
        /// Strong body name first, weak body name second. BeetleGuardBody is the weak half of one
        /// pair and the strong half of another, so when BeetleBody is also in the pool, guards
        /// split from a queen can split again into beetles.
        /// </summary>
        static readonly (string, string)[] Pairs = new[]
        {
            ("LemurianBruiserBody", "LemurianBody"),
            ("GreaterWispBody", "WispBody"),
            ("BeetleQueen2Body", "BeetleGuardBody"),
            ("BeetleGuardBody", "BeetleBody"),
            ("TitanBody", "GolemBody"),
            ("ClayBossBody", "ClayBruiserBody"),
            ("ImpBossBody", "ImpBody"),
            ("VagrantBody", "JellyfishBody"),
            ("MegaConstructBody", "MinorConstructBody"),
            ("RoboBallBossBody", "RoboBallMiniBody"),
            ("SuperRoboBallBossBody", "RoboBallMiniBody"),
            ("LunarGolemBody", "LunarExploderBody"),
            ("LunarWispBody", "LunarExploderBody"),
            ("VoidMegaCrabBody", "NullifierBody"),
        };

        /// <summary>
        /// Strong body index to the weak spawn card. It is filled in Start and read by the death
        /// hook and the pool filter.
        /// </summary>
        readonly Dictionary<BodyIndex, SpawnCard> splits = new Dictionary<BodyIndex, SpawnCard>();

        public override EventTags Tags => EventTags.OnlyAffectsMonsters | EventTags.ChangesMonsterSpawns | EventTags.PicksOwnMonsterKinds;
        /// <summary>
        /// The event excludes the same tag it carries.
        /// </summary>
        public override EventTags ExcludedTags => EventTags.PicksOwnMonsterKinds;

        public override bool LoadCondition()
        {
            return true;
        }

        public override bool Condition(List<AbstractEvent> activeOtherEvents)
        {
            // CheapestCost yields 0 when no pair is present, which makes the cost test below fail.
            // Example: a cheapest cost of 40 needs at least 120 expected credits.
            int cheapestCost = CheapestCost(FindSplits());
            return !Helper.IsBossFight() && cheapestCost > 0 && Helper.ExpectedMonsterCredits() >= cheapestCost * Mathf.Max(0, MinSpawns);
        }

        public override string GetEventConfigName()
        {
            return "Mitosis";
        }

        public override string GetAnnouncement()
        {
            return Language.GetStringFormatted("ANNOUNCE_EVENT_MITOSIS");
        }

        public override string GetDescription()
        {
            return "Only monsters with a weaker relative spawn, and they split into several of them when they die.";
        }

        public override string GetPopupDescription()
        {
            return "Monsters split into weaker ones when they die.";
        }

        public override string GetConditionDescription()
        {
            return "Not during a boss fight. The stage's monsters include such a pair. The monsters get enough credits during the event for at least 3 of the cheapest monster that spawns.";
        }

        protected override void AddConfig(ConfigFile config)
        {
        }

        /// <summary>
        /// Compares the dying body's base-plus-level health with the weak prefab's at the same
        /// level. Example: 480 against 80 gives 6. A ratio of 0.9 rounds to 1 and is raised to 2,
        /// and a missing weak body also gives 2; the result is clamped to 2..MaxSplits.
        /// </summary>
        int GetSplitCount(CharacterBody body, SpawnCard weakCard)
        {
            CharacterMaster weakMaster = weakCard.prefab != null ? weakCard.prefab.GetComponent<CharacterMaster>() : null;
            CharacterBody weakBody = weakMaster != null && weakMaster.bodyPrefab != null ? weakMaster.bodyPrefab.GetComponent<CharacterBody>() : null;
            // Level 1 counts only base health, since level growth applies per level above the
            // first.
            float level0 = Mathf.Max(0f, body.level - 1f);
            float weakHp = weakBody != null ? weakBody.baseMaxHealth + weakBody.levelMaxHealth * level0 : 0f;
            float hp = body.baseMaxHealth + body.levelMaxHealth * level0;
            return Mathf.Clamp(weakHp > 0f ? Mathf.RoundToInt(hp / weakHp) : 2, 2, Mathf.Max(2, MaxSplits));
        }

        public override void Preload()
        {
        }

        public override void Hook()
        {
            GlobalEventManager.onCharacterDeathServer += GlobalEventManager_onCharacterDeathServer;
        }

        static BodyIndex GetBodyIndex(DirectorCard card)
        {
            // Returns BodyIndex.None when the card, prefab, master or body prefab is missing.
            CharacterMaster master = card?.spawnCard?.prefab != null ? card.spawnCard.prefab.GetComponent<CharacterMaster>() : null;
            CharacterBody body = master != null && master.bodyPrefab != null ? master.bodyPrefab.GetComponent<CharacterBody>() : null;
            return body != null ? body.bodyIndex : BodyIndex.None;
        }

        static int CheapestCost(Dictionary<BodyIndex, SpawnCard> found)
        {
            // Only positive-weight pool entries whose body has a pair count; DefaultIfEmpty keeps
            // Min from throwing on an empty set.
            return MonsterPool.GetChoices()
                .Where(choice => choice.weight > 0f && (choice.value?.spawnCard != null) && found.ContainsKey(GetBodyIndex(choice.value)))
                .Select(choice => choice.value.spawnCard.directorCreditCost)
                .DefaultIfEmpty(0)
                .Min();
        }

        static Dictionary<BodyIndex, SpawnCard> FindSplits()
        {
            // Later pool entries with the same body overwrite earlier ones. BodyIndex.None is
            // never stored, so a body name the catalog cannot find never matches.
            Dictionary<BodyIndex, DirectorCard> current = new Dictionary<BodyIndex, DirectorCard>();
            foreach (WeightedSelection<DirectorCard>.ChoiceInfo choice in MonsterPool.GetChoices())
            {
                BodyIndex body = GetBodyIndex(choice.value);
                if (choice.weight > 0f && body != BodyIndex.None)
                {
                    current[body] = choice.value;
                }
            }
            Dictionary<BodyIndex, SpawnCard> found = new Dictionary<BodyIndex, SpawnCard>();
            foreach ((string strong, string weak) in Pairs)
            {
                BodyIndex strongBody = BodyCatalog.FindBodyIndex(strong);
                BodyIndex weakBody = BodyCatalog.FindBodyIndex(weak);
                // A pair counts only when both the strong and weak bodies can currently spawn.
                if (current.ContainsKey(strongBody) && current.TryGetValue(weakBody, out DirectorCard weakCard))
                {
                    found[strongBody] = weakCard.spawnCard;
                }
            }
            return found;
        }

        void GlobalEventManager_onCharacterDeathServer(DamageReport damageReport)
        {
            // Also returns once the event is inactive, so deaths after Stop spawn nothing.
            if (!ModConfig.Enabled.Value || !NetworkServer.active || !IsActive())
            {
                return;
            }
            CharacterBody body = damageReport.victimBody;
            CharacterMaster master = damageReport.victimMaster;
            // Player-team bodies and bodies without a pair are left alone.
            if (body == null || master == null || body.teamComponent.teamIndex == TeamIndex.Player || !splits.TryGetValue(body.bodyIndex, out SpawnCard weakCard))
            {
                return;
            }
            // The victim's equipment decides the elite type passed on to the copies.
            EliteDef elite = EliteCatalog.GetEliteDefFromEquipmentIndex(master.inventory.currentEquipmentIndex);
            // Flying victims spawn copies at their core, others at their feet.
            Vector3 pos = body.isFlying ? body.corePosition : body.footPosition;
            float ringRadius = body.radius * 0.5f;
            int count = GetSplitCount(body, weakCard);
            for (int i = 0; i < count; i++)
            {
                // Spreads copies evenly on a horizontal circle of half the victim's radius; with 4
                // copies the angles are 0, 90, 180 and 270 degrees.
                Vector3 offset = Quaternion.AngleAxis(360f / count * i, Vector3.up) * Vector3.forward * ringRadius;
                CharacterMaster split = Helper.SpawnMonster(weakCard, pos + offset, elite);
                if (split != null)
                {
                    split.gameObject.AddComponent<MitosisSplit>();
                }
                // a short immunity window for the new copies
                CharacterBody splitBody = split != null ? split.GetBody() : null;
                if (splitBody != null)
                {
                    splitBody.AddTimedBuff(RoR2Content.Buffs.Immune, SplitImmunity);
                }
            }
        }

        public override void Prepare()
        {
        }

        public override void Start(List<AbstractEvent> activeOtherEvents)
        {
            // Splits must be rebuilt before the filter below, whose predicate reads it.
            splits.Clear();
            foreach ((BodyIndex body, SpawnCard weakCard) in FindSplits())
            {
                splits[body] = weakCard;
            }
            MonsterPool.Filter(this, choice => choice.value != null && splits.ContainsKey(GetBodyIndex(choice.value)));
        }

        public override void Stop()
        {
            // Undoes the filter registered under this event in Start.
            MonsterPool.Restore(this);
            splits.Clear();
        }

        /// <summary>Marks the monsters created by splitting.</summary>
        public class MitosisSplit : MonoBehaviour
        {
        }
    }
}
