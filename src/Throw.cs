using RoR2;
using UnityEngine;

namespace RandomEvents
{
    // Throws bodies where events want them.
    public static class Throw
    {
        // Launches the body on an arc that lands on the destination. The flight takes the distance
        // over flightSpeed, kept between the least and the most flight time. The push goes through
        // the motor's force path, which reaches the client that moves a player's body and lifts a
        // grounded body, where a write of its velocity would not.
        public static void ToPoint(HealthComponent target, Vector3 destination, float flightSpeed, float minFlightTime, float maxFlightTime)
        {
            CharacterBody body = target.body;
            if (!body || !body.characterMotor)
            {
                return;
            }
            Vector3 start = body.footPosition;
            float time = Mathf.Clamp(Vector3.Distance(start, destination) / flightSpeed, minFlightTime, maxFlightTime);
            Vector3 velocity = (destination - start) / time - Physics.gravity * (0.5f * time);
            PhysForceInfo info = PhysForceInfo.Create();
            // With mass as one, the force is the change of velocity that the arc needs.
            info.force = velocity - body.characterMotor.velocity;
            info.massIsOne = true;
            info.ignoreGroundStick = true;
            info.disableAirControlUntilCollision = true;
            body.characterMotor.ApplyForceImpulse(ref info);
        }
    }
}
