/*
 * These tests cover events that act on the players themselves. Each starts a game with one to
 * three players and the HandStarted config, then advances time with "wait". Bodies are placed by
 * setting their transforms directly, so the distances in each test decide who touches whom or who
 * stands in a zone. The checks read health, buffs, chat lines and objects in the scene. Carrier
 * finds the bomb holder by the WakeTarget buff.
 */
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace RandomEvents.Tests
{
    public class PlayerEventTests
    {
        // No event starts on its own, and an event runs 20 s.
        private const string HandStarted = "[Main]\nTime Between Events = 1000\nEvent Duration = 20\n";

        /// <summary>
        /// Single throws if no body or more than one body carries the bomb, so each call also
        /// proves there is exactly one carrier.
        /// </summary>
        private static CharacterBody Carrier(Game game) => game.Host.Bodies.Single(body => body.HasBuff(DLC4Content.Buffs.WakeTarget));

        [Fact]
        public void TheBombPassesOnTouchAndKillsWhoeverCarriesItAtDetonation()
        {
            using Game game = Game.Started(3, HandStarted);
            CharacterBody[] players = game.Host.Bodies.ToArray();
            for (int i = 0; i < players.Length; i++)
            {
                // Spacing the players 300 m apart on x means none of them touches the first
                // carrier by chance.
                players[i].transform.position = new Vector3(300f * i, 0f, 0f);
            }
            game.Run("start_event HotPotato");
            CharacterBody first = Carrier(game);
            CharacterBody second = players.First(body => body != first);
            // Placing the second player 1 m from the carrier counts as a touch, and the bomb
            // passes within 2 s.
            second.transform.position = first.transform.position + Vector3.right;
            game.Run("wait 2");
            Assert.Same(second, Carrier(game));
            // The cooldown keeps the bomb from bouncing straight back.
            game.Run("wait 0.5");
            Assert.Same(second, Carrier(game));
            // Moving the carrier 600 m away on z keeps the bomb off every other player until it
            // goes off.
            second.transform.position += new Vector3(0f, 0f, 600f);
            // The bomb goes off within the 17.5 s waited so far, inside the event's 20 s.
            game.Run("wait 15");
            Assert.True(game.Said("The bomb exploded on " + ChatHelper.GetColoredPlayerName(second)));
            Assert.False(second.healthComponent.alive);
            // Only the carrier dies, so two of the three players are still alive.
            Assert.Equal(2, Helper.GetLivingPlayerBodies().Count);
            game.Run("stop_event HotPotato");
        }

        [Fact]
        public void ABombGoingOffOnItsCarrierIsNotSharedByLinkedSouls()
        {
            using Game game = Game.Started(2, HandStarted);
            // Keeping the second player 500 m away means the bomb never passes to them.
            game.Host.Bodies[1].transform.position = new Vector3(500f, 0f, 0f);
            game.Run("start_event LinkedSouls");
            game.Run("start_event HotPotato");
            CharacterBody carrier = Carrier(game);
            CharacterBody other = game.Host.Bodies.Single(body => body.isPlayerControlled && body != carrier);
            game.Run("wait 16");
            Assert.False(carrier.healthComponent.alive);
            // The carrier dies while the other player stays at full health, so LinkedSouls does
            // not share the bomb's damage.
            Assert.Equal(100f, other.healthComponent.health);
        }

        [Fact]
        public void HitsPullTheVictimToTheAttackerAndAStrongOneLandsItBesideTheAttacker()
        {
            using Game game = Game.Started(2, HandStarted);
            CharacterBody player = game.Host.Bodies[0];
            CharacterBody beetle = game.Host.Spawn("BeetleBody").Single();
            beetle.transform.position = new Vector3(-20f, 0f, 0f);
            game.Run("start_event HuggingTime");
            // The beetle starts 20 m from the player on the negative x side.
            game.Host.Hit(player, beetle, 10f);
            game.Run("wait 1");
            // A hit with no push pulls at most 3 m.
            Assert.Equal(-17f, beetle.transform.position.x, 2);
            beetle.healthComponent.TakeDamage(new DamageInfo { attacker = player.gameObject, damage = 10f, force = new Vector3(-1000f, 0f, 0f) });
            game.Run("wait 1");
            // Just outside both bodies: radii of 0.5 and a gap of 0.5.
            Assert.Equal(-1.5f, beetle.transform.position.x, 2);
            // The landing keeps the beetle on the ground.
            Assert.Equal(0f, beetle.transform.position.y);
            game.Run("stop_event HuggingTime");
            game.Host.Hit(player, beetle, 10f);
            game.Run("wait 1");
            // Once the event is stopped, a hit no longer moves the beetle from where it landed.
            Assert.Equal(-1.5f, beetle.transform.position.x, 2);
        }

        [Fact]
        public void LeashedPlayersAreThrownBackTogetherAndTakeHalfDamage()
        {
            using Game game = Game.Started(2, HandStarted);
            CharacterBody first = game.Host.Bodies[0];
            CharacterBody second = game.Host.Bodies[1];
            CharacterBody beetle = game.Host.Spawn("BeetleBody").Single();
            // A 40 m gap stretches the leash, whose middle lies at x = 20.
            second.transform.position = new Vector3(40f, 0f, 0f);
            game.Run("start_event Leashed");
            game.Run("wait 2");
            // Equal sides land half the landing distance from the middle of the stretched link.
            Assert.True(Vector3.Distance(new Vector3(17.5f, 0f, 0f), first.transform.position) < 0.01f);
            Assert.True(Vector3.Distance(new Vector3(22.5f, 0f, 0f), second.transform.position) < 0.01f);
            game.Host.Hit(beetle, first, 20f);
            // A 20 hit is halved to 10, leaving 90 of 100.
            Assert.Equal(90f, first.healthComponent.health);
        }

        [Fact]
        public void LinkedSoulsSplitAHitAmongTheLivingPlayersButNotHazards()
        {
            using Game game = Game.Started(3, HandStarted);
            CharacterBody beetle = game.Host.Spawn("BeetleBody").Single();
            CharacterBody[] players = game.Host.Bodies.Where(body => body.isPlayerControlled).ToArray();
            game.Run("start_event LinkedSouls");
            // The players are shown linked: three of them need two tethers.
            Assert.Equal(2, Object.FindObjectsOfType<SharedSufferingTetherManager>().Sum(tethers => tethers.afflicted.Count));
            // The 30 damage is split three ways, so each living player loses 10.
            game.Host.Hit(beetle, players[0], 30f);
            Assert.All(players, player => Assert.Equal(90f, player.healthComponent.health));
            // Hazard damage is not split: only the player hit loses the full 30.
            players[0].healthComponent.TakeDamage(new DamageInfo { damage = 30f, damageType = Helper.HazardDamageType });
            Assert.Equal(new[] { 60f, 90f, 90f }, players.Select(player => player.healthComponent.health));
        }

        [Fact]
        public void TheJuggernautRolePassesOnTouchAfterTheTagBackDelayAndSetsDamage()
        {
            using Game game = Game.Started(2, HandStarted);
            CharacterBody beetle = game.Host.Spawn("BeetleBody").Single();
            CharacterBody[] players = game.Host.Bodies.Where(body => body.isPlayerControlled).ToArray();
            players[1].transform.position = new Vector3(30f, 0f, 0f);
            game.Run("start_event Juggernaut");
            // The Juggernaut is the one player holding the Immune buff.
            CharacterBody juggernaut = players.Single(body => body.HasBuff(RoR2Content.Buffs.Immune));
            CharacterBody other = players.Single(body => body != juggernaut);
            game.Host.Hit(juggernaut, beetle, 10f);
            game.Host.Hit(other, beetle, 10f);
            // The Juggernaut's 10 hit deals 20 and the other player's deals 2, so the beetle's 100
            // health drops to 78.
            Assert.Equal(100f - 20f - 2f, beetle.healthComponent.health, 3);
            game.Host.Hit(beetle, juggernaut, 50f);
            // The Juggernaut takes none of the beetle's 50 hit.
            Assert.Equal(100f, juggernaut.healthComponent.health);
            game.Run("wait 1");
            // Monsters leave the Juggernaut for the others.
            Assert.Same(other.gameObject, beetle.master.AiComponents.Single().currentEnemy.gameObject);
            // The first pick has no tag-back delay left after 2 s; the touch then passes the role.
            game.Run("wait 1");
            // Placing the other player 1 m away counts as a touch.
            other.transform.position = juggernaut.transform.position + Vector3.right;
            game.Run("wait 0.1");
            Assert.True(other.HasBuff(RoR2Content.Buffs.Immune));
            // Still touching, the role does not go back before the 2 s delay.
            game.Run("wait 1.8");
            Assert.True(other.HasBuff(RoR2Content.Buffs.Immune));
            game.Run("wait 0.3");
            // At 2.1 s after the pass, later than the delay, the ongoing touch hands the role
            // back.
            Assert.True(juggernaut.HasBuff(RoR2Content.Buffs.Immune));
            game.Run("stop_event Juggernaut");
            // Stopping the event clears every buff it gave.
            Assert.All(players, player => Assert.Equal(0, player.activeBuffsListCount));
        }

        [Fact]
        public void GiantChimerasStandFrozenAndBurningAndNukeWhenKilled()
        {
            using Game game = Game.Started(1, HandStarted);
            CharacterBody player = game.Host.Bodies[0];
            game.Run("start_event GiantChimeras");
            game.Run("wait 1");
            // The chimera is the only body on the Neutral team.
            CharacterBody chimera = Assert.Single(game.Host.Bodies, body => body.teamComponent.teamIndex == TeamIndex.Neutral);
            Assert.Equal(5f, chimera.currentScale);
            Assert.IsType<EntityStates.FrozenState>(chimera.GetComponent<EntityStateMachine>().state);
            Assert.True(chimera.GetComponent<DotController>().HasDotActive(DotController.DotIndex.StrongerBurn));
            // Three times an Imp's health; frozen, it is not executed at low health.
            Assert.Equal(300f, chimera.healthComponent.fullHealth);
            // The 250 hit leaves 50 of 300 health, and the chimera lives.
            game.Host.Hit(player, chimera, 250f);
            Assert.True(chimera.healthComponent.alive);
            // The player hits from 300 m away, yet still gets credit for the nuke.
            player.transform.position = chimera.transform.position + new Vector3(300f, 0f, 0f);
            game.Host.Hit(player, chimera, 50f);
            game.Run("wait 0.1");
            EventHotPotato.MiniNuke nuke = Object.FindObjectsOfType<EventHotPotato.MiniNuke>().Single();
            // The nuke is the same type the bomb event uses, centred where the chimera stood.
            Assert.Equal(chimera.transform.position, nuke.groundZero);
            Assert.Same(player.gameObject, nuke.attacker);
        }

        [Fact]
        public void LightingAllHalcyonBeaconsCallsAnAllyUntilTheEventStops()
        {
            using Game game = Game.Started(1, HandStarted);
            CharacterBody player = game.Host.Bodies[0];
            game.Run("start_event HalcyonBeacons");
            // Without a teleporter event the event does not become active.
            Assert.False(game.Event("HalcyonBeacons").IsActive());
            game.Run("teleporter");
            game.Run("start_event HalcyonBeacons");
            PurchaseInteraction[] beacons = Object.FindObjectsOfType<PurchaseInteraction>();
            Assert.Equal(4, beacons.Length);
            foreach (PurchaseInteraction beacon in beacons)
            {
                // The ally comes only after all four beacons are lit, so the message must not
                // appear before the last one.
                Assert.False(game.Said("Aurelionite joins the fight!"));
                // Standing on a beacon for 0.1 s lights it.
                player.transform.position = beacon.transform.position;
                game.Run("wait 0.1");
            }
            Assert.True(game.Said("Aurelionite joins the fight!"));
            CharacterBody titan = Assert.Single(game.Host.Bodies, body => body.name.StartsWith("TitanGoldBody"));
            // The Aurelionite body fights on the player team.
            Assert.Equal(TeamIndex.Player, titan.teamComponent.teamIndex);
            game.Run("stop_event HalcyonBeacons");
            // Stopping the event removes the ally and every beacon, leaving only the player.
            Assert.Single(game.Host.Bodies);
            Assert.Empty(Object.FindObjectsOfType<PurchaseInteraction>());
        }

        [Fact]
        public void TheVoidFogGrowsInTheChargingZoneAndHurtsThoseInIt()
        {
            using Game game = Game.Started(2, HandStarted);
            CharacterBody inside = game.Host.Bodies[0];
            CharacterBody outside = game.Host.Bodies[1];
            game.Run("teleporter");
            game.Run("start_event VoidCore");
            // The second player stands 40 m out, beyond the fog.
            outside.transform.position = new Vector3(40f, 0f, 0f);
            game.Run("wait 3");
            Assert.True(inside.healthComponent.health < 100f);
            Assert.True(inside.HasBuff(RoR2Content.Buffs.VoidFogMild));
            Assert.Equal(100f, outside.healthComponent.health);
            game.Run("wait 15");
            // It reaches half of the zone's 60 m radius in 30 s.
            Assert.InRange(Object.FindObjectsOfType<SphereZone>().Single().radius, 17.5f, 18.5f);
            game.Run("stop_event VoidCore");
            Assert.Empty(Object.FindObjectsOfType<SphereZone>());
        }

        [Fact]
        public void EachPlayerGetsADifferentSupplyBeaconNearby()
        {
            using Game game = Game.Started(3, HandStarted);
            game.Run("start_event SupplyDrop");
            GenericOwnership[] beacons = Object.FindObjectsOfType<GenericOwnership>();
            // The three beacons have three different names, one for each player.
            Assert.Equal(3, beacons.Select(beacon => beacon.name).Distinct().Count());
            foreach (CharacterBody player in game.Host.Bodies)
            {
                GenericOwnership beacon = beacons.Single(owned => owned.ownerObject == player.gameObject);
                // Each player's beacon is owned by that player, lies 4 to 10 m from their feet,
                // and belongs to the player team.
                Assert.InRange(Vector3.Distance(beacon.transform.position, player.footPosition), 4f, 10f);
                Assert.Equal(TeamIndex.Player, beacon.GetComponent<TeamFilter>().teamIndex);
            }
        }

        [Fact]
        public void EscortDronesCopyTheirPlayersItemsAndLeaveNoWreck()
        {
            using Game game = Game.Started(2, HandStarted);
            CharacterBody player = game.Host.Bodies[0];
            player.inventory.GiveItemPermanent(RoR2Content.Items.FlatHealth, 2);
            game.Run("start_event DroneEscort");
            CharacterBody[] drones = game.Host.Bodies.Where(body => body.IsDrone).ToArray();
            // Each of the two players gets one escort drone.
            Assert.Equal(2, drones.Length);
            CharacterBody drone = drones.Single(body => body.master.minionOwnership.ownerMaster == player.master);
            // The drone copies its owner's two FlatHealth items.
            Assert.Equal(2, drone.inventory.GetItemCountEffective(RoR2Content.Items.FlatHealth));
            // The drone's equipment must be one of EventEquipmentOnly.EventEquipment.
            Assert.Contains(EquipmentCatalog.GetEquipmentDef(drone.inventory.currentEquipmentIndex), EventEquipmentOnly.EventEquipment);
            game.Host.Hit(player, drone, 1000f);
            // A dead escort leaves no wreck to interact with.
            Assert.Empty(Object.FindObjectsOfType<PurchaseInteraction>());
            game.Run("stop_event DroneEscort");
            // Stopping the event removes the remaining escort drones.
            Assert.DoesNotContain(game.Host.Bodies, body => body.IsDrone);
            // A drone that is no escort leaves a wreck to repair.
            CharacterBody other = game.Host.Spawn("EquipmentDroneBody").Single();
            game.Host.Hit(player, other, 1000f);
            Assert.Single(Object.FindObjectsOfType<PurchaseInteraction>());
        }
    }
}
