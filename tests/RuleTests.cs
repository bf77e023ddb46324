// Rules that decide a match and what a map plays with: win by two, map modifier draws, the saved spawn list
// and the lobby row's fitting.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using FishNet;
using JaldaTor.Example;
using JaldaTor.Modifiers;
using JaldaTor.Players;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace JaldaTor.Tests;

internal static class Match
{
    // Players 0, 2, 4 are team 0 and players 1, 3, 5 team 1.
    public static void TwoTeams()
    {
        for (var id = 0; id < 6; id++) ScoreManager.Instance.SetTeam(id, id % 2);
    }

    // A match of two teams with match win-by-two on and one take a round; returns the chosen goal.
    public static int StartWinByTwo()
    {
        World.Reset();
        World.Set("Win Rules", "MatchWinByTwo", true);
        TwoTeams();
        ScoreManager.Instance.takesToWinRound = 1;
        GameManager.Instance.StartGame();
        return SceneMotor.Instance.roundAmount;
    }

    // The teams win rounds in turn until both stand one short of the goal.
    public static void TieAtMatchPoint(int goal)
    {
        while (Points(1) < goal - 1)
        {
            Take(0);
            Take(1);
        }
    }

    public static void Take(int team)
    {
        GameManager.Instance.EndTake(team);
        Host.Frames(1);
    }

    public static int Points(int team) => ScoreManager.Instance.GetPoints(team);
    public static List<string> Log => PauseManager.Instance.logLines;
    public static string Scene => SceneManager.GetActiveScene().name;
}

public class WinRuleTests
{
    // The goal is raised while both teams tie at match point, each team alone at match point is named at round
    // start, and the chosen goal is back once the match is won with a two-round lead.
    [Fact]
    public void MatchGoalIsRaisedOnATieAtMatchPointAndRestoredAtTheEnd()
    {
        var goal = Match.StartWinByTwo();
        var motor = SceneMotor.Instance;

        // Alternate until team 0 is one short of the goal and team 1 two short.
        while (Match.Points(0) < goal - 1)
        {
            Match.Take(0);
            if (Match.Points(0) < goal - 1) Match.Take(1);
        }
        Assert.Equal(goal - 2, Match.Points(1));
        Assert.Equal(goal, motor.roundAmount);
        var named = Match.Log.Last();
        Assert.StartsWith("Match point for ", named);
        Assert.Contains("Player1", named);
        Assert.Contains("Player3", named);
        Assert.Contains("Player5", named);
        Assert.DoesNotContain("Player2", named);

        // Tied at goal - 1: the goal goes up by one and the tie is announced.
        Match.Take(1);
        Assert.Equal(goal + 1, motor.roundAmount);
        Assert.Equal("Tied at match point, win by 2", Match.Log.Last());

        // One ahead at the old goal: no win yet, the goal stays raised and the leader has match point.
        Match.Take(0);
        Assert.Equal(goal, Match.Points(0));
        Assert.NotEqual(SceneMotor.VictoryScene, Match.Scene);
        Assert.Equal(goal + 1, motor.roundAmount);
        Assert.StartsWith("Match point for ", Match.Log.Last());
        Assert.Contains("Player1", Match.Log.Last());

        // Two ahead: the match is over and the chosen goal is back.
        Match.Take(0);
        Assert.Equal(SceneMotor.VictoryScene, Match.Scene);
        Assert.Equal(goal, motor.roundAmount);
    }

    // Leaving the game while the goal is raised gives the chosen goal back.
    [Fact]
    public void LeavingWhileRaisedRestoresTheChosenGoal()
    {
        var goal = Match.StartWinByTwo();
        var motor = SceneMotor.Instance;
        Match.TieAtMatchPoint(goal);
        Assert.Equal(goal + 1, motor.roundAmount);

        motor.ServerLeaveGameScene();
        Assert.Equal(goal, motor.roundAmount);
    }

    // A round amount the host sets while raised becomes the goal: leaving does not put the old one back.
    [Fact]
    public void RoundAmountSetByTheHostReplacesTheChosenGoal()
    {
        var goal = Match.StartWinByTwo();
        var motor = SceneMotor.Instance;
        Match.TieAtMatchPoint(goal);
        Assert.Equal(goal + 1, motor.roundAmount);

        motor.RpcLogic___CmdChangeRoundAmount_2166136261(goal + 4);
        motor.ServerLeaveGameScene();
        Assert.Equal(goal + 4, motor.roundAmount);
    }

