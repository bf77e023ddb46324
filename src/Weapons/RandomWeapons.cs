/*
 * Declares random weapon mode, theme and pick order options, each numbered from zero in
 * declaration order.
 */
namespace JaldaTor.Weapons;

public enum RandomMode
{
    Vanilla,
    SameWeaponPerRound,
    MixedWeapons,
    Combos
}

public enum WeaponTheme
{
    AllWeapons,
    ExplosivesOnly,
    FastGuns,
    OneShotKills,
    MeleeOnly,
    ShotgunsOnly,
    AutomaticsOnly,
    DualWield
}

public enum PickOrder
{
    FullRandom,
    WeightedRandom,
    CycleRandom
}
