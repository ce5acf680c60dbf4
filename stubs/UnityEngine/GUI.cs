// Plain stand-in for the Unity engine, written from the mod's calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { Repaint, MouseDown, MouseUp, MouseDrag, Used }
    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { MiddleLeft, MiddleCenter }

    // All GUI rects, layout rects included, are screen coordinates, and so is Event.mousePosition.
    public static class GUI
    {
        public readonly record struct Item(string Kind, Rect Rect, string Text);

        public static Color color = Color.white;
        public static Color backgroundColor = Color.white;
        public static GUISkin skin { get; } = new GUISkin();

        // Host surface: what the last OnGUI pass drew, and buttons to press on the next one.
        public static readonly List<Item> Drawn = new List<Item>();
        static List<string> clickQueued = new List<string>();
        static List<string> clickNow = new List<string>();
        static Rect? pressed;

        public static void Click(string text)
        {
            clickQueued.Add(text);
        }

        public static void BeginFrame()
        {
            Drawn.Clear();
            color = backgroundColor = Color.white;
            clickNow = clickQueued;
            clickQueued = new List<string>();
            Event.NextFrame();
            GUILayoutUtility.Reset();
        }

        // Engine.Reset drops what the host queued for frames that won't come.
        internal static void Reset()
        {
            clickQueued.Clear();
            pressed = null;
            Event.queue.Clear();
        }

        public static void EndFrame()
        {
            clickNow.Clear();
            if (Event.frameType == EventType.MouseUp) pressed = null;
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            Drawn.Add(new Item("Label", position, text));
        }

        public static void Box(Rect position, string text)
        {
            Drawn.Add(new Item("Box", position, text));
        }

        // A left press inside the rect takes the event; the release inside the same rect clicks.
        public static bool Button(Rect position, string text, GUIStyle style)
        {
            Drawn.Add(new Item("Button", position, text));
            if (clickNow.Remove(text)) return true;
            Event e = Event.current;
            if (e.button != 0 || !position.Contains(e.mousePosition)) return false;
            if (e.type == EventType.MouseDown)
            {
                pressed = position;
                e.Use();
            }
            else if (e.type == EventType.MouseUp && pressed.HasValue && pressed.Value.Equals(position))
            {
                pressed = null;
                e.Use();
                return true;
            }
            return false;
        }
    }

    public class Event
    {
        public EventType type;
        public Vector2 mousePosition;
        public int button;

        public static Event current { get; set; }
        internal static readonly Queue<Event> queue = new Queue<Event>();
        internal static EventType frameType;

        // Host surface: each sent event is Event.current for one later OnGUI pass, in order.
        public static void Send(Event e)
        {
            queue.Enqueue(e);
        }

        internal static void NextFrame()
        {
            // Each frame gives OnGUI exactly one event, the next sent one or else Repaint; Unity
            // calls OnGUI several times a frame, with a Layout event before the others, and this
            // stub never sends Layout.
            current = queue.Count > 0 ? queue.Dequeue() : new Event { type = EventType.Repaint };
            frameType = current.type;
        }

        public void Use()
        {
            type = EventType.Used;
        }
    }

    public class GUIStyleState
    {
        public Color textColor;
    }

    public class GUIContent
    {
        public string text;

        public GUIContent(string text)
        {
            this.text = text;
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
        public GUIStyle button = new GUIStyle { alignment = TextAnchor.MiddleCenter };
    }

    // Text is measured plainly: each char is half the font size wide, a line is 1.3 font sizes high.
    public class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            normal.textColor = other.normal.textColor;
        }

        float CharWidth => (fontSize > 0 ? fontSize : 13) * 0.5f;
        float LineHeight => (fontSize > 0 ? fontSize : 13) * 1.3f;

        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = (content.text ?? "").Split('\n');
            int longest = 0;
            foreach (string line in lines) longest = Math.Max(longest, line.Length);
            return new Vector2(longest * CharWidth, lines.Length * LineHeight);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            int lines = 0;
            foreach (string para in (content.text ?? "").Split('\n'))
            {
                lines++;
                if (!wordWrap) continue;
                float used = 0f;
                foreach (string word in para.Split(' '))
                {
                    float w = word.Length * CharWidth;
                    if (used > 0f && used + CharWidth + w > width)
                    {
                        lines++;
                        used = w;
                    }
                    else used += (used > 0f ? CharWidth : 0f) + w;
                }
            }
            return lines * LineHeight;
        }
    }

    public class GUILayoutOption
    {
        public readonly bool isHeight;
        public readonly float value;

        public GUILayoutOption(bool isHeight, float value)
        {
            this.isHeight = isHeight;
            this.value = value;
        }
    }

    // Layout: vertical groups stack rows downwards, horizontal groups place items left to right.
    public static class GUILayoutUtility
    {
        class Group
        {
            public float x, y, w, h;
            public bool horizontal;
        }

        static readonly List<Group> stack = new List<Group>();

        internal static void Reset()
        {
            stack.Clear();
            stack.Add(new Group());
        }

        internal static void Push(float x, float y, bool horizontal)
        {
            stack.Add(new Group { x = x, y = y, horizontal = horizontal });
        }

        // Pops the innermost group; a horizontal group then takes its size in the parent.
        internal static void Pop()
        {
            if (stack.Count < 2) return;
            Group g = stack[stack.Count - 1];
            stack.RemoveAt(stack.Count - 1);
            if (g.horizontal) Grow(g.w, g.h);
        }

        internal static Vector2 Cursor()
        {
            Group g = stack[stack.Count - 1];
            return g.horizontal ? new Vector2(g.x + g.w, g.y) : new Vector2(g.x, g.y + g.h);
        }

        internal static void Grow(float width, float height)
        {
            Group g = stack[stack.Count - 1];
            if (g.horizontal)
            {
                g.w += width;
                g.h = Math.Max(g.h, height);
            }
            else
            {
                g.h += height;
                g.w = Math.Max(g.w, width);
            }
        }

        internal static void Space(float pixels)
        {
            if (stack[stack.Count - 1].horizontal) Grow(pixels, 0f);
            else Grow(0f, pixels);
        }

        internal static float Option(GUILayoutOption[] options, bool height, float fallback)
        {
            foreach (GUILayoutOption o in options)
                if (o.isHeight == height) return o.value;
            return fallback;
        }

        public static Rect GetRect(float width, float height)
        {
            Vector2 at = Cursor();
            Grow(width, height);
            return new Rect(at.x, at.y, width, height);
        }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width)
        {
            return new GUILayoutOption(false, width);
        }

        public static GUILayoutOption Height(float height)
        {
            return new GUILayoutOption(true, height);
        }

        public static void BeginArea(Rect screenRect)
        {
            // Only the area's position is used and its width and height are ignored, so nothing
            // inside is clipped or sized to the area, unlike Unity, where an area bounds and clips
            // its layout.
            GUILayoutUtility.Push(screenRect.x, screenRect.y, false);
        }

        public static void EndArea()
        {
            GUILayoutUtility.Pop();
        }

        // The view takes its Width/Height in the parent; its content starts shifted up-left by the scroll.
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            Rect r = GUILayoutUtility.GetRect(GUILayoutUtility.Option(options, false, 0f), GUILayoutUtility.Option(options, true, 0f));
            GUILayoutUtility.Push(r.x - scrollPosition.x, r.y - scrollPosition.y, false);
            // The scroll position comes back exactly as given and nothing is clipped, whereas
            // Unity's scroll view changes the returned position on wheel, drag or scrollbar input
            // and clips its content to the view.
            return scrollPosition;
        }

        public static void EndScrollView()
        {
            GUILayoutUtility.Pop();
        }

        public static void BeginHorizontal()
        {
            Vector2 at = GUILayoutUtility.Cursor();
            GUILayoutUtility.Push(at.x, at.y, true);
        }

        public static void EndHorizontal()
        {
            GUILayoutUtility.Pop();
        }

        public static void Space(float pixels)
        {
            GUILayoutUtility.Space(pixels);
        }

        // Without options a label takes its text size (wrapped to its width when the style wraps).
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUIContent content = new GUIContent(text);
            float w = GUILayoutUtility.Option(options, false, style.CalcSize(content).x);
            float h = GUILayoutUtility.Option(options, true, style.CalcHeight(content, w));
            GUI.Label(GUILayoutUtility.GetRect(w, h), text, style);
        }
    }
}
