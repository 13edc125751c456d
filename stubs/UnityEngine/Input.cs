// Stand-in for the Unity engine: Input, Event, KeyCode and Cursor, fed by the commands that the host reads from
// standard input (DESIGN.md "Input without a screen"), applied between frames one at a time.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, KeyDown = 4, Repaint = 7, Used = 12 }

    public sealed class Event
    {
        internal Vector2 screenPos;        // GUI screen space: pixels, y down
        internal string clickText;         // set on the MouseDown of a `click` command

        public EventType type;
        public KeyCode keyCode;
        public int button;

        public static Event current { get; internal set; }

        // In GUI space: through the inverse of GUI.matrix and the current scroll view.
        public Vector2 mousePosition => GUI.ToGui(screenPos);

        public void Use() { type = EventType.Used; }
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState;
        public static bool visible = true;
    }

    public static class Input
    {
        public static Vector3 mousePosition => Commands.mouse;
        public static Vector2 mouseScrollDelta => Commands.scroll;
        public static bool anyKeyDown => Commands.down.Count > 0;

        /// <summary>
        /// A key command keeps a key down only until EndFrame clears down, which is one frame, and
        /// a hold command keeps it held until unscaledTime passes its end, whereas Unity reports a
        /// real key for as long as it is pressed.
        /// </summary>
        public static bool GetKey(KeyCode key) => Commands.Held(key);
        public static bool GetKeyDown(KeyCode key) => Commands.down.Contains(key);
        public static bool GetMouseButton(int button) => Commands.Held(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => Commands.down.Contains(KeyCode.Mouse0 + button);

        /// <summary>
        /// Only the two mouse axes exist here, fed by the look command and zeroed at each EndFrame,
        /// so axes that a default Unity project defines, such as Horizontal, throw here.
        /// </summary>
        public static float GetAxisRaw(string axisName)
        {
            switch (axisName)
            {
                case "Mouse X": return Commands.look.x;
                case "Mouse Y": return Commands.look.y;
                default: throw new ArgumentException("Input Axis " + axisName + " is not setup.");
            }
        }
    }

    internal static class Commands
    {
        static readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
        static readonly List<Event> events = new List<Event>();
        static readonly Dictionary<KeyCode, float> holdEnd = new Dictionary<KeyCode, float>();
        internal static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        internal static Vector3 mouse = new Vector3(640f, 360f, 0f);
        internal static Vector2 look, scroll;
        static float blockedUntil;
        static string clickText;
        static float clickDeadline;
        static bool clickTargetSet;
        static Vector2 clickTarget;
        static int fieldIndex = -1;
        static string fieldText;

        internal static Vector2 MouseGui => new Vector2(mouse.x, Screen.height - mouse.y);

        internal static void Start(TextReader input)
        {
            var t = new Thread(() =>
            {
                string line;
                try { while ((line = input.ReadLine()) != null) lines.Enqueue(line); }
                catch (IOException) { }
            }) { IsBackground = true, Name = "stdin commands" };
            t.Start();
        }

        internal static bool Held(KeyCode k) => down.Contains(k) || holdEnd.TryGetValue(k, out float end) && Time.unscaledTime < end;

        internal static List<Event> TakeEvents()
        {
            var l = new List<Event>(events);
            events.Clear();
            return l;
        }

        internal static void OfferClickTarget(string text, Vector2 centre)
        {
            if (clickText == null || clickTargetSet || text.IndexOf(clickText, StringComparison.OrdinalIgnoreCase) < 0) return;
            clickTargetSet = true;
            clickTarget = centre;
        }

        internal static void ClickDone() { clickText = null; clickTargetSet = false; }

        internal static bool TakeField(int index, out string text)
        {
            text = fieldText;
            if (index != fieldIndex) return false;
            fieldIndex = -1;
            return true;
        }

        /// <summary>
        /// At most one command line is applied per frame. While a click is pending, no further line
        /// is read until the click lands on an offered button or two seconds of unscaled time pass,
        /// and a wait blocks reading in the same way.
        /// </summary>
        internal static void BeginFrame()
        {
            if (clickText != null)
            {
                if (clickTargetSet)
                {
                    mouse = new Vector3(clickTarget.x, Screen.height - clickTarget.y, 0f);
                    events.Add(new Event { type = EventType.MouseDown, button = 0, screenPos = clickTarget, clickText = clickText });
                    clickTargetSet = false;
                }
                else if (Time.unscaledTime >= clickDeadline)
                {
                    var shown = new List<string>();
                    foreach (GUI.Drawn d in GUI.lastDrawn) if (d.kind == "button") shown.Add("\"" + d.text + "\"");
                    Console.WriteLine("no button: " + clickText);
                    Console.WriteLine("buttons on screen: " + string.Join(" ", shown));
                    clickText = null;
                }
                return;
            }
            if (Time.unscaledTime < blockedUntil) return;
            while (lines.TryDequeue(out string line))
            {
                line = line.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                try { Apply(line); }
                catch (FormatException) { Console.WriteLine("bad command: " + line); }
                catch (OverflowException) { Console.WriteLine("bad command: " + line); }
                break;
            }
        }

        internal static void EndFrame()
        {
            down.Clear();
            look = scroll = Vector2.zero;
            events.Clear();
        }

        static float F(string s) => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);

        static KeyCode Key(string s)
        {
            // Enum.TryParse also accepts numeric strings such as 13, so those are rejected and
            // only key names are allowed.
            if (!Enum.TryParse(s, true, out KeyCode k) || int.TryParse(s, out _)) throw new FormatException();
            return k;
        }

        static void Press(KeyCode k, float seconds)
        {
            down.Add(k);
            if (seconds > 0) holdEnd[k] = Time.unscaledTime + seconds;
            var e = new Event { screenPos = MouseGui };
            if (k >= KeyCode.Mouse0 && k <= KeyCode.Mouse6) { e.type = EventType.MouseDown; e.button = k - KeyCode.Mouse0; }
            else { e.type = EventType.KeyDown; e.keyCode = k; }
            events.Add(e);
        }

        static KeyCode MouseKey(string s)
        {
            int b = int.Parse(s, CultureInfo.InvariantCulture);
            if (b < 0 || b > 6) throw new FormatException();
            return KeyCode.Mouse0 + b;
        }

        static void Apply(string line)
        {
            string[] w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            string rest = w.Length > 1 ? line.Substring(line.IndexOf(w[1], w[0].Length, StringComparison.Ordinal)) : "";
            switch (w[0])
            {
                case "wait" when w.Length == 2: blockedUntil = Time.unscaledTime + F(w[1]); break;
                case "click" when w.Length > 1:
                    clickText = rest;
                    clickTargetSet = false;
                    clickDeadline = Time.unscaledTime + 2f;
                    break;
                case "field" when w.Length > 1:
                    int n = int.Parse(w[1], CultureInfo.InvariantCulture);
                    int fields = GUI.lastDrawn.FindAll(d => d.kind == "field" || d.kind == "password").Count;
                    if (n < 0 || n >= fields) { Console.WriteLine("no field: " + n + " (" + fields + " on screen)"); break; }
                    // The text is what follows the number after one space; it may be empty or hold spaces.
                    int at = line.IndexOf(w[1], w[0].Length, StringComparison.Ordinal) + w[1].Length;
                    fieldIndex = n;
                    fieldText = at < line.Length ? line.Substring(at + 1) : "";
                    break;
                case "key" when w.Length == 2: Press(Key(w[1]), 0f); break;
                case "hold" when w.Length == 3: Press(Key(w[1]), F(w[2])); break;
                case "mouse" when w.Length == 2: Press(MouseKey(w[1]), 0f); break;
                case "hold-mouse" when w.Length == 3: Press(MouseKey(w[1]), F(w[2])); break;
                case "point" when w.Length == 3: mouse = new Vector3(F(w[1]), F(w[2]), 0f); break;
                case "look" when w.Length == 3: look = new Vector2(F(w[1]), F(w[2])); break;
                case "scroll" when w.Length == 2: scroll = new Vector2(0f, F(w[1])); break;
                case "screen" when w.Length == 1: Console.WriteLine(GUI.Listing()); break;
                case "quit" when w.Length == 1: Application.Quit(); break;
                default: Console.WriteLine("unknown command: " + line); break;
            }
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39,
        LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270,
        KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304,
        RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        RightMeta = 309, RightCommand = 309, RightApple = 309, LeftMeta = 310, LeftCommand = 310, LeftApple = 310,
        LeftWindows = 311, RightWindows = 312, AltGr = 313, Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }
}
