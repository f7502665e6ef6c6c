// Stand-in for Unity's legacy Input, Screen and immediate-mode GUI. It is not Unity: the keyboard is
// standard input, a line at a time, and the screen is the terminal, which shows each frame's GUI text.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        RightShift = 303, LeftShift = 304, Mouse0 = 323, Mouse1, Mouse2
    }

    public static class Input
    {
        static readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
        static HashSet<KeyCode> held = new HashSet<KeyCode>(), last = new HashSet<KeyCode>();
        static HashSet<KeyCode> next;

        /// <summary>Reads key lines from a reader (the player's standard input) on a thread of its own.</summary>
        public static void Listen(TextReader reader)
        {
            new Thread(() => { string line; try { while ((line = reader.ReadLine()) != null) lines.Enqueue(line); } catch (IOException) { } }) { IsBackground = true }.Start();
        }
        /// <summary>Queues a line of key names, held from the next frame until the next line; an empty line lets go.</summary>
        public static void Type(string line) => lines.Enqueue(line);

        internal static void Tick()
        {
            last = held;
            if (lines.TryDequeue(out var line)) next = Parse(line);
            if (next != null) { held = next; next = null; } else held = new HashSet<KeyCode>(held);
        }
        internal static void Release() { while (lines.TryDequeue(out _)) { } held = new HashSet<KeyCode>(); last = held; next = null; }

        static HashSet<KeyCode> Parse(string line)
        {
            var keys = new HashSet<KeyCode>();
            foreach (var word in line.Split(new[] { ' ', ',', '+' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string w = word.ToLowerInvariant();
                if (w.Length == 1 && w[0] >= 'a' && w[0] <= 'z') keys.Add(KeyCode.A + (w[0] - 'a'));
                else if (w.Length == 1 && w[0] >= '0' && w[0] <= '9') keys.Add(KeyCode.Alpha0 + (w[0] - '0'));
                else switch (w)
                {
                    case "space": keys.Add(KeyCode.Space); break;
                    case "enter": case "return": keys.Add(KeyCode.Return); break;
                    case "escape": case "esc": keys.Add(KeyCode.Escape); break;
                    case "tab": keys.Add(KeyCode.Tab); break;
                    case "shift": keys.Add(KeyCode.LeftShift); break;
                    case "up": keys.Add(KeyCode.UpArrow); break;
                    case "down": keys.Add(KeyCode.DownArrow); break;
                    case "left": keys.Add(KeyCode.LeftArrow); break;
                    case "right": keys.Add(KeyCode.RightArrow); break;
                    default: Console.Error.WriteLine("Unknown key: " + word); break;
                }
            }
            return keys;
        }

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => held.Contains(key) && !last.Contains(key);
        public static bool anyKeyDown { get { foreach (var k in held) if (!last.Contains(k)) return true; return false; } }
        // There is no mouse: buttons stay up and the axes rest at zero.
        public static bool GetMouseButton(int button) => false;
        public static bool GetMouseButtonDown(int button) => false;
        public static float GetAxisRaw(string axis) => 0f;
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1600 by 900 in this stub, whereas Unity reports the real size of the game
        /// window.
        /// </summary>
        public static int width => 1600;
        public static int height => 900;
        static string shown;
        /// <summary>Where each changed screen is written; the player points it at standard output.</summary>
        public static TextWriter Output;
        /// <summary>The last frame's screen text.</summary>
        public static string Text { get; private set; } = "";
        internal static void Show(string text)
        {
            Text = text;
            if (text == shown) return;
            shown = text;
            if (Output != null && text.Length > 0) { Output.WriteLine("---- frame " + Time.frameCount + " ----"); Output.WriteLine(text); Output.Flush(); }
        }
        internal static void Reset() { shown = null; Text = ""; Shown = Color.black; }
        /// <summary>The colour of the last frame presented to the screen (the stand-in renders no more than a camera's background).</summary>
        internal static Color Shown = Color.black;
        internal static void Present(Texture frame) { if (frame != null) Shown = frame.fill; }
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum EventType { MouseDown, MouseUp, MouseMove, MouseDrag, KeyDown, KeyUp, ScrollWheel, Repaint, Layout }

    public sealed class Event
    {
        /// <summary>
        /// This stub always gives the same object, with a Repaint type and a mouse position of (-1,
        /// -1); in Unity, Event.current is null outside OnGUI and changes with each event.
        /// </summary>
        public static Event current { get; } = new Event();
        public Vector2 mousePosition => new Vector2(-1, -1);
        public EventType type => EventType.Repaint;
    }

    public sealed class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }
    public sealed class GUIStyleState { public Color textColor = Color.black; public Texture2D background; }
    public sealed class GUIStyle
    {
        public static GUIStyle none => new GUIStyle();
        public Font font; public int fontSize; public bool richText, wordWrap; public TextAnchor alignment; public FontStyle fontStyle;
        public GUIStyleState normal = new GUIStyleState(); public RectOffset padding = new RectOffset(), margin = new RectOffset();
        public GUIStyle() { }
        /// <summary>
        /// The margin is not copied here and stays a new zero RectOffset, unlike Unity, whose copy
        /// constructor gives a style identical to the given one.
        /// </summary>
        public GUIStyle(GUIStyle other) { font = other.font; fontSize = other.fontSize; richText = other.richText; wordWrap = other.wordWrap; alignment = other.alignment; fontStyle = other.fontStyle; normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background }; padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom); }
    }
    public sealed class GUISkin { public GUIStyle label = new GUIStyle { wordWrap = true }; public GUIStyle button = new GUIStyle { alignment = TextAnchor.MiddleCenter }; public GUIStyle box = new GUIStyle(); }

    public static class GUI
    {
        static readonly StringBuilder text = new StringBuilder();
        static readonly List<Rect> groups = new List<Rect>();
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin { get; } = new GUISkin();
        internal static void BeginFrame() => text.Clear();
        internal static void Reset() { color = Color.white; matrix = Matrix4x4.identity; groups.Clear(); }
        internal static string EndFrame() => text.ToString().TrimEnd();
        static void Write(string value) { if (!string.IsNullOrEmpty(value)) text.AppendLine(value); }
        public static void Label(Rect position, string value) => Write(value);
        public static void Label(Rect position, string value, GUIStyle style) => Write(value);
        /// <summary>
        /// Never reports a click, unlike Unity, which returns true in the frame the button is
        /// clicked; here the label only goes into the frame's screen text, wrapped in brackets.
        /// </summary>
        public static bool Button(Rect position, string value) { Write(value == "" ? null : "[" + value + "]"); return false; }
        public static bool Button(Rect position, string value, GUIStyle style) => Button(position, value);
        /// <summary>
        /// Returns the value unchanged, where Unity returns the value the user drags the slider to.
        /// </summary>
        public static float HorizontalSlider(Rect position, float value, float left, float right) => value;
        /// <summary>
        /// Draws nothing in this stub, unlike Unity.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode mode) { }
        public static void Box(Rect position, string value) => Write(value);
        public static void BeginGroup(Rect position) => groups.Add(position);
        public static void EndGroup() { if (groups.Count > 0) groups.RemoveAt(groups.Count - 1); }
    }
}
