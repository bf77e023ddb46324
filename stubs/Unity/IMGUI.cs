// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUISkin, KeyCode): plain replacement written
// from the plug-in's calls, not Unity's code. Nothing is drawn. Each OnGUI pass records the controls laid out in
// order (Host.GuiControls, the last whole pass); Host.Act(index, value) makes control `index` of the next pass
// return that value, as a click or an edit by the player would.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Delete, UpArrow, DownArrow, RightArrow, LeftArrow,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt, Mouse0, Mouse1, Mouse2
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class GUIStyleState
    {
        public Color textColor = Color.white;
    }

    public class GUIStyle
    {
        public string name = "";
        public int fontSize;
        public FontStyle fontStyle;
        public bool wordWrap;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            name = other.name;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            wordWrap = other.wordWrap;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle label = new GUIStyle { name = "label" }, button = new GUIStyle { name = "button" };
    }

    public sealed class GUILayoutOption { }

    // One control of an OnGUI pass: its kind (Label, Button, Toggle, SelectionGrid, Slider, TextField, Window),
    // its text, the value it was given, the choices of a grid and the style's name.
    public sealed class GuiControl
    {
        public string Kind, Text, Style;
        public object Value;
        public string[] Options;
        public override string ToString() => Kind + " \"" + Text + "\" = " + Value;
    }

    public static class GUI
    {
        private static GUISkin _skin;
        internal static List<GuiControl> current = new List<GuiControl>(), last = new List<GuiControl>();
        internal static readonly Dictionary<int, object> acts = new Dictionary<int, object>();
        private static bool _inPass;

        public static GUISkin skin
        {
            get
            {
                if (!_inPass) throw new ArgumentException("You can only call GUI functions from inside OnGUI.");
                return _skin ??= new GUISkin();
            }
        }

        internal static void BeginPass()
        {
            current = new List<GuiControl>();
            _inPass = true;
        }

        internal static void EndPass()
        {
            _inPass = false;
            last = current;
            acts.Clear();
        }

        // Records a control and returns the value the host set for it, else the one it was given.
        internal static T Control<T>(string kind, string text, T value, GUIStyle style = null, string[] options = null)
        {
            if (!_inPass) throw new ArgumentException("You can only call GUI functions from inside OnGUI.");
            var index = current.Count;
            current.Add(new GuiControl { Kind = kind, Text = text, Value = value, Options = options, Style = style?.name });
            return acts.TryGetValue(index, out var acted) ? (T)acted : value;
        }

        public delegate void WindowFunction(int id);

        public static void DragWindow(Rect position) { }
    }

    public static class GUILayout
    {
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
        {
            GUI.Control("Window", text, screenRect);
            func(id);
            return screenRect;
        }

        public static void Label(string text, params GUILayoutOption[] options) => GUI.Control("Label", text, text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Control("Label", text, text, style);
        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Control("Button", text, false);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => GUI.Control("Toggle", text, value);
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Control("Toggle", text, value, style);
        public static string TextField(string text, params GUILayoutOption[] options) => GUI.Control("TextField", text, text);

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) =>
            Mathf.Clamp(GUI.Control("Slider", leftValue + ".." + rightValue, value), Mathf.Min(leftValue, rightValue), Mathf.Max(leftValue, rightValue));

        public static int SelectionGrid(int selected, string[] texts, int xCount, params GUILayoutOption[] options) =>
            GUI.Control("SelectionGrid", string.Join("|", texts), selected, null, texts);

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        public static void Space(float pixels) { }
    }

}