    // A round is not won at the take target without a two-take lead; it is won once the lead is there.
    [Fact]
    public void RoundIsHeldOpenUntilATwoTakeLead()
    {
        World.Reset();
        World.Set("Win Rules", "RoundWinByTwo", true);
        Match.TwoTeams();
        var need = ScoreManager.Instance.takesToWinRound;
        GameManager.Instance.StartGame();
        for (var i = 0; i < need - 1; i++)
        {
            Match.Take(0);
            Match.Take(1);
        }

        Match.Take(0);
        Assert.Equal(need, ScoreManager.Instance.GetRoundScore(0));
        Assert.Equal(0, Match.Points(0));
        Assert.Contains("Round point, win by 2", Match.Log);

        Match.Take(0);
        Assert.Equal(1, Match.Points(0));
        Assert.Equal(0, ScoreManager.Instance.GetRoundScore(0));
    }
}

public class ModifierRuleTests
{
    private const string Tag = "jaldator.modifier";

    private static List<MapModifier> Active() => Enum.GetValues<MapModifier>().Where(MapModifiers.Has).ToList();

    // Every text the host sends under the modifier tag.
    private static List<string> Listen()
    {
        var sent = new List<string>();
        InstanceFinder.NetworkManager.ClientManager.RegisterBroadcast<ChatBroadcast.Message>(m =>
        {
            if (m.username == Tag) sent.Add(m.message);
        });
        return sent;
    }

    private static void Enable(bool multiple = false)
    {
        World.Set("Map Modifiers", "Enabled", true);
        World.Set("Map Modifiers", "MultiplePerMap", multiple);
    }

    // The share of maps that get a modifier follows Chance, and none do while modifiers are off.
    [Fact]
    public void ChanceSetsTheShareOfMapsWithAModifier()
    {
        World.Reset();
        GameManager.Instance.StartGame();
        UnityEngine.Random.InitState(7);
        const int maps = 200;
        double Share()
        {
            var hits = 0;
            for (var i = 0; i < maps; i++)
            {
                SceneMotor.Instance.ServerRestartGameScene();
                if (Active().Count > 0) hits++;
            }
            return hits / (double)maps;
        }

        Assert.Equal(0, Share());
        World.Set("Map Modifiers", "Enabled", true);
        Assert.Equal(1, Share());
        World.Set("Map Modifiers", "Chance", ModifierChance.HalfTheMaps);
        Assert.InRange(Share(), 0.38, 0.62);
        World.Set("Map Modifiers", "Chance", ModifierChance.QuarterOfTheMaps);
        Assert.InRange(Share(), 0.15, 0.35);
    }

    // With MultiplePerMap, each new take adds the next drawn modifier, up to three, each logged and sent.
    [Fact]
    public void MultiplePerMapAddsOneModifierPerTakeUpToThree()
    {
        World.Reset();
        Enable(multiple: true);
        var sent = Listen();
        GameManager.Instance.StartGame();
        Assert.Single(Active());
        Assert.StartsWith("Map modifier: ", Match.Log.Last());

        Match.Take(0);
        Assert.Equal(2, Active().Count);
        Assert.StartsWith("Map modifier added: ", Match.Log.Last());
        Match.Take(1);
        Assert.Equal(3, Active().Count);
        Match.Take(2);
        Assert.Equal(3, Active().Count);
        Assert.Equal(2, Match.Log.Count(l => l.StartsWith("Map modifier added: ")));
        Assert.Equal(Active().Select(m => (int)m).Order(), sent.Last().Split(',').Select(int.Parse).Order());

        // Without it, a take adds nothing.
        World.Set("Map Modifiers", "MultiplePerMap", false);
        SceneMotor.Instance.ServerRestartGameScene();
        Match.Take(0);
        Assert.Single(Active());
    }

    // Only enabled modifiers are drawn, and a map's first modifier is not the last map's first one.
    [Fact]
    public void DisabledModifiersAreNeverRolled()
    {
        World.Reset();
        Enable();
        var allowed = new[] { MapModifier.Spider, MapModifier.BigHeads };
        foreach (var m in Enum.GetValues<MapModifier>().Where(m => m != MapModifier.None && !allowed.Contains(m)))
            World.Set("Map Modifiers", m.ToString(), false);
        GameManager.Instance.StartGame();
        var seen = new List<MapModifier>();
        for (var i = 0; i < 40; i++)
        {
            SceneMotor.Instance.ServerRestartGameScene();
            var active = Active();
            Assert.Single(active);
            Assert.Contains(active[0], allowed);
            if (seen.Count > 0) Assert.NotEqual(seen.Last(), active[0]);
            seen.Add(active[0]);
        }
    }

