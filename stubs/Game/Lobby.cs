// Stand-in for the game's lobby classes (lobby controller, player cards, team dropdown, slot markers, character
// previews, customize button): plain working replacement written from the plug-in's needs, not the game's code.
// A LobbyController with nothing assigned builds the menu's own layout on Awake: a canvas with the lobby row
// (host slot + 3 client slots), the tab row under "-- TAB SCREEN --", the settings box (customize button,
// FriendlyFire/FriendlyFire toggle, GradientDropDown), four character previews and four slot markers on layer 9,
// and a camera drawing that layer into a picture shown in both rows.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using static System.Runtime.CompilerServices.MethodImplOptions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class LobbyController : MonoBehaviour
{
    public const string TabScreenName = "-- TAB SCREEN --";
    public const int PreviewLayer = 9;
    public static LobbyController Instance;
    private Transform hostPosition, tabhostPosition;
    public Transform[] clientPosition, tabclientPosition;
    public AboubiPreviewLobby[] previews;
    public ClientInstance LocalPlayerController;
    public Dictionary<ulong?, PlayerListItems> Steamidtolistiem = new Dictionary<ulong?, PlayerListItems>();
    private Transform lobbyList, tabList; // the parents of the lobby and tab cards

    private void Awake()
    {
        Instance = this;
        if (hostPosition == null) Build();
    }

    [MethodImpl(NoInlining)]
    private void Start()
    {
        LocalPlayerController = ClientInstance.Instance;
        UpdatePlayerList();
    }

    private void Update()
    {
        if (LocalPlayerController == null) LocalPlayerController = ClientInstance.Instance;
        UpdatePlayerList();
    }

    // The slot anchor of a player id in the lobby or tab row (0 is the host), or null.
    public Transform Slot(int id, bool tab)
    {
        if (id == 0) return tab ? tabhostPosition : hostPosition;
        var clients = tab ? tabclientPosition : clientPosition;
        return id > 0 && id - 1 < clients.Length ? clients[id - 1] : null;
    }

    // One lobby card and one tab card per connected player, and each player's look on the preview of their slot.
    private void UpdatePlayerList()
    {
        var clients = ClientInstance.playerInstances.Values.Where(c => c != null).ToList();
        foreach (var client in clients.Where(c => !Steamidtolistiem.ContainsKey(c.PlayerSteamID)))
            Steamidtolistiem[client.PlayerSteamID] = new PlayerListItems { PlayerListItem = Card(lobbyList, client), PlayerListItemTab = Card(tabList, client) };
        foreach (var gone in Steamidtolistiem.Keys.Where(k => clients.All(c => c.PlayerSteamID != k)).ToList())
        {
            if (Steamidtolistiem[gone].PlayerListItem != null) Destroy(Steamidtolistiem[gone].PlayerListItem.gameObject);
            if (Steamidtolistiem[gone].PlayerListItemTab != null) Destroy(Steamidtolistiem[gone].PlayerListItemTab.gameObject);
            Steamidtolistiem.Remove(gone);
        }
        foreach (var client in clients)
            if (client.PlayerId >= 0 && client.PlayerId < previews.Length && previews[client.PlayerId] != null)
                previews[client.PlayerId].parentObj = client.gameObject;
    }

    private static PlayerListItem Card(Transform parent, ClientInstance client)
    {
        var card = NewRect("Card" + client.PlayerId, parent);
        card.sizeDelta = new Vector2(250f, 60f);
        Label(card, "playername", client.PlayerNameTag);
        Label(card, "readytext", "Ready");
        var team = NewRect("TeamDropdown", card);
        team.gameObject.AddComponent<TMP_Dropdown>();
        team.gameObject.AddComponent<TeamIdDropdown>().playerId = client.PlayerId;
        var item = card.gameObject.AddComponent<PlayerListItem>();
        item.PlayerIdNumber = client.PlayerId;
        item.PlayerSteamID = client.PlayerSteamID;
        return item;
    }

    private void Build()
    {
        var canvas = NewRect("Canvas", transform);
        canvas.sizeDelta = new Vector2(1920f, 1080f);
        canvas.gameObject.AddComponent<Canvas>();

        // Home places: ids 2, 0, 1, 3 from left to right, around the row's centre.
        var lobby = Stretched("Lobby", canvas);
        var tab = Stretched(TabScreenName, canvas);
        const float lobbyCenter = 8f, lobbySpacing = 183.3f;
        var slots = Enumerable.Range(0, 4).Select(id => Anchor(lobby, id, lobbyCenter, lobbySpacing, -290f)).ToArray();
        var tabSlots = Enumerable.Range(0, 4).Select(id => Anchor(tab, id, 30f, 345f, 0f)).ToArray();
        hostPosition = slots[0];
        clientPosition = slots.Skip(1).ToArray();
        tabhostPosition = tabSlots[0];
        tabclientPosition = tabSlots.Skip(1).ToArray();
        lobbyList = lobby;
        tabList = tab;

        var box = NewRect("LobbySettings", canvas);
        var button = NewRect("CustomizeButton", box);
        button.gameObject.AddComponent<Image>();
        button.gameObject.AddComponent<Button>();
        Label(button, "Text", "Customize");
        button.gameObject.AddComponent<ButtonSizeTween>().customText = "Change your look";
        button.gameObject.AddComponent<CustomizeButton>();
        var friendlyFire = NewRect("FriendlyFire", NewRect("FriendlyFire", box));
        NewRect("Background", friendlyFire);
        Label(friendlyFire, "Label", "Friendly fire");
        friendlyFire.gameObject.AddComponent<Toggle>().onValueChanged.AddListener(on =>
        {
            if (GameManager.Instance != null) GameManager.Instance.friendlyFire = on;
        });
        NewRect("GradientDropDown", box).gameObject.AddComponent<TMP_Dropdown>();

        // The 3D part: previews and markers in a row in front of a camera drawing them into the rows' picture.
        var picture = new RenderTexture(1920, 1080, 24);
        var eye = new GameObject("LobbyCamera").AddComponent<Camera>();
        eye.transform.SetParent(transform, false);
        eye.transform.localPosition = new Vector3(0f, 1f, -6f);
        eye.targetTexture = picture;
        eye.cullingMask = 1 << PreviewLayer;
        Stretched("Picture", lobby).gameObject.AddComponent<RawImage>().texture = picture;
        Stretched("Picture", tab).gameObject.AddComponent<RawImage>().texture = picture;

        var characters = new GameObject("Characters").transform;
        var markers = new GameObject("Markers").transform;
        characters.SetParent(transform, false);
        markers.SetParent(transform, false);
        previews = new AboubiPreviewLobby[4];
        // World units per picture pixel at the previews' depth (6 in front of the camera), so that the camera
        // shows each preview and marker above its lobby slot.
        var perPixel = 2f * 6f * Mathf.Tan(30f * Mathf.Deg2Rad) * (1920f / 1080f) / 1920f;
        for (var id = 0; id < 4; id++)
        {
            var x = (lobbyCenter + (Place(id) - 1.5f) * lobbySpacing) * perPixel;
            var preview = new GameObject("Preview" + id);
            preview.transform.SetParent(characters, false);
            preview.transform.localPosition = new Vector3(x, 0.5f, 0f);
            var model = new GameObject("Model") { layer = PreviewLayer };
            model.transform.SetParent(preview.transform, false);
            model.AddComponent<MeshRenderer>();
            previews[id] = preview.AddComponent<AboubiPreviewLobby>();

            var marker = new GameObject("Marker" + id) { layer = PreviewLayer };
            marker.transform.SetParent(markers, false);
            marker.transform.localPosition = new Vector3(x, 0f, 0f);
            marker.AddComponent<MeshFilter>().sharedMesh = new Mesh();
            marker.AddComponent<MeshRenderer>();
            marker.AddComponent<PopulateMenuSlots>();
        }
    }

    private static int Place(int id) => new[] { 1, 2, 0, 3 }[id];

    private static RectTransform Anchor(RectTransform row, int id, float center, float spacing, float y)
    {
        var anchor = NewRect(id == 0 ? "Host" : "Client" + id, row);
        anchor.anchoredPosition = new Vector2(center + (Place(id) - 1.5f) * spacing, y);
        return anchor;
    }

    private static RectTransform NewRect(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return (RectTransform)go.transform;
    }

    private static RectTransform Stretched(string name, Transform parent)
    {
        var rect = NewRect(name, parent);
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.sizeDelta = Vector2.zero;
        return rect;
    }

    private static void Label(Transform parent, string name, string text) =>
        NewRect(name, parent).gameObject.AddComponent<TextMeshProUGUI>().text = text;
}

