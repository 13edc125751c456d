// Stand-in for the Unity engine: immediate-mode GUI without a screen. OnGUI runs once per input event and once
// for Repaint each frame; the Repaint pass records every label, button, field, slider and box with its screen rect.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public class GUIContent
    {
        public string text;

        public GUIContent() { text = ""; }
        public GUIContent(string text) { this.text = text ?? ""; }

        public static GUIContent none => new GUIContent();
    }

    public class GUIStyleState
    {
        public Color textColor = Color.black;
        public Texture2D background;
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState();
        public TextAnchor alignment;
        public int fontSize;
        public FontStyle fontStyle;
        public bool wordWrap, richText = true;

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
            alignment = other.alignment;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            wordWrap = other.wordWrap;
            richText = other.richText;
        }

        public static GUIStyle none { get; } = new GUIStyle();

        // Approximate metrics: a character is about half the font size wide, a line 1.25 times its height.
        float Size => fontSize > 0 ? fontSize : 13f;
        float CharW => Size * (fontStyle == FontStyle.Bold || fontStyle == FontStyle.BoldAndItalic ? 0.56f : 0.52f);
        float LineH => (float)Math.Ceiling(Size * 1.25f);

        static readonly Regex Tags = new Regex("</?(b|i|size|color)(=[^>]*)?>");
        static string Plain(string s, bool rich) => rich ? Tags.Replace(s, "") : s;

        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = Plain(content?.text ?? "", richText).Split('\n');
            int longest = 0;
            foreach (string l in lines) longest = Math.Max(longest, l.Length);
            return new Vector2((float)Math.Ceiling(longest * CharW), lines.Length * LineH);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            int rows = 0;
            foreach (string l in Plain(content?.text ?? "", richText).Split('\n'))
                rows += wordWrap && width > 0 ? Math.Max(1, (int)Math.Ceiling(l.Length * CharW / width)) : 1;
            return rows * LineH;
        }
    }

    public sealed class GUISkin
    {
        /// <summary>
        /// Only the label style exists in this skin, whereas Unity's GUISkin also carries button,
        /// box, textField and the other control styles.
        /// </summary>
        public GUIStyle label = new GUIStyle { normal = new GUIStyleState { textColor = new Color(0.9f, 0.9f, 0.9f) }, wordWrap = true };
    }

    public static class GUI
    {
        internal sealed class Drawn { public string kind, text; public Rect rect; public bool disabled; }

        static readonly GUISkin builtinSkin = new GUISkin();
        static readonly Stack<Vector2> scrolls = new Stack<Vector2>();
        static Vector2 offset;                 // where the current scroll view's content origin lies in GUI space
        static string nextName, focused = "";
        static int fieldIndex;
        static bool repaint;
        static List<Drawn> drawing = new List<Drawn>();
        internal static List<Drawn> lastDrawn = new List<Drawn>();

        public static Color color = Color.white;
        public static bool enabled = true;
        public static Matrix4x4 matrix = Matrix4x4.identity;
        public static GUISkin skin = builtinSkin;

        // One pass per pending input event, then the Repaint pass; GUI state is reset before every OnGUI call.
        internal static void RunPasses(List<Action> onGUIs, Action<Action> call)
        {
            foreach (Event e in Commands.TakeEvents()) Pass(e, onGUIs, call);
            drawing = new List<Drawn>();
            repaint = true;
            Pass(new Event { type = EventType.Repaint, screenPos = Commands.MouseGui }, onGUIs, call);
            repaint = false;
            lastDrawn = drawing;
            Event.current = null;
        }

        static void Pass(Event e, List<Action> onGUIs, Action<Action> call)
        {
            Event.current = e;
            fieldIndex = 0;
            foreach (Action a in onGUIs)
            {
                color = Color.white; enabled = true; matrix = Matrix4x4.identity; skin = builtinSkin;
                offset = Vector2.zero; scrolls.Clear(); nextName = null;
                call(a);
            }
        }

        internal static Vector2 ToGui(Vector2 screen)
        {
            Vector3 p = matrix.inverse.MultiplyPoint(screen);
            return new Vector2(p.x - offset.x, p.y - offset.y);
        }

        static Rect ToScreen(Rect r)
        {
            float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
            for (int i = 0; i < 4; i++)
            {
                Vector3 p = matrix.MultiplyPoint(new Vector3(r.x + offset.x + (i & 1) * r.width, r.y + offset.y + (i >> 1) * r.height, 0f));
                x0 = Math.Min(x0, p.x); y0 = Math.Min(y0, p.y); x1 = Math.Max(x1, p.x); y1 = Math.Max(y1, p.y);
            }
            return Rect.MinMaxRect(x0, y0, x1, y1);
        }

        static void Record(string kind, string text, Rect r)
        {
            if (repaint) drawing.Add(new Drawn { kind = kind, text = text ?? "", rect = ToScreen(r), disabled = !enabled });
        }

        static string TakeName() { string n = nextName; nextName = null; return n; }

        static bool MouseDownIn(Rect r, out Event e)
        {
            e = Event.current;
            return e != null && e.type == EventType.MouseDown && enabled && r.Contains(e.mousePosition);
        }

        // The `screen` listing of the last Repaint pass.
        internal static string Listing()
        {
            var sb = new StringBuilder("--- screen\n");
            foreach (Drawn d in lastDrawn)
                sb.Append(d.kind).Append(" \"").Append(d.text.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n")).Append("\" ")
                    .Append(string.Format(CultureInfo.InvariantCulture, "{0:0},{1:0},{2:0},{3:0}", d.rect.x, d.rect.y, d.rect.width, d.rect.height))
                    .Append(d.disabled ? " disabled\n" : "\n");
            return sb.Append("--- end").ToString();
        }

        public static void Label(Rect position, string text, GUIStyle style) { Record("label", text, position); }

        public static void Box(Rect position, GUIContent content, GUIStyle style) { Record("box", content?.text, position); }

        public static bool Button(Rect position, string text, GUIStyle style) => DoButton(position, text ?? "");
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => DoButton(position, content?.text ?? "");

        static bool DoButton(Rect r, string text)
        {
            TakeName();
            Record("button", text, r);
            // During Repaint each enabled button offers its text and screen centre, so a pending
            // click command can aim at the first button whose text contains it; Unity has no such
            // hook.
            if (repaint && enabled) Commands.OfferClickTarget(text, ToScreen(r).center);
            // The button reports a click on the MouseDown event itself, whereas Unity's GUI.Button
            // returns true on the mouse-up that follows a press inside it.
            if (!MouseDownIn(r, out Event e) || e.button != 0) return false;
            if (e.clickText != null && text.IndexOf(e.clickText, StringComparison.OrdinalIgnoreCase) < 0) return false;
            e.Use();
            if (e.clickText != null) Commands.ClickDone();
            return true;
        }

        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
            => DoField(position, text, maxLength, '\0');

        public static string PasswordField(Rect position, string password, char maskChar, int maxLength, GUIStyle style)
            => DoField(position, password, maxLength, maskChar);

        static string DoField(Rect r, string text, int maxLength, char mask)
        {
            string name = TakeName();
            text = text ?? "";
            // Text arrives only through a field command that names this field by its drawing order
            // in the pass, and it replaces the whole value, whereas Unity edits a focused field
            // from KeyDown events.
            if (Commands.TakeField(fieldIndex++, out string typed))
            {
                text = maxLength > 0 && typed.Length > maxLength ? typed.Substring(0, maxLength) : typed;
                focused = name ?? "";
            }
            if (MouseDownIn(r, out Event e) && e.clickText == null) { focused = name ?? ""; e.Use(); }
            Record(mask == '\0' ? "field" : "password", mask == '\0' ? text : new string(mask, text.Length), r);
            return text;
        }

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            TakeName();
            if (MouseDownIn(position, out Event e) && e.clickText == null && position.width > 0)
            {
                value = leftValue + (rightValue - leftValue) * Mathf.Clamp01((e.mousePosition.x - position.x) / position.width);
                e.Use();
            }
            Record("slider", value.ToString("0.###", CultureInfo.InvariantCulture), position);
            return value;
        }

        /// <summary>
        /// The DrawTexture overloads draw and record nothing, so textures never appear in the
        /// screen listing, unlike Unity, which renders the image into the rect.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }

        // Nothing is clipped; the content is only moved by the view's position and the scroll offset.
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            scrollPosition.x = Mathf.Clamp(scrollPosition.x, 0f, Math.Max(0f, viewRect.width - position.width));
            scrollPosition.y = Mathf.Clamp(scrollPosition.y, 0f, Math.Max(0f, viewRect.height - position.height));
            scrolls.Push(offset);
            offset += new Vector2(position.x - scrollPosition.x - viewRect.x, position.y - scrollPosition.y - viewRect.y);
            return scrollPosition;
        }

        public static void EndScrollView()
        {
            if (scrolls.Count > 0) offset = scrolls.Pop();
        }

        public static void SetNextControlName(string name) { nextName = name; }
        public static void FocusControl(string name) { focused = name ?? ""; }
        public static string GetNameOfFocusedControl() => focused;
    }
}
