/*
 * Makes fewer monsters spawn, while each non-boss monster arrives giant and with ten times its
 * health. It then shrinks and loses that bonus in step with the health it loses. The combat
 * director's wave credits are cut to a quarter, and in Simulacrum runs so are the current wave's
 * credits. Start and the body-start handler pass bodies to Inflate, which wraps each eligible
 * monster in a Balloon that gives BoostCharacterScale and BoostHp items through its master's
 * inventory. Four times a second the fixed-update handler drops dead balloons and sets each
 * remaining one's inflation from its current health over its health when inflated. Stop deflates
 * the remaining balloons and restores the wave credits.
 */
using BepInEx.Configuration;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using System.Linq;

namespace RandomEvents
{
    public class EventGiantBalloons : AbstractEvent
    {
        /// <summary>How often monster size is re-evaluated.</summary>
        private const float UpdateInterval = 0.25f;

        /// <summary>Multiplier for the credits monster waves arrive with.</summary>
        private const float SpawnRate = 0.25f;
        /// <summary>Maximum health factor at full inflation; the inflation shrinks as a monster loses health.</summary>
        private const float HealthMultiplier = 10f;

        /// <summary>
        /// Monsters currently inflated, with at most one entry per master.
        /// </summary>
        private readonly List<Balloon> balloons = new List<Balloon>();

        private float updateTimer;
        // The Simulacrum wave whose credits Start scaled, so Stop can scale them back.
        private InfiniteTowerWaveController scaledWave;

        public override EventTags Tags => EventTags.OnlyAffectsMonsters | EventTags.ChangesMonsterSize;
        public override EventTags ExcludedTags => EventTags.ChangesMonsterSize;

        public override bool LoadCondition() => true;
        public override bool Condition(List<AbstractEvent> activeOtherEvents) => DLC4Content.DLC4 != null && Run.instance != null && Run.instance.IsExpansionEnabled(DLC4Content.DLC4);

        public override string GetEventConfigName() => "GiantBalloons";
        public override string GetAnnouncement() => Language.GetStringFormatted("ANNOUNCE_EVENT_GIANT_BALLOONS");
        public override string GetDescription() => "Fewer monsters spawn, but they are giant and have ten times their health. They shrink as they lose health.";
        public override string GetPopupDescription() => "Fewer but giant monsters, which shrink as you hurt them.";
        public override string GetConditionDescription() => "Hallowed Concepts is enabled.";
        protected override void AddConfig(ConfigFile config)
        {
        }

        public override void Preload()
        {
        }

        public override void Hook()
        {
            CharacterBody.onBodyStartGlobal += CharacterBody_onBodyStartGlobal;
            On.RoR2.CombatDirector.DirectorMoneyWave.Update += DirectorMoneyWave_Update;
            RoR2Application.onFixedUpdate += RoR2Application_onFixedUpdate;
        }

        /// <summary>
        /// The original update runs first and its returned amount is scaled afterward, so a
        /// SpawnRate of 0.25 leaves the director a quarter of what it would have gained.
        /// </summary>
        private float DirectorMoneyWave_Update(On.RoR2.CombatDirector.DirectorMoneyWave.orig_Update orig, CombatDirector.DirectorMoneyWave self, float deltaTime, float difficultyCoefficient)
        {
            float result = orig(self, deltaTime, difficultyCoefficient);
            if (!NetworkServer.active || !IsActive())
                return result;

            return result * Mathf.Max(0f, SpawnRate);
        }

        private void CharacterBody_onBodyStartGlobal(CharacterBody body)
        {
            if (!NetworkServer.active || !IsActive())
                return;

            Inflate(body);
        }

        /// <summary>
        /// Scale items given at full inflation, chosen by hull size so that larger hulls get fewer.
        /// </summary>
        private static int GetMaxScale(CharacterBody body)
        {
            switch (body.hullClassification)
            {
                case HullClassification.Human: return 1100;
                case HullClassification.Golem: return 700;
                default: return 500;
            }
        }

