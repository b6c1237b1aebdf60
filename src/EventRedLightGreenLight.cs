/*
 * Runs alternating red and green light phases on the server, driven by a fixed-update countdown.
 * Red light roots every non-player body, including ones that spawn during it. Every quarter second
 * it also compares each living player's horizontal position with the previous check: moving too
 * far strips immunity and punishes, while standing still grants two immunity buffs. Green light
 * lifts the roots, rewards players never caught in the red phase just ended, and removes immunity
 * a second later. Buffs go through two BuffTracker instances so each set can be removed at once,
 * and Stop undoes all of it.
 */
using BepInEx.Configuration;
using RoR2;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace RandomEvents {
    public class EventRedLightGreenLight : AbstractEvent {
        public override EventTags Tags => EventTags.AffectsPlayerMovement;
        public override bool LoadCondition() {
            return true;
        }
        public override bool Condition(List<AbstractEvent> activeOtherEvents) {
            return true;
        }
        public override string GetEventConfigName() => "RedLightGreenLight";
        public override string GetAnnouncement() => Language.GetStringFormatted("ANNOUNCE_EVENT_RED_LIGHT_GREEN_LIGHT");
        public override string GetDescription() => "Red and green light take turns. During red light, monsters freeze and players who stand still can't be hurt. Players who move get Tonic Afflictions, and players who stay still get an Irradiant Pearl.";
        public override string GetPopupDescription() => "Don't move on red light! Stay still through it for a Pearl.";
        public override string GetConditionDescription() => "";

        /// <summary>
        /// Seconds after red light begins, plus the player's lag, before movement is judged.
        /// </summary>
        const float GracePeriod = 1.5f;
        const float MaxLag = 1f;
        /// <summary>
        /// Seconds between movement checks; the allowed distance below applies per check, which
        /// works out to 3 units per second of horizontal drift.
        /// </summary>
        const float CheckInterval = 0.25f;
        const float AllowedMovementPerCheck = 0.75f;
        /// <summary>
        /// Minimum seconds between Tonic Afflictions for one player, however many checks catch
        /// them.
        /// </summary>
        const float AfflictionInterval = 1f;

        protected override void AddConfig(ConfigFile config) { }
        public override void Preload() {
            // The assets are loaded asynchronously; the phase code blocks on WaitForCompletion the
            // first time it needs each one.
            AfflictionEffect = Addressables.LoadAssetAsync<GameObject>("RoR2/DLC1/PermanentDebuffOnHit/PermanentDebuffEffect.prefab");
            CorrectSound = Addressables.LoadAssetAsync<NetworkSoundEventDef>("RoR2/Base/skymeadow/nseEnvHiddenLabSuccess.asset");
            WrongSound = Addressables.LoadAssetAsync<NetworkSoundEventDef>("RoR2/Base/skymeadow/nseEnvHiddenLabFail.asset");
            RedLightEffect = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Common/VFX/LevelUpEffectEnemy.prefab");
            RedLightFlash = Addressables.LoadAssetAsync<GameObject>("RoR2/DLC3/SolusWebPortalSpawnEffect.prefab");
            GreenLightFlash = Addressables.LoadAssetAsync<GameObject>("RoR2/DLC4/survival/common/RiftActivation.prefab");
        }
        AsyncOperationHandle<GameObject> AfflictionEffect;
        AsyncOperationHandle<NetworkSoundEventDef> CorrectSound;
        AsyncOperationHandle<NetworkSoundEventDef> WrongSound;
        AsyncOperationHandle<GameObject> RedLightEffect;
        AsyncOperationHandle<GameObject> RedLightFlash;
        AsyncOperationHandle<GameObject> GreenLightFlash;

        public override void Hook() {
            RoR2Application.onFixedUpdate += RoR2Application_onFixedUpdate;
            CharacterBody.onBodyStartGlobal += CharacterBody_onBodyStartGlobal;
        }
        /// <summary>
        /// Bodies that spawn during red light are rooted too; Root itself skips players.
        /// </summary>
        private void CharacterBody_onBodyStartGlobal(CharacterBody body) {
            if (ModConfig.Enabled.Value && NetworkServer.active && IsActive() && redLight) {
                Root(body);
            }
        }
        private void Root(CharacterBody body) {
            // The Has check keeps a body from being rooted twice, and tracking the buff in roots
            // lets green light and Stop lift every root with RemoveAll.
            if (!body.isPlayerControlled && !roots.Has(body, RoR2Content.Buffs.LunarSecondaryRoot)) {
                roots.Add(body, RoR2Content.Buffs.LunarSecondaryRoot);
            }
        }
        private void RoR2Application_onFixedUpdate() {
            if (!NetworkServer.active || !IsActive()) {
                return;
            }
            // A phase switch uses up its tick: no immunity countdown or movement check runs on the
            // tick the phase changes.
            phaseTimer -= Time.fixedDeltaTime;
            if (phaseTimer <= 0f) {
                if (redLight) {
                    GreenLight();
                } else {
                    RedLight();
                }
                return;
            }
            // Only GreenLight sets this timer, so players who stood still keep their immunity for
            // ImmunityAfterRedLight seconds into green light.
            if (immunityTimer > 0f) {
                immunityTimer -= Time.fixedDeltaTime;
                if (immunityTimer <= 0f) {
                    immunities.RemoveAll();
                }
            }
            if (!redLight) {
                return;
            }
            // RedLight sets checkTimer to 0, so the first check runs on the next tick; it only
            // records positions, because the grace period has not yet passed.
            checkTimer -= Time.fixedDeltaTime;
            if (checkTimer > 0f) {
                return;
            }
            checkTimer = CheckInterval;
            float now = Run.instance.fixedTime;
            foreach (CharacterBody body in Helper.GetLivingPlayerBodies()) {
                Vector3 last = body.transform.position;
                //Nobody is held to it during the grace period, or while their reported position is too old to trust.
                bool judge = now >= redLightStart + GracePeriod + GetLag(body) && lastPositions.TryGetValue(body, out last);
                // The position is stored even when the player is not judged, so the first judged
                // check measures from the last check inside the grace period.
                lastPositions[body] = body.transform.position;
                if (!judge) {
                    continue;
                }
                Vector3 moved = body.transform.position - last;
                // Vertical movement is ignored, so jumping or falling in place is not caught.
                moved.y = 0f;
                // Comparing squared lengths avoids a square root: a move of 0.6 on both X and Z
                // has a squared length of 0.72, above 0.5625, so it is caught although neither
                // axis goes past 0.75.
                if (moved.sqrMagnitude > AllowedMovementPerCheck * AllowedMovementPerCheck) {
                    // Both immunity buffs are removed together, so a player who moves can be hurt
                    // again at once.
                    immunities.Remove(body, RoR2Content.Buffs.Immune);
                    immunities.Remove(body, DLC3Content.Buffs.SolusWingInvulnerability);
                    Punish(body);
                } else if (!immunities.Has(body, RoR2Content.Buffs.Immune)) {
                    immunities.Add(body, RoR2Content.Buffs.Immune);
                    immunities.Add(body, DLC3Content.Buffs.SolusWingInvulnerability);
                }
            }
        }
        /// <summary>
        /// The host's own body has authority on the server and gets no allowance. Other players get
        /// round-trip time plus network transform interpolation delay, capped at MaxLag, so judging
        /// starts at most 2.5 seconds after red light begins.
        /// </summary>
        private static float GetLag(CharacterBody body) {
            if (body.hasEffectiveAuthority) {
                return 0f;
            }
            NetworkUser user = Util.LookUpBodyNetworkUser(body);
            float lag = user != null ? RoR2.Networking.RttManager.GetConnectionRTT(user.connectionToClient) : 0f;
            if (body.TryGetComponent(out RoR2.Networking.CharacterNetworkTransform characterTransform)) {
                lag += characterTransform.interpolationDelay;
            }
            return Mathf.Min(lag, MaxLag);
        }
        private void Punish(CharacterBody body) {
            // The chat message goes out once per body per phase, and the same mark withholds the
            // Pearl at green light.
            bool newCatch = caughtThisPhase.Add(body);
            if (newCatch) {
                ChatHelper.SendEventMessage("EVENT_RED_LIGHT_CAUGHT", ChatHelper.GetColoredPlayerName(body));
            }
            float now = Run.instance.fixedTime;
            // nextAfflictions survives phase changes and only Stop clears it, so moving on every
            // 0.25-second check gives at most one affliction per second: four catches within one
            // second yield one.
            if (nextAfflictions.TryGetValue(body, out float next) && now < next) {
                return;
            }
            nextAfflictions[body] = now + AfflictionInterval;
            EventLoot.GetInventory(this, body).GiveTemporaryItem(RoR2Content.Items.TonicAffliction.itemIndex, 1);
            // The orb starts OrbHeight units above the player and flies to them.
            ItemOrb.Fly(body.corePosition + Vector3.up * OrbHeight, body.gameObject, RoR2Content.Items.TonicAffliction.itemIndex);
            EffectManager.SpawnEffect(AfflictionEffect.WaitForCompletion(), new EffectData {
                origin = body.corePosition,
                scale = body.radius,
            }, true);
            EffectManager.SimpleSoundEffect(WrongSound.WaitForCompletion().index, body.corePosition, true);
        }
        const float ImmunityAfterRedLight = 1f;
        float immunityTimer;
        const float OrbHeight = 10f;
        private void RedLight() {
            redLight = true;
            // Red light lasts 3 to 5 seconds, measured by phaseTimer in the fixed update.
            phaseTimer = RoR2Application.rng.RangeFloat(3f, 5f);
            redLightStart = Run.instance.fixedTime;
            checkTimer = 0f;
            // Clearing positions and catches starts every player in this phase unjudged and
            // eligible for the Pearl.
            lastPositions.Clear();
            caughtThisPhase.Clear();
            // Every living body goes through Root, which skips players, so only non-player bodies
            // freeze.
            foreach (CharacterBody body in CharacterBody.instancesList) {
                if (body != null && body.healthComponent.alive) {
                    Root(body);
                }
            }
            ChatHelper.SendEventMessage("EVENT_RED_LIGHT");
            Flash(RedLightFlash);
            foreach (CharacterBody body in Helper.GetLivingPlayerBodies()) {
                EffectData data = new EffectData {
                    origin = body.corePosition,
                    scale = body.radius,
                };
                data.SetNetworkedObjectReference(body.gameObject);
                EffectManager.SpawnEffect(RedLightEffect.WaitForCompletion(), data, true);
            }
            // This sound plays only when the common asset exists; the other effects here are not
            // null-checked.
            NetworkSoundEventDef redLightSound = CharacterBody.CommonAssets.nullifiedBuffAppliedSound;
            if (redLightSound != null) {
                foreach (CharacterBody body in Helper.GetLivingPlayerBodies()) {
                    EffectManager.SimpleSoundEffect(redLightSound.index, body.corePosition, true);
                }
            }
        }
        /// <summary>
        /// Any living player not in caughtThisPhase gets the Pearl, including one who spawned or
        /// revived mid-phase and was never judged.
        /// </summary>
        private void RewardStillPlayers() {
            foreach (CharacterBody body in Helper.GetLivingPlayerBodies()) {
                if (!caughtThisPhase.Contains(body)) {
                    EventLoot.GetInventory(this, body).GiveTemporaryItem(RoR2Content.Items.ShinyPearl.itemIndex, 1);
                    ItemOrb.Fly(body.corePosition + Vector3.up * OrbHeight, body.gameObject, RoR2Content.Items.ShinyPearl.itemIndex);
                    EffectManager.SimpleSoundEffect(CorrectSound.WaitForCompletion().index, body.corePosition, true);
                }
            }
        }
        private void GreenLight() {
            if (redLight) {
                RewardStillPlayers();
            }
            redLight = false;
            // Green light lasts 4 to 8 seconds; roots lift at once while immunity lingers through
            // immunityTimer.
            phaseTimer = RoR2Application.rng.RangeFloat(4f, 8f);
            roots.RemoveAll();
            immunityTimer = ImmunityAfterRedLight;
            // Positions are cleared so the next red phase judges from fresh readings only.
            lastPositions.Clear();
            ChatHelper.SendEventMessage("EVENT_GREEN_LIGHT");
            Flash(GreenLightFlash);
        }
        /// <summary>
        /// Spawns the effect at each living player, or does nothing when the loaded asset is null.
        /// </summary>
        private static void Flash(AsyncOperationHandle<GameObject> effect) {
            GameObject flash = effect.WaitForCompletion();
            if (flash == null) {
                return;
            }
            foreach (CharacterBody body in Helper.GetLivingPlayerBodies()) {
                EffectManager.SpawnEffect(flash, new EffectData { origin = body.corePosition, }, true);
            }
        }
        /// <summary>
        /// True during red light; the spawn hook and the fixed update both read it.
        /// </summary>
        bool redLight;
        float phaseTimer;
        readonly BuffTracker roots = new BuffTracker();
        readonly BuffTracker immunities = new BuffTracker();
        readonly Dictionary<CharacterBody, Vector3> lastPositions = new Dictionary<CharacterBody, Vector3>();
        /// <summary>
        /// Players caught at least once in the current red phase; RedLight clears it at the start
        /// of each one.
        /// </summary>
        readonly HashSet<CharacterBody> caughtThisPhase = new HashSet<CharacterBody>();
        readonly Dictionary<CharacterBody, float> nextAfflictions = new Dictionary<CharacterBody, float>();
        float redLightStart;
        float checkTimer;

        public override void Prepare() { }
        public override void Start(List<AbstractEvent> activeOtherEvents) {
            RedLight();
        }
        /// <summary>
        /// Ends with a green flash and removes every tracked root and immunity; the next Start goes
        /// straight back to red light through RedLight.
        /// </summary>
        public override void Stop() {
            Flash(GreenLightFlash);
            redLight = false;
            roots.RemoveAll();
            lastPositions.Clear();
            caughtThisPhase.Clear();
            immunities.RemoveAll();
            EventLoot.Clear(this);
            nextAfflictions.Clear();
        }
    }
}
