/*
 * Builds a settings panel for the mod's config out of clones of the game's lobby widgets, and
 * falls back to the caller's plain window when that fails. Create must run first to store the
 * config and the single instance. Update polls once a second for the lobby settings box.
 * FindGameControls then stores the button, checkbox and dropdown templates and adds an opener
 * button. Open destroys any existing panel and rebuilds it whole from the config, so the mode
 * dropdown (through _rebuild) and the weapon list button (through _showWeapons) refresh the view
 * by calling it again. Any failure sets _broken for good, after which Toggle only returns false.
 */
using BepInEx.Configuration;
using JaldaTor.Weapons;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace JaldaTor.UI;

/// <summary>
///     A settings panel that looks like the game's own menu: it is built out of clones of the
///     game's styled widgets (a button, a checkbox and a dropdown) found in the lobby settings box.
///     Everything is built lazily; if the game's controls can't be found or the panel can't be
///     built, the caller's plain window is used instead.
/// </summary>
internal class NativeMenu : MonoBehaviour
{
    private static readonly Color Bright = Hex("B4F6B7");
    private static readonly Color Soft = Hex("8BB88C");

    /// <summary>
    /// Nearly opaque, so the game behind the panel barely shows through its frame.
    /// </summary>
    private static readonly Color PanelColor = new(0.02f, 0.04f, 0.03f, 0.985f);

    /// <summary>
    /// Set by Create; the static Toggle and IsOpen reach the panel through it.
    /// </summary>
    private static NativeMenu _instance;
    /// <summary>
    /// Supplied by Create; Open enumerates every entry of it on each build.
    /// </summary>
    private static ConfigFile _config;

    /// <summary>
    /// Null until FindGameControls has found everything; Toggle refuses to open while it is null.
    /// </summary>
    private Transform _lobbySettings;
    private GameObject _buttonTemplate;
    private Transform _toggleTemplate;
    private Transform _dropdownTemplate;
    private TMP_FontAsset _font;

    /// <summary>
    /// Root of the open panel, covering the whole canvas; null whenever the panel is closed.
    /// </summary>
    private GameObject _root;
    /// <summary>
    /// Whether the weapon grid is expanded; Open reads it, so it survives rebuilds.
    /// </summary>
    private bool _showWeapons;
    /// <summary>
    /// Set by a dropdown callback and consumed by the next Update, so that rebuild runs in Update
    /// rather than inside the dropdown's callback.
    /// </summary>
    private bool _rebuild;
    /// <summary>
    /// Once set it never clears: searching stops and Toggle keeps returning false.
    /// </summary>
    private bool _broken;
    /// <summary>
    /// Unscaled time of the next search attempt.
    /// </summary>
    private float _nextSearch;

    /// <summary>
    /// The root is inactive while Open is building it, so IsOpen stays false until the build
    /// finishes.
    /// </summary>
    public static bool IsOpen => _instance != null && _instance._root != null && _instance._root.activeSelf;

    /// <summary>
    /// A second call would add another component and replace _instance with it.
    /// </summary>
    public static void Create(GameObject host, ConfigFile config)
    {
        _config = config;
        _instance = host.AddComponent<NativeMenu>();
    }

    /// <summary>
    ///     Opens (or closes) the native panel. Returns false when it could not be built,
    ///     in which case the caller should use its own fallback window instead.
    /// </summary>
    public static bool Toggle()
    {
        // Before the lobby box has been found this returns false, so the caller shows its plain
        // window.
        if (_instance == null || _instance._broken || _instance._lobbySettings == null)
            return false;

        if (IsOpen)
        {
            _instance.Close();
            return true;
        }

        try
        {
            // If the build throws, the panel is marked broken and the half-built root is
            // destroyed, so every later call returns false.
            _instance.Open();
            return true;
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("Could not build the JaldaTor menu from the game's UI, using the plain window instead.\n" + e);
            _instance._broken = true;
            _instance.Close();
            return false;
        }
    }

