/*
 * Runs a timed player-versus-player round on the server. Players are put on teams, either each
 * alone or split into two, and their minions and owned objects join them. Hooks on damage,
 * healing, barrier, stuns, roots, item breaking and drone deaths soften or record what happens to
 * players while the round runs. Start and Stop bracket the round: Prepare or GetAnnouncement picks
 * the mode, Start assigns teams, the fixed update counts timeLeft down, and Finish rewards the top
 * scorers before Stop restores teams, items and drones. For damage, the TakeDamage hook stores a
 * player's recent losses in hits, and WeakenHit, injected into TakeDamageProcess, reads them while
 * the original call runs.
 */
using BepInEx.Configuration;
using MonoMod.Cil;
using Mono.Cecil.Cil;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Projectile;
using EntityStates.CaptainSupplyDrop;
using SetStateOnHurt = RoR2.SetStateOnHurt;
using TurretDeathState = EntityStates.Turret1.DeathState;
using DroneDeathState = EntityStates.Drone.DeathState;
using UnityEngine.Networking;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RandomEvents
{
    public partial class EventDeathmatch : AbstractEvent
    {
        public override EventTags Tags => EventTags.MarksPlayers | EventTags.RevivesPlayers | EventTags.PlayerVersusPlayer;
        public override EventTags ExcludedTags => EventTags.OnlyAffectsMonsters | EventTags.MarksPlayers | EventTags.RevivesPlayers | EventTags.ChangesPlayerDamage | EventTags.HidesPlayers;

        //Gets set when the event ends, until then players still can't hurt each other
        private float leftoverEnd = float.NegativeInfinity;
        //The kills each player owns
        private readonly Dictionary<CharacterMaster, int> scores = new Dictionary<CharacterMaster, int>();
        //The hits a player last took, so that a kill delayed by a DoT or a wisp counts for whoever hit them
        private readonly Dictionary<CharacterMaster, (CharacterMaster killer, float time)> lastHits = new Dictionary<CharacterMaster, (CharacterMaster, float)>();
        //How much of each player's health was lost recently, in total and through item damage
        private readonly Dictionary<CharacterBody, (float time, float lost)> healthLost = new Dictionary<CharacterBody, (float, float)>();
        /// <summary>
        /// Both dictionaries store the fixed time of the last update and the loss as a fraction of
        /// LimitHealth. Readers first subtract the matching limit times the seconds since then, so
        /// a stored loss drains back to zero over time.
        /// </summary>
        private readonly Dictionary<CharacterBody, (float time, float lost)> itemHealthLost = new Dictionary<CharacterBody, (float, float)>();
        //How much healing and barrier each player got recently
        private readonly Dictionary<HealthComponent, (float time, float gained)> healthHealed = new Dictionary<HealthComponent, (float, float)>();
        /// <summary>
        /// Healing is stored as a fraction of fullHealth and barrier as a fraction of
        /// fullCombinedHealth. Both drain at HealingLimit per second, in the same way as the
        /// losses.
        /// </summary>
        private readonly Dictionary<HealthComponent, (float time, float gained)> barrierGained = new Dictionary<HealthComponent, (float, float)>();
        //How a player's hit is weakened while it is going through
        private readonly Dictionary<HealthComponent, (float lostBefore, float itemLostBefore, bool item, float burst)> hits = new Dictionary<HealthComponent, (float, float, bool, float)>();
        //The items of players that broke during the event, so that they can be given back when it ends
        private readonly List<(Inventory inventory, ItemIndex oldItem, int oldCount, ItemIndex newItem, int newCount)> brokenItems = new List<(Inventory, ItemIndex, int, ItemIndex, int)>();
        //The drones and turrets of players that died during the event, so that they come back afterwards
        private readonly List<LostDrone> lostDrones = new List<LostDrone>();
        //The bodies of lost drones and turrets, so that one of them isn't counted twice
        private readonly HashSet<CharacterBody> lostDroneBodies = new HashSet<CharacterBody>();
        //The players who planted each Warbanner, since the banner itself has no owner
        private readonly Dictionary<TeamFilter, CharacterMaster> bannerOwners = new Dictionary<TeamFilter, CharacterMaster>();
        //The team each player is on in the current round, and the teams the players are originally in so that they can be put back afterwards
        private readonly Dictionary<CharacterMaster, TeamIndex> playerTeams = new Dictionary<CharacterMaster, TeamIndex>();
        /// <summary>
        /// Holds only masters whose team was actually changed, minions included. The first team
        /// recorded for a master is kept even if AssignTeam runs for it again during the round.
        /// </summary>
        private readonly Dictionary<CharacterMaster, TeamIndex> originalTeams = new Dictionary<CharacterMaster, TeamIndex>();
        //The levels the teams had before the event, so that they can be put back afterwards
        private readonly Dictionary<TeamIndex, uint> originalTeamLevels = new Dictionary<TeamIndex, uint>();

        /// <summary>
        /// Seconds left in the round. Start sets it from the configured duration, the fixed update
        /// counts it down, and it reaches zero in Finish.
        /// </summary>
        private float timeLeft;

        /// <summary>
        /// Team mode uses these two teams; alone mode appends the Monster, Lunar and Void teams
        /// after them.
        /// </summary>
        private static readonly TeamIndex[] Teams = new[] { TeamIndex.Player, TeamIndex.Neutral };
        //With up to this many players everyone fights alone
        private const int MaxPlayersAlone = 3;
        /// <summary>
        /// True when players fight in two teams rather than alone, as decided by ChooseMode from
        /// the connected player count.
        /// </summary>
        private bool teamMode;
        /// <summary>
        /// Lets the announcement and Start share one choice: whichever runs first decides, and Stop
        /// clears the flag so the next event chooses again.
        /// </summary>
        private bool modeChosen;
        //How long after the event players still can't hurt each other
        private const float LeftoverTime = 10f;
        //How long an earlier hit still gets the kill credit after a player dies to something else
        private const float KillCreditTime = 5f;
        //How long the slow lasts that replaces being immobilized
        private const float ImmobilizeSlowDuration = 2f;
        //How much of a player's health can be lost at once, coming back at this much per second
        private const float HealthLossLimit = 0.2f;
        //How much of the health a single hit can take, in total and through item damage
        private const float HealthLossBurstLimit = 0.5f;
        /// <summary>
        /// Item damage has its own smaller sustained and burst limits, and WeakenHit applies them
        /// before the general ones.
        /// </summary>
        private const float ItemHealthLossLimit = 0.1f;
        private const float ItemHealthLossBurstLimit = 0.25f;
        //How much of the health can be healed at once, coming back at this much per second
        private const float HealingLimit = 0.2f;
        private const float BarrierLimit = 0.2f;
        //How much of item damage goes through
        private const float ItemDamageMultiplier = 0.3f;
        //Hits of this many percent of the attacker's damage may take the most health at once
        private const float BigHitDamagePercentage = 4000f;
        //How much of the health such a hit may take
        private const float BigHitBurstLimit = 1f;
        //The part of the health added by items that counts for the limits
        private const float ItemHealthShare = 0.5f;

        public override bool LoadCondition() => true;
        /// <summary>
        /// Can always be loaded, but it only starts when PlayerMatch allows a match.
        /// </summary>
        public override bool Condition(List<AbstractEvent> activeOtherEvents) => PlayerMatch.CanStart();

        public override string GetEventConfigName() => "Deathmatch";
        /// <summary>
        /// The mode is chosen here if it hasn't been yet, so the announcement names the same mode
        /// that Start will then use.
        /// </summary>
        public override string GetAnnouncement()
        {
            if (!modeChosen)
            {
                ChooseMode();
            }
            return Language.GetStringFormatted(teamMode ? "ANNOUNCE_EVENT_TEAM_DEATHMATCH" : "ANNOUNCE_EVENT_DEATHMATCH");
        }
        public override string GetDescription() => "The monsters leave and the players fight each other: alone with up to 3 players, otherwise in two teams. Players revive when they die and score a point for each kill. Afterwards broken items and destroyed drones come back, and the winners get a green item.";
        public override string GetPopupDescription() => "Fight the other players! The most kills wins an item.";
        public override string GetConditionDescription() => "At least two players are alive. Not during the teleporter event, a Void Fields cell or a boss fight.";

        /// <summary>
        /// The event has no options of its own; it reads the shared ModConfig for its enabled state
        /// and round length.
        /// </summary>
        protected override void AddConfig(ConfigFile config) { }
        public override void Preload() { }

        /// <summary>
        /// The handlers stay subscribed between events. Almost all of them check whether the event
        /// is running before changing anything; the exceptions are banner tracking and the short
        /// protection after the event.
        /// </summary>
        public override void Hook()
        {
            On.RoR2.HealthComponent.TakeDamage += HealthComponent_TakeDamage;
            // Two separate IL edits on TakeDamageProcess: this one weakens player-on-player hits,
            // and the next one zeroes the Roll of Pennies count for players.
            IL.RoR2.HealthComponent.TakeDamageProcess += HealthComponent_TakeDamageProcess;
            IL.RoR2.HealthComponent.TakeDamageProcess += HealthComponent_TakeDamageProcess_GoldOnHurt;
            On.RoR2.HealthComponent.Heal += HealthComponent_Heal;
            On.RoR2.HealthComponent.AddBarrier += HealthComponent_AddBarrier;
            GlobalEventManager.onCharacterDeathServer += GlobalEventManager_onCharacterDeathServer;
            CharacterBody.onBodyStartGlobal += CharacterBody_onBodyStartGlobal;
            RoR2Application.onFixedUpdate += RoR2Application_onFixedUpdate;
            On.RoR2.SetStateOnHurt.SetStun += SetStateOnHurt_SetStun;
            On.RoR2.SetStateOnHurt.OverrideStun += SetStateOnHurt_OverrideStun;
            On.RoR2.SetStateOnHurt.SetFrozen += SetStateOnHurt_SetFrozen;
            On.RoR2.SetStateOnHurt.SetShock += SetStateOnHurt_SetShock;
            On.RoR2.SetStateOnHurt.SetImmobilize += SetStateOnHurt_SetImmobilize;
            On.RoR2.CharacterBody.AddTimedBuff_BuffDef_float += CharacterBody_AddTimedBuff_BuffDef_float;
            On.RoR2.CharacterBody.AddTimedBuff_BuffDef_float_int += CharacterBody_AddTimedBuff_BuffDef_float_int;
            On.RoR2.Inventory.ItemTransformation.TryTransform += ItemTransformation_TryTransform;
            On.RoR2.Artifacts.SacrificeArtifactManager.OnServerCharacterDeath += SacrificeArtifactManager_OnServerCharacterDeath;
            On.EntityStates.Drone.DeathState.OnEnter += DeathState_OnEnter;
            On.EntityStates.Turret1.DeathState.OnEnter += TurretDeathState_OnEnter;
            On.RoR2.SetStateOnHurt.OnTakeDamageServer += SetStateOnHurt_OnTakeDamageServer;
            On.RoR2.Items.WardOnLevelManager.OnCharacterLevelUp += WardOnLevelManager_OnCharacterLevelUp;
            On.RoR2.GenericPickupController.AttemptGrant += GenericPickupController_AttemptGrant;
        }

        /// <summary>
        /// A player whose round team isn't Player is briefly put back on the Player team while the
        /// pickup is granted. The finally block restores their round team even if granting throws.
        /// </summary>
        private void GenericPickupController_AttemptGrant(On.RoR2.GenericPickupController.orig_AttemptGrant orig, GenericPickupController self, CharacterBody body)
        {
            TeamComponent component = body != null ? body.teamComponent : null;
            // Clients, inactive rounds, bodies already on the Player team and non-player bodies go
            // straight to the original.
            if (!NetworkServer.active || !IsActive() || component == null || component._teamIndex == TeamIndex.Player || body.master == null || body.master.playerCharacterMasterController == null)
            {
                orig(self, body);
                return;
            }
            TeamIndex real = component._teamIndex;
            component._teamIndex = TeamIndex.Player;
            try
            {
                orig(self, body);
            }
            finally
            {
                component._teamIndex = real;
            }
        }

        /// <summary>
        /// Runs after the normal handling. A player who can't be stunned still gets a slow from
        /// stun or shock damage: five seconds times the proc coefficient for Shock5s, and the proc
        /// coefficient in seconds for Stun1s. For example, Shock5s with proc 0.5 gives 2.5 s of
        /// Slow80. Hits with no proc coefficient are ignored.
        /// </summary>
        private void SetStateOnHurt_OnTakeDamageServer(On.RoR2.SetStateOnHurt.orig_OnTakeDamageServer orig, SetStateOnHurt self, DamageReport damageReport)
        {
            orig(self, damageReport);
            DamageInfo info = damageReport.damageInfo;
            if (!Pausing || self.canBeStunned || info.procCoefficient < Mathf.Epsilon || !self.TryGetComponent(out CharacterBody body) || !body.isPlayerControlled)
            {
                return;
            }
            if ((ulong)(info.damageType & DamageType.Shock5s) != 0)
            {
                body.AddTimedBuff(RoR2Content.Buffs.Slow80, 5f * info.procCoefficient);
            }
            else if ((ulong)(info.damageType & DamageType.Stun1s) != 0)
            {
                body.AddTimedBuff(RoR2Content.Buffs.Slow80, info.procCoefficient);
            }
        }

        /// <summary>
        /// After the original places a Warbanner, any Warbanner ward at exactly the body's position
        /// that has no owner yet is credited to that body's master. There is no event check, so
        /// banners planted before a round are credited too.
        /// </summary>
        private void WardOnLevelManager_OnCharacterLevelUp(On.RoR2.Items.WardOnLevelManager.orig_OnCharacterLevelUp orig, CharacterBody characterBody)
        {
            orig(characterBody);
            if (!NetworkServer.active || characterBody == null || characterBody.master == null)
            {
                return;
            }
            foreach (BuffWard ward in Object.FindObjectsOfType<BuffWard>())
            {
                if (ward.buffDef == RoR2Content.Buffs.Warbanner && ward.transform.position == characterBody.transform.position && ward.TryGetComponent(out TeamFilter teamFilter) && !bannerOwners.ContainsKey(teamFilter))
                {
                    bannerOwners[teamFilter] = characterBody.master;
                }
            }
        }

        /// <summary>
        /// Moves every object with a TeamFilter that belongs to a player onto that player's current
        /// team. Start calls it after AssignTeams and Stop after RestoreTeams, so owned objects
        /// follow players to their round team and back again.
        /// </summary>
        private void UpdateOwnedTeams()
        {
            // Destroyed banners compare equal to null in Unity, so their entries are dropped
            // first. ToList copies the keys so that the dictionary can be changed inside the loop.
            foreach (TeamFilter teamFilter in bannerOwners.Keys.Where(teamFilter => !teamFilter).ToList())
            {
                bannerOwners.Remove(teamFilter);
            }
            foreach (TeamFilter teamFilter in Object.FindObjectsOfType<TeamFilter>())
            {
                CharacterMaster owner = GetOwnerMaster(teamFilter);
                if (owner == null || GetPlayer(owner) == null)
                {
                    continue;
                }
                // owner.teamIndex is already the round team here, because AssignTeam ran for every
                // master before this is called.
                SetTeam(teamFilter, owner.teamIndex);
                if (teamFilter.TryGetComponent(out TeamComponent component))
                {
                    if (!teamFilter.TryGetComponent(out CharacterBody body) || body.master == null)
                    {
                        //Without a master of its own, this component has to be kept up to date itself
                        if (component.teamIndex != owner.teamIndex)
                        {
                            component.teamIndex = owner.teamIndex;
                        }
                    }
                }
                //The healing zone of a Captain's beacon is a separate object, so it needs the same fix
                if (teamFilter.TryGetComponent(out EntityStateMachine stateMachine) && stateMachine.state is HealZoneMainState healZone && healZone.healZoneInstance && healZone.healZoneInstance.TryGetComponent(out TeamFilter zoneTeamFilter))
                {
                    SetTeam(zoneTeamFilter, owner.teamIndex);
                }
            }
        }

        /// <summary>
        /// Writes the team only when it differs and leaves the filter untouched otherwise.
        /// </summary>
        private static void SetTeam(TeamFilter teamFilter, TeamIndex team)
        {
            if (teamFilter.teamIndex != team)
            {
                teamFilter.teamIndex = team;
            }
        }

        /// <summary>
        /// Tries the possible owners in a fixed order and returns the first one found: a
        /// Deployable's master, a remembered banner, the body an attachment sits on, a
        /// GenericOwnership or projectile owner, and last a CharacterBody in the parents.
        /// </summary>
        private CharacterMaster GetOwnerMaster(TeamFilter teamFilter)
        {
            GameObject owned = teamFilter.gameObject;
            if (owned.TryGetComponent(out Deployable deployable) && deployable.ownerMaster != null)
            {
                return deployable.ownerMaster;
            }
            //Banners have no owner of their own, so they are remembered when they are planted
            if (bannerOwners.TryGetValue(teamFilter, out CharacterMaster banner))
            {
                return banner;
            }
            if (owned.TryGetComponent(out NetworkedBodyAttachment attachment) && attachment.attachedBody != null)
            {
                return attachment.attachedBody.master;
            }
            // If a GenericOwnership is present but its ownerObject is null, owner stays null and
            // the parent search below is used instead.
            GameObject owner = owned.TryGetComponent(out GenericOwnership ownership) ? ownership.ownerObject : owned.TryGetComponent(out ProjectileController projectile) ? projectile.owner : null;
            // GetComponentInParent also checks the object itself, so an object that is itself a
            // body yields its own master.
            CharacterBody ownerBody = owner != null ? owner.GetComponent<CharacterBody>() : owned.GetComponentInParent<CharacterBody>();
            return ownerBody != null ? ownerBody.master : null;
        }

        /// <summary>
        /// A player who dies during a round drops nothing for the Sacrifice artifact; all other
        /// deaths go through as usual.
        /// </summary>
        private void SacrificeArtifactManager_OnServerCharacterDeath(On.RoR2.Artifacts.SacrificeArtifactManager.orig_OnServerCharacterDeath orig, DamageReport damageReport)
        {
            if (Pausing && damageReport.victimMaster != null && GetPlayer(damageReport.victimMaster) != null)
            {
                return;
            }
            orig(damageReport);
        }

        /// <summary>
        /// The order follows PlayerCharacterMasterController.instances, and AssignTeams uses that
        /// order to alternate teams.
        /// </summary>
        private static List<CharacterMaster> ConnectedPlayers() => PlayerCharacterMasterController.instances.Where(pc => pc.isConnected && pc.master != null).Select(pc => pc.master).ToList();

        /// <summary>
        /// For example, three connected players fight alone, while four or more are split into two
        /// teams.
        /// </summary>
        private void ChooseMode()
        {
            int playerCount = ConnectedPlayers().Count;
            //With more players than fight alone, they are split into two teams
            teamMode = playerCount > MaxPlayersAlone;
            modeChosen = true;
        }

        /// <summary>
        /// For example, five players in team mode get Player, Neutral, Player, Neutral, Player,
        /// which makes three against two. Three players alone get Player, Neutral and Monster.
        /// </summary>
        private void AssignTeams()
        {
            playerTeams.Clear();
            originalTeams.Clear();
            originalTeamLevels.Clear();
            List<CharacterMaster> players = ConnectedPlayers();
            //In teams the players take turns between the two, so the teams differ by one player at most. Alone, each player takes the next free
            //team: after the two teams come the monster teams, which PlayerMatch keeps clear of monsters
            TeamIndex[] teams = teamMode ? Teams : Teams.Concat(new[] { TeamIndex.Monster, TeamIndex.Lunar, TeamIndex.Void }).ToArray();
            for (int i = 0; i < players.Count; i++)
            {
                playerTeams[players[i]] = teams[i % teams.Length];
            }
            //Everyone fights at the level of the player team, and the teams get their own levels back when the event ends
            if (TeamManager.instance != null)
            {
                // Every team in use takes the Player team's level, and each team's previous level
                // is recorded once before it is changed.
                uint level = TeamManager.instance.GetTeamLevel(TeamIndex.Player);
                foreach (TeamIndex team in playerTeams.Values.Distinct())
                {
                    originalTeamLevels[team] = TeamManager.instance.GetTeamLevel(team);
                    TeamManager.instance.SetTeamLevel(team, level);
                }
            }
            //The players and everything they own go onto their teams
            foreach (CharacterMaster master in CharacterMaster.readOnlyInstancesList.ToList())
            {
                AssignTeam(master);
            }
        }

        /// <summary>
        /// Puts a master whose owning player has a round team onto that team, together with its
        /// current body. Start calls it for every master, and the body start hook calls it again,
        /// so respawned players and new minions join as well.
        /// </summary>
        private void AssignTeam(CharacterMaster master)
        {
            CharacterMaster player = GetPlayer(master);
            if (player == null || !playerTeams.TryGetValue(player, out TeamIndex team))
            {
                return;
            }
            if (master.teamIndex != team)
            {
                if (!originalTeams.ContainsKey(master))
                {
                    originalTeams[master] = master.teamIndex;
                }
                master.teamIndex = team;
            }
            CharacterBody body = master.GetBody();
            if (body != null && body.teamComponent.teamIndex != team)
            {
                body.teamComponent.teamIndex = team;
            }
        }

        /// <summary>
        /// The order matters. Recorded masters get their teams back first, then every minion takes
        /// its player's restored team, then the team levels are reset, and last the AI targets are
        /// cleared. The second loop needs no recorded team, so minions spawned during the round
        /// also follow their player.
        /// </summary>
        private void RestoreTeams()
        {
            foreach ((CharacterMaster master, TeamIndex team) in originalTeams)
            {
                // Destroyed masters compare equal to null and are skipped.
                if (master == null)
                {
                    continue;
                }
                master.teamIndex = team;
                CharacterBody body = master.GetBody();
                if (body != null)
                {
                    body.teamComponent.teamIndex = team;
                }
            }
            //Minions follow their players back to their teams
            foreach (CharacterMaster master in CharacterMaster.readOnlyInstancesList)
            {
                CharacterMaster player = GetPlayer(master);
                if (player == null || player == master || master.teamIndex == player.teamIndex)
                {
                    continue;
                }
                master.teamIndex = player.teamIndex;
                CharacterBody body = master.GetBody();
                if (body != null)
                {
                    body.teamComponent.teamIndex = player.teamIndex;
                }
            }
            //The team levels are put back as they were before the event
            if (TeamManager.instance != null)
            {
                foreach ((TeamIndex team, uint level) in originalTeamLevels)
                {
                    TeamManager.instance.SetTeamLevel(team, level);
                }
            }
            originalTeams.Clear();
            originalTeamLevels.Clear();
            playerTeams.Clear();
            //AIs that target a body now on their own team drop it
            foreach (CharacterMaster master in CharacterMaster.readOnlyInstancesList)
            {
                // A master without AI components yields an empty array here, so the loop just does
                // nothing.
                foreach (BaseAI aiComponent in master.AiComponents ?? new BaseAI[0])
                {
                    CharacterBody enemy = aiComponent.currentEnemy?.characterBody;
                    if (enemy != null && enemy.teamComponent.teamIndex == master.teamIndex)
                    {
                        //Resetting the aggro makes them pick a new target
                        aiComponent.currentEnemy.Reset();
                        aiComponent.enemyAttention = 0f;
                    }
                }
            }
        }

        /// <summary>
        /// Records only transformations that took permanent stacks from a player's inventory and
        /// gave a consumed item. The counts of the given item are kept so that exactly those can be
        /// taken away again later.
        /// </summary>
        private bool ItemTransformation_TryTransform(On.RoR2.Inventory.ItemTransformation.orig_TryTransform orig, ref Inventory.ItemTransformation self, Inventory inventory, out Inventory.ItemTransformation.TryTransformResult result)
        {
            bool transformed = orig(ref self, inventory, out result);
            //Items of players that turn into consumed ones are remembered so that they can be given back, except Regenerating Scrap
            if (transformed && Pausing && inventory != null && inventory.TryGetComponent(out CharacterMaster master) && master.playerCharacterMasterController != null && result.takenItem.stackValues.permanentStacks > 0 && result.takenItem.itemIndex != DLC1Content.Items.RegeneratingScrap.itemIndex)
            {
                ItemDef givenItem = ItemCatalog.GetItemDef(result.givenItem.itemIndex);
                if (givenItem != null && givenItem.isConsumed)
                {
                    brokenItems.Add((inventory, result.takenItem.itemIndex, result.takenItem.stackValues.permanentStacks, givenItem.itemIndex, result.givenItem.stackValues.permanentStacks));
                }
            }
            return transformed;
        }

        /// <summary>
        /// For each record, it removes up to the recorded count of the consumed item (fewer if the
        /// player now has less) and gives back the full original count. For example, with 2 stacks
        /// broken and 1 consumed item left, 1 is removed and 2 are returned. The chat message is
        /// sent only when something was recorded.
        /// </summary>
        private void RestoreBrokenItems()
        {
            foreach ((Inventory inventory, ItemIndex oldItem, int oldCount, ItemIndex newItem, int newCount) in brokenItems)
            {
                if (inventory == null)
                {
                    continue;
                }
                int removeCount = Mathf.Min(newCount, inventory.GetItemCountPermanent(newItem));
                if (removeCount > 0)
                {
                    inventory.RemoveItemPermanent(newItem, removeCount);
                }
                inventory.GiveItemPermanent(oldItem, oldCount);
            }
            if (brokenItems.Count > 0)
            {
                ChatHelper.SendEventMessage("EVENT_DEATHMATCH_ITEMS_RESTORED");
            }
            brokenItems.Clear();
        }

        /// <summary>
        /// Returning true tells the caller to skip the original stun, freeze, shock or immobilize.
        /// The slow lasts as long as that effect would have lasted.
        /// </summary>
        private bool SlowsInstead(SetStateOnHurt setStateOnHurt, float duration)
        {
            //During a round players are slowed instead of losing control
            if (Pausing && setStateOnHurt.TryGetComponent(out CharacterBody body) && body.isPlayerControlled)
            {
                body.AddTimedBuff(RoR2Content.Buffs.Slow80, duration);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Stun, stun override, freeze and shock each pass their own duration to SlowsInstead and
        /// run the original only when no slow was given.
        /// </summary>
        private void SetStateOnHurt_SetStun(On.RoR2.SetStateOnHurt.orig_SetStun orig, SetStateOnHurt self, float duration)
        {
            if (!SlowsInstead(self, duration))
            {
                orig(self, duration);
            }
        }

        private void SetStateOnHurt_OverrideStun(On.RoR2.SetStateOnHurt.orig_OverrideStun orig, SetStateOnHurt self, float duration)
        {
            if (!SlowsInstead(self, duration))
            {
                orig(self, duration);
            }
        }

        private void SetStateOnHurt_SetFrozen(On.RoR2.SetStateOnHurt.orig_SetFrozen orig, SetStateOnHurt self, float duration)
        {
            if (!SlowsInstead(self, duration))
            {
                orig(self, duration);
            }
        }

        private void SetStateOnHurt_SetShock(On.RoR2.SetStateOnHurt.orig_SetShock orig, SetStateOnHurt self, float duration)
        {
            if (!SlowsInstead(self, duration))
            {
                orig(self, duration);
            }
        }

        /// <summary>
        /// Immobilize has no duration argument, so the fixed ImmobilizeSlowDuration is used
        /// instead.
        /// </summary>
        private void SetStateOnHurt_SetImmobilize(On.RoR2.SetStateOnHurt.orig_SetImmobilize orig, SetStateOnHurt self, GameObject attacker, GameObject inflictor)
        {
            if (!SlowsInstead(self, ImmobilizeSlowDuration))
            {
                orig(self, attacker, inflictor);
            }
        }

        /// <summary>
        /// Entangle, Nullified and LunarSecondaryRoot become Slow80 with the same duration. Any
        /// other buff, any non-player body, or any time outside a round passes through unchanged.
        /// </summary>
        private BuffDef SlowInsteadOfRoot(CharacterBody body, BuffDef buffDef)
        {
            //Roots become a slow for players during a round
            if (!Pausing || !body.isPlayerControlled || (buffDef != RoR2Content.Buffs.Entangle && buffDef != RoR2Content.Buffs.Nullified && buffDef != RoR2Content.Buffs.LunarSecondaryRoot))
            {
                return buffDef;
            }
            return RoR2Content.Buffs.Slow80;
        }

        /// <summary>
        /// Slow80 itself passes through SlowInsteadOfRoot unchanged, so the slows added elsewhere
        /// in this class go straight in.
        /// </summary>
        private void CharacterBody_AddTimedBuff_BuffDef_float(On.RoR2.CharacterBody.orig_AddTimedBuff_BuffDef_float orig, CharacterBody self, BuffDef buffDef, float duration)
        {
            orig(self, SlowInsteadOfRoot(self, buffDef), duration);
        }

        private void CharacterBody_AddTimedBuff_BuffDef_float_int(On.RoR2.CharacterBody.orig_AddTimedBuff_BuffDef_float_int orig, CharacterBody self, BuffDef buffDef, float duration, int maxStacks)
        {
            orig(self, SlowInsteadOfRoot(self, buffDef), duration, maxStacks);
        }

        /// <summary>
        /// Matches the countdown the event keeps in RoR2Application_onFixedUpdate, which ends the
        /// round through Finish.
        /// </summary>
        public override bool KeepsOwnTime => true;

        /// <summary>
        /// True only on the server while the mod is enabled and this event is active.
        /// </summary>
        private bool Pausing => ModConfig.Enabled.Value && NetworkServer.active && IsActive();

        //The player in charge of the attacker, or null for anything else
        private static CharacterMaster GetPlayer(GameObject attacker) => GetPlayer(attacker != null && attacker.TryGetComponent(out CharacterBody attackerBody) ? attackerBody.master : null);

        //The player in charge of a master, found by walking up through the masters that own others
        private static CharacterMaster GetPlayer(CharacterMaster master)
        {
            // The cap of ten steps ends the walk on very long owner chains; past it, the master
            // counts as belonging to no player.
            for (int depth = 0; master != null && depth < 10; depth++)
            {
                if (master.playerCharacterMasterController != null)
                {
                    return master;
                }
                master = master.minionOwnership != null ? master.minionOwnership.ownerMaster : null;
            }
            return null;
        }

        /// <summary>
        /// For a hit on a player from another player, the earlier losses are decayed and stored in
        /// hits, where WeakenHit reads them while orig runs TakeDamageProcess. Afterwards, the
        /// health actually lost is added to the running totals. A rejected or fully absorbed hit
        /// adds nothing, because the loss is clamped at zero.
        /// </summary>
        private void HealthComponent_TakeDamage(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo damageInfo)
        {
            CharacterBody body = self.body;
            //Shortly after the event players still can't hurt each other
            if (!Pausing && NetworkServer.active && Time.fixedTime < leftoverEnd && damageInfo != null && body != null)
            {
                CharacterMaster attacker = GetPlayer(damageInfo.attacker);
                CharacterMaster victim = GetPlayer(body.master);
                if (attacker != null && victim != null && attacker != victim)
                {
                    damageInfo.rejected = true;
                }
            }
            // This stays null for non-player victims, for non-player attackers and outside a
            // round, and all of those go to the original unchanged.
            CharacterMaster attackingPlayer = Pausing && damageInfo != null && body != null && body.isPlayerControlled ? GetPlayer(damageInfo.attacker) : null;
            if (attackingPlayer == null)
            {
                orig(self, damageInfo);
                return;
            }
            //A player's own minions can't hurt them, only their own body can
            if (attackingPlayer == body.master)
            {
                if (damageInfo.attacker != body.gameObject)
                {
                    damageInfo.rejected = true;
                }
                orig(self, damageInfo);
                return;
            }
            float now = Time.fixedTime;
            // Max with 0.001 keeps every limit positive, so the divisions and exponents below stay
            // defined.
            float limit = Mathf.Max(0.001f, HealthLossLimit);
            float limitHealth = LimitHealth(body);
            // A body with no health to measure against takes the hit unchanged.
            if (limitHealth <= 0f)
            {
                orig(self, damageInfo);
                return;
            }
            if (!healthLost.TryGetValue(body, out (float time, float lost) earlierLoss))
            {
                earlierLoss = (0f, 0f);
            }
            // Example: a loss of 0.3 recorded at second 10 and read at second 11 becomes 0.3 minus
            // 0.2, which is 0.1.
            float lost = Mathf.Max(0f, earlierLoss.lost - limit * (now - earlierLoss.time));

            float itemLimit = Mathf.Max(0.001f, ItemHealthLossLimit);
            if (!itemHealthLost.TryGetValue(body, out (float time, float lost) earlierItemLoss))
            {
                earlierItemLoss = (0f, 0f);
            }
            // Item losses drain at ItemHealthLossLimit, which is 0.1 per second.
            float itemLost = Mathf.Max(0f, earlierItemLoss.lost - itemLimit * (now - earlierItemLoss.time));

            //Whoever a player last took a hit from gets the kill credit, even if that hit didn't finish them and the kill is done
            //by something else, like a wisp's explosion
            lastHits[body.master] = (attackingPlayer, now);
            float before = self.combinedHealth;
            bool item = IsItemDamage(damageInfo);
            // Item hits always use the 0.5 burst, while other hits get 0.5 to 1 from BurstLimit
            // depending on how strong they are.
            hits[self] = (lost, itemLost, item, item ? HealthLossBurstLimit : BurstLimit(damageInfo));
            try
            {
                orig(self, damageInfo);
            }
            finally
            {
                // The entry is removed even if orig throws, so a later hit on the same body isn't
                // weakened with stale values.
                hits.Remove(self);
            }
            // Example: combined health going from 500 to 380 with a LimitHealth of 600 adds 0.2 to
            // the recorded loss.
            float lostNow = Mathf.Max(0f, before - self.combinedHealth) / limitHealth;
            healthLost[body] = (now, lost + lostNow);
            if (item)
            {
                // An item hit counts toward both totals, the general one and the item one.
                itemHealthLost[body] = (now, itemLost + lostNow);
            }
        }

        /// <summary>
        /// Finds the first get_armor call, then walks back to the nearest earlier brtrue or brfalse
        /// whose target lies after it. From there it looks forward for a Mathf.Max result stored
        /// into a float local that was loaded within the six instructions before. That local is the
        /// damage that gets rewritten.
        /// </summary>
        private void HealthComponent_TakeDamageProcess(ILContext il)
        {
            ILCursor c = new ILCursor(il);
            if (!c.TryGotoNext(x => x.MatchCallOrCallvirt<CharacterBody>("get_armor")))
            {
                LogNotFound(il, "the armor");
                return;
            }
            //The branch that skips the armor comes before it, and the hit is weakened right there
            int checkIndex = c.Index;
            int jump = -1;
            for (int i = checkIndex - 1; i >= 0 && jump < 0; i--)
            {
                if (il.Instrs[i].MatchBrtrue(out ILLabel target) || il.Instrs[i].MatchBrfalse(out target))
                {
                    if (target.Target != null && il.Instrs.IndexOf(target.Target) > checkIndex)
                    {
                        jump = i;
                    }
                }
            }
            if (jump < 0)
            {
                LogNotFound(il, "the check for bypassing armor");
                return;
            }
            //The damage that is left over after the armor
            int damageLocal = -1;
            // The bound of Count minus 1 keeps the i + 1 lookup in range.
            for (int i = jump; i < il.Instrs.Count - 1 && damageLocal < 0; i++)
            {
                if (il.Instrs[i].MatchCall(typeof(Mathf), "Max") && il.Instrs[i + 1].MatchStloc(out int local) && IsFloat(il, local))
                {
                    for (int j = Mathf.Max(jump, i - 6); j < i; j++)
                    {
                        if (il.Instrs[j].MatchLdloc(out int loaded) && loaded == local)
                        {
                            damageLocal = local;
                        }
                    }
                }
            }
            if (damageLocal < 0)
            {
                LogNotFound(il, "the damage after the armor");
                return;
            }
            // The call is emitted at the branch's position, so it runs before the branch and
            // before the armor step, reading and replacing the current value of the damage local.
            c.Goto(jump);
            // The stack order is self then damage, which matches the delegate's parameters, and
            // its result is stored back into the same local.
            c.Emit(OpCodes.Ldarg_0);
            c.Emit(OpCodes.Ldloc, damageLocal);
            c.EmitDelegate<System.Func<HealthComponent, float, float>>(WeakenHit);
            c.Emit(OpCodes.Stloc, damageLocal);
        }

        //Players get no gold from Roll of Pennies while they fight each other
        private void HealthComponent_TakeDamageProcess_GoldOnHurt(ILContext il)
        {
            ILCursor c = new ILCursor(il);
            // MoveType.After leaves the cursor just after the item count is loaded, so the
            // delegate receives that count on the stack and returns the value used in its place.
            if (!c.TryGotoNext(MoveType.After, x => x.MatchLdfld<HealthComponent.ItemCounts>("goldOnHurt")))
            {
                Log.LogError("Could not find Roll of Pennies in HealthComponent.TakeDamageProcess, so it pays for the hits of other players in the Deathmatch event.");
                return;
            }
            // Pushing self after the count matches the parameter order of Func<int,
            // HealthComponent, int>.
            c.Emit(OpCodes.Ldarg_0);
            c.EmitDelegate<System.Func<int, HealthComponent, int>>((count, self) => Pausing && self.body != null && self.body.isPlayerControlled ? 0 : count);
        }

        /// <summary>
        /// Accepts only an index inside the method's variable list whose type is a single-precision
        /// float.
        /// </summary>
        private static bool IsFloat(ILContext il, int local) => local >= 0 && local < il.Body.Variables.Count && il.Body.Variables[local].VariableType.MetadataType == Mono.Cecil.MetadataType.Single;

        /// <summary>
        /// The error includes up to 60 instructions around the first get_armor call, starting 30
        /// before it, or none at all if that call isn't found.
        /// </summary>
        private static void LogNotFound(ILContext il, string what)
        {
            var instructions = il.Instrs;
            int anchor = instructions.ToList().FindIndex(instruction => instruction.MatchCallOrCallvirt<CharacterBody>("get_armor"));
            string body = anchor < 0 ? "" : "\n" + string.Join("\n", instructions.Skip(Mathf.Max(0, anchor - 30)).Take(60));
            Log.LogError("Could not find " + what + " in HealthComponent.TakeDamageProcess, so players hit each other at full strength in the Deathmatch event." + body);
        }

        /// <summary>
        /// Example for a normal hit with burst 0.5, no recent loss, 300 damage and a LimitHealth of
        /// 600: the share is 0.5, so 0.5 times (1 minus e to the -1) is 0.316, giving 190 damage.
        /// For an item hit of the same size, the share of 0.15 becomes 0.113 under the 0.25 item
        /// limit and then 0.101 under 0.5, giving 61 damage.
        /// </summary>
        private float WeakenHit(HealthComponent self, float damage)
        {
            if (!hits.TryGetValue(self, out (float lostBefore, float itemLostBefore, bool item, float burst) hit))
            {
                return damage;
            }
            //The more health was lost recently, the less a hit can take; item damage is weakened further
            float limit = Mathf.Max(Mathf.Max(0.001f, HealthLossLimit), hit.burst);
            float itemWeight = hit.item ? Mathf.Max(0f, ItemDamageMultiplier) : 1f;
            float limitHealth = LimitHealth(self.body);
            float share = Mathf.Max(0f, damage) * itemWeight / limitHealth;
            if (hit.item)
            {
                share = Weaken(share, Mathf.Max(Mathf.Max(0.001f, ItemHealthLossLimit), ItemHealthLossBurstLimit), hit.itemLostBefore);
            }
            return Weaken(share, limit, hit.lostBefore) * limitHealth;
        }

        /// <summary>
        /// A saturating curve. For a small share it is about equal to the share, and as the share
        /// grows it approaches limit minus lost without going past it; it is zero once lost reaches
        /// the limit.
        /// </summary>
        private static float Weaken(float share, float limit, float lost) => Mathf.Max(0f, limit - lost) * (1f - Mathf.Exp(-share / limit));

        //How much of the health a single hit can take: more for hits far stronger than the attacker's damage
        private float BurstLimit(DamageInfo damageInfo)
        {
            // The damage ratio is mapped from 10 times the attacker's damage (40 times 0.25) up to
            // 40 times. For example, a ratio of 10 or less gives 0.5, 25 gives 0.75, and 40 or
            // more gives 1.
            int bigHitMultiple = 40;
            CharacterBody attacker = damageInfo.attacker != null ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            // Without an attacker body, or with non-positive attacker damage, the plain 0.5 burst
            // is used.
            if (bigHitMultiple <= 0 || attacker == null || attacker.damage <= 0f)
            {
                return HealthLossBurstLimit;
            }
            float burst = Mathf.InverseLerp(bigHitMultiple * ItemHealthLossBurstLimit, bigHitMultiple, damageInfo.damage / attacker.damage);
            return Mathf.Lerp(HealthLossBurstLimit, Mathf.Max(HealthLossBurstLimit, BigHitBurstLimit), burst);
        }

        //The health the limits are measured against: the base health for the level and part of what items add on top
        private float LimitHealth(CharacterBody body)
        {
            // Example: base 110, 33 per level, at level 3 makes 176. With 400 full combined
            // health, this returns 176 plus half of 224, which is 288. The Max calls stop levels
            // below 1 or low combined health from lowering the result.
            float baseHealth = body.baseMaxHealth + body.levelMaxHealth * Mathf.Max(0f, body.level - 1f);
            float share = Mathf.Clamp01(ItemHealthShare);
            return baseHealth + share * Mathf.Max(0f, body.healthComponent.fullCombinedHealth - baseHealth);
        }

        //Damage that doesn't come from a skill counts as item damage, and so do damage over time effects other than poison, blight and hemorrhage
        private static bool IsItemDamage(DamageInfo damageInfo)
        {
            // A damage-over-time tick is judged by its dot index alone, without looking at its
            // damage source.
            if (damageInfo.dotIndex != DotController.DotIndex.None)
            {
                return damageInfo.dotIndex != DotController.DotIndex.Poison && damageInfo.dotIndex != DotController.DotIndex.Blight && damageInfo.dotIndex != DotController.DotIndex.SuperBleed;
            }
            return (damageInfo.damageType.damageSource & DamageSource.SkillMask) == 0;
        }

        /// <summary>
        /// Uses the same curve as WeakenHit, measured against fullHealth and limited to 0.2 minus
        /// the recent healing. For example, with no recent healing a heal of 50% gives 0.2 times (1
        /// minus e to the -2.5), so 18.4% is healed. The amount recorded is the value that orig
        /// returns.
        /// </summary>
        private float HealthComponent_Heal(On.RoR2.HealthComponent.orig_Heal orig, HealthComponent self, float amount, ProcChainMask procChainMask, bool nonRegen)
        {
            if (!Pausing || amount <= 0f || self.body == null || !self.body.isPlayerControlled || self.fullHealth <= 0f)
            {
                return orig(self, amount, procChainMask, nonRegen);
            }
            float now = Time.fixedTime;
            float limit = Mathf.Max(0.001f, HealingLimit);
            // When there is no entry, the default tuple of zeros means nothing was healed
            // recently.
            healthHealed.TryGetValue(self, out (float time, float gained) earlier);
            float healedBefore = Mathf.Max(0f, earlier.gained - limit * (now - earlier.time));
            float share = amount / self.fullHealth;
            float healed = orig(self, Mathf.Max(0f, limit - healedBefore) * (1f - Mathf.Exp(-share / limit)) * self.fullHealth, procChainMask, nonRegen);
            healthHealed[self] = (now, healedBefore + Mathf.Max(0f, healed) / self.fullHealth);
            return healed;
        }

        /// <summary>
        /// Barrier follows the same curve, but it is measured against fullCombinedHealth and uses
        /// the healing limit. The amount recorded is the barrier actually added, read before and
        /// after orig.
        /// </summary>
        private void HealthComponent_AddBarrier(On.RoR2.HealthComponent.orig_AddBarrier orig, HealthComponent self, float value)
        {
            float maxHealth = self.fullCombinedHealth;
            if (!Pausing || value <= 0f || self.body == null || !self.body.isPlayerControlled || maxHealth <= 0f)
            {
                orig(self, value);
                return;
            }
            float now = Time.fixedTime;
            float limit = Mathf.Max(0.001f, HealingLimit);
            barrierGained.TryGetValue(self, out (float time, float gained) earlier);
            float gainedBefore = Mathf.Max(0f, earlier.gained - limit * (now - earlier.time));
            float before = self.barrier;
            orig(self, Mathf.Max(0f, limit - gainedBefore) * (1f - Mathf.Exp(-value / maxHealth / limit)) * maxHealth);
            barrierGained[self] = (now, gainedBefore + Mathf.Max(0f, self.barrier - before) / maxHealth);
        }

        //The living players are healed fully when the event ends
        private static void HealAll()
        {
            foreach (CharacterBody body in Helper.GetLivingPlayerBodies())
            {
                // Health is set straight to full, and shields are refilled separately.
                body.healthComponent.Networkhealth = body.healthComponent.fullHealth;
                body.healthComponent.RechargeShieldFull();
            }
        }

        //The players and their minions are cleansed when the event ends
        private void CleanseAll()
        {
            // Works on a copy of the body list. GetPlayer includes minions, so drones and other
            // allies are cleansed as well.
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList.ToList())
            {
                if (body != null && GetPlayer(body.master) != null)
                {
                    Util.CleanseBody(body, true, false, false, true, true, false);
                }
            }
        }

        /// <summary>
        /// Records a dying drone's prefab, equipment, foot position and every permanent item stack.
        /// lostDroneBodies stops a second record if the same body reports its death twice.
        /// </summary>
        private void RememberLostDrone(DamageReport report)
        {
            CharacterMaster victim = report.victimMaster;
            CharacterBody victimBody = report.victimBody;
            if (!ComesBack(victim, victimBody))
            {
                return;
            }
            // This is the player at the top of the ownership chain, which is not always the
            // drone's direct owner.
            CharacterMaster owner = GetPlayer(victim);
            GameObject prefab = MasterCatalog.GetMasterPrefab(victim.masterIndex);
            if (prefab == null || lostDroneBodies.Contains(victimBody))
            {
                return;
            }
            lostDroneBodies.Add(victimBody);
            LostDrone lost = new LostDrone { owner = owner, masterPrefab = prefab, equipment = victim.inventory != null ? victim.inventory.currentEquipmentIndex : EquipmentIndex.None, position = victimBody.footPosition };
            if (victim.inventory != null)
            {
                foreach (ItemIndex itemIndex in ItemCatalog.allItems)
                {
                    int count = victim.inventory.GetItemCountPermanent(itemIndex);
                    if (count > 0)
                    {
                        lost.items[itemIndex] = count;
                    }
                }
            }
            lostDrones.Add(lost);
        }

        //The drones and turrets of players come back, but not the ones that can be repaired or that are escorted
        private static bool ComesBack(CharacterMaster master, CharacterBody body) => master != null && body != null && master.playerCharacterMasterController == null && GetPlayer(master) != null && DroneCatalog.GetDroneIndexFromBodyIndex(body.bodyIndex) != DroneIndex.None && !master.GetComponent<DroneRepairMaster>() && !master.GetComponent<EventDroneEscort.EscortDrone>();

        //Drones that come back leave no broken drone to repair
        private void DeathState_OnEnter(On.EntityStates.Drone.DeathState.orig_OnEnter orig, DroneDeathState self)
        {
            orig(self);
            if (Pausing && self.characterBody != null && ComesBack(self.characterBody.master, self.characterBody))
            {
                self.spawnedRepairObject = true;
            }
        }

        //Turrets that come back leave no dead form behind
        private void TurretDeathState_OnEnter(On.EntityStates.Turret1.DeathState.orig_OnEnter orig, TurretDeathState self)
        {
            orig(self);
            if (Pausing && self.characterBody != null && ComesBack(self.characterBody.master, self.characterBody))
            {
                self.deadFormToSpawnOnDeath = null;
            }
        }

        /// <summary>
        /// Summons each recorded drone on the Player team at ambient level, ignoring the team
        /// member limit. Items are topped up only by the difference from what the new master
        /// already has, and then the equipment is set. Entries whose owner is gone are skipped.
        /// </summary>
        private void RestoreLostDrones()
        {
            foreach (LostDrone lost in lostDrones)
            {
                if (lost.owner == null)
                {
                    continue;
                }
                CharacterBody ownerBody = lost.owner.GetBody();
                //A drone comes back next to its owner, or where it died if the owner has no body
                MasterSummon summon = new MasterSummon
                {
                    masterPrefab = lost.masterPrefab,
                    position = ownerBody != null ? ownerBody.footPosition + Vector3.up * 2f : lost.position,
                    rotation = Quaternion.identity,
                    summonerBodyObject = ownerBody != null ? ownerBody.gameObject : null,
                    teamIndexOverride = TeamIndex.Player,
                    ignoreTeamMemberLimit = true,
                    useAmbientLevel = true
                };
                CharacterMaster spawned = summon.Perform();
                if (spawned == null)
                {
                    continue;
                }
                // Without an owner body there is no summoner to own the drone, so ownership is set
                // on the spawned master directly.
                if (ownerBody == null)
                {
                    spawned.minionOwnership.SetOwner(lost.owner);
                }
                foreach (KeyValuePair<ItemIndex, int> item in lost.items)
                {
                    int give = item.Value - spawned.inventory.GetItemCountPermanent(item.Key);
                    if (give > 0)
                    {
                        spawned.inventory.GiveItemPermanent(item.Key, give);
                    }
                }
                if (lost.equipment != EquipmentIndex.None)
                {
                    spawned.inventory.SetEquipmentIndex(lost.equipment);
                }
            }
            lostDrones.Clear();
            lostDroneBodies.Clear();
        }

        /// <summary>
        /// During a round every death is first checked for a lost drone; only player deaths go on
        /// to scoring. The attacker's player is the killer, and a self-kill or non-player kill
        /// falls back to the last player hit within 5 s. For example, a hit at second 12 followed
        /// by a death at 16 gives credit, but a death at 18 does not.
        /// </summary>
        private void GlobalEventManager_onCharacterDeathServer(DamageReport report)
        {
            //Drones of players that die during the event come back afterwards
            if (Pausing)
            {
                RememberLostDrone(report);
            }
            CharacterMaster victim = report.victimMaster;
            if (!Pausing || victim == null || victim.playerCharacterMasterController == null)
            {
                return;
            }
            CharacterMaster killer = GetPlayer(report.attacker);
            if (killer == null || killer == victim)
            {
                //A death without another player as the killer goes to whoever hit them last, if that was recent
                if (lastHits.TryGetValue(victim, out (CharacterMaster killer, float time) last) && Time.fixedTime - last.time <= KillCreditTime)
                {
                    killer = last.killer;
                }
            }
            // The victim's last hit is cleared either way, so a later death can't reuse it.
            lastHits.Remove(victim);
            if (killer == null || killer == victim)
            {
                return;
            }
            // A player's first kill starts from the default of zero.
            scores[killer] = scores.GetValueOrDefault(killer) + 1;
            if (teamMode)
            {
                // In team mode the message shows the killer's team total rather than their own
                // count.
                ChatHelper.SendEventMessage("EVENT_DEATHMATCH_TEAM_KILL", PlayerMatch.PlayerName(killer), PlayerMatch.PlayerName(victim), TeamScore(playerTeams.GetValueOrDefault(killer)));
            }
            else
            {
                ChatHelper.SendEventMessage("EVENT_DEATHMATCH_KILL", PlayerMatch.PlayerName(killer), PlayerMatch.PlayerName(victim), scores[killer]);
            }
        }

        /// <summary>
        /// Respawned players and new minions join their round team, and new bodies get marks.
        /// </summary>
        private void CharacterBody_onBodyStartGlobal(CharacterBody body)
        {
            if (Pausing)
            {
                if (body.master != null)
                {
                    AssignTeam(body.master);
                }
                //Bodies that spawn during the round are marked too
                OpponentMarks.Refresh();
            }
        }

        /// <summary>
        /// A body is marked for a viewer only when it is another player's own body, not a minion,
        /// and both players have round teams that differ, so teammates aren't marked.
        /// </summary>
        private bool IsOpponent(CharacterMaster viewer, CharacterBody body)
        {
            CharacterMaster player = GetPlayer(body.master);
            return player != null && player == body.master && player != viewer && playerTeams.TryGetValue(viewer, out TeamIndex ownTeam) && playerTeams.TryGetValue(player, out TeamIndex otherTeam) && otherTeam != ownTeam;
        }

        private void RoR2Application_onFixedUpdate()
        {
            if (!Pausing)
            {
                return;
            }
            timeLeft -= Time.fixedDeltaTime;
            if (timeLeft <= 0f)
            {
                Finish();
            }
        }

        /// <summary>
        /// This method is also handed to PlayerMatch.Begin, so a match can reach Reward and the end
        /// of the event through it before the timer runs out.
        /// </summary>
        private void Finish()
        {
            Reward();
            RandomEvents.instance.EndActiveEvents();
        }

        /// <summary>
        /// Counts only players with a round team. Reward runs before Stop clears playerTeams, so
        /// the teams are still there when it is read.
        /// </summary>
        private int TeamScore(TeamIndex team) => playerTeams.Where(player => player.Value == team).Sum(player => scores.GetValueOrDefault(player.Key));

        /// <summary>
        /// In team mode every player on a top-scoring team wins, including players with no kills;
        /// alone, every player with the top score wins. A draw means more than one winning team or
        /// player, such as alone scores of 3, 3 and 1. Nothing is given when the best score is
        /// zero.
        /// </summary>
        private void Reward()
        {
            int best;
            List<CharacterMaster> winners;
            bool draw;
            if (teamMode)
            {
                Dictionary<TeamIndex, int> teamScores = playerTeams.Values.Distinct().ToDictionary(team => team, TeamScore);
                best = teamScores.Count > 0 ? teamScores.Values.Max() : 0;
                List<TeamIndex> winningTeams = teamScores.Where(team => team.Value == best).Select(team => team.Key).ToList();
                winners = playerTeams.Where(player => winningTeams.Contains(player.Value) && player.Key != null).Select(player => player.Key).ToList();
                draw = winningTeams.Count > 1;
            }
            else
            {
                best = scores.Count > 0 ? scores.Values.Max() : 0;
                winners = scores.Where(score => score.Value == best && score.Key != null).Select(score => score.Key).ToList();
                draw = winners.Count > 1;
            }
            if (best <= 0)
            {
                ChatHelper.SendEventMessage("EVENT_DEATHMATCH_NO_WINNER");
                return;
            }
            List<(CharacterMaster master, PickupIndex pickup)> rewards = PlayerMatch.Reward(winners, draw);
            string rewardList = PlayerMatch.RewardList(rewards);
            string names = string.Join(", ", winners.Select(PlayerMatch.PlayerName));
            if (teamMode)
            {
                if (draw)
                {
                    ChatHelper.SendEventMessage("EVENT_DEATHMATCH_TEAM_DRAW", best, rewardList);
                }
                else
                {
                    ChatHelper.SendEventMessage("EVENT_DEATHMATCH_TEAM_WINNER", names, best, rewardList);
                }
            }
            else
            {
                if (draw)
                {
                    ChatHelper.SendEventMessage("EVENT_DEATHMATCH_DRAW", names, best, rewardList);
                }
                else
                {
                    // A single winner's message names the items from the first reward, or nothing
                    // if there was no reward.
                    ChatHelper.SendEventMessage("EVENT_DEATHMATCH_WINNER", names, best, rewards.Count > 0 ? ChatHelper.GetItemNames(rewards[0].pickup) : "");
                }
            }
        }

        public override void Prepare()
        {
            ChooseMode();
        }

        /// <summary>
        /// The round lasts at least one second. Teams are assigned before UpdateOwnedTeams, so
        /// owned objects find their players on the new teams, and before the marks, because
        /// IsOpponent reads playerTeams.
        /// </summary>
        public override void Start(List<AbstractEvent> activeOtherEvents)
        {
            scores.Clear();
            lastHits.Clear();
            healthLost.Clear();
            itemHealthLost.Clear();
            healthHealed.Clear();
            barrierGained.Clear();
            brokenItems.Clear();
            lostDrones.Clear();
            lostDroneBodies.Clear();
            timeLeft = Mathf.Max(1f, ModConfig.EventDuration.Value);
            if (!modeChosen)
            {
                ChooseMode();
            }
            AssignTeams();
            UpdateOwnedTeams();
            OpponentMarks.Show(IsOpponent);
            PlayerMatch.Begin(this, Finish);
        }

        /// <summary>
        /// PlayerMatch ends and the marks go first. RestoreTeams runs before UpdateOwnedTeams so
        /// that owned objects follow their players back, drones return after the teams are
        /// restored, and cleansing and healing come last. leftoverEnd starts the 10 s window in
        /// which TakeDamage still rejects hits between players.
        /// </summary>
        public override void Stop()
        {
            PlayerMatch.End(this);
            OpponentMarks.Hide();
            RestoreBrokenItems();
            RestoreTeams();
            UpdateOwnedTeams();
            RestoreLostDrones();
            CleanseAll();
            HealAll();
            leftoverEnd = Time.fixedTime + LeftoverTime;
            modeChosen = false;
            scores.Clear();
            lastHits.Clear();
            healthLost.Clear();
            itemHealthLost.Clear();
            healthHealed.Clear();
            barrierGained.Clear();
        }

        //A drone or a turret that died during a round and comes back afterwards
        private class LostDrone
        {
            /// <summary>
            /// The player at the top of the ownership chain, who gets the drone back.
            /// </summary>
            public CharacterMaster owner;
            public GameObject masterPrefab;
            public EquipmentIndex equipment;
            /// <summary>
            /// The drone's foot position when it died, used only when the owner has no body.
            /// </summary>
            public Vector3 position;
            public Dictionary<ItemIndex, int> items = new Dictionary<ItemIndex, int>(); //The items in its inventory
        }
    }
}
