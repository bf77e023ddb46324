/*
 * The player slots beyond the game's four. HighestSlot tells how many slots the players in the
 * lobby reach; Preview, a config entry, makes the lobby and the score displays act as if all
 * eight were used.
 */
using BepInEx.Configuration;
using System.Linq;

namespace JaldaTor.Players;

internal static class MorePlayers
{
    private static ConfigEntry<bool> _preview;

    public static bool Preview => _preview != null && _preview.Value;

    public static void Init(ConfigFile config)
    {
        _preview = config.Bind("Players", "Preview", false,
            "Shows the lobby with all eight slots filled by stand-ins of you, and the score displays in their eight-player form.");
    }

    /// <summary>
    /// One more than the highest player id in use, 0 when there is nobody.
    /// </summary>
    public static int HighestSlot() =>
        ClientInstance.playerInstances.Count == 0 ? 0 : ClientInstance.playerInstances.Keys.Max() + 1;
}
