// The lobby's 3D part (plates and characters drawn by a camera into the rows' picture) against the rows' slots.
using System.Linq;
using BepInEx.Logging;
using JaldaTor.Example;
using JaldaTor.Players;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace JaldaTor.Tests;

public class ProjectionTests
{
    private const float Tolerance = 1f;

    private static Transform Find(string name) =>
        Object.FindObjectsOfType<Transform>(true).First(t => t.name == name);

    private static Camera Eye() => Object.FindObjectsOfType<Camera>().First(c => c.targetTexture != null);

    private static RawImage Picture(LobbyController lobby, bool tab) =>
        ((RectTransform)lobby.Slot(0, tab).parent).Find("Picture").GetComponent<RawImage>();

    private static float SlotX(LobbyController lobby, int id, bool tab) =>
        ((RectTransform)lobby.Slot(id, tab)).anchoredPosition.x;

    // Where the camera shows a world point in the row of the picture, relative to the row's centre.
    private static float ShownX(RawImage picture, Vector3 world)
    {
        float view = Eye().WorldToViewportPoint(world).x;
        var rect = picture.rectTransform;
        var space = (RectTransform)rect.parent;
        var size = Vector2.Scale(rect.rect.size, (Vector2)rect.localScale);
        var corner = (Vector2)rect.localPosition - space.rect.center - Vector2.Scale(rect.pivot, size);
        return corner.x + (view - picture.uvRect.x) / picture.uvRect.width * size.x;
    }

    private static void AddPlayer(int id)
    {
        var go = new GameObject("ClientInstance" + id);
        go.AddComponent<FishNet.Object.NetworkObject>();
        var client = go.AddComponent<ClientInstance>();
        client.PlayerId = id;
        client.PlayerNameTag = "Player" + (id + 1);
        client.PlayerSteamID = 76561190000000000UL + (ulong)id;
        SteamLobby.Instance.players.Add(client.PlayerSteamID);
    }

    [Fact]
    public void FourPlayersKeepTheGamesPlacementAndCrop()
    {
        World.Reset(4);
        var lobby = Session.OpenLobby();
        var markers = Enumerable.Range(0, 4).Select(id => Find("Marker" + id).position).ToList();
        var characters = lobby.previews.Select(p => p.transform.position).ToList();
        var tab = Picture(lobby, true);
        var crop = tab.uvRect;
        var size = tab.rectTransform.sizeDelta;
        Host.Frames(90);
        Assert.Equal(markers, Enumerable.Range(0, 4).Select(id => Find("Marker" + id).position));
        Assert.Equal(characters, lobby.previews.Take(4).Select(p => p.transform.position));
        Assert.Equal(crop, tab.uvRect);
        Assert.Equal(size, tab.rectTransform.sizeDelta);
    }

    // The least-squares line through (x, y) pairs: y = slope * x + offset.
    private static (float slope, float offset) Line(float[] x, float[] y)
    {
        float mx = x.Average(), my = y.Average();
        float slope = x.Select((v, i) => (v - mx) * (y[i] - my)).Sum() / x.Sum(v => (v - mx) * (v - mx));
        return (slope, my - slope * mx);
    }

    // The game's four plates are shown above its four slots in some way (offset and zoom of its picture); the
    // plates and characters of slots 4..7 are shown above their slots in that same way.
    [Fact]
    public void EightPlayersSeeTheExtraPlatesAndCharactersAboveTheirSlots()
    {
        World.Reset(8);
        var lobby = Session.OpenLobby();
        var picture = Picture(lobby, false);
        var homeSlots = Enumerable.Range(0, 4).Select(id => SlotX(lobby, id, false)).ToArray();
        var homeShown = Enumerable.Range(0, 4).Select(id => ShownX(picture, Find("Marker" + id).position)).ToArray();
        var (slope, offset) = Line(homeSlots, homeShown);
        Host.Frames(180);
        for (int id = 4; id < 8; id++)
        {
            float slot = slope * SlotX(lobby, id, false) + offset;
            Assert.InRange(ShownX(picture, Find("JaldaTorMarker" + (id + 1)).position), slot - Tolerance, slot + Tolerance);
            Assert.InRange(ShownX(picture, lobby.previews[id].transform.position), slot - Tolerance, slot + Tolerance);
        }
        // The slots really moved apart: the eight are shown at eight different places.
        var shown = Enumerable.Range(0, 8).Select(id => ShownX(picture, lobby.previews[id].transform.position)).ToList();
        Assert.Equal(8, shown.Select(x => Mathf.Round(x)).Distinct().Count());
    }

