// Stand-in for the game's own match flow (GameManager, ScoreManager, SceneMotor, PauseManager, chat, tab screen,
// points HUD, victory screens): plain working replacement written from the plug-in's needs, not the game's code.
// A match: GameManager.StartGame loads the first map and starts a round; a round is a run of takes on one map;
// the last team standing wins a take (or the host calls EndTake); a team that wins enough takes wins the round
// and gets a point; the first team whose points reach SceneMotor.roundAmount wins the match (victory scene).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using static System.Runtime.CompilerServices.MethodImplOptions;
using FishNet;
using FishNet.Broadcast;
using FishNet.Managing;
using FishNet.Object;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

public class GameManager : NetworkBehaviour
{
    public static GameManager Instance;
    private uint currentTakeGeneration; // one generation per round
    public bool matchTracking, friendlyFire, autoEndTakes = true;
    public float startTime;
    private bool takeRunning;
    private int teamsAtStart;

    private void Awake()
    {
        Instance = this;
        if (transform.parent == null) DontDestroyOnLoad(gameObject);
    }

    public uint sync___get_value_currentTakeGeneration() => currentTakeGeneration;

    public IEnumerable<int> GetConnectedTeams() =>
        ClientInstance.playerInstances.Keys.Select(ScoreManager.Instance.GetTeamId).Distinct().OrderBy(t => t).ToList();

    [MethodImpl(NoInlining)]
    public void StartGame()
    {
        ScoreManager.Instance.ResetMatch();
        SceneMotor.Instance.ServerStartGameScene();
        StartRound();
    }

    private void StartRound()
    {
        currentTakeGeneration++;
        ScoreManager.Instance.ResetRound();
        StartTake();
    }

    // Spawns players at the active spawn points, fills the weapon spawners and opens the take.
    private void StartTake()
    {
        var pause = PauseManager.Instance;
        PauseManager.BetweenRounds = true;
        pause.startRound = true;
        pause.InvokeBeforeSpawn();
        if (PlayerManager.Instance != null)
        {
            PlayerManager.Instance.SetActiveSpawnPoints();
            PlayerManager.Instance.SpawnPlayers();
        }
        StartCompetitiveMatchTracking();
        SetStartTime();
        teamsAtStart = AliveTeams().Count;
        PauseManager.BetweenRounds = false;
        pause.startRound = false;
        takeRunning = true;
        pause.InvokeRoundStarted();
    }

    [MethodImpl(NoInlining)]
    public void StartCompetitiveMatchTracking()
    {
        matchTracking = true;
        foreach (var spawner in FindObjectsOfType<ItemSpawner>()) spawner.Spawn();
    }

    [MethodImpl(NoInlining)]
    public void SetStartTime() => startTime = Time.time;

    [MethodImpl(NoInlining)]
    public void ProgressToNextTake()
    {
        ScoreManager.Instance.TakeIndex++;
        StartTake();
    }

    // Ends the running take won by a team (-1: nobody). Then the next take, the next round (new map) or the victory scene.
    public void EndTake(int team)
    {
        if (!takeRunning) return;
        takeRunning = false;
        PauseManager.BetweenRounds = true;
        var score = ScoreManager.Instance;
        if (team >= 0) score.AddRoundScore(team);
        if (team < 0 || !score.CheckForRoundWin())
        {
            ProgressToNextTake();
            return;
        }
        score.AddPoints(team, 1);
        if (score.GetPoints(team) >= SceneMotor.Instance.roundAmount)
        {
            matchTracking = false;
            SceneMotor.Instance.ServerEndGameScene();
            return;
        }
        SceneMotor.Instance.ChangeNetworkScene();
        StartRound();
    }

    private List<int> AliveTeams() => ClientInstance.playerInstances.Values
        .Where(c => c != null && c.PlayerSpawner != null && c.PlayerSpawner.player != null
                    && c.PlayerSpawner.player.TryGetComponent(out PlayerHealth h) && h.sync___get_value_health() > 0f)
        .Select(c => ScoreManager.Instance.GetTeamId(c.PlayerId)).Distinct().ToList();

