/*
 * Declares the map modifier options and the chance setting as plain enums; values number from zero
 * in declaration order.
 */
namespace JaldaTor.Modifiers;

public enum MapModifier
{
    /// <summary>
    /// As the first member, None is the default value 0.
    /// </summary>
    None,
    LightOnYourFeet,
    HeavySoles,
    GottaGoFast,
    Spider,
    SpreadIt,
    UnlimitedPower,
    BestThingsComeInThree,
    Headhunter,
    BodyDemon,
    OneShotOneKill,
    Juggernaut,
    CamePrepared,
    ICanSeeYou,
    HappyEnding,
    Lifesteal,
    BigHeads,
    Tanisha,
    GottaGoHigh,
    IceTime,
    SlowMo,
    Kickback,
    LooseGrip,
    Swap
}

public enum ModifierChance
{
    EveryMap,
    HalfTheMaps,
    QuarterOfTheMaps
}
