// One short test per job, through Plugin.Awake and the game driven by the stand-ins as the example drives it.
using System.IO;
using System.Linq;
using JaldaTor.Example;
using JaldaTor.Modifiers;
using JaldaTor.Players;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace JaldaTor.Tests;

/// <summary>
/// Each test starts from World.Reset(), drives the game through Session, GameManager and key
/// presses, then advances frames with Host.Frames before checking the config, the GUI controls or
/// the objects in the scene.
/// </summary>
public class JobTests
{
    /// <summary>
    /// Inactive objects count too, through the true argument. Matching is by prefix, so
    /// Named("JaldaTorSlot5") would also return an object named "JaldaTorSlot50". Callers that use
    /// Single() therefore need exactly one name with that prefix.
    /// </summary>
    private static GameObject[] Named(string prefix) =>
        UnityEngine.Object.FindObjectsOfType<Transform>(true).Select(t => t.gameObject).Where(g => g.name.StartsWith(prefix)).ToArray();

    [Fact]
    public void SettingsKeyOpensTheWindowWhoseEditorsChangeTheConfig()
    {
        World.Reset();
        // F4 toggles the window. The second press below closes it again, and Host.GuiControls is
        // then empty.
        Host.Press(KeyCode.F4);
        Host.Frames(2);
        Assert.True(Cursor.visible);
        Assert.Contains(Host.GuiControls, c => c.Kind == "Label" && c.Text == "Win Rules");
        // Ticking the MatchWinByTwo box writes straight through to the bool entry in the "Win
        // Rules" section.
        Session.Tick("MatchWinByTwo");
        Assert.True(World.Entry<bool>("Win Rules", "MatchWinByTwo").Value);
        // FindIndex gives -1 when no selection grid offers "Vanilla", so the next assert fails if
        // the mode editor is missing.
        var mode = Host.GuiControls.ToList().FindIndex(c => c.Kind == "SelectionGrid" && c.Options.Contains("Vanilla"));
        Assert.True(mode >= 0);
        // The weapon foldout counts the weapons allowed; names of weapons the game lacks don't count.
        SpawnerManager.PopulateAllWeapons();
        // Worked case: of the three names, only Katana is a weapon the game has, so one of the ten
        // is excluded and the heading reads "9 of 10 allowed".
        World.Set("Weapons", "SameWeaponExcluded", "Katana, Bogus, OldDlcGun");
        Host.Frames(2);
        Assert.Contains(Host.GuiControls, c => c.Text == " Choose which weapons are allowed (9 of 10 allowed)");
        Host.Press(KeyCode.F4);
        Host.Frames(2);
        Assert.Empty(Host.GuiControls);
    }

    [Fact]
    public void LobbyMenuIsBuiltFromTheLobbyWidgetsAndBoundToTheSettings()
    {
        World.Reset();
        Session.OpenLobby();
        // The 90 frames give the plug-in time to add its settings button to the lobby.
        Host.Frames(90);
        Assert.NotEmpty(Named("JaldaTorSettingsButton"));
        Host.Press(KeyCode.F4);
        Host.Frames(2);
        // In the lobby, F4 shows the uGUI menu named JaldaTorMenu instead of the GUI window, so no
        // GUI controls are listed.
        Assert.Empty(Host.GuiControls);
        var menu = GameObject.Find("JaldaTorMenu");
        Assert.NotNull(menu);
        var toggle = menu.GetComponentsInChildren<Toggle>(true).First(t => t.GetComponentInChildren<TextMeshProUGUI>(true).text == "Round Win By Two");
        // Setting isOn raises onValueChanged, as a player's click would, and that handler writes
        // RoundWinByTwo.
        toggle.isOn = true;
        Assert.True(World.Entry<bool>("Win Rules", "RoundWinByTwo").Value);
    }