    // A client takes the host's broadcast text as the active set, skipping entries that are no modifier; "0" clears.
    [Fact]
    public void ClientParsesTheHostsBroadcast()
    {
        World.Reset();
        Enable(multiple: true);
        var sent = Listen();
        GameManager.Instance.StartGame();
        Match.Take(0);
        var host = Active();
        Assert.Equal(2, host.Count);
        var text = sent.Last();

        var network = InstanceFinder.NetworkManager;
        network.IsServer = false;
        SceneManager.LoadScene(Session.Maps[0]);
        SceneManager.LoadScene(SceneMotor.MainMenuScene);
        Assert.Empty(Active());
        network.ServerManager.Broadcast(new ChatBroadcast.Message { username = Tag, message = "x,0,999," + text });
        Assert.Equal(host, Active());
        network.ServerManager.Broadcast(new ChatBroadcast.Message { username = "someone", message = "1" });
        Assert.Equal(host, Active());
        network.ServerManager.Broadcast(new ChatBroadcast.Message { username = Tag, message = "0" });
        Assert.Empty(Active());
        network.IsServer = true;
    }

    // Back in the main menu nothing is left over; leaving the game also tells the clients.
    [Fact]
    public void ModifiersAreClearedInTheMainMenu()
    {
        World.Reset();
        Enable();
        var sent = Listen();
        GameManager.Instance.StartGame();
        Assert.NotEmpty(Active());
        SceneManager.LoadScene(SceneMotor.MainMenuScene);
        Assert.Empty(Active());

        GameManager.Instance.StartGame();
        Assert.NotEmpty(Active());
        SceneMotor.Instance.ServerLeaveGameScene();
        Assert.Empty(Active());
        Assert.Equal("0", sent.Last());
    }
}

public class SpawnListRuleTests
{
    private static string FilePath => Path.Combine(World.Folder, "JaldaTor.spawns.txt");

    // Forgets what was loaded, so the next Get reads the file again.
    private static void Reload() =>
        typeof(SpawnList).GetField("_own", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);

    // Sections per map; comments, blank lines and CRLF endings are fine; bad lines are warned with their number and skipped.
    [Fact]
    public void ParsesSectionsAndSkipsBadLines()
    {
        World.Reset();
        var lines = new[]
        {
            "# comment",
            "Map 1 2 3 4",
            "",
            "[Test Yard]",
            "placed 1.5 2 -3.25 90",
            "  Map\t4 5 6 180  ",
            "Nowhere 1 2 3 4",
            "New 1 2 3",
            "New 1 b 3 4",
            "[Test Dock]",
            "OtherSet 7 8 9 270",
        };
        File.WriteAllText(FilePath, string.Join("\r\n", lines));
        Reload();
        var from = ManualLogSource.Lines.Count;

        var yard = SpawnList.Get("Test Yard");
        Assert.Equal(2, yard.Count);
        Assert.Equal(SpawnOrigin.Placed, yard[0].Origin);
        Assert.Equal(new Vector3(1.5f, 2f, -3.25f), yard[0].Position);
        Assert.Equal(90f, yard[0].Angle);
        Assert.Equal(SpawnOrigin.Map, yard[1].Origin);
        Assert.Equal(new Vector3(4f, 5f, 6f), yard[1].Position);
        var dock = Assert.Single(SpawnList.Get("Test Dock"));
        Assert.Equal(SpawnOrigin.OtherSet, dock.Origin);
        Assert.Equal(270f, dock.Angle);
        Assert.Null(SpawnList.Get("Test Nowhere"));

        var log = ManualLogSource.Lines.Skip(from).ToList();
        var warned = new[] { 2, 7, 8, 9 };
        foreach (var n in warned)
            Assert.Contains(log, l => l.Contains("Warning") && l.Contains($"Line {n} of {FilePath} is not a spawn point"));
        Assert.Equal(warned.Length, log.Count(l => l.Contains("is not a spawn point")));
    }

