namespace RandomEvents
{
    // How a projectile moves, as MonsterProjectiles.GetMotion reads it from its parts. Swaps keep
    // to projectiles of one motion; Unsuitable ones are never picked.
    public enum ProjectileMotion
    {
        Unsuitable,
        Stationary,
        Straight,
        Homing,
        Lobbed
    }
}
