/*
 * Builds a fresh game session and drives it from text lines. The constructor resets the engine and
 * routes log, Unity debug and chat lines to one output callback. It then loads the named extra
 * plug-ins together with RandomEvents, and creates the run, stage, projectile manager, players and
 * an idle teleporter, in that order. Execute splits a line into words, RunLine dispatches on the
 * first word to helpers such as Spawn, Hit, Give, Fire and Status, and sends any other line to the
 * game console. Body numbers come from Bodies, so they shift when a body is no longer alive.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace Example
{
    // The host's part of the game: it starts the stand-in game afresh, loads the plug-in as
    // BepInEx does, starts a run with players on a stage, and carries out the example's lines.
    public sealed class Host
    {
        // Output gets each line of the log and the chat. With names the stand-in plug-ins of other
        // mods to load beside this one.
        public Host(int players = 2, int seed = 0, string configPath = null, Action<string> output = null, IEnumerable<string> with = null)
        {
            Engine.Reset();
            // All three sinks feed the same callback; when output is null the handlers are still
            // attached but print nothing.
            BepInEx.Logging.Logger.LogWritten += (level, line) => output?.Invoke(line);
            UnityEngine.Debug.logMessageReceived += line => output?.Invoke($"[Game] {line}");
            Chat.onChatChanged += line => output?.Invoke($"[Chat] {line}");
            Chat.Clear();
            Chainloader.PluginInfos.Clear();
            GameContent.Load();
            // Seeding Unity's Random makes spawn offsets and event picks repeat for the same seed
            // and the same sequence of lines.
            Random.InitState(seed);
            // Without a path, config files go under a config folder in the current working
            // directory.
            Paths.ConfigPath = configPath ?? Path.Combine(Directory.GetCurrentDirectory(), "config");
            new GameObject("RoR2Application").AddComponent<RoR2Application>();
            List<string> mods = with?.ToList() ?? new List<string>();
            // Scans the assembly that defines BaseUnityPlugin for types with a BepInPlugin
            // attribute whose name is in the list. Remove both matches a name and strikes it off,
            // so a name listed twice with only one such type leaves one copy behind. ToList makes
            // the scan run exactly once.
            List<Type> others = typeof(BaseUnityPlugin).Assembly.GetTypes().Where(type => type.GetCustomAttribute<BepInPlugin>() is BepInPlugin plugin && mods.Remove(plugin.Name)).ToList();
            // Any name left over had no match; for example with = {"A", "Nope"} leaves "Nope", and
            // the constructor throws before any plug-in starts.
            if (mods.Count > 0)
            {
                throw new ArgumentException($"No stand-in plug-in is named {string.Join(", ", mods)}.");
            }
            // RandomEvents is passed last, after the other plug-ins in the order the scan found
            // them.
            Chainloader.Start(others.Append(typeof(RandomEvents.RandomEvents)));
            // The run and its team manager exist before the stage objects and before any player
            // spawns.
            new GameObject("Run").AddComponent<Run>().gameObject.AddComponent<TeamManager>();
            var stage = new GameObject("Stage");
            stage.AddComponent<Stage>();
            stage.AddComponent<ClassicStageInfo>();
            stage.AddComponent<CombatDirector>();
            stage.AddComponent<DirectorCore>();
            stage.AddComponent<SceneInfo>();
            new GameObject("ProjectileManager").AddComponent<ProjectileManager>();
            // The first player is the host's own; the others play on clients, each over its connection.
            for (int i = 0; i < players; i++)
            {
                // Survivors cycle through the list: with three survivor bodies and five players,
                // players 4 and 5 get the first and second bodies again.
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(GameContent.survivorBodies[i % GameContent.survivorBodies.Length]);
                // Players stand 2 m apart on the x axis, player index i at x = 2i.
                PlayerCharacterMasterController player = Spawn(GameContent.MasterPrefab(bodyPrefab, true), TeamIndex.Player, new Vector3(2f * i, 0f, 0f)).master.playerCharacterMasterController;
                player.networkUser.userName = $"Player {i + 1}";
                // Connection ids start at 0, so the client number Status prints (id + 1) matches
                // the player number; only player 1's connection is local.
                player.networkUser.connectionToClient = new NetworkConnection { connectionId = i, isLocal = i == 0 };
                NetworkServer.connections.Add(player.networkUser.connectionToClient);
            }
            // The stage's teleporter waits, idle, until a player starts it.
            var teleporter = new GameObject("Teleporter");
            // The holdout zone starts disabled; StartTeleporter and Status both read an enabled
            // zone as a started teleporter.
            teleporter.AddComponent<HoldoutZoneController>().enabled = false;
            teleporter.AddComponent<TeleporterInteraction>();
            // Ends with one engine step, as Spawn and Execute also do after they change the world.
            Engine.Step();
        }

        // The living bodies, numbered from 1 in the order status lists them.
        public List<CharacterBody> Bodies => CharacterBody.readOnlyInstancesList.Where(body => body).ToList();

        /// <summary>
        /// Instantiates a master, sets its team before its body is made, and returns the body that
        /// SpawnBody places at the position with the default rotation.
        /// </summary>
        private static CharacterBody Spawn(GameObject masterPrefab, TeamIndex team, Vector3 position)
        {
            var master = Object.Instantiate(masterPrefab).GetComponent<CharacterMaster>();
            master.teamIndex = team;
            return master.SpawnBody(position, Quaternion.identity);
        }

        /// <summary>
        /// Falls back to the world origin when no player-controlled body is alive, so monster
        /// spawns and the teleporter then center on (0, 0, 0).
        /// </summary>
        private Vector3 FirstPlayerPosition => Bodies.FirstOrDefault(body => body.isPlayerControlled)?.transform.position ?? Vector3.zero;

        // Monsters appear 10 to 20 m from the first player, on the floor. With an owner, they are its
        // minions instead, on its team and beside it.
        public List<CharacterBody> Spawn(string bodyName, int count = 1, CharacterBody owner = null)
        {
            // An unknown body name throws ArgumentException, which Execute turns into the printed
            // reply.
            GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName) ?? throw new ArgumentException($"No body is named {bodyName}.");
            Vector3 center = owner ? owner.transform.position : FirstPlayerPosition;
            var spawned = new List<CharacterBody>();
            for (int i = 0; i < count; i++)
            {
                // A random direction in the horizontal plane times a distance: 2 m for minions, 10
                // to 20 m otherwise. For example, an angle of 90 and a distance of 15 give (15, 0,
                // 0) from the center.
                Vector3 offset = Quaternion.AngleAxis(Random.Range(0f, 360f), Vector3.up) * Vector3.forward * (owner ? 2f : Random.Range(10f, 20f));
                if (owner)
                {
                    // Minions go through MasterSummon with the owner's object as summoner, instead
                    // of the private Spawn that puts plain monsters on the Monster team.
                    spawned.Add(new MasterSummon { masterPrefab = GameContent.MasterPrefab(bodyPrefab, false), position = center + offset, rotation = Quaternion.identity, summonerBodyObject = owner.gameObject }.Perform().GetBody());
                    continue;
                }
                spawned.Add(Spawn(GameContent.MasterPrefab(bodyPrefab, false), TeamIndex.Monster, center + offset));
            }
            // One step after the whole batch, not one per body.
            Engine.Step();
            return spawned;
        }

        // The attacker fires its primary skill, and it hits, as the game tells of it.
        public void Hit(CharacterBody attacker, CharacterBody victim, float damage)
        {
            // Three calls in a fixed order: the primary skill is reported as used, the victim
            // takes the damage at its core position, then the global on-hit event runs with the
            // same DamageInfo.
            attacker.OnSkillActivated(attacker.skillLocator.primary);
            var damageInfo = new DamageInfo { attacker = attacker.gameObject, damage = damage, position = victim.corePosition };
            victim.healthComponent.TakeDamage(damageInfo);
            GlobalEventManager.instance.OnHitEnemy(damageInfo, victim.gameObject);
        }

        // A line of the example: an example line, or else a console command. Returns what the line
        // prints; the log and chat print on their own.
        public string Execute(string line)
        {
            // Runs of spaces collapse, so "spawn  Beetle   3" reads as three words; only spaces
            // split words.
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string result = "";
            try
            {
                // An empty or all-space line runs nothing and returns an empty reply.
                result = words.Length == 0 ? "" : RunLine(words, line);
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException)
            {
                // Only argument, format and index errors become the reply. For example, "hit 1"
                // has no words[2], so the index error's message is returned; other exception types
                // still propagate.
                result = e.Message;
            }
            // The engine steps after every line, including an empty or failed one.
            Engine.Step();
            return result;
        }

        private string RunLine(string[] words, string line)
        {
            // Words after the first are positional; optional ones are read only when the line is
            // long enough to hold them.
            switch (words[0])
            {
                case "wait":
                    // The wait length is parsed with the invariant culture, so "1.5" reads the
                    // same on any locale.
                    Engine.Run(Number(words[1]));
                    return "";
                case "spawn":
                    // spawn <body> [count] [owner]: the count defaults to 1, and a fourth word, a
                    // name or a number, makes the spawned bodies that body's minions.
                    int count = words.Length > 2 ? int.Parse(words[2]) : 1;
                    return $"Spawned {Spawn(words[1], count, words.Length > 3 ? Body(words[3]) : null).Count} {words[1]}.";
                case "hit":
                    Hit(Body(words[1]), Body(words[2]), Number(words[3]));
                    return "";
                case "move":
                    Body(words[1]).transform.position = new Vector3(Number(words[2]), Number(words[3]), Number(words[4]));
                    return "";
                case "give":
                    // give <body> <item> [count], with the count defaulting to 1.
                    return Give(Body(words[1]), words[2], words.Length > 3 ? int.Parse(words[3]) : 1);
                case "use":
                    CharacterBody user = Body(words[1]);
                    return user.equipmentSlot.ExecuteIfReady() ? $"{user.name} fired its equipment." : $"{user.name} has nothing to fire.";
                case "director":
                    // Turns on spawning for the single director the constructor put on the stage;
                    // Single throws if there is not exactly one.
                    Object.FindObjectsOfType<CombatDirector>().Single().spawnsMonsters = true;
                    return "The combat director spends its credits on the monster pool.";
                case "teleporter":
                    return StartTeleporter();
                case "fire":
                    return Fire(Body(words[1]), words.Length > 2 ? int.Parse(words[2]) : 1);
                case "status":
                    return Status();
                default:
                    // The whole unsplit line goes to the game console, so the console's own
                    // parsing applies to it.
                    RoR2.Console.Submit(line);
                    return "";
            }
        }

        /// <summary>
        /// Invariant culture means the decimal separator is always '.', whatever the machine's
        /// locale.
        /// </summary>
        private static float Number(string word) => float.Parse(word, CultureInfo.InvariantCulture);

        // A body by its number in status, or by its name.
        private CharacterBody Body(string word)
        {
            // One snapshot of Bodies is used throughout, so the numbers match a Status printed
            // while the same bodies are alive.
            List<CharacterBody> bodies = Bodies;
            // A word that parses as an integer is always taken as a number, never as a name. With
            // three bodies, "3" picks bodies[2], while "0" or "4" throws.
            if (int.TryParse(word, out int number))
            {
                return number >= 1 && number <= bodies.Count ? bodies[number - 1] : throw new ArgumentException($"There is no body {number}.");
            }
            // Names must equal the catalog body name exactly; the first body in Bodies order with
            // that name wins.
            return bodies.FirstOrDefault(body => BodyCatalog.GetBodyName(body.bodyIndex) == word) ?? throw new ArgumentException($"There is no {word}.");
        }

        // A player picks up items: they become its own.
        private static string Give(CharacterBody body, string itemName, int count)
        {
            ItemIndex item = ItemCatalog.FindItemIndex(itemName);
            // Both checks throw ArgumentException before any change, so a bad item name leaves the
            // inventory untouched.
            if (item == ItemIndex.None || !body.inventory)
            {
                throw new ArgumentException(item == ItemIndex.None ? $"No item is named {itemName}." : $"{body.name} has no inventory.");
            }
            body.inventory.GiveItemPermanent(item, count);
            return $"{body.name} picked up {count} {itemName}.";
        }

        // A player starts the teleporter, which stands where the first player stands.
        private string StartTeleporter()
        {
            TeleporterInteraction teleporter = TeleporterInteraction.instance;
            // Checked before interactability, so a second start reports that the teleporter is
            // already started.
            if (teleporter.holdoutZoneController.enabled)
            {
                return "The teleporter is already started.";
            }
            // Passing null asks about interactability without naming a particular player.
            if (teleporter.GetInteractability(null) != Interactability.Available)
            {
                return "The teleporter cannot be started now.";
            }
            // The teleporter moves onto the first player before it starts, so the holdout zone is
            // centered where that player stands.
            teleporter.transform.position = FirstPlayerPosition;
            teleporter.holdoutZoneController.enabled = true;
            return "The teleporter is charging.";
        }

        // A monster attacks: its primary skill starts its attack state, one shot a fixed step.
        // Returns the projectiles that spawned.
        private string Fire(CharacterBody body, int shots)
        {
            // The attack is the state type of the first variant in the primary skill's family. A
            // body with no family throws ArgumentException; an empty variant list throws an index
            // error. Execute prints either message.
            Type attack = body.skillLocator.primary.skillFamily?.variants[0].skillDef.activationState.stateType ?? throw new ArgumentException($"{Plain(body.name)} has no attack.");
            // Projectiles that already exist are remembered so only new ones are described; one
            // that spawns and is gone again within the steps is not listed.
            var before = new HashSet<ProjectileController>(Object.FindObjectsOfType<ProjectileController>());
            for (int i = 0; i < shots; i++)
            {
                // Each shot puts a fresh attack state on the body's Weapon state machine, followed
                // by one engine step, so shots are one step apart.
                EntityStateMachine.FindByCustomName(body.gameObject, "Weapon").SetNextState(EntityStateCatalog.InstantiateState(attack));
                Engine.Step();
            }
            IEnumerable<string> spawned = Object.FindObjectsOfType<ProjectileController>().Where(projectile => !before.Contains(projectile)).Select(Describe);
            // With no new projectiles, the reply reads "<name> attacked x2; spawned: none." for
            // two shots.
            return $"{Plain(body.name)} attacked x{shots}; spawned: {Or(string.Join("; ", spawned))}.";
        }

        private static string Describe(ProjectileController projectile)
        {
            // Numbers use the invariant culture with format 0.#, so 12.34 prints as 12.3 and 12 as
            // 12; an owner that is unset or gone prints as nobody.
            string text = FormattableString.Invariant($"{Plain(projectile.name)} of {(projectile.owner ? Plain(projectile.owner.name) : "nobody")}, damage {projectile.GetComponent<ProjectileDamage>().damage:0.#}");
            // Each optional component adds its part only when present, always in this order:
            // speed, fuse, explosion lifetime, zone lifetime.
            if (projectile.TryGetComponent(out ProjectileSimple simple))
            {
                text += FormattableString.Invariant($", speed {simple.desiredForwardSpeed:0.#}");
            }
            if (projectile.TryGetComponent(out ProjectileFuse fuse))
            {
                text += FormattableString.Invariant($", fuse {fuse.fuse:0.#}");
            }
            if (projectile.TryGetComponent(out ProjectileImpactExplosion explosion))
            {
                text += FormattableString.Invariant($", explodes after {explosion.lifetime:0.#}");
            }
            if (projectile.TryGetComponent(out ProjectileDotZone zone))
            {
                text += FormattableString.Invariant($", lasts {zone.lifetime:0.#}");
            }
            return text;
        }

        /// <summary>
        /// Removes the suffix Unity appends to the names of instantiated copies.
        /// </summary>
        private static string Plain(string name) => name.Replace("(Clone)", "");

        /// <summary>
        /// Returns one line per living body, numbered as Body accepts them. Then come lines for the
        /// director, monster pool, projectiles, pickups, teleporter, run timer, client buff views
        /// and world objects, all joined with the platform newline.
        /// </summary>
        public string Status()
        {
            var lines = new List<string>();
            List<CharacterBody> bodies = Bodies;
            for (int i = 0; i < bodies.Count; i++)
            {
                CharacterBody body = bodies[i];
                Inventory inventory = body.inventory;
                // Items appear in acquisition order with their effective counts; a body without an
                // inventory shows none.
                string items = inventory ? string.Join(", ", inventory.itemAcquisitionOrder.Select(item => $"{ItemCatalog.GetItemDef(item).name} x{inventory.GetItemCountEffective(item)}")) : "";
                string buffs = ServerBuffs(body);
                string equipment = inventory ? EquipmentCatalog.GetEquipmentDef(inventory.currentEquipmentIndex)?.name : null;
                if (equipment != null)
                {
                    EquipmentState state = inventory.currentEquipmentState;
                    // If the next charge time is positive infinity, only the charges show;
                    // otherwise the time to the next charge is added to 0.1 s, as in "(1 charges,
                    // next in 3.5 s)".
                    equipment += state.chargeFinishTime.isPositiveInfinity ? $" ({state.charges} charges)" : FormattableString.Invariant($" ({state.charges} charges, next in {state.chargeFinishTime.timeUntil:0.0} s)");
                }
                // Only player-controlled bodies get the display name and gold in parentheses.
                string player = body.isPlayerControlled ? $" ({body.master.playerCharacterMasterController.GetDisplayName()}, {body.master.money} gold)" : "";
                // Built from two invariant parts, so positions and decimals read the same on any
                // locale; Parts appends the optional stats at the end.
                lines.Add(FormattableString.Invariant($"{i + 1} {BodyCatalog.GetBodyName(body.bodyIndex)}{player} {body.teamComponent.teamIndex} health {body.healthComponent.health:0}/{body.healthComponent.fullHealth:0} scale {body.currentScale:0.00} at {body.transform.position}") +
                          FormattableString.Invariant($" speed {body.moveSpeed:0.0} attack speed {body.attackSpeed:0.00}; items: {Or(items)}; buffs: {Or(buffs)}; equipment: {Or(equipment)}") + Parts(body));
            }
            foreach (CombatDirector director in Object.FindObjectsOfType<CombatDirector>())
            {
                lines.Add(FormattableString.Invariant($"combat director: {director.monsterCredit:0} credits"));
            }
            // Lists every choice in the stage's monster selection by its spawn card name, in
            // selection order.
            lines.Add("monster pool: " + string.Join(", ", Enumerable.Range(0, ClassicStageInfo.instance.monsterSelection.Count).Select(i => ClassicStageInfo.instance.monsterSelection.GetChoice(i).value.spawnCard.name)));
            List<ProjectileController> projectiles = InstanceTracker.GetInstancesList<ProjectileController>();
            if (projectiles.Count > 0)
            {
                // Projectiles are grouped by name and owner, so three of one kind from one owner
                // read as a single entry with x3.
                lines.Add("projectiles: " + string.Join(", ", projectiles.GroupBy(projectile => $"{projectile.name} of {(projectile.owner ? Plain(projectile.owner.name) : "nobody")}").Select(group => $"{group.Key} x{group.Count()}")));
            }
            List<GenericPickupController> pickups = InstanceTracker.GetInstancesList<GenericPickupController>();
            if (pickups.Count > 0)
            {
                // Each pickup shows the item its pickup index refers to, and its position.
                lines.Add("pickups: " + string.Join(", ", pickups.Select(pickup => FormattableString.Invariant($"{ItemCatalog.GetItemDef(PickupCatalog.GetPickupDef(pickup.pickup.pickupIndex).itemIndex).name} at {pickup.transform.position}"))));
            }
            if (TeleporterInteraction.instance)
            {
                // Charge prints as a whole percentage, so 0.5 reads 50%.
                lines.Add(TeleporterInteraction.instance.holdoutZoneController.enabled ? FormattableString.Invariant($"teleporter: {TeleporterInteraction.instance.holdoutZoneController.charge:0%} charged") : "teleporter: idle");
            }
            lines.Add(FormattableString.Invariant($"run timer: {Run.instance.runStopwatch:0.0} s"));
            // What each client was last sent of a body's buffs, where it differs from the server's.
            foreach (NetworkConnection connection in NetworkServer.connections.Where(connection => !connection.isLocal))
            {
                for (int i = 0; i < bodies.Count; i++)
                {
                    CharacterBody body = bodies[i];
                    // A client's record for a body is an int array: first the buff count n, then n
                    // pairs of buff index and stack count. For example {2, 5, 1, 7, 3} yields buff
                    // 5 x1 and buff 7 x3.
                    string sent = connection.received.TryGetValue(body, out int[] state) ? BuffList(Enumerable.Range(0, state[0]).Select(j => ((BuffIndex)state[1 + 2 * j], state[2 + 2 * j]))) : null;
                    // A line appears only when the client has a record and it differs from the
                    // server's list; the two formatted strings are compared.
                    if (sent != null && sent != ServerBuffs(body))
                    {
                        lines.Add($"client {connection.connectionId + 1} sees {i + 1} with buffs: {Or(sent)}");
                    }
                }
            }
            // The things in the world that players use or keep to: interactables, zones, tethers
            // and what a body owns.
            foreach (PurchaseInteraction interactable in Object.FindObjectsOfType<PurchaseInteraction>())
            {
                // Interactables read available or used, depending on their available flag.
                lines.Add(FormattableString.Invariant($"{interactable.gameObject.name} at {interactable.transform.position}: {(interactable.available ? "available" : "used")}"));
            }
            foreach (SphereZone zone in Object.FindObjectsOfType<SphereZone>())
            {
                lines.Add(FormattableString.Invariant($"{zone.gameObject.name} at {zone.transform.position}: radius {zone.radius:0.0}"));
            }
            foreach (VerticalTubeZone zone in Object.FindObjectsOfType<VerticalTubeZone>())
            {
                lines.Add(FormattableString.Invariant($"{zone.gameObject.name} at {zone.transform.position}: radius {zone.radius:0.0}"));
            }
            foreach (PressurePlateController plate in Object.FindObjectsOfType<PressurePlateController>())
            {
                lines.Add(FormattableString.Invariant($"{plate.gameObject.name} at {plate.transform.position}"));
            }
            foreach (SharedSufferingTetherManager tethers in Object.FindObjectsOfType<SharedSufferingTetherManager>().Where(tethers => tethers.afflicted.Count > 0))
            {
                // The tether owner is the body found among the manager's parents; afflicted bodies
                // that are gone are skipped.
                string from = BodyCatalog.GetBodyName(tethers.GetComponentInParent<CharacterBody>().bodyIndex);
                lines.Add($"{from} tethered to {string.Join(", ", tethers.afflicted.Where(body => body).Select(body => BodyCatalog.GetBodyName(body.bodyIndex)))}");
            }
            foreach (GenericOwnership owned in Object.FindObjectsOfType<GenericOwnership>().Where(owned => owned.ownerObject && owned.ownerObject.GetComponent<CharacterBody>()))
            {
                // Only objects whose owner carries a CharacterBody are listed.
                lines.Add(FormattableString.Invariant($"{owned.gameObject.name} at {owned.transform.position}: owned by {BodyCatalog.GetBodyName(owned.ownerObject.GetComponent<CharacterBody>().bodyIndex)}"));
            }
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Server buffs in active-list order, each with its stack count, formatted through BuffList
        /// like the client records so the two compare as strings.
        /// </summary>
        private static string ServerBuffs(CharacterBody body) => BuffList(Enumerable.Range(0, body.activeBuffsListCount).Select(j => (body.activeBuffsList[j], body.GetBuffCount(body.activeBuffsList[j]))));

        private static string BuffList(IEnumerable<(BuffIndex buff, int count)> buffs) => string.Join(", ", buffs.Select(buff => $"{BuffCatalog.GetBuffDef(buff.buff).name} x{buff.count}"));

        // Shield, armor, motion, attachments, a freeze and a burn, where a body has them.
        private static string Parts(CharacterBody body)
        {
            // Damage always appears; shield only with a positive full shield, armor only when
            // nonzero, and gravity only for a body with a motor.
            string parts = FormattableString.Invariant($"; damage {body.damage:0.0}");
            parts += body.healthComponent.fullShield > 0f ? FormattableString.Invariant($"; shield {body.healthComponent.shield:0}/{body.healthComponent.fullShield:0}") : "";
            parts += body.armor != 0f ? FormattableString.Invariant($"; armor {body.armor:0}") : "";
            if (body.characterMotor)
            {
                parts += FormattableString.Invariant($"; gravity {body.characterMotor.gravityScale:0.00}{(body.characterMotor.isFlying ? ", flying" : "")}");
            }
            string attached = string.Join(", ", body.GetComponentsInChildren<NetworkedBodyAttachment>().Select(attachment => Plain(attachment.name)));
            // The body's first EntityStateMachine decides the freeze; a MidasTouchFrozenState
            // matches as a FrozenState and then reads as frozen in gold.
            parts += body.GetComponent<EntityStateMachine>()?.state is EntityStates.FrozenState frozen ? (frozen is EntityStates.MidasTouchFrozenState ? "; frozen in gold" : "; frozen") : "";
            // Only an active StrongerBurn dot counts as burning here.
            parts += body.GetComponent<DotController>() is DotController dots && dots.HasDotActive(DotController.DotIndex.StrongerBurn) ? "; burning" : "";
            return parts + (attached.Length > 0 ? $"; attached: {attached}" : "");
        }

        /// <summary>
        /// Null and empty text both print as none.
        /// </summary>
        private static string Or(string text) => string.IsNullOrEmpty(text) ? "none" : text;
    }
}