    // The weapon picker of the lobby menu: check / uncheck all and one weapon's box edit the excluded set.
    [Fact]
    public void LobbyMenuWeaponPickerEditsTheExcludedWeapons()
    {
        World.Reset();
        World.Set("Weapons", "Mode", JaldaTor.Weapons.RandomMode.MixedWeapons);
        Session.OpenLobby();
        Host.Frames(90);
        Host.Press(KeyCode.F4);
        Host.Frames(2);
        // Finds the first button whose label starts with the given text and invokes onClick. One
        // frame then runs so the menu can update its labels before the next lookup.
        Button Click(string label)
        {
            var button = GameObject.Find("JaldaTorMenu").GetComponentsInChildren<Button>(true)
                .First(b => b.GetComponentInChildren<TextMeshProUGUI>(true).text.StartsWith(label));
            button.onClick.Invoke();
            Host.Frames(1);
            return button;
        }
        Click("Show allowed weapons");
        Click("Uncheck all");
        // After "Uncheck all", every weapon name is in the excluded set. Both sides are sorted,
        // because only the contents are compared.
        Assert.Equal(Session.WeaponNames.Order(), JaldaTor.Weapons.WeaponRandomizer.Excluded().Order());
        GameObject.Find("JaldaTorMenu").GetComponentsInChildren<Toggle>(true)
            .First(t => t.GetComponentInChildren<TextMeshProUGUI>(true).text == "GLOCK").isOn = true;
        Assert.DoesNotContain("Glock", JaldaTor.Weapons.WeaponRandomizer.Excluded());
        // Worked case: ten weapons, all excluded, then one checked, leaves nine excluded, and the
        // button reads "(1/10)".
        Assert.Equal(9, JaldaTor.Weapons.WeaponRandomizer.Excluded().Count);
        Assert.Contains(GameObject.Find("JaldaTorMenu").GetComponentsInChildren<TextMeshProUGUI>(true), t => t.text == "Hide allowed weapons (1/10)");
        Click("Check all");
        Assert.Empty(JaldaTor.Weapons.WeaponRandomizer.Excluded());
    }

    [Fact]
    public void ModifierIsRolledAnnouncedAndShownOnTheBanner()
    {
        World.Reset();
        World.Only(MapModifier.SlowMo);
        GameManager.Instance.StartGame();
        Host.Frames(3);
        Assert.True(MapModifiers.Has(MapModifier.SlowMo));
        Assert.Contains(PauseManager.Instance.logLines, l => l.StartsWith("Map modifier:"));
        // The banner text MapText gains a second line once a modifier is rolled.
        Assert.Contains(UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>(true), t => t.name == "MapText" && t.text.Contains("\n"));
    }

    [Fact]
    public void HeadhunterChangesTheStatsOfTheWeaponsInPlay()
    {
        World.Reset();
        World.Only(MapModifier.Headhunter);
        GameManager.Instance.StartGame();
        Host.Frames(3);
        var weapons = UnityEngine.Object.FindObjectsOfType<Weapon>();
        Assert.NotEmpty(weapons);
        // Every weapon in the scene must show the changed stats: damage under 20 and a head
        // multiplier over 2.
        Assert.All(weapons, w => Assert.True(w.damage < 20f && w.headMultiplier > 2f));
    }

    [Fact]
    public void TanishaHalvesEveryPlayer()
    {
        World.Reset();
        World.Only(MapModifier.Tanisha);
        GameManager.Instance.StartGame();
        Host.Frames(60);
        var players = UnityEngine.Object.FindObjectsOfType<FirstPersonController>();
        Assert.Equal(6, players.Length);
        // The scale is compared to three decimals, so 0.5004 passes and 0.501 fails.
        Assert.All(players, p => Assert.Equal(0.5f, p.transform.localScale.x, 3));
    }

    [Fact]
    public void SixPlayersGetSpawnPointsOfTheirOwnAndTheListIsSaved()
    {
        World.Reset();
        GameManager.Instance.StartGame();
        Host.Frames(2);
        Assert.True(ExtraSpawns.Prepared.Length >= 6);
        var bodies = UnityEngine.Object.FindObjectsOfType<FirstPersonController>().Select(p => p.transform.position).ToList();
        Assert.Equal(6, bodies.Count);
        // Each body finds exactly one body within 1 unit, namely itself, so no two of the six
        // share a spawn point.
        Assert.All(bodies, b => Assert.Equal(1, bodies.Count(o => Vector3.Distance(o, b) < 1f)));
        // The save file holds a section headed with the map's name, here "[Warehouse]".
        Assert.Contains("[Warehouse]", File.ReadAllText(Path.Combine(World.Folder, "JaldaTor.spawns.txt")));
    }