    // Rebuilds the open panel when a change alters which settings are shown, and looks
    // for the lobby settings box once a second until it is found.
    private void Update()
    {
        // The flag is cleared even when the panel is closed, so a stale request never rebuilds a
        // later panel.
        if (_rebuild)
        {
            _rebuild = false;
            if (IsOpen) Open();
        }

        // Unscaled time keeps the search running while the game's time scale is zero. Unity
        // reports a destroyed lobby box as null, so the search restarts after the box goes away.
        if (_lobbySettings == null && !_broken && Time.unscaledTime >= _nextSearch)
        {
            _nextSearch = Time.unscaledTime + 1f;
            try
            {
                FindGameControls();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Could not hook into the lobby settings box.\n" + e);
                _broken = true;
            }
        }
    }

    private void FindGameControls()
    {
        // Skip anything that is not a scene object.
        var source = Resources.FindObjectsOfTypeAll<CustomizeButton>()
            .FirstOrDefault(c => c.gameObject.scene.IsValid());
        // No scene button yet, for example outside the lobby: return quietly and try again a
        // second later.
        if (source == null)
            return;

        // The customize button's parent is treated as the settings box. The checkbox template is
        // looked up under it by path, and the dropdown template by object name.
        Transform box = source.transform.parent;

        Transform friendlyFire = box.Find("FriendlyFire/FriendlyFire");
        TMP_Dropdown gradient = Resources.FindObjectsOfTypeAll<TMP_Dropdown>()
            .FirstOrDefault(d => d.name == "GradientDropDown" && d.gameObject.scene.IsValid());
        // Throwing here ends up in Update's catch, which marks the menu broken.
        if (friendlyFire == null || gradient == null)
            throw new InvalidOperationException("The game's menu does not have the expected controls (game update?).");

        _buttonTemplate = source.gameObject;
        _toggleTemplate = friendlyFire;
        _dropdownTemplate = gradient.transform;
        _font = source.GetComponentInChildren<TextMeshProUGUI>(true).font;
        // Assigned after the templates, so Toggle cannot open the panel before every template is
        // set.
        _lobbySettings = box;

        // The opener button sits 42 units above the game's customize button, in the same box.
        Button opener = MakeButton(box, "JaldaTor Settings", () => Toggle());
        opener.transform.GetComponent<RectTransform>().anchoredPosition =
            source.transform.GetComponent<RectTransform>().anchoredPosition + new Vector2(0f, 42f);
        opener.name = "JaldaTorSettingsButton";
    }

    private void Close()
    {
        if (_root != null)
        {
            // Destroy takes effect at the end of the frame; nulling the field at once makes IsOpen
            // false straight away.
            Destroy(_root);
            _root = null;
        }
    }

    private void Open()
    {
        // Each call starts from nothing, which is how both rebuild paths refresh the panel.
        Close();

        // The root canvas is used so the dimmed backdrop covers the whole screen, not only the
        // settings box.
        Canvas canvas = _lobbySettings.GetComponentInParent<Canvas>().rootCanvas;

        _root = NewRect("JaldaTorMenu", canvas.transform).gameObject;
        // Kept inactive while its children are built, then activated once the build is done.
        _root.SetActive(false);
        Stretch((RectTransform)_root.transform, 0f, 0f, 0f, 0f);
        // A full-screen dim backdrop; as a raycast target it also takes clicks that land outside
        // the panel.
        _root.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.8f);

        RectTransform panel = NewRect("Panel", _root.transform);
        panel.sizeDelta = new Vector2(800f, 700f);
        Image frame = panel.gameObject.AddComponent<Image>();
        // Reuses the game button's sprite, sliced, so the frame matches the game's style.
        frame.sprite = _buttonTemplate.GetComponent<Image>().sprite;
        frame.type = Image.Type.Sliced;
        frame.color = PanelColor;

        Outline lift = panel.gameObject.AddComponent<Outline>();
        lift.effectColor = new Color(Soft.r, Soft.g, Soft.b, 0.6f);
        lift.effectDistance = new Vector2(2f, -2f);

        // The title spans the top strip. Its right edge stops 160 units in, clear of the close
        // button, which spans 28 to 138 units from the right (110 wide at -28).
        RectTransform title = MakeText(panel, Plugin.Name + " <size=50%>" + Plugin.Version + "</size>", 44f, Soft, TextAlignmentOptions.Center).rectTransform;
        title.anchorMin = new Vector2(0f, 1f);
        title.anchorMax = new Vector2(1f, 1f);
        title.pivot = new Vector2(0.5f, 1f);
        title.offsetMin = new Vector2(32f, -70f);
        title.offsetMax = new Vector2(-160f, -14f);

