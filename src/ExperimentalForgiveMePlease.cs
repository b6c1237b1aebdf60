/*
 * Turns the doll equipment into a walking bomb. Fire checks the owner's deployable limit and
 * spawns the doll prefab just ahead of the owner, facing the flattened aim direction. It switches
 * off the prefab's own projectile behaviours and physics, registers the doll as a deployable, and
 * attaches WalkingDoll before spawning it on the network. On the server, WalkingDoll then steps
 * the doll forward each physics tick, turning away from steep walls and hugging the floor with a
 * bobbing gait. After DollFuse seconds it calls EventHotPotato.Nuke at the ground below and
 * destroys the doll.
 */
using RoR2;
using RoR2.Projectile;
using System;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace RandomEvents
{
    public class ExperimentalForgiveMePlease : ExperimentalEquipment
    {
        private const float DollSpeed = 6;
        private const float DollFuse = 10;
        private const float DollNukeRadius = 40;
        private const float DollPlayerShare = .001f;
        private static AsyncOperationHandle<GameObject> Doll;

        public override EquipmentDef EquipmentDef => RoR2Content.Equipment.DeathProjectile;
        public override string PopupDescription => "The doll walks straight ahead, then explodes like a mini nuke.";

        public override void Preload()
        {
            // Fire blocks on this handle with WaitForCompletion, so the load has to be started
            // here beforehand.
            Doll = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/DeathProjectile/DeathProjectile.prefab");
            EventHotPotato.MiniNuke.Preload();
        }

        public override bool Fire(EquipmentSlot slot)
        {
            CharacterBody owner = slot.characterBody;
            if (owner.master == null || owner.master.IsDeployableLimited(DeployableSlot.DeathProjectile))
            {
                return false;
            }

            Vector3 aim = slot.GetAimRay().direction;
            // The aim is flattened onto the ground plane. Aiming straight up gives (0,0,0), whose
            // squared length is below .001, so the owner's forward is used instead.
            Vector3 direction = new(aim.x, 0, aim.z);
            direction = direction.sqrMagnitude > .001f ? direction.normalized : owner.transform.forward;
            // The doll spawns 1.5 units ahead of the owner's feet and one unit up.
            var doll = UnityEngine.Object.Instantiate(Doll.WaitForCompletion(), owner.footPosition + (direction * 1.5f) + Vector3.up, Quaternion.LookRotation(direction));
            // These are switched off so that the prefab's flight, sticking, spin and timed
            // destruction do not compete with WalkingDoll, which alone moves the doll and ends it.
            foreach (var behaviour in new Behaviour[]
            {
                doll.GetComponent<DeathProjectile>(),
                doll.GetComponent<ProjectileStickOnImpact>(),
                doll.GetComponent<ProjectileSimple>(),
                doll.GetComponent<ApplyTorqueOnStart>(),
                doll.GetComponent<DestroyOnTimer>(),
            })
            {
                if (behaviour != null) behaviour.enabled = false;
            }
            // Kinematic, so physics does not push the body while WalkingDoll sets the transform
            // directly.
            if (doll.TryGetComponent<Rigidbody>(out var rigidbody)) rigidbody.isKinematic = true;
            if (doll.TryGetComponent<ProjectileController>(out var controller)) controller.owner = owner.gameObject;
            if (doll.TryGetComponent<TeamFilter>(out var teamFilter)) teamFilter.teamIndex = owner.teamComponent.teamIndex;
            if (doll.TryGetComponent<TeamComponent>(out var teamComponent)) teamComponent.teamIndex = owner.teamComponent.teamIndex;
            // Counted in the owner's slot while it lives, so the check above limits the dolls.
            owner.master.AddDeployable(doll.EnsureComponent<Deployable>(), DeployableSlot.DeathProjectile);
            var walker = doll.AddComponent<WalkingDoll>();
            walker.owner = owner;
            walker.direction = direction;
            // Spawned only after every component is configured.
            NetworkServer.Spawn(doll);
            return true;
        }

        public class WalkingDoll : MonoBehaviour
        {
            public CharacterBody owner;
            public Vector3 direction;
            private const float StepRate = 12;
            private float age;

            private void FixedUpdate()
            {
                // Movement and the fuse run only on the server.
                if (!NetworkServer.active) return;
                age += Time.fixedDeltaTime;
                var position = transform.position;
                var step = direction * DollSpeed * Time.fixedDeltaTime;
                // The ray reaches half a unit past this tick's step. Only surfaces with normal.y
                // below .5 (steeper than about 60 degrees) count as walls; floor-like hits let the
                // step go ahead.
                if (Physics.Raycast(position, direction, out var hit, step.magnitude + .5f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) && hit.normal.y < .5f)
                {
                    var bounce = Vector3.Reflect(direction, hit.normal);
                    bounce.y = 0;
                    // Hitting a wall head-on reflects straight back with y already 0. If the
                    // flattened reflection is nearly zero, the doll simply reverses.
                    direction = bounce.sqrMagnitude > .01f ? bounce.normalized : -direction;
                }
                else position += step;

                // lift swings between -1 and 1 at 12 radians per second of age.
                var lift = Mathf.Sin(age * StepRate);
                // The floor ray starts 2 units up and reaches 4 below the doll. Without a hit, the
                // doll sinks 10 units per second.
                if (Physics.Raycast(position + (Vector3.up * 2), Vector3.down, out var floor, 6, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    // The height is floor + .5 when |lift| is 1 and floor + .75 when lift passes
                    // 0, which gives the bobbing step.
                    position.y = floor.point.y + .5f + ((1 - Mathf.Abs(lift)) * .25f);
                }
                else position.y -= 10 * Time.fixedDeltaTime;

                var roll = Mathf.Sin(age * StepRate * 2) * 10;
                // This points the doll's forward axis up and its up axis against the walking
                // direction.
                var forward = Quaternion.LookRotation(Vector3.up, -direction);
                var side = Vector3.Cross(Vector3.up, direction);
                // The doll sways up to 15 degrees about the walking direction and rolls up to 10
                // degrees about the side axis, at twice the sway rate.
                transform.SetPositionAndRotation(position, Quaternion.AngleAxis(lift * 15, direction) * Quaternion.AngleAxis(roll, side) * forward);
                if (age >= DollFuse)
                {
                    // The blast is centred on ground within 50 units below, otherwise on the doll
                    // itself.
                    var center = Physics.Raycast(position, Vector3.down, out var ground, 50, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? ground.point : position;
                    // A destroyed owner leaves the attacker null.
                    EventHotPotato.Nuke(center, DollNukeRadius, DollPlayerShare, owner != null ? owner.gameObject : null, DamageSource.Equipment);
                    Destroy(gameObject);
                }
            }
        }
    }
}