    // Callers move an added point (placed and saved from then on); the map's own points are not moved.
    [Fact]
    public void MovedSpawnPointIsPlacedAndSaved()
    {
        World.Reset();
        GameManager.Instance.StartGame();
        var added = ExtraSpawns.Prepared.First(p => ExtraSpawns.OriginOf(p) == SpawnOrigin.New);
        var own = ExtraSpawns.Prepared.First(p => ExtraSpawns.OriginOf(p) == SpawnOrigin.Map);
        // A point that came with the map is refused, and Move returns false.
        Assert.False(ExtraSpawns.Move(own, new Vector3(1f, 0.2f, 1f), 0f));
        Assert.True(ExtraSpawns.Move(added, new Vector3(5f, 0.2f, 5f), 90f));
        Assert.Equal(SpawnOrigin.Placed, ExtraSpawns.OriginOf(added));
        // The saved line holds the position to two decimals and the angle as a whole number.
        Assert.Contains("Placed 5.00 0.20 5.00 90", File.ReadAllText(Path.Combine(World.Folder, "JaldaTor.spawns.txt")));
    }

    // Slots 4 and 5 stand left and right of the host's side of the row, their plates and characters follow
    // them; with Preview on, the two empty slots of both rows get stand-in cards. Back at four players, the four
    // slots are at the game's places and the plates at the game's scale.
    [Fact]
    public void LobbyOfSixPlacesTheExtraSlotsAndPreviewFillsEight()
    {
        World.Reset();
        var lobby = Session.OpenLobby();
        // Slot positions and plate scales are captured before any frame runs, so they are the
        // game's own layout to compare against after returning to four players.
        var homes = Enumerable.Range(0, 4).Select(id => lobby.Slot(id, false).position).ToList();
        var scales = Enumerable.Range(0, 4).Select(id => Named("Marker" + id).Single().transform.localScale).ToList();
        Host.Frames(90);
        float X(string name) => Named(name).First().transform.position.x;
        // Slot, marker and character names number from 1, so ids 4 and 5 appear as 5 and 6. A
        // negative x means left of the row's centre.
        Assert.True(X("JaldaTorSlot5") < 0f && X("JaldaTorSlot6") > 0f);
        Assert.True(X("JaldaTorMarker5") < 0f && X("JaldaTorMarker6") > 0f);
        Assert.True(X("JaldaTorCharacter5") < 0f && X("JaldaTorCharacter6") > 0f);
        Assert.Empty(Named("JaldaTorStandIn"));
        World.Set("Players", "Preview", true);
        Host.Frames(3);
        Assert.Equal(4, Named("JaldaTorStandIn").Length);

        World.Set("Players", "Preview", false);
        SteamLobby.Instance.maxPlayers = 4;
        // Lowering maxPlayers and destroying players 4 and 5 brings the lobby back to four.
        foreach (var id in new[] { 4, 5 }) UnityEngine.Object.DestroyImmediate(ClientInstance.playerInstances[id].gameObject);
        Host.Frames(3);
        Assert.Equal(homes, Enumerable.Range(0, 4).Select(id => lobby.Slot(id, false).position));
        Assert.Equal(scales, Enumerable.Range(0, 4).Select(id => Named("Marker" + id).Single().transform.localScale));
    }

    // The points HUD and the tab scores show teams 5 and 6, also when players 1 to 4 pair up into two teams so
    // only four teams play; the victory leaderboard and rematch names fit six.
    [Fact]
    public void ScoreDisplaysShowSixPlayers()
    {
        World.Reset();
        Session.OpenLobby();
        Host.Frames(5);
        // id / 2 puts players 0 and 1 in team 0 and players 2 and 3 in team 1, so only four teams
        // play.
        for (var id = 0; id < 4; id++) ScoreManager.Instance.SetTeam(id, id / 2);
        GameManager.Instance.StartGame();
        for (var take = 0; take < 3; take++) GameManager.Instance.EndTake(4);
        Host.Frames(3);
        string Text(string name) => Named(name).First().GetComponent<TMP_Text>().text;
        // After three takes won by player 4, team 5's HUD shows one point of five and team 6's
        // shows none.
        Assert.Equal("1/5", Text("JaldaTorPointsText5"));
        Assert.Equal("0/5", Text("JaldaTorPointsText6"));
        Assert.Equal("1", Text("JaldaTorScore5"));
        SceneMotor.Instance.ServerEndGameScene();
        Host.Frames(2);
        // After the end scene, the leaderboard cells are shrunk to 4/6 on x and the names text
        // auto-sizes.
        Assert.Equal(4f / 6f, Named("Cells").Single().transform.localScale.x, 3);
        Assert.True(Named("PlayersText").Single().GetComponent<TMP_Text>().enableAutoSizing);
    }
}