        private void Inflate(CharacterBody body)
        {
            CharacterMaster master = body != null ? body.master : null;
            // Skips bosses, player and neutral teams, Mitosis splits and masters already in the
            // list; the list check keeps a master from being inflated twice.
            if (master == null || master.inventory == null || master.isBoss || body.healthComponent == null
                || body.teamComponent.teamIndex == TeamIndex.Player || body.teamComponent.teamIndex == TeamIndex.Neutral
                || master.GetComponent<EventMitosis.MitosisSplit>() != null || balloons.Exists(balloon => balloon.master == master))
                return;

            // maxBoostHp works out to (10 - 1) * 10 = 90 BoostHp items, at ten per extra multiple
            // of health.
            var balloon = new Balloon
            {
                master = master,
                body = body,
                maxScale = GetMaxScale(body),
                maxBoostHp = Mathf.Max(0, Mathf.RoundToInt((HealthMultiplier - 1f) * 10f)),
            };
            balloons.Add(balloon);
            balloon.SetInflation(1);
            // Stats are recalculated after the items are given so that startHealth records the
            // inflated full health that later inflation is measured against.
            body.RecalculateStats();
            balloon.startHealth = body.healthComponent.fullCombinedHealth;
            // Raises current health to the new full value; otherwise the ratio in the fixed update
            // would start below 1 and the monster would shrink at once.
            body.healthComponent.Networkhealth = body.healthComponent.fullHealth;
        }

        private void RoR2Application_onFixedUpdate()
        {
            if (!NetworkServer.active || !IsActive())
                return;

            // Counts down by fixed steps so that sizes are re-evaluated once per UpdateInterval.
            updateTimer -= Time.fixedDeltaTime;
            if (updateTimer > 0)
                return;
            updateTimer = UpdateInterval;

            // Removes balloons whose master or body is gone or whose body has died, before the
            // loop reads their health. The body null check has to come before the alive check.
            balloons.RemoveAll(balloon => balloon.master == null || balloon.body == null || !balloon.body.healthComponent.alive);
            foreach (Balloon balloon in balloons)
            {
                if (balloon.startHealth > 0)
                    balloon.SetInflation(Mathf.Clamp01(balloon.body.healthComponent.combinedHealth / balloon.startHealth));
            }
        }

        public override void Prepare()
        {
        }

        public override void Start(List<AbstractEvent> activeOtherEvents)
        {
            balloons.Clear();
            // A timer of zero makes the first fixed update after Start evaluate at once.
            updateTimer = 0;

            // The running Simulacrum wave's total credits and credit rate are cut here, and the
            // wave is kept in scaledWave for Stop.
            if (Run.instance is InfiniteTowerRun infinityRun && infinityRun.waveController != null)
            {
                infinityRun.waveController.totalWaveCredits *= Mathf.Max(0f, SpawnRate);
                infinityRun.waveController.creditsPerSecond *= Mathf.Max(0f, SpawnRate);
                scaledWave = infinityRun.waveController;
            }

            foreach (var body in CharacterBody.readOnlyInstancesList)
                Inflate(body);
        }

        public override void Stop()
        {
            // Inflation 0 brings both item counts back to zero, covering everything this balloon
            // gave.
            foreach (Balloon balloon in balloons)
            {
                if (balloon.master != null)
                    balloon.SetInflation(0);
            }
            balloons.Clear();
            Helper.RestoreWaveCredits(ref scaledWave, SpawnRate);
        }

        /// <summary>
        /// Tracks one inflated monster and the item counts it has given, so that each change
        /// applies only the difference.
        /// </summary>
        private class Balloon
        {
            public CharacterMaster master;
            public CharacterBody body;
            public int maxScale;
            public int maxBoostHp;
            public float startHealth;

            /// <summary>
            /// Scale and BoostHp item counts this balloon has given so far.
            /// </summary>
            private int scale;
            private int boostHp;

            /// <param name="inflation">0 (at rest) to 1 (fully inflated).</param>
            public void SetInflation(float inflation)
            {
                Inventory inventory = master.inventory;
                if (inventory == null)
                    return;

                // Because of rounding, small health changes can leave both targets unchanged, in
                // which case no inventory call is made.
                int wantedScale = Mathf.RoundToInt(maxScale * inflation);
                int wantedBoostHp = Mathf.RoundToInt(maxBoostHp * inflation);
                if (wantedScale != scale)
                {
                    // The count passed is the difference from what was given last, and it is
                    // negative when the monster shrinks.
                    inventory.GiveItemPermanent(DLC4Content.Items.BoostCharacterScale, wantedScale - scale);
                    scale = wantedScale;
                }
                if (wantedBoostHp != boostHp)
                {
                    inventory.GiveItemPermanent(RoR2Content.Items.BoostHp, wantedBoostHp - boostHp);
                    boostHp = wantedBoostHp;
                }
            }
        }
    }
}