public class PlayerListItems
{
    public PlayerListItem PlayerListItem, PlayerListItemTab;
}

// A player's card: shows the name and stands on the player's slot of its row.
public class PlayerListItem : MonoBehaviour
{
    public int PlayerIdNumber;
    public ulong PlayerSteamID;

    [MethodImpl(NoInlining)]
    private void Update()
    {
        if (ClientInstance.playerInstances.TryGetValue(PlayerIdNumber, out var client) && client != null)
        {
            var label = transform.Find("playername");
            if (label != null) label.GetComponent<TextMeshProUGUI>().text = client.PlayerNameTag;
        }
        var slot = LobbyController.Instance != null
            ? LobbyController.Instance.Slot(PlayerIdNumber, transform.parent != null && transform.parent.name == LobbyController.TabScreenName) : null;
        if (slot != null) transform.position = slot.position;
    }
}

// Choosing a team on a card puts the player in that team.
public class TeamIdDropdown : MonoBehaviour
{
    public int playerId;

    private void Start()
    {
        var dropdown = GetComponent<TMP_Dropdown>();
        if (dropdown != null) dropdown.onValueChanged.AddListener(SetTeam);
    }

    public void SetTeam(int team)
    {
        if (ScoreManager.Instance != null) ScoreManager.Instance.SetTeam(playerId, team);
    }
}