    // A saved map reads back with its points, and maps already in the file are kept.
    [Fact]
    public void SavedPointsReadBack()
    {
        World.Reset();
        File.WriteAllText(FilePath, "[Test Old]\nNew 1 1 1 45\n");
        Reload();
        var saved = new List<SavedSpawn>
        {
            new SavedSpawn { Origin = SpawnOrigin.Placed, Position = new Vector3(-1.25f, 0.5f, 12f), Angle = 135f },
            new SavedSpawn { Origin = SpawnOrigin.New, Position = new Vector3(3f, 0f, -4.75f), Angle = 0f },
        };
        SpawnList.Set("Test New", saved);
        Reload();

        var back = SpawnList.Get("Test New");
        Assert.Equal(saved.Count, back.Count);
        for (var i = 0; i < saved.Count; i++)
        {
            Assert.Equal(saved[i].Origin, back[i].Origin);
            Assert.Equal(saved[i].Position, back[i].Position);
            Assert.Equal(saved[i].Angle, back[i].Angle);
        }
        var old = Assert.Single(SpawnList.Get("Test Old"));
        Assert.Equal(new Vector3(1f, 1f, 1f), old.Position);
        Assert.Equal(45f, old.Angle);
    }
}

public class LayoutRuleTests
{
    private const float Center = 8f, Width = 1100f, Normal = 250f, FullSize = 200f, Baseline = -50f;

    private static (LobbyLayout.Row row, RectTransform[] anchors) MakeRow()
    {
        var parent = new GameObject("Row", typeof(RectTransform));
        var anchors = Enumerable.Range(0, 8).Select(id =>
        {
            var rect = (RectTransform)new GameObject("Slot" + id, typeof(RectTransform)).transform;
            rect.SetParent(parent.transform, false);
            rect.anchoredPosition = new Vector2(-400f + 100f * id, 20f * id);
            return rect;
        }).ToArray();
        return (new LobbyLayout.Row(anchors[0], anchors.Skip(1).ToArray(), Center, Width, Normal, FullSize, Baseline), anchors);
    }

    // Spread evenly: spacing capped at the normal one and shrunk to fit, slots shrunk only below full size, placed
    // left to right 6 4 2 0 1 3 5 7 around the centre, heights pulled to the baseline; not even puts the homes back.
    [Fact]
    public void EvenRowFitsTheSlotsIntoItsWidth()
    {
        World.Reset();
        var (row, anchors) = MakeRow();
        var homes = anchors.Select(a => a.anchoredPosition).ToArray();

        row.Arrange(5, true);
        Assert.Equal(Math.Min(Normal, Width / 5), row.Spacing, 3);
        Assert.Equal(1f, row.Scale);
        Assert.Equal(Center, row.X(0), 3);
        var five = new[] { 4, 2, 0, 1, 3 };
        for (var i = 1; i < five.Length; i++) Assert.Equal(row.Spacing, row.X(five[i]) - row.X(five[i - 1]), 3);
        Assert.Equal(homes[5], anchors[5].anchoredPosition);

        row.Arrange(8, true);
        var spacing = Width / 8;
        Assert.Equal(spacing, row.Spacing, 3);
        Assert.Equal(spacing / FullSize, row.Scale, 4);
        var eight = new[] { 6, 4, 2, 0, 1, 3, 5, 7 };
        for (var i = 0; i < eight.Length; i++)
        {
            Assert.Equal(Center + (i - 3.5f) * spacing, row.X(eight[i]), 3);
            var id = eight[i];
            Assert.Equal(Baseline + (homes[id].y - Baseline) * row.Scale, anchors[id].anchoredPosition.y, 3);
        }
        Assert.Equal(row.X(6), row.LeftmostX(), 3);
        Assert.Equal((row.X(4) - homes[2].x) / (homes[3].x - homes[2].x), row.Along(4), 4);

        var card = new GameObject("Card", typeof(RectTransform)).transform;
        row.Place(card, 7);
        Assert.Equal(anchors[7].position, card.position);
        Assert.Equal(Vector3.one * row.Scale, card.localScale);
        row.Place(card, 8);
        Assert.Equal(anchors[7].position, card.position);

        row.Arrange(4, false);
        Assert.Equal(1f, row.Scale);
        Assert.Equal(homes, anchors.Select(a => a.anchoredPosition).ToArray());
    }
}