    // The server ends a take once at most one of the teams that started it has someone alive.
    private void Update()
    {
        var pause = PauseManager.Instance;
        if (takeRunning && pause != null && (pause.inMainMenu || pause.inVictoryMenu)) takeRunning = false;
        if (!takeRunning || !autoEndTakes || !InstanceFinder.IsServer || teamsAtStart < 2) return;
        var alive = AliveTeams();
        if (alive.Count <= 1) EndTake(alive.Count == 1 ? alive[0] : -1);
    }
}

public class ScoreManager : NetworkBehaviour
{
    public static ScoreManager Instance;
    public int takesToWinRound = 3; // a round is won by the first team to win this many takes
    public int TakeIndex;           // takes played before the current one in this round
    private readonly Dictionary<int, int> playerTeams = new Dictionary<int, int>();
    private readonly Dictionary<int, int> points = new Dictionary<int, int>();      // rounds won this match
    private readonly Dictionary<int, int> roundScores = new Dictionary<int, int>(); // takes won this round

    private void Awake()
    {
        Instance = this;
        if (transform.parent == null) DontDestroyOnLoad(gameObject);
    }

    // Without a chosen team every player is a team of their own (team id = player id).
    public int GetTeamId(int playerId) => playerTeams.TryGetValue(playerId, out var team) ? team : playerId;
    public void SetTeam(int playerId, int team) => playerTeams[playerId] = team;

    public Dictionary<int, List<int>> TeamIdToPlayerIds => ClientInstance.playerInstances.Keys
        .GroupBy(GetTeamId).ToDictionary(g => g.Key, g => g.OrderBy(id => id).ToList());

    public List<int> GetPlayerIdsForTeam(int team) =>
        TeamIdToPlayerIds.TryGetValue(team, out var ids) ? ids : new List<int>();

    [MethodImpl(NoInlining)]
    public void AddPoints(int team, int amount) => points[team] = GetPoints(team) + amount;

    public int GetPoints(int team) => points.TryGetValue(team, out var p) ? p : 0;
    public int GetRoundScore(int team) => roundScores.TryGetValue(team, out var s) ? s : 0;
    public void AddRoundScore(int team) => roundScores[team] = GetRoundScore(team) + 1;

    [MethodImpl(NoInlining)]
    public bool CheckForRoundWin() => roundScores.Values.Any(s => s >= takesToWinRound);

    public void ResetRound()
    {
        roundScores.Clear();
        TakeIndex = 0;
    }

    public void ResetMatch()
    {
        points.Clear();
        ResetRound();
    }
}

// Scene changes of the match, all through SceneManager.LoadScene; maps are played in list order.
public class SceneMotor : NetworkBehaviour
{
    public static SceneMotor Instance;
    public static string MainMenuScene = "MainMenu", VictoryScene = "VictoryScene";
    public int roundAmount = 5; // points (round wins) needed to win the match
    public bool testMap;
    public List<string> maps = new List<string>();
    private int mapIndex;

    private void Awake()
    {
        Instance = this;
        if (transform.parent == null) DontDestroyOnLoad(gameObject);
    }

    public void sync___set_value_roundAmount(int value, bool asServer) => roundAmount = value;

    [MethodImpl(NoInlining)]
    public void RpcLogic___CmdChangeRoundAmount_2166136261(int amount) => sync___set_value_roundAmount(amount, true);

    [MethodImpl(NoInlining)]
    public void ServerStartGameScene()
    {
        mapIndex = 0;
        SceneManager.LoadScene(NextMap());
    }

    [MethodImpl(NoInlining)]
    public void ChangeNetworkScene() => SceneManager.LoadScene(NextMap());

    [MethodImpl(NoInlining)]
    public void ServerRestartGameScene() => SceneManager.LoadScene(SceneManager.GetActiveScene().name);

    [MethodImpl(NoInlining)]
    public void ServerEndGameScene() => SceneManager.LoadScene(VictoryScene);

