// Stand-in for Unity's immediate-mode GUI (UnityEngine.IMGUIModule): GUI, GUILayout, GUIContent,
// GUIStyle, GUILayoutOption, GUIUtility. Nothing is drawn; every text passed in is recorded in
// GUI.Drawn. Each public overload is a real, non-inlined method that records through one internal
// recorder and never calls another public overload, so a patch on it runs once per draw.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class GUIContent
    {
        public static GUIContent none = new GUIContent("");

        string m_Text = "";

        public GUIContent() { }

        public GUIContent(string text) { m_Text = text; }

        public string text
        {
            get { return m_Text; }
            set { m_Text = value; }
        }
    }

    public class GUIStyle
    {
    }

    public sealed class GUILayoutOption
    {
        internal readonly string Kind;
        internal readonly object Value;

        internal GUILayoutOption(string kind, object value)
        {
            Kind = kind;
            Value = value;
        }
    }

    public static class GUIUtility
    {
        /// <summary>
        /// Holds a plain string in this stub, unlike Unity, which reads and writes the system
        /// clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    public static class GUI
    {
        /// <summary>Stand-in: every text drawn in the current IMGUI pass, in draw order.</summary>
        public static readonly List<string> Drawn = new List<string>();

        static readonly List<string> s_clicks = new List<string>();

        public static Color color { get; set; } = Color.white;
        /// <summary>
        /// Only stored: Button and Toggle still take a queued click when this is false, unlike
        /// Unity, where a disabled control ignores input.
        /// </summary>
        public static bool enabled { get; set; } = true;

        /// <summary>Stand-in: the next Button/Toggle drawn with exactly this text (as drawn, after
        /// any patch) is clicked once.</summary>
        public static void ClickNext(string text) { s_clicks.Add(text); }

        internal static void BeginPass() { Drawn.Clear(); }

        internal static void Record(string text) { Drawn.Add(text ?? ""); }

        /// <summary>Records a clickable control; true when a pending click matches its text.</summary>
        internal static bool Press(string text)
        {
            Record(text);
            int i = s_clicks.IndexOf(text ?? "");
            if (i < 0) return false;
            s_clicks.RemoveAt(i);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Label(Rect position, string text) { Record(text); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Label(Rect position, GUIContent content) { Record(content?.text); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Label(Rect position, string text, GUIStyle style) { Record(text); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Label(Rect position, GUIContent content, GUIStyle style) { Record(content?.text); }

        /// <summary>
        /// Returns true only when ClickNext has queued this exact text, unlike Unity, where a mouse
        /// click in the current event makes it true.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Button(Rect position, string text) { return Press(text); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Button(Rect position, GUIContent content) { return Press(content?.text); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Toggle(Rect position, bool value, string text) { return Press(text) ? !value : value; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Toggle(Rect position, bool value, GUIContent content) { return Press(content?.text) ? !value : value; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Box(Rect position, string text) { Record(text); }
    }

    public static class GUILayout
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Label(string text, params GUILayoutOption[] options) { GUI.Record(text); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Label(GUIContent content, params GUILayoutOption[] options) { GUI.Record(content?.text); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { GUI.Record(text); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Button(string text, params GUILayoutOption[] options) { return GUI.Press(text); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Button(GUIContent content, params GUILayoutOption[] options) { return GUI.Press(content?.text); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) { return GUI.Press(text); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) { return GUI.Press(text) ? !value : value; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Toggle(bool value, GUIContent content, params GUILayoutOption[] options) { return GUI.Press(content?.text) ? !value : value; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string TextField(string text, params GUILayoutOption[] options)
        {
            GUI.Record(text);
            return text;
        }

        /// <summary>
        /// These do nothing here, unlike Unity, where they open and close layout groups.
        /// </summary>
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }

        public static GUILayoutOption Width(float width) { return new GUILayoutOption("Width", width); }
        public static GUILayoutOption ExpandWidth(bool expand) { return new GUILayoutOption("ExpandWidth", expand); }
    }
}
