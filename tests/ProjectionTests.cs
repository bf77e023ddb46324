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

    private static Transform Plate(int id) => Find(id < 4 ? "Marker" + id : "JaldaTorMarker" + (id + 1));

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

    // The lobby camera stands aside with a narrower view before the plug-in measures, so its picture shows the
    // game's four plates shifted and zoomed against their slots. The plug-in measures the picture through those
    // plates, so with the game's view back every plate and character is shown over its own slot.
    [Fact]
    public void EightPlayersSeeThePlatesAndCharactersOverTheirSlots()
    {
        World.Reset(8);
        var lobby = Session.OpenLobby();
        var picture = Picture(lobby, false);
        var eye = Eye();
        var (place, view) = (eye.transform.localPosition, eye.fieldOfView);
        eye.transform.localPosition = place + Vector3.right;
        eye.fieldOfView = 45f;
        Host.Frames(180);
        (eye.transform.localPosition, eye.fieldOfView) = (place, view);

        var slots = Enumerable.Range(0, 8).Select(id => SlotX(lobby, id, false)).ToArray();
        float half = (slots.Max() - slots.Min()) / 7 / 2;
        for (int id = 0; id < 8; id++)
        {
            Assert.InRange(ShownX(picture, Plate(id).position), slots[id] - half, slots[id] + half);
            Assert.InRange(ShownX(picture, lobby.previews[id].transform.position), slots[id] - half, slots[id] + half);
        }
    }

    // The game's plate and character two stand off the line, so only the measured placement puts them right; turning
    // Preview off and on again measures again and puts every plate and character back where the first one did.
    [Fact]
    public void PreviewOffAndOnAgainMeasuresThePlacementAgain()
    {
        World.Reset(4);
        var lobby = Session.OpenLobby();
        Find("Marker2").position += Vector3.right * 0.2f;
        lobby.previews[2].transform.position += Vector3.right * 0.2f;
        Vector3[] Placed() => Enumerable.Range(0, 8).Select(id => Plate(id).position).Concat(lobby.previews.Select(p => p.transform.position)).ToArray();
        World.Set("Players", "Preview", true);
        Host.Frames(120);
        var first = Placed();
        World.Set("Players", "Preview", false);
        Host.Frames(5);
        World.Set("Players", "Preview", true);
        Host.Frames(120);
        var again = Placed();
        for (int i = 0; i < first.Length; i++) Assert.Equal(first[i].x, again[i].x, 3);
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

        // Players beyond the eighth still leave the tab row at eight slots.
        SteamLobby.Instance.maxPlayers = 10;
        for (int id = 6; id < 10; id++) AddPlayer(id);
        Host.Frames(180);
        Assert.NotEqual(first, tab.uvRect);
        AssertCroppedToTheRow(lobby, tab, 8);
    }
}
