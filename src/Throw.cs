using RoR2;
using UnityEngine;

namespace RandomEvents
{
    // Throws bodies where events want them.
    public static class Throw
    {
        // Launches the body on an arc that lands on the destination. The flight takes the distance
        // over flightSpeed, kept between the least and the most flight time.
        public static void ToPoint(HealthComponent target, Vector3 destination, float flightSpeed, float minFlightTime, float maxFlightTime)
        {
            CharacterBody body = target.body;
            if (!body || !body.characterMotor)
            {
                return;
            }
            Vector3 start = body.footPosition;
            float time = Mathf.Clamp(Vector3.Distance(start, destination) / flightSpeed, minFlightTime, maxFlightTime);
            body.characterMotor.velocity = (destination - start) / time - Physics.gravity * (0.5f * time);
        }
    }
}
