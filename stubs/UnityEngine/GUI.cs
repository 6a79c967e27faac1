// Stand-in for the Unity engine (UnityEngine): immediate-mode GUI, input events, cursor and screen. Draws nothing: it records
// the texts an OnGUI pass would draw and hands OnGUI one queued key press or click at a time. Not the real engine.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0, KeyDown = 4, Repaint = 7, Used = 12,
    }

    // Unity's values: Alpha1..Alpha7 are consecutive.
    public enum KeyCode
    {
        Alpha1 = 49, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7,
        RightArrow = 275, LeftArrow = 276,
    }

    public enum CursorLockMode { None }

    public class Event
    {
        // Never null: a Repaint event unless the stand-in hands OnGUI a queued input.
        public static Event current { get; set; } = new Event { type = EventType.Repaint };

        public EventType type;
        public KeyCode keyCode;
        public Vector2 mousePosition;

        public void Use() { type = EventType.Used; }
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class Screen
    {
        public static int width { get; } = 1920;
        public static int height { get; } = 1080;
    }

    public class GUIStyle
    {
        public int fontSize;
        public bool wordWrap;
        public bool richText = true;

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            fontSize = other.fontSize;
            wordWrap = other.wordWrap;
            richText = other.richText;
        }
    }

    public class GUISkin : Object
    {
        public GUIStyle label = new GUIStyle { wordWrap = true };
        public GUIStyle button = new GUIStyle();
    }

    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin { name = "Default Skin" };
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static bool enabled { get; set; } = true;
        public static int depth { get; set; }

        static readonly Queue<Event> pending = new Queue<Event>();
        static bool hadInput;
        static List<string> passTexts = new List<string>();
        static Dictionary<string, Rect> passButtons = new Dictionary<string, Rect>();
        static List<string> texts = new List<string>();
        static Dictionary<string, Rect> buttons = new Dictionary<string, Rect>();

        // Stand-in only: the texts drawn by Box, Label and Button in the last OnGUI pass, in order (empty ones skipped).
        public static IReadOnlyList<string> Texts => texts;

        // Stand-in only: queues a key press; the next frame's OnGUI pass gets it as Event.current (KeyDown).
        public static void PressKey(KeyCode key)
        {
            pending.Enqueue(new Event { type = EventType.KeyDown, keyCode = key });
        }

        // Stand-in only: queues a click at a screen point (GUI coordinates: origin top left, y down); the next
        // frame's OnGUI pass gets it as Event.current (MouseDown).
        public static void Click(Vector2 screenPoint)
        {
            pending.Enqueue(new Event { type = EventType.MouseDown, mousePosition = screenPoint });
        }

        // Stand-in only: the screen rect (after GUI.matrix) of the last pass's button with this text, or null.
        public static Rect? ButtonRect(string text) => text != null && buttons.TryGetValue(text, out var rect) ? rect : (Rect?)null;

        // Called by the frame loop around the OnGUI pass: one queued input per pass, else a Repaint event.
        internal static void BeginFrame()
        {
            BeginPass(pending.Count > 0 ? pending.Dequeue() : new Event { type = EventType.Repaint });
        }

        // After a pass that had an input: true, and a Repaint pass follows (as in Unity); the screen shows what it draws.
        internal static bool Repaint()
        {
            if (!hadInput) return false;
            BeginPass(new Event { type = EventType.Repaint });
            return true;
        }

        static void BeginPass(Event e)
        {
            passTexts = new List<string>();
            passButtons = new Dictionary<string, Rect>();
            matrix = Matrix4x4.identity;
            enabled = true;
            hadInput = e.type != EventType.Repaint;
            Event.current = e;
        }

        internal static void EndFrame()
        {
            texts = passTexts;
            buttons = passButtons;
            Event.current = new Event { type = EventType.Repaint };
        }

        static void Record(string text)
        {
            if (!string.IsNullOrEmpty(text)) passTexts.Add(text);
        }

        public static void Box(Rect position, string text) => Record(text);
        public static void Label(Rect position, string text, GUIStyle style) => Record(text);

        // True for a pending click inside the rect (mapped through GUI.matrix); the click is then used up.
        public static bool Button(Rect position, string text, GUIStyle style)
        {
            Record(text);
            if (text != null) passButtons[text] = ToScreen(position);
            var e = Event.current;
            if (!enabled || e == null || e.type != EventType.MouseDown) return false;
            Vector2 local = matrix.inverse.MultiplyPoint3x4(e.mousePosition);
            if (!position.Contains(local)) return false;
            e.Use();
            return true;
        }

        static Rect ToScreen(Rect r)
        {
            Vector2 a = matrix.MultiplyPoint3x4(new Vector3(r.xMin, r.yMin, 0f));
            Vector2 b = matrix.MultiplyPoint3x4(new Vector3(r.xMax, r.yMax, 0f));
            return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
        }
    }
}