    [MethodImpl(NoInlining)]
    public void ServerLeaveGameScene() => SceneManager.LoadScene(MainMenuScene);

    private string NextMap()
    {
        if (maps.Count == 0) throw new InvalidOperationException("SceneMotor.maps holds no map to load.");
        return maps[mapIndex++ % maps.Count];
    }
}

// Menu state, the round events and the game log (printed to the console).
public class PauseManager : MonoBehaviour
{
    public static PauseManager Instance;
    public static bool BetweenRounds = true;
    public bool inMainMenu, inVictoryMenu, startRound;
    public string selfNameLogColor = "B4F6B7";
    public event Action OnBeforeSpawn, OnRoundStarted;
    public readonly List<string> logLines = new List<string>();
    private TextMeshProUGUI mapText; // the banner with the map's name

    private void Awake()
    {
        Instance = this;
        BetweenRounds = true;
        if (transform.parent == null) DontDestroyOnLoad(gameObject);
        var banner = new GameObject("MapText", typeof(RectTransform));
        banner.transform.SetParent(transform, false);
        mapText = banner.AddComponent<TextMeshProUGUI>();
        SceneManager.sceneLoaded += SceneLoaded;
        SceneLoaded(SceneManager.GetActiveScene(), LoadSceneMode.Single);
    }

    private void OnDestroy() => SceneManager.sceneLoaded -= SceneLoaded;

    private void SceneLoaded(Scene scene, LoadSceneMode mode)
    {
        inMainMenu = scene.name == SceneMotor.MainMenuScene;
        inVictoryMenu = scene.name == SceneMotor.VictoryScene;
        BetweenRounds = true;
        mapText.text = scene.name;
    }

    [MethodImpl(NoInlining)]
    public void InvokeBeforeSpawn()
    {
        mapText.text = SceneManager.GetActiveScene().name;
        OnBeforeSpawn?.Invoke();
    }

    [MethodImpl(NoInlining)]
    public void InvokeRoundStarted() => OnRoundStarted?.Invoke();

    public void WriteLog(string text)
    {
        logLines.Add(text);
        Console.WriteLine("[Game log] " + text);
    }
}

// The chat: listens for chat broadcasts and shows (prints) each with its username.
public class ChatBroadcast : MonoBehaviour
{
    public struct Message : IBroadcast
    {
        public string username;
        public string message;
    }

    private NetworkManager listeningOn;

    private void Update()
    {
        var network = InstanceFinder.NetworkManager;
        if (network == null || network == listeningOn) return;
        network.ClientManager.RegisterBroadcast<Message>(Show);
        listeningOn = network;
    }

    private static void Show(Message message) => Console.WriteLine("[Chat] " + message.username + ": " + message.message);
}

// The in-game tab screen: the map's name and the points of players 1 to 4.
public class TabScreen : MonoBehaviour
{
    private TextMeshProUGUI mapText, scoreOne, scoreTwo, scoreThree, scoreFour;

    private void Awake()
    {
        mapText = Label("MapText");
        scoreOne = Label("ScoreOne");
        scoreTwo = Label("ScoreTwo");
        scoreThree = Label("ScoreThree");
        scoreFour = Label("ScoreFour");
        Label("Caption").text = "scores";
    }

    private TextMeshProUGUI Label(string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(transform, false);
        return go.AddComponent<TextMeshProUGUI>();
    }

    [MethodImpl(NoInlining)]
    private void Update()
    {
        mapText.text = SceneManager.GetActiveScene().name;
        var score = ScoreManager.Instance;
        var labels = new[] { scoreOne, scoreTwo, scoreThree, scoreFour };
        for (var id = 0; id < labels.Length; id++)
            labels[id].text = (score != null && ClientInstance.playerInstances.ContainsKey(id) ? score.GetPoints(score.GetTeamId(id)) : 0).ToString();
    }
}

// The points HUD: one number per team, and markers for teams 3 and 4 in their team colour.
public class MatchPoitnsHUD : MonoBehaviour
{
    private Material[] activeMaterials;
    private MeshRenderer[] secondaryPointObjects;
    private TMP_Text[] pointsTexts;

