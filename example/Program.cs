// The start: does the host's part that BepInEx's loader and the game do, through the stand-ins in stubs/.
// It gives the plug-in its config folder, creates it as the loader does, then plays one short scripted session:
// main menu, a lobby of six players, the settings key, a match of a few rounds on two maps, the victory screen
// and back to the main menu. The plug-in's log and the chat go to the console.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using FishNet.Managing;
using JaldaTor;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace JaldaTor.Example;

public static class Session
{
    public static readonly string[] Maps = { "Warehouse", "Rooftops" };
    public static readonly string[] WeaponNames = { "Glock", "Revolver", "Shotgun", "SawedOff", "AK-K", "SMG", "Taser", "Katana", "HandGrenade", "RocketLauncher" };

    public static int Main(string[] args)
    {
        var folder = Path.GetFullPath(args.Length > 0 ? args[0] : "config");
        Directory.CreateDirectory(folder);
        Paths.ConfigPath = folder;
        LoadPlugin();
        StartHost(6);
        Say("main menu");
        SceneManager.LoadScene(SceneMotor.MainMenuScene);
        Host.Frames(5);
        Say("pressing F4 in the main menu (no lobby widgets: the settings window)");
        Host.Press(KeyCode.F4);
        Host.Frames(3);
        Console.WriteLine($"[Example] settings window shows {Host.GuiControls.Count} controls");
        foreach (var setting in new[] { "MatchWinByTwo", "RoundWinByTwo", "Enabled", "MultiplePerMap" }) Tick(setting);
        Host.Press(KeyCode.F4);
        Host.Frames(3);

        Say("lobby with 6 players");
        OpenLobby();
        Host.Frames(90);
        Say("pressing F4 in the lobby (the menu built from the lobby's widgets)");
        Host.Press(KeyCode.F4);
        Host.Frames(3);
        var menu = GameObject.Find("JaldaTorMenu");
        Console.WriteLine("[Example] lobby menu " + (menu == null ? "not open" : "open with "
            + menu.GetComponentsInChildren<UnityEngine.UI.Toggle>(true).Length + " toggles and "
            + menu.GetComponentsInChildren<TMPro.TMP_Dropdown>(true).Length + " dropdowns"));
        Host.Press(KeyCode.F4);
        Host.Frames(3);

        Say("match on " + string.Join(", ", Maps));
        GameManager.Instance.StartGame();
        var takes = 0;
        while (SceneManager.GetActiveScene().name != SceneMotor.VictoryScene && takes < 200)
        {
            Host.Frames(5);
            // Rounds go to teams 0 and 1 in turn up to 4 all (win by two then raises the target), then team 0 pulls away.
            var score = ScoreManager.Instance;
            var total = score.GetPoints(0) + score.GetPoints(1);
            var winner = total < 8 ? total % 2 : 0;
            Console.WriteLine($"[Example] take {++takes} on {SceneManager.GetActiveScene().name}: team {winner} wins");
            GameManager.Instance.EndTake(winner);
            Console.WriteLine($"[Example] points: " + string.Join(", ", GameManager.Instance.GetConnectedTeams().Select(t => $"team {t} = {score.GetPoints(t)}")) + $" of {SceneMotor.Instance.roundAmount}");
        }

        Say("victory screen");
        Host.Frames(10);
        Say("back to the main menu");
        SceneMotor.Instance.ServerLeaveGameScene();
        Host.Frames(5);
        Console.WriteLine("[Example] files in " + folder + ": " + string.Join(", ", Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n)));
        return 0;
    }

    // Ticks the settings window's toggle of a bool entry, as the player's click would.
    public static void Tick(string key)
    {
        var index = Host.GuiControls.ToList().FindIndex(c => c.Kind == "Toggle" && c.Text == " " + key);
        if (index < 0) throw new InvalidOperationException("The settings window shows no toggle for " + key);
        Host.Act(index, true);
        Host.Frames(2);
        Console.WriteLine($"[Example] ticked {key} in the settings window: now {Host.GuiControls[index].Value}");
    }

    private static void Say(string step) => Console.WriteLine("[Example] --- " + step + " ---");

    // As BepInEx's chainloader does: a GameObject that lasts across scenes, with the plug-in added (Awake runs).
    public static Plugin LoadPlugin()
    {
        var manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        return manager.AddComponent<Plugin>();
    }

    // The game's lasting managers on a lobby host (server and client), the weapon and grenade prefabs and the
    // connected players; player 0 is the local one. Each sceneLoaded for a map builds that map.
    public static void StartHost(int players)
    {
        var network = Keep<NetworkManager>();
        network.IsServer = network.IsClient = true;
        Keep<SteamLobby>().maxPlayers = players;
        Keep<GameManager>().autoEndTakes = false;
        Keep<ScoreManager>();
        Keep<SceneMotor>().maps.AddRange(Maps);
        Keep<PauseManager>();
        Keep<PlayerManager>();
        Keep<SpawnerManager>();
        Keep<SoundManager>();
        Keep<ChatBroadcast>();
        foreach (var name in WeaponNames)
        {
            var prefab = Host.Asset(name);
            prefab.AddComponent<BoxCollider>();
            prefab.AddComponent<ItemBehaviour>().weaponName = name;
            prefab.AddComponent<Weapon>();
            SpawnerManager.WeaponPrefabs.Add(prefab);
        }
        var grenade = Host.Asset("Grenade").AddComponent<PhysicsGrenade>();
        grenade.explosionVfx = Host.Asset("Explosion");
        grenade.explosionClip = new AudioClip { name = "Explosion" };
        for (var id = 0; id < players; id++)
        {
            var go = new GameObject("ClientInstance" + id);
            var nob = go.AddComponent<FishNet.Object.NetworkObject>();
            nob.IsOwner = id == 0;
            var client = go.AddComponent<ClientInstance>();
            client.PlayerId = id;
            client.PlayerNameTag = "Player" + (id + 1);
            client.PlayerSteamID = 76561190000000000UL + (ulong)id;
            SteamLobby.Instance.players.Add(client.PlayerSteamID);
        }
        if (_scenesHooked) return;
        _scenesHooked = true;
        SceneManager.sceneLoaded += (scene, _) =>
        {
            if (Maps.Contains(scene.name)) BuildMap();
            else if (scene.name == SceneMotor.VictoryScene) BuildVictory();
        };
    }

    private static bool _scenesHooked;

    // A manager of the game on its own object, kept across scene loads as the game keeps it.
    private static T Keep<T>() where T : Component
    {
        var go = new GameObject(typeof(T).Name);
        UnityEngine.Object.DontDestroyOnLoad(go);
        return go.AddComponent<T>();
    }

    // The lobby scene: the game's lobby controller builds its own menu, rows and previews.
    public static LobbyController OpenLobby()
    {
        SceneManager.LoadScene("Lobby");
        var lobby = new GameObject("LobbyController").AddComponent<LobbyController>();
        // The game keeps its lobby menu across maps: its tab row is the in-game tab screen.
        UnityEngine.Object.DontDestroyOnLoad(lobby.gameObject);
        lobby.transform.Find("Canvas/" + LobbyController.TabScreenName).gameObject.AddComponent<TabScreen>();
        return lobby;
    }

    // A map: a floor, walls, four duel and four team spawn points, weapon spawners and the points HUD.
    public static void BuildMap()
    {
        var floor = new GameObject("Floor", typeof(BoxCollider));
        floor.transform.localScale = new Vector3(60f, 1f, 60f);
        floor.transform.position = new Vector3(0f, -0.5f, 0f);
        for (var i = 0; i < 4; i++)
        {
            var wall = new GameObject("Wall" + i, typeof(BoxCollider));
            var side = Quaternion.Euler(0f, 90f * i, 0f) * Vector3.forward;
            wall.transform.position = side * 30f + Vector3.up * 3f;
            wall.transform.localScale = Math.Abs(side.x) > 0.5f ? new Vector3(1f, 6f, 60f) : new Vector3(60f, 6f, 1f);
        }
        for (var i = 0; i < 4; i++)
        {
            var point = new GameObject("SpawnPoint" + i).AddComponent<SpawnPoint>();
            point.duelSet = i < 2;
            point.teamSet = true;
            point.transform.position = new Vector3(-12f + 8f * i, 0.1f, i % 2 == 0 ? -10f : 10f);
            point.transform.rotation = Quaternion.Euler(0f, i % 2 == 0 ? 0f : 180f, 0f);
        }
        for (var i = 0; i < 3; i++)
            new GameObject("ItemSpawner" + i).AddComponent<ItemSpawner>().transform.position = new Vector3(-6f + 6f * i, 0.5f, 0f);
        new GameObject("MatchPoitnsHUD", typeof(RectTransform)).AddComponent<MatchPoitnsHUD>();
    }

    // The victory scene: the leaderboard and the rematch panel.
    public static void BuildVictory()
    {
        new GameObject("VictoryMenuUI", typeof(RectTransform)).AddComponent<VictoryMenuUI>();
        new GameObject("VictoryMenu", typeof(RectTransform)).AddComponent<VictoryMenu>();
    }
}
