/*
 * Declares spawn origin choices, numbered from zero in order.
 */
namespace JaldaTor.Players;

public enum SpawnOrigin
{
    Map,
    OtherSet,
    New,
    Placed
}
