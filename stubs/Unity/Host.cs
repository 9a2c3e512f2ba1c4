// The stand-in host's frame driver: what the Unity player loop and the player's hands do. It is no
// part of the game or engine API; the example and the tests drive the plug-in through it.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace StandIn
{
    public static class Host
    {
        /// <summary>Whether engine log lines are also written to the console.</summary>
        public static bool Echo = true;
        private static readonly HashSet<KeyCode> pressNext = new HashSet<KeyCode>(), holding = new HashSet<KeyCode>();
        private static readonly List<Event> queued = new List<Event>();

        /// <summary>Keys pressed (down and held) during the next frame only.</summary>
        public static void Press(params KeyCode[] keys) { foreach (KeyCode k in keys) { pressNext.Add(k); queued.Add(new Event { type = EventType.KeyDown, keyCode = k }); } }
        /// <summary>Keys held from the next frame on, until released.</summary>
        public static void Hold(params KeyCode[] keys) { foreach (KeyCode k in keys) holding.Add(k); }
        public static void Release(params KeyCode[] keys) { foreach (KeyCode k in keys) holding.Remove(k); }
        /// <summary>Lets go of every key and drops input not yet delivered.</summary>
        public static void ReleaseAll() { holding.Clear(); pressNext.Clear(); queued.Clear(); GUI.Pending.Clear(); }

        /// <summary>Clicks the IMGUI button with this caption during the next frame.</summary>
        public static void Click(string caption) => Queue("Button", caption, true);
        public static void SetToggle(string caption, bool value) => Queue("Toggle", caption, value);
        /// <summary>Moves the slider drawn right after a label that starts with this text.</summary>
        public static void Slide(string label, float value) => Queue("Slider", label, value);
        /// <summary>Types into the text field drawn right after a label that starts with this text.</summary>
        public static void Type(string label, string text) => Queue("Field", label, text);
        private static void Queue(string kind, string name, object value)
        {
            GUI.Pending.Add((kind, name, value));
            if (!queued.Any(e => e.type == EventType.MouseDown)) queued.Add(new Event { type = EventType.MouseDown, mousePosition = Input.mousePosition });
        }

        /// <summary>The controls the last Repaint pass drew.</summary>
        public static IReadOnlyList<GuiControl> Gui => repaint;
        private static List<GuiControl> repaint = new List<GuiControl>();
        public static string GuiText() => string.Join("\n", repaint.Select(c => c.ToString()));

        /// <summary>Runs whole frames: Start, Update, coroutines, LateUpdate, then OnGUI once for each
        /// queued input event and once for Repaint.</summary>
        public static void Frame(int count = 1, float deltaTime = 0.05f)
        {
            for (int n = 0; n < count; n++) RunFrame(deltaTime);
        }
        /// <summary>Runs frames until the given number of seconds has passed.</summary>
        public static void Seconds(float seconds, float deltaTime = 0.05f) => Frame(Mathf.CeilToInt(seconds / deltaTime), deltaTime);

        private static void RunFrame(float dt)
        {
            Time.frameCount++; Time.deltaTime = dt; Time.time += dt;
            Input.reset = false;
            Input.up.Clear(); Input.up.UnionWith(Input.held.Where(k => !holding.Contains(k) && !pressNext.Contains(k)));
            Input.down.Clear(); Input.down.UnionWith(pressNext.Concat(holding).Where(k => !Input.held.Contains(k) || pressNext.Contains(k)));
            Input.held.Clear(); Input.held.UnionWith(holding); Input.held.UnionWith(pressNext);
            pressNext.Clear();

            foreach (MonoBehaviour b in Live()) { if (!b.started) { b.started = true; Behaviour.Message(b, "Start"); } }
            foreach (MonoBehaviour b in Live()) if (b && b.enabled && b.gameObject.activeInHierarchy) Behaviour.Message(b, "Update");
            foreach (MonoBehaviour b in Live()) foreach (Coroutine c in b.coroutines.ToArray()) { if (b) c.Step(); }
            foreach (MonoBehaviour b in Live()) b.coroutines.RemoveAll(c => c.done);
            foreach (MonoBehaviour b in Live()) if (b && b.enabled && b.gameObject.activeInHierarchy) Behaviour.Message(b, "LateUpdate");

            List<Event> events = queued.ToList(); queued.Clear();
            foreach (Event e in events) RunGui(e);
            GUI.Pending.Clear();
            GUI.Recorded.Clear();
            RunGui(new Event { type = EventType.Repaint, mousePosition = Input.mousePosition });
            repaint = GUI.Recorded.ToList();
        }

        private static void RunGui(Event e)
        {
            bool wasEnabled = GUI.enabled;
            foreach (MonoBehaviour b in Live())
            {
                if (Behaviour.Find(b.GetType(), "OnGUI") == null) continue;
                Event.current = e; GUI.enabled = true; GUI.lastLabel = null;
                Behaviour.Message(b, "OnGUI");
            }
            GUI.enabled = wasEnabled;
            Event.current = new Event { type = EventType.Layout };
        }

        private static List<MonoBehaviour> Live() => Object.Live.OfType<MonoBehaviour>().Where(b => b && b.awoken && b.enabled && b.gameObject.activeInHierarchy).ToList();
    }
}