        Button close = MakeButton(panel, "Close", Close);
        RectTransform closeRect = (RectTransform)close.transform;
        closeRect.pivot = new Vector2(1f, 1f);
        closeRect.anchorMin = closeRect.anchorMax = new Vector2(1f, 1f);
        closeRect.anchoredPosition = new Vector2(-28f, -24f);
        closeRect.sizeDelta = new Vector2(110f, 34f);

        // Everything below is added to the scroll content, not to the panel.
        Transform content = MakeScrollArea(panel);

        // Only the settings this panel can show and that the selected mode uses.
        var visible = _config
            .Select(e => e.Value)
            .Where(e => HasControl(e) && WeaponRandomizer.IsUsed(e));

        // Every config section gets its own group under a header.
        foreach (IGrouping<string, ConfigEntryBase> group in visible.GroupBy(e => e.Definition.Section))
        {
            // Groups appear in the order their section first shows up while the config is
            // enumerated.
            MakeHeader(content, group.Key);
            foreach (ConfigEntryBase entry in group)
                MakeEntry(content, entry);
        }

        // An own canvas keeps the panel drawn and clickable above the game's UI.
        _root.transform.SetAsLastSibling();
        _root.SetActive(true);

        Canvas overlay = _root.AddComponent<Canvas>();
        overlay.overrideSorting = true;
        // With overrideSorting, this canvas draws in front of canvases that have a lower sorting
        // order.
        overlay.sortingOrder = 29000;
        _root.AddComponent<GraphicRaycaster>();
    }

    private void MakeEntry(Transform content, ConfigEntryBase entry)
    {
        Type type = entry.SettingType;
        string label = Words(entry.Definition.Key);

        // This entry gets the weapon picker instead of a control for its own type, and it is
        // checked before the type dispatch.
        if (entry == WeaponRandomizer.SameWeaponExcludedEntry)
        {
            MakeWeaponPicker(content);
            return;
        }

        if (type == typeof(bool))
        {
            RectTransform row = MakeRow(content, 26f);
            // Writing BoxedValue stores the new value in the config entry straight away.
            MakeToggle(row, label, (bool)entry.BoxedValue, value => entry.BoxedValue = value, labelWidth: 600f);
        }
        else if (type.IsEnum && type != typeof(KeyCode))
        {
            // The option list is built from these names in the same order, so a dropdown index is
            // also an index into names.
            string[] names = Enum.GetNames(type);
            RectTransform row = MakeRow(content, 50f);
            // If the current value's text is not one of the names (for example a combination or an
            // undefined value), IndexOf gives -1 and MakeDropdown shows the first option.
            MakeDropdown(row, label, names.Select(Words).ToList(), Array.IndexOf(names, entry.BoxedValue.ToString()),
                index =>
                {
                    entry.BoxedValue = Enum.Parse(type, names[index]);
                    // Only the mode entry changes which settings WeaponRandomizer.IsUsed lets
                    // through, so only it asks for a rebuild.
                    _rebuild = entry == WeaponRandomizer.ModeEntry;
                });
        }
    }

    /// <summary>
    ///     Can this panel show a setting? The lobby cannot draw a key rebind, so keys
    ///     and any other setting type only show up in the plain fallback window.
    /// </summary>
    private static bool HasControl(ConfigEntryBase entry)
    {
        // This must agree with MakeEntry, because an entry that passes here but matches no branch
        // there would show a header with no control.
        Type type = entry.SettingType;
        return type == typeof(bool)
               || (type.IsEnum && type != typeof(KeyCode))
               || entry == WeaponRandomizer.SameWeaponExcludedEntry;
    }

    /// <summary>
    ///     A button that shows or hides a grid of checkboxes, one per weapon, choosing
    ///     which weapons may be picked; with buttons to check or uncheck them all.
    /// </summary>
    private void MakeWeaponPicker(Transform content)
    {
        SpawnerManager.PopulateAllWeapons();
        // With no weapon list, the label reads 0/0 and the grid is empty.
        GameObject[] weapons = SpawnerManager.AllWeapons ?? Array.Empty<GameObject>();
        // A snapshot taken at build time, used only for the starting state of each checkbox.
        HashSet<string> off = WeaponRandomizer.Excluded();

        RectTransform row = MakeRow(content, 40f);
        Button list = MakeButton(row, "", () =>
        {
            _showWeapons = !_showWeapons;
            // Flipping the flag and rebuilding the whole panel is what expands or collapses the
            // grid.
            Open();
        });
        TextMeshProUGUI listLabel = list.GetComponentInChildren<TextMeshProUGUI>(true);

        void updateListLabel()
        {
            HashSet<string> current = WeaponRandomizer.Excluded();
            // Counts weapons whose name is not excluded; for example 20 weapons with 3 excluded
            // reads "(17/20)".
            listLabel.text = (_showWeapons ? "Hide" : "Show") + $" allowed weapons ({weapons.Count(w => !current.Contains(w.name))}/{weapons.Length})";
        }
        updateListLabel();
        PlaceInRow(list, 0f, 280f);

        // When collapsed, only the list button is shown in the row.
        if (!_showWeapons)
            return;

        List<Toggle> toggles = new();

        void updateAll(bool allowed)
        {
            // Allowing all clears the excluded set; unchecking all excludes every weapon name. The
            // checkboxes are then set without notify, so their own callbacks don't rewrite the set
            // one weapon at a time.
            WeaponRandomizer.SetExcluded(allowed ? Array.Empty<string>() : weapons.Select(w => w.name));
            toggles.ForEach(t => t.SetIsOnWithoutNotify(allowed));
            updateListLabel();
        }

        // Three buttons side by side with 12-unit gaps: 0 to 280, 292 to 412 and 424 to 544.
        PlaceInRow(MakeButton(row, "Check all", () => updateAll(true)), 292f, 120f);
        PlaceInRow(MakeButton(row, "Uncheck all", () => updateAll(false)), 424f, 120f);

        // Three cells of 232 plus two gaps of 6 make 708 units. That fits the content width: 800
        // minus the 32 and 24 scroll insets and the 12 right padding leaves 732.
        RectTransform grid = NewRect("Weapons", content);
        GridLayoutGroup layout = grid.gameObject.AddComponent<GridLayoutGroup>();
        layout.cellSize = new Vector2(232f, 24f);
        layout.spacing = new Vector2(6f, 4f);
        layout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        layout.constraintCount = 3;

        // Sorted by display name ignoring case, but the GameObject name is the key stored in the
        // excluded set.
        foreach (GameObject weapon in weapons.OrderBy(w => WeaponRandomizer.DisplayName(w), StringComparer.OrdinalIgnoreCase))
        {
            string id = weapon.name;
            RectTransform cell = NewRect(id, grid);
            // A 200-unit label plus the 28-unit tick area makes 228 units, which fits a 232 cell.
            toggles.Add(MakeToggle(cell, WeaponRandomizer.DisplayName(weapon).ToUpperInvariant(), !off.Contains(id), allowed =>
            {
                // The set is read fresh on each change, so edits made by other checkboxes and by
                // Check all are kept.
                HashSet<string> set = WeaponRandomizer.Excluded();
                if (allowed) set.Remove(id); else set.Add(id);
                WeaponRandomizer.SetExcluded(set);
                updateListLabel();
            }, labelWidth: 200f));
        }
    }

    /// <summary>
    ///     Puts a button at a fixed distance from the left of its row, with a fixed width.
    /// </summary>
    private static void PlaceInRow(Button button, float x, float width)
    {
        // A fixed height of 32 inside a 40-unit row.
        FromLeft((RectTransform)button.transform);
        ((RectTransform)button.transform).anchoredPosition = new Vector2(x, 0f);
        ((RectTransform)button.transform).sizeDelta = new Vector2(width, 32f);
    }

    /// <summary>
    ///     The options go in a scroll view clipped to the panel; the close button stays
    ///     outside it, pinned to the panel. Returns the content area, where the rows are added.
    /// </summary>
    private Transform MakeScrollArea(RectTransform panel)
    {
        RectTransform scroll = NewRect("Scroll", panel);
        // The 84-unit top inset leaves room for the title (down to 70) and the close button (down
        // to 58); RectMask2D clips rows to this area.
        Stretch(scroll, 32f, 24f, 24f, 84f);
        scroll.gameObject.AddComponent<RectMask2D>();
        // A transparent graphic gives the scroll view a raycast target, so dragging and wheel
        // scrolling also work over gaps between rows.
        scroll.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);

        // Anchored to the top and stretched across, with its height set by the ContentSizeFitter
        // from the stacked rows.
        RectTransform content = NewRect("Content", scroll);
        content.anchorMin = new Vector2(0f, 1f);
        content.anchorMax = new Vector2(1f, 1f);
        content.pivot = new Vector2(0.5f, 1f);
        content.offsetMin = content.offsetMax = Vector2.zero;

        VerticalLayoutGroup layout = content.gameObject.AddComponent<VerticalLayoutGroup>();
        layout.spacing = 5f;
        // 12 units on the right keep rows off the edge; 30 at the bottom leave space after the
        // last row.
        layout.padding = new RectOffset(0, 12, 0, 30);
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;
        content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        ScrollRect rect = scroll.gameObject.AddComponent<ScrollRect>();
        rect.viewport = scroll;
        rect.content = content;
        rect.horizontal = false;
        rect.movementType = ScrollRect.MovementType.Clamped;
        rect.scrollSensitivity = 40f;
        return content;
    }

    /// <summary>
    /// The row's children are placed by hand, so the LayoutElement is what gives the vertical
    /// layout a fixed height for the row.
    /// </summary>
    private RectTransform MakeRow(Transform content, float height)
    {
        RectTransform row = NewRect("Row", content);
        LayoutElement element = row.gameObject.AddComponent<LayoutElement>();
        element.minHeight = element.preferredHeight = height;
        return row;
    }

    /// <summary>
    ///     A section header, after a little gap so the groups read as separate.
    /// </summary>
    private void MakeHeader(Transform content, string text)
    {
        // A 10-unit empty row before each header separates the groups.
        MakeRow(content, 10f).name = "Spacer";
        MakeText(content, text, 24f, Bright, TextAlignmentOptions.Center);
    }

    private TextMeshProUGUI MakeText(Transform parent, string text, float size, Color color, TextAlignmentOptions align)
    {
        TextMeshProUGUI label = NewRect("Text", parent).gameObject.AddComponent<TextMeshProUGUI>();
        label.font = _font;
        label.fontSize = size;
        label.color = color;
        label.alignment = align;
        label.enableWordWrapping = true;
        // Labels don't catch raycasts, so clicks and scrolling pass through to the controls and
        // the scroll view.
        label.raycastTarget = false;
        label.text = text;
        return label;
    }

    private Button MakeButton(Transform parent, string text, UnityAction onClick)
    {
        GameObject copy = Instantiate(_buttonTemplate, parent, false);
        copy.name = "Button";

        // The copy must not act as the game's own customize button.
        DestroyImmediate(copy.GetComponent<CustomizeButton>());

        Button button = copy.GetComponent<Button>();
        // A fresh event drops any listeners cloned along with the game's button, so the copy runs
        // only onClick.
        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener(onClick);
        button.interactable = true;

        ClearTooltip(copy);

        copy.GetComponentInChildren<TextMeshProUGUI>(true).text = text;
        // The clone keeps the template's active state, so it is switched on explicitly.
        copy.SetActive(true);
        return button;
    }

    private Toggle MakeToggle(RectTransform parent, string text, bool value, Action<bool> onChange, float labelWidth = 600f)
    {
        GameObject copy = Instantiate(_toggleTemplate.gameObject, parent, false);
        copy.name = "Toggle";

        // The copy is widened to hold its label next to the tick box.
        RectTransform rect = (RectTransform)copy.transform;
        FromLeft(rect);
        rect.localScale = Vector3.one;
        // The tick box takes the first 28 units and the label the rest; with the default 600 the
        // toggle is 628 by 22.
        rect.sizeDelta = new Vector2(28f + labelWidth, 22f);

        if (copy.transform.Find("Background") is RectTransform background)
            FromLeft(background);

        TMP_Text label = copy.GetComponentInChildren<TextMeshProUGUI>(true);
        FromLeft(label.rectTransform);
        // The label starts just right of the 28-unit tick area and is cut off with an ellipsis
        // instead of wrapping.
        label.rectTransform.anchoredPosition = new Vector2(28f, 0f);
        label.rectTransform.sizeDelta = new Vector2(labelWidth, 22f);
        label.margin = Vector4.zero;
        label.alignment = TextAlignmentOptions.Left;
        label.enableWordWrapping = false;
        label.overflowMode = TextOverflowModes.Ellipsis;
        label.text = text;

        Toggle toggle = copy.GetComponent<Toggle>();
        // A fresh event drops listeners cloned with the game's checkbox, and setting the value
        // without notify keeps the build from calling onChange.
        toggle.onValueChanged = new Toggle.ToggleEvent();
        toggle.SetIsOnWithoutNotify(value);
        toggle.interactable = true;
        toggle.onValueChanged.AddListener(v => { onChange(v); });

        ClearTooltip(copy);
        copy.SetActive(true);
        return toggle;
    }

    private void MakeDropdown(RectTransform parent, string caption, List<string> options, int selected, Action<int> onChange)
    {
        GameObject copy = Instantiate(_dropdownTemplate.gameObject, parent, false);
        copy.name = "Dropdown";

        // Drop an open option list the template may have brought along.
        if (copy.transform.Find("Dropdown List") is Transform popup)
            DestroyImmediate(popup.gameObject);

        RectTransform control = (RectTransform)copy.transform;
        // The control sits at the bottom-left of its row, 2 units up and 25 high. The caption sits
        // at 30 and is 18 high, so both fit the 50-unit enum row.
        control.anchorMin = control.anchorMax = control.pivot = Vector2.zero;
        control.anchoredPosition = new Vector2(0f, 2f);
        control.sizeDelta = new Vector2(230f, 25f);
        control.localScale = Vector3.one;

        // The caption is a sibling in the row, not part of the dropdown.
        RectTransform captionRect = MakeText(parent, caption, 14f, Bright, TextAlignmentOptions.Center).rectTransform;
        captionRect.anchorMin = captionRect.anchorMax = captionRect.pivot = Vector2.zero;
        captionRect.anchoredPosition = new Vector2(0f, 30f);
        captionRect.sizeDelta = new Vector2(500f, 18f);

        TMP_Dropdown dropdown = copy.GetComponent<TMP_Dropdown>();
        dropdown.onValueChanged = new TMP_Dropdown.DropdownEvent();
        dropdown.ClearOptions();
        dropdown.AddOptions(options);
        // A missing index (-1) is clamped to the first option.
        dropdown.SetValueWithoutNotify(Mathf.Max(selected, 0));
        // The value was set without notify, so the shown caption is refreshed by hand.
        dropdown.RefreshShownValue();
        dropdown.interactable = true;
        dropdown.onValueChanged.AddListener(i => { onChange(i); });

        copy.SetActive(true);
    }

    /// <summary>
    ///     The game's buttons show a hover text through ButtonSizeTween's custom text;
    ///     the copies show none.
    /// </summary>
    private static void ClearTooltip(GameObject copy)
    {
        if (copy.GetComponent<ButtonSizeTween>() is ButtonSizeTween tween)
            tween.customText = "";
    }

    private static RectTransform NewRect(string name, Transform parent)
    {
        // The new object takes its parent's layer.
        var go = new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer };
        // SetParent with false keeps local values, so the new rect takes its placement relative to
        // the parent.
        go.transform.SetParent(parent, false);
        return (RectTransform)go.transform;
    }

    /// <summary>
    /// Offsets point inward from each edge; for example right 24 becomes offsetMax.x -24.
    /// </summary>
    private static void Stretch(RectTransform rect, float left, float bottom, float right, float top)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = new Vector2(left, bottom);
        rect.offsetMax = new Vector2(-right, -top);
    }

    /// <summary>
    ///     Anchors to the middle-left, keeping the width and height the rect already has.
    /// </summary>
    private static void FromLeft(RectTransform rect)
    {
        rect.pivot = new Vector2(0f, 0.5f);
        rect.anchorMin = rect.anchorMax = new Vector2(0f, 0.5f);
        // The rect's left edge is placed on its parent's left edge, centred vertically.
        rect.anchoredPosition = Vector2.zero;
    }

    private static string Words(string name)
    {
        // Inserts a space between a lowercase letter or digit and a capital, and before the last
        // capital of a run that is followed by a lowercase letter. For example
        // "SameWeaponExcluded" becomes "Same Weapon Excluded" and "UIScale" becomes "UI Scale".
        return Regex.Replace(name, "(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", " ");
    }

    private static Color Hex(string rgb)
    {
        // TryParseHtmlString reads hex colours only with a leading "#", so one is added; its
        // success result is not checked.
        ColorUtility.TryParseHtmlString("#" + rgb, out Color color);
        return color;
    }
}
