using System;

namespace RandomEvents
{
    // What an event does, so that events which would spoil each other never run together: an
    // event's Tags must not meet the ExcludedTags of another active or upcoming event.
    [Flags]
    public enum EventTags
    {
        None = 0,
        OnlyAffectsMonsters = 1 << 0,
        ChangesMonsterSpawns = 1 << 1,
        SpawnsExtraMonsters = 1 << 2,
        PicksOwnMonsterKinds = 1 << 3,
        ChangesMonsterSize = 1 << 4,
        ChangesMonsterHealth = 1 << 5,
        ChangesMonsterDamageTaken = 1 << 6,
        ChangesMonsterAttackSpeed = 1 << 7,
        ChangesMonsterTargets = 1 << 8,
        MakesMonstersElite = 1 << 9,
        MonstersExplode = 1 << 10,
        SwapsMonsterProjectiles = 1 << 11,
        ReliesOnGivenItems = 1 << 12,
        SwapsOrSharesItems = 1 << 13,
        PicksEquipment = 1 << 14,
        SwapsEquipmentOnUse = 1 << 15,
        MarksPlayers = 1 << 16,
        HidesPlayers = 1 << 17,
        RevivesPlayers = 1 << 18,
        PlayerVersusPlayer = 1 << 19,
        ChangesPlayerDamage = 1 << 20,
        ChangesPlayerBody = 1 << 21,
        AffectsPlayerMovement = 1 << 22,
        DrainsPlayerHealth = 1 << 23
    }
}
