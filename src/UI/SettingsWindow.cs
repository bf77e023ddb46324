/*
 * Draws a draggable window listing every entry in the mod's config file, grouped by section, with
 * an editor picked from each entry's type and a foldout for choosing allowed weapons. Create must
 * run first. It stores the config, binds the menu key and puts this component on a hidden
 * GameObject that lasts across scene loads. On each key press, Update decides whether this window
 * or the native menu opens, LateUpdate frees the cursor while either is open, and OnGUI draws the
 * window only while it is open. Edits go straight back into the entries, and only when a control
 * returns a value that differs from the stored one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace JaldaTor.UI;

/// <summary>
/// A window for changing the settings in-game. Everything is read and written
/// through <see cref="ConfigEntryBase"/>, so this covers every option in the
/// config file.
///
/// Gameplay settings only take effect for whoever hosts the lobby; they are
/// just shown here for anyone who wants to look.
/// </summary>
internal class SettingsWindow : MonoBehaviour
{
    /// <summary>
    /// Set in Create. Update and the window title read it, so Create has to run before this
    /// component updates.
    /// </summary>
    private static ConfigEntry<KeyCode> _toggleKey;
    private static ConfigFile _config;

    /// <summary>
    /// Position and size of the window. GUILayout.Window returns the dragged rect each frame, and
    /// it is stored back here.
    /// </summary>
    private Rect _rect = new Rect(40f, 40f, 480f, 560f);
    private Vector2 _scroll;
    /// <summary>
    /// Whether this window is showing. The native menu's state is read separately through
    /// NativeMenu.IsOpen.
    /// </summary>
    private bool _open;
    /// <summary>
    /// Open state of the weapon foldout, kept only for the session.
    /// </summary>
    private bool _showWeaponList;

    private GUIStyle _header, _hint;

    public static void Create(ConfigFile config)
    {
        _config = config;

        // Shown but not editable in the window, so nobody can lock themselves out of it
        _toggleKey = config.Bind("General", "MenuKey", KeyCode.F4,
            "Key that opens and closes the JaldaTor settings window.");

        // HideAndDontSave together with DontDestroyOnLoad keeps the object out of the hierarchy
        // and alive across scene changes, so the key works on every map.
        var go = new GameObject("JaldaTor.SettingsWindow");
        go.hideFlags = HideFlags.HideAndDontSave;
        DontDestroyOnLoad(go);
        go.AddComponent<SettingsWindow>();

        NativeMenu.Create(go, config);
    }

    private void Update()
    {
        if (!Input.GetKeyDown(_toggleKey.Value)) return;

        // A press while this window is open always closes it. NativeMenu.Toggle is only consulted
        // while it is shut.
        if (_open)
        {
            _open = false;
            return;
        }

        // Our own window only opens when the native menu does not take the key
        if (!NativeMenu.Toggle()) _open = true;
    }

    /// <summary>
    /// Unity's cursor lock can be undone after the game's own Update has run, so
    /// this is applied here, once everything else has finished, while a window is open.
    /// </summary>
    private void LateUpdate()
    {
        if (_open || NativeMenu.IsOpen)
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
    }

    private void OnGUI()
    {
        if (!_open) return;

        // Styles are built on the first draw because GUI.skin can only be read inside OnGUI. Both
        // styles are made together, so checking _header covers _hint too.
        if (_header == null)
        {
            _header = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, fontSize = 14 };
            _hint = new GUIStyle(GUI.skin.label) { fontSize = 11, wordWrap = true };
            _hint.normal.textColor = new Color(0.75f, 0.75f, 0.75f);
        }

        // The title reads the key on every draw, so a rebound key shows up right away.
        _rect = GUILayout.Window(19796, _rect, DrawWindow, Plugin.Name + " " + Plugin.Version + "   (" + _toggleKey.Value + " to close)");
    }

    private void DrawWindow(int id)
    {
        _scroll = GUILayout.BeginScrollView(_scroll);

        GUILayout.Label("Gameplay settings only take effect for the lobby host.", _hint);

        // One group per section
        foreach (var group in _config.GroupBy(e => e.Key.Section))
        {
            GUILayout.Space(8);
            GUILayout.Label(group.Key, _header);

            foreach (var setting in group)
                DrawEntry(setting.Value);
        }

        GUILayout.EndScrollView();

        // Only the top 22 pixels act as the drag handle; the huge width just spans the whole
        // window. Controls below still get their clicks.
        GUI.DragWindow(new Rect(0f, 0f, 10000f, 22f));
    }

    /// <summary>
    /// Chooses one editor per entry from its setting type. Each branch writes BoxedValue only when
    /// the control returns something new, so an untouched frame writes nothing.
    /// </summary>
    private void DrawEntry(ConfigEntryBase entry)
    {
        // Bespoke editors first
        if (entry == Weapons.WeaponRandomizer.SameWeaponExcludedEntry)
        {
            DrawExcludedWeapons();
            return;
        }

        var type = entry.SettingType;
        var name = entry.Definition.Key;

        if (type == typeof(bool))
        {
            var value = (bool)entry.BoxedValue;
            var toggled = GUILayout.Toggle(value, " " + name);
            if (toggled != value) entry.BoxedValue = toggled;
        }
        else if (type.IsEnum && type != typeof(KeyCode))
        {
            GUILayout.Label(name);

            var names = Enum.GetNames(type);
            // A stored value whose text is not one of the enum's names gives -1, which the grid
            // draws with nothing selected.
            var current = Array.IndexOf(names, entry.BoxedValue.ToString());
            // At most three columns, so an enum with seven names takes three rows.
            var picked = GUILayout.SelectionGrid(current, names, Mathf.Min(names.Length, 3));
            if (picked != current) entry.BoxedValue = Enum.Parse(type, names[picked]);
        }
        else if (type == typeof(int) && entry.Description.AcceptableValues is AcceptableValueRange<int> ints)
        {
            // Only ints with a range get a slider; others fall through to the read-only label. The
            // slider yields a float that is rounded, so 3.6 stores 4.
            var value = (int)entry.BoxedValue;
            GUILayout.Label(name + ": " + value);
            var picked = Mathf.RoundToInt(GUILayout.HorizontalSlider(value, ints.MinValue, ints.MaxValue));
            if (picked != value) entry.BoxedValue = picked;
        }
        else if (type == typeof(float) && entry.Description.AcceptableValues is AcceptableValueRange<float> floats)
        {
            var value = (float)entry.BoxedValue;
            GUILayout.Label(name + ": " + value.ToString("0.00"));
            var picked = GUILayout.HorizontalSlider(value, floats.MinValue, floats.MaxValue);
            // Approximately keeps tiny float drift from the slider from counting as an edit.
            if (!Mathf.Approximately(picked, value)) entry.BoxedValue = picked;
        }
        else if (type == typeof(string))
        {
            GUILayout.Label(name);
            var value = (string)entry.BoxedValue;
            var typed = GUILayout.TextField(value);
            if (typed != value) entry.BoxedValue = typed;
        }
        else
        {
            // Anything else (a key code, for instance) is shown but left alone
            GUILayout.Label(name + ": " + entry.BoxedValue);
        }

        // Every entry drawn here, apart from the weapon editor, gets its config description below
        // it in the small grey style.
        GUILayout.Label(entry.Description.Description, _hint);
    }

    /// <summary>
    /// Behind a foldout, because the game's full weapon list would otherwise bury
    /// everything else.
    /// </summary>
    private void DrawExcludedWeapons()
    {
        // This set is changed in place below and only stored again through SetExcluded.
        var excluded = Weapons.WeaponRandomizer.Excluded();
        var all = SpawnerManager.AllWeapons;

        // The list only exists once the game's gear has loaded, but the window can be
        // open before then
        var summary = all == null ? "" : " (" + all.Count(w => !excluded.Contains(w.name)) + " of " + all.Length + " allowed)";
        // Drawn with the button style, so it works as a foldout header that stays pressed while
        // open.
        _showWeaponList = GUILayout.Toggle(_showWeaponList, " Choose which weapons are allowed" + summary, GUI.skin.button);
        if (!_showWeaponList) return;

        if (all == null)
        {
            GUILayout.Label("The weapon list is not loaded yet. Open the play menu once and come back.", _hint);
            return;
        }

        var changed = false;
        // Sorted by internal name so rows keep a fixed order between frames. The label shows
        // DisplayName instead.
        foreach (var weapon in all.OrderBy(w => w.name))
        {
            var allowed = !excluded.Contains(weapon.name);
            var pick = GUILayout.Toggle(allowed, " " + Weapons.WeaponRandomizer.DisplayName(weapon));
            if (pick == allowed) continue;

            if (pick) excluded.Remove(weapon.name);
            else excluded.Add(weapon.name);
            changed = true;
        }

        // The value is only stored once something changes
        if (changed) Weapons.WeaponRandomizer.SetExcluded(excluded);
    }
}