    private void Awake()
    {
        var colors = new[] { new Color(1f, 0.2f, 0.2f), new Color(0.2f, 0.4f, 1f), new Color(0.2f, 0.9f, 0.3f), new Color(1f, 0.9f, 0.2f) };
        activeMaterials = colors.Select((c, i) => new Material(Shader.Find("Standard")) { name = "Team" + i, color = c }).ToArray();
        var idle = new Material(Shader.Find("Standard")) { name = "Idle" };
        pointsTexts = new TMP_Text[4];
        secondaryPointObjects = new MeshRenderer[2];
        for (var i = 0; i < 4; i++)
        {
            var text = new GameObject("Points" + (i + 1), typeof(RectTransform));
            text.transform.SetParent(transform, false);
            text.transform.localPosition = new Vector3(i * 60f, 0f, 0f);
            pointsTexts[i] = text.AddComponent<TextMeshProUGUI>();
        }
        for (var i = 0; i < 2; i++)
        {
            var marker = new GameObject("Marker" + (i + 3));
            marker.transform.SetParent(transform, false);
            marker.transform.localPosition = new Vector3(120f + i * 60f, -40f, 0f);
            secondaryPointObjects[i] = marker.AddComponent<MeshRenderer>();
            secondaryPointObjects[i].materials = new[] { idle, idle };
        }
    }

    private void Update()
    {
        var score = ScoreManager.Instance;
        if (score == null || GameManager.Instance == null || SceneMotor.Instance == null) return;
        UpdateVisuals(SceneMotor.Instance.roundAmount, GameManager.Instance.GetConnectedTeams().ToDictionary(t => t, score.GetPoints));
    }

    [MethodImpl(NoInlining)]
    private void UpdateVisuals(int goal, Dictionary<int, int> teamPoints)
    {
        for (var i = 0; i < pointsTexts.Length; i++)
            pointsTexts[i].text = teamPoints.TryGetValue(i, out var p) ? p + "/" + goal : "";
        for (var i = 0; i < secondaryPointObjects.Length; i++)
        {
            var playing = teamPoints.ContainsKey(i + 2);
            secondaryPointObjects[i].gameObject.SetActive(playing);
            if (!playing || i + 2 >= activeMaterials.Length) continue;
            var materials = secondaryPointObjects[i].materials;
            materials[materials.Length - 1] = activeMaterials[i + 2];
            secondaryPointObjects[i].materials = materials;
        }
    }
}

// The leaderboard of the victory scene: one cell per player, most points first.
public class VictoryMenuUI : MonoBehaviour
{
    private GameObject cellParent;

    private void Awake()
    {
        cellParent = new GameObject("Cells", typeof(RectTransform));
        cellParent.transform.SetParent(transform, false);
    }

    [MethodImpl(NoInlining)]
    private void Start()
    {
        var score = ScoreManager.Instance;
        foreach (var client in ClientInstance.playerInstances.Values.OrderByDescending(c => score.GetPoints(score.GetTeamId(c.PlayerId))))
        {
            var cell = new GameObject("Cell" + client.PlayerId, typeof(RectTransform));
            cell.transform.SetParent(cellParent.transform, false);
            cell.AddComponent<TextMeshProUGUI>().text = client.PlayerNameTag + "  " + score.GetPoints(score.GetTeamId(client.PlayerId));
        }
    }
}

// The rematch panel of the victory scene, listing the players' names.
public class VictoryMenu : MonoBehaviour
{
    private TMP_Text playersText;

    private void Awake()
    {
        var go = new GameObject("PlayersText", typeof(RectTransform));
        go.transform.SetParent(transform, false);
        playersText = go.AddComponent<TextMeshProUGUI>();
        playersText.fontSize = 36f;
    }

    [MethodImpl(NoInlining)]
    private void Start() =>
        playersText.text = string.Join("\n", ClientInstance.playerInstances.Values.OrderBy(c => c.PlayerId).Select(c => c.PlayerNameTag));
}