// The marker under a lobby slot; it is lit while a player has the slot, and each frame it takes back the scale it
// was made with. Its id is its place among its siblings.
public class PopulateMenuSlots : MonoBehaviour
{
    private int id;
    private MeshRenderer marker;
    private Vector3 scale;

    private void Awake()
    {
        marker = GetComponent<MeshRenderer>();
        scale = transform.localScale;
        var parent = transform.parent;
        if (parent == null) return;
        for (var i = 0; i < parent.childCount; i++)
            if (parent.GetChild(i) == transform) id = i;
    }

    [MethodImpl(NoInlining)]
    private void Update()
    {
        if (marker != null) marker.enabled = ClientInstance.playerInstances.ContainsKey(id);
        transform.localScale = scale;
    }
}

// A character on a lobby slot showing the look of `parentObj`; a newly shown player runs in from the side to the
// resting place.
public class AboubiPreviewLobby : MonoBehaviour
{
    public GameObject previewObject, parentObj;
    public float runSpeed = 4f, runDistance = 3f;
    private Vector3 initialPosition;
    private bool isRunning;
    private GameObject shown;

    private void Awake()
    {
        initialPosition = transform.position;
        if (previewObject == null && transform.childCount > 0) previewObject = transform.GetChild(0).gameObject;
    }

    private void Update()
    {
        if (parentObj != shown)
        {
            shown = parentObj;
            if (parentObj != null)
            {
                isRunning = true;
                transform.position = initialPosition + Vector3.right * runDistance;
            }
        }
        if (previewObject != null && previewObject.activeSelf != (parentObj != null)) previewObject.SetActive(parentObj != null);
        if (!isRunning) return;
        var gap = initialPosition - transform.position;
        var step = runSpeed * Time.deltaTime;
        if (gap.magnitude > step) transform.position += gap.normalized * step;
        else
        {
            transform.position = initialPosition;
            isRunning = false;
        }
    }
}

// The lobby's customize button: each click opens or closes the customize menu.
public class CustomizeButton : MonoBehaviour
{
    public bool open;

    private void Start()
    {
        var button = GetComponent<Button>();
        if (button != null) button.onClick.AddListener(() => open = !open);
    }
}

// The hover text a menu button shows.
public class ButtonSizeTween : MonoBehaviour
{
    public string customText;
}