    [Fact]
    public void WithoutACameraOnTheLayerTheProjectionWarnsOnceAndThePlacementStays()
    {
        World.Reset(6);
        var lobby = Session.OpenLobby();
        Object.DestroyImmediate(Eye().gameObject);
        var tab = Picture(lobby, true);
        var crop = tab.uvRect;
        float slot2 = SlotX(lobby, 2, false), slot3 = SlotX(lobby, 3, false);
        float home2 = Find("Marker2").localPosition.x, home3 = Find("Marker3").localPosition.x;
        var logged = ManualLogSource.Lines.Count;
        Host.Frames(60);

        Assert.Single(ManualLogSource.Lines.Skip(logged), l => l.Contains("Lobby plates") && l.Contains("no picture"));
        Assert.Single(ManualLogSource.Lines.Skip(logged), l => l.Contains("Lobby characters") && l.Contains("no picture"));
        Assert.Equal(crop, tab.uvRect);

        // A projection of its own over the lobby row is not ready either, and warns once.
        var row = new LobbyLayout.Row(lobby.Slot(0, false), lobby.clientPosition, 8f, 960f, 183.3f, 183.3f, -290f);
        var projection = new SlotProjection(row, "test", LobbyController.PreviewLayer, id => Vector3.zero);
        logged = ManualLogSource.Lines.Count;
        Assert.False(projection.Ready());
        Assert.False(projection.Ready());
        Assert.Null(projection.Picture);
        Assert.Single(ManualLogSource.Lines.Skip(logged), l => l.Contains("Lobby test"));

        // The plates stay where the unmeasured layout puts them: on the line through the game's plates two and
        // three, at the fraction their slot has between slots two and three.
        float along = (SlotX(lobby, 4, false) - slot2) / (slot3 - slot2);
        Assert.Equal(home2 + (home3 - home2) * along, Find("JaldaTorMarker5").localPosition.x, 2);
    }

    // The tab picture spans the tab row's slots and shows the characters in the order and spacing of the tab slots.
    private static void AssertCroppedToTheRow(LobbyController lobby, RawImage tab, int count)
    {
        var row = LobbyLayout.TabRow;
        Assert.Equal(count, row.Count);
        var rect = tab.rectTransform;
        var size = Vector2.Scale(rect.rect.size, (Vector2)rect.localScale);
        float left = rect.localPosition.x - ((RectTransform)rect.parent).rect.center.x - rect.pivot.x * size.x;
        Assert.InRange(size.x, row.Spacing * count - Tolerance, row.Spacing * count + Tolerance);
        Assert.InRange(left, row.Center - row.Spacing * count / 2 - Tolerance, row.Center - row.Spacing * count / 2 + Tolerance);
        var slots = Enumerable.Range(0, count).Select(id => SlotX(lobby, id, true)).ToArray();
        var shown = Enumerable.Range(0, count).Select(id => ShownX(tab, lobby.previews[id].transform.position)).ToArray();
        var (slope, offset) = Line(slots, shown);
        Assert.True(slope > 0f);
        for (int id = 0; id < count; id++)
            Assert.InRange(shown[id], slope * slots[id] + offset - Tolerance, slope * slots[id] + offset + Tolerance);
        // Each character stands over its own tab card.
        for (int id = 0; id < count; id++)
            Assert.InRange(shown[id], slots[id] - row.Spacing / 2, slots[id] + row.Spacing / 2);
    }

    [Fact]
    public void TabPictureIsCroppedToTheRowAndFollowsItWhenPlayersJoin()
    {
        World.Reset(6);
        var lobby = Session.OpenLobby();
        var tab = Picture(lobby, true);
        var game = tab.uvRect;
        Host.Frames(180);
        var first = tab.uvRect;
        Assert.NotEqual(game, first);
        AssertCroppedToTheRow(lobby, tab, 6);

        AddPlayer(6);
        AddPlayer(7);
        Host.Frames(180);
        Assert.NotEqual(first, tab.uvRect);
        AssertCroppedToTheRow(lobby, tab, 8);
    }

    [Fact]
    public void HighestSlotIsOneMoreThanTheHighestPlayerId()
    {
        World.Reset(6);
        Assert.Equal(6, MorePlayers.HighestSlot());
        Object.DestroyImmediate(ClientInstance.playerInstances[2].gameObject);
        Assert.Equal(6, MorePlayers.HighestSlot());
        Object.DestroyImmediate(ClientInstance.playerInstances[5].gameObject);
        Assert.Equal(5, MorePlayers.HighestSlot());
        foreach (var client in ClientInstance.playerInstances.Values.ToList()) Object.DestroyImmediate(client.gameObject);
        Assert.Equal(0, MorePlayers.HighestSlot());
    }
}
