// Stand-in for the game's Steam lobby component: plain replacement holding what the host sets, not the game's code.
using System.Collections.Generic;
using UnityEngine;

public class SteamLobby : MonoBehaviour
{
    public static SteamLobby Instance;
    // The game's DLC purchase check; it stays false here, nothing in the stand-ins sets it.
    public static bool ownDlc0 = false;

    // Steam ids of the players in the lobby, filled by the host.
    public List<ulong> players = new List<ulong>();
    public int maxPlayers = 4;

    private void Awake() => Instance = this;
}
