/*
 * Holds the game in a player-versus-player state for as long as at least one event owns the match.
 * Each owner registers with Begin, together with a callback that finishes it, and leaves with End.
 * Running is true while any owner remains on an active server with the mod enabled. The hooks
 * installed by Hook check Running to stop monster spawning, waves, fog damage, the run stopwatch
 * and the teleporter. The hooks also turn player deaths into delayed revives and clear monster
 * bodies as they start. Reward and RewardList hand out and describe the prizes when an event
 * settles the match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace RandomEvents
{
    /// <summary>
    /// Runs a match between the players. While it runs, monsters are removed and kept from spawning, the run timer, the fog and the teleporter are held,
    /// and connected players who die are brought back through the extra life respawn after a short delay. A boss that appears ends the match.
    /// </summary>
    public static class PlayerMatch
    {
        /// <summary>
        /// Seconds between a connected player's death and the extra-life respawn scheduled in the
        /// revive hook.
        /// </summary>
        private const float ReviveDelay = 3f;

        /// <summary>
        /// Describes the same checks that CanStart makes.
        /// </summary>
        public const string ConditionDescription = "At least two players are alive. Not during the teleporter event, a Void Fields cell or a boss fight.";

        public static bool Running => ModConfig.Enabled.Value && NetworkServer.active && owners.Count > 0;

        /// <summary>
        /// Keyed by owner, so several events can hold the match at once, and it only stops when the
        /// last one calls End.
        /// </summary>
        private static readonly Dictionary<AbstractEvent, Action> owners = new Dictionary<AbstractEvent, Action>();

        public static void Hook()
        {
            On.RoR2.CombatDirector.FixedUpdate += CombatDirector_FixedUpdate;
            On.RoR2.InfiniteTowerWaveController.FixedUpdate += InfiniteTowerWaveController_FixedUpdate;
            On.RoR2.FogDamageController.FixedUpdate += FogDamageController_FixedUpdate;
            On.RoR2.Run.ShouldUpdateRunStopwatch += Run_ShouldUpdateRunStopwatch;
            On.RoR2.InfiniteTowerRun.ShouldUpdateRunStopwatch += InfiniteTowerRun_ShouldUpdateRunStopwatch;
            On.RoR2.TeleporterInteraction.GetInteractability += TeleporterInteraction_GetInteractability;
            On.RoR2.CharacterMaster.TryReviveOnBodyDeath += CharacterMaster_TryReviveOnBodyDeath;
            CharacterBody.onBodyStartGlobal += CharacterBody_onBodyStartGlobal;
            // Clearing on run destruction keeps owners from a finished run from making the next
            // run start with Running already true.
            Run.onRunDestroyGlobal += run => owners.Clear();
        }

        public static bool CanStart()
        {
            TeleporterInteraction teleporter = TeleporterInteraction.instance;
            return Helper.GetLivingPlayerBodies().Count >= 2
                && !Helper.IsBossFight()
                && !Helper.TryGetVoidFieldsCell(out _)
                && (teleporter == null || (!teleporter.isIdleToCharging && !teleporter.isCharging));
        }

        public static void Begin(AbstractEvent owner, Action finish)
        {
            // Assignment rather than Add, so calling Begin again for the same owner replaces its
            // callback instead of throwing.
            owners[owner] = finish;
            // Iterates a copy, so the loop does not rely on the live instance list staying
            // unchanged while bodies are destroyed.
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList.ToList())
            {
                Remove(body);
            }
            // Players already dead when the match starts are brought back at once, and only if
            // they are connected.
            foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances)
            {
                if (player.isConnected && player.master != null && player.master.IsDeadAndOutOfLivesServer())
                {
                    player.master.RespawnExtraLifeShrine();
                }
            }
        }

        public static void End(AbstractEvent owner)
        {
            owners.Remove(owner);
        }

        private static void CombatDirector_FixedUpdate(On.RoR2.CombatDirector.orig_FixedUpdate orig, CombatDirector self)
        {
            // Skipping orig entirely stops the director for that tick, so no monsters are spawned
            // while the match runs.
            if (!Running)
            {
                orig(self);
            }
        }

        private static void InfiniteTowerWaveController_FixedUpdate(On.RoR2.InfiniteTowerWaveController.orig_FixedUpdate orig, InfiniteTowerWaveController self)
        {
            if (!Running)
            {
                orig(self);
            }
        }

        private static void FogDamageController_FixedUpdate(On.RoR2.FogDamageController.orig_FixedUpdate orig, FogDamageController self)
        {
            if (!Running)
            {
                orig(self);
            }
        }

        private static bool Run_ShouldUpdateRunStopwatch(On.RoR2.Run.orig_ShouldUpdateRunStopwatch orig, Run self)
        {
            // With && the original is not even called while Running, so the stopwatch stays frozen
            // for the whole match.
            return !Running && orig(self);
        }

        private static bool InfiniteTowerRun_ShouldUpdateRunStopwatch(On.RoR2.InfiniteTowerRun.orig_ShouldUpdateRunStopwatch orig, InfiniteTowerRun self)
        {
            return !Running && orig(self);
        }

        private static Interactability TeleporterInteraction_GetInteractability(On.RoR2.TeleporterInteraction.orig_GetInteractability orig, TeleporterInteraction self, Interactor activator)
        {
            return Running ? Interactability.Disabled : orig(self, activator);
        }

        private static bool CharacterMaster_TryReviveOnBodyDeath(On.RoR2.CharacterMaster.orig_TryReviveOnBodyDeath orig, CharacterMaster self, CharacterBody body)
        {
            // Disconnected players and non-players fall through to the normal revive logic.
            if (Running && self.playerCharacterMasterController != null && self.playerCharacterMasterController.isConnected)
            {
                // Invoke schedules the respawn by method name after ReviveDelay. Returning true
                // reports the death as handled, so the normal revive check does not run for it.
                self.Invoke(nameof(CharacterMaster.RespawnExtraLifeShrine), ReviveDelay);
                return true;
            }
            return orig(self, body);
        }

        private static void CharacterBody_onBodyStartGlobal(CharacterBody body)
        {
            if (!Running)
            {
                return;
            }

            // A monster boss ends the match. Every other body goes to Remove, which leaves
            // player-side bodies alone.
            if (body.isBoss && IsMonster(body))
            {
                ChatHelper.SendEventMessage("EVENT_MATCH_BOSS_APPEARED", Util.GetBestBodyName(body.gameObject));
                // Iterates a copy so callbacks can change owners during the loop. The ContainsKey
                // check skips any owner whose entry was removed by an earlier callback in this
                // loop.
                foreach (var (owner, finish) in owners.ToList())
                {
                    if (owners.ContainsKey(owner))
                    {
                        finish();
                    }
                }
            }
            else
            {
                Remove(body);
            }
        }

        private static bool IsMonster(CharacterBody body)
        {
            TeamIndex team = body.teamComponent.teamIndex;
            // Only the Monster, Lunar and Void teams count, and anything Helper puts on the
            // players' side is excluded even when it is on one of those teams.
            return !Helper.IsPlayersSide(body) && (team == TeamIndex.Monster || team == TeamIndex.Lunar || team == TeamIndex.Void);
        }

        private static void Remove(CharacterBody body)
        {
            // Bosses are never removed here, so a boss already present at Begin survives. One that
            // starts during the match ends it through the start hook instead.
            if (body == null || !IsMonster(body) || body.isBoss)
            {
                return;
            }
            if (body.master != null)
            {
                // The master is destroyed as well as the body.
                UnityEngine.Object.Destroy(body.master.gameObject);
            }
            UnityEngine.Object.Destroy(body.gameObject);
        }

        public static string PlayerName(CharacterMaster master)
        {
            CharacterBody body = master.GetBody();
            return body != null ? ChatHelper.GetColoredPlayerName(body) : master.playerCharacterMasterController.GetDisplayName();
        }

        /// <summary>
        /// Gives one random item to each winner, a white one on a draw and a green one otherwise, and returns what each winner got.
        /// </summary>
        public static List<(CharacterMaster master, PickupIndex pickup)> Reward(List<CharacterMaster> winners, bool draw)
        {
            // A draw draws from the tier 1 list and a win from the tier 2 list.
            List<PickupIndex> pool = draw ? Run.instance.availableTier1DropList : Run.instance.availableTier2DropList;
            List<(CharacterMaster master, PickupIndex pickup)> rewards = new List<(CharacterMaster master, PickupIndex pickup)>();
            foreach (CharacterMaster winner in winners)
            {
                // Each winner gets an independent random pick, so two winners can receive the same
                // item. Winners skipped below get no entry in the returned list.
                PickupDef pickup = pool.Count > 0 ? PickupCatalog.GetPickupDef(pool[RoR2Application.rng.RangeInt(0, pool.Count)]) : null;
                if (winner == null || pickup == null || pickup.itemIndex == ItemIndex.None || winner.inventory == null)
                {
                    continue;
                }
                winner.inventory.GiveItemPermanent(pickup.itemIndex, 1);
                rewards.Add((winner, pickup.pickupIndex));

                CharacterBody body = winner.GetBody();
                if (body != null)
                {
                    // The orb only shows the item flying in; the item itself was already given
                    // above.
                    ItemOrb.Fly(body.corePosition + Vector3.up * 5f, body.gameObject, pickup.itemIndex);
                }
            }
            return rewards;
        }

        /// <summary>Names what Reward gave out, for the message at the end of the match.</summary>
        public static string RewardList(List<(CharacterMaster master, PickupIndex pickup)> rewards)
        {
            // For two winners this gives something like "Name1: ItemA, Name2: ItemB", with names
            // from PlayerName.
            return string.Join(", ", rewards.Select(reward => PlayerName(reward.master) + ": " + ChatHelper.GetItemNames(reward.pickup)));
        }
    }
}
