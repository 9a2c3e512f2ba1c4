// Stand-in for the game's console, chat, menu, HUD, map, environment, event, localisation, input,
// taming/breeding and small UI classes (Terminal, Console, Chat, Menu, Hud, Minimap, EnvMan,
// RandEventSystem, Localization, ZInput, Tameable, Procreation, Growup, EggGrow, UIGamePad, UITooltip),
// written from ValheimCore's calls. Plain fields and the least behaviour that lets the results be seen.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

/// <summary>The console's command table: verbs are registered by constructing a ConsoleCommand.</summary>
public partial class Terminal
{
    public static bool m_cheat;
    /// <summary>Every command by lower-case verb (read by the plug-in through reflection).</summary>
    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    /// <summary>Lines printed by commands and by the terminal itself.</summary>
    public List<string> m_output = new List<string>();

    public bool IsCheatsEnabled() => m_cheat;
    public void AddString(string text) => m_output.Add(text);

    /// <summary>Runs the command whose verb starts the line, if it exists and IsValid allows it.</summary>
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        string[] words = (text ?? "").Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        if (!commands.TryGetValue(words[0].ToLowerInvariant(), out ConsoleCommand command))
        {
            if (!silentFail) AddString("Unknown command " + words[0]);
            return;
        }
        if (!command.IsValid(this, skipAllowedCheck))
        {
            if (!silentFail) AddString("Command not allowed: " + command.Command);
            return;
        }
        command.RunAction(new ConsoleEventArgs(text.Trim(), this));
    }

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    /// <summary>A command line split into words; Args[0] is the verb.</summary>
    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;
        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line; Context = context;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }
        public int Length => Args.Length;
        public string this[int index] => Args[index];
    }

    public partial class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public ConsoleEvent action;

        /// <summary>Creates the command and enters it in Terminal.commands under its lower-case verb.</summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false)
        {
            Command = command; Description = description; this.action = action; IsCheat = isCheat;
            commands[command.ToLowerInvariant()] = this;
        }

        /// <summary>False for a server-only command on a client, and for a cheat command while the
        /// context has cheats off, unless the allowed check is skipped.</summary>
        public bool IsValid(Terminal context, bool skipAllowedCheck = false)
        {
            if (skipAllowedCheck) return true;
            if (ServerOnly && ZNet.instance && !ZNet.instance.IsServer()) return false;
            if (!IsCheat) return true;
            return context != null && context.IsCheatsEnabled();
        }

        public void RunAction(ConsoleEventArgs args) => action?.Invoke(args);
    }
}

public partial class Console
{
    public static Console instance;
    private void Awake() { instance = this; InitTerminal(); }
    private void OnDestroy() { if (instance == this) instance = null; }
}

public partial class Chat
{
    /// <summary>Text the chat took from the keyboard (Input.inputString), each frame it updates.</summary>
    public string m_typed = "";
    public void Update() { m_typed += Input.inputString; }
}

public partial class Menu
{
    /// <summary>Whether the vanilla menu is open: Escape opens or closes it.</summary>
    public bool m_open;
    public void Update() { if (Input.GetKeyDown(KeyCode.Escape)) m_open = !m_open; }
}

public partial class Hud
{
    public static Hud instance;
    /// <summary>Makes the hotbar: eight 64 px slots in a row at the top left, each with its "selected" frame.</summary>
    private void Awake()
    {
        instance = this;
        var bar = new GameObject("HotkeyBar", typeof(RectTransform), typeof(HotkeyBar)).transform;
        bar.SetParent(transform, false);
        for (int i = 0; i < 8; i++)
        {
            var slot = (RectTransform)new GameObject("slot" + i, typeof(RectTransform)).transform;
            slot.SetParent(bar, false);
            slot.sizeDelta = new Vector2(64f, 64f); slot.position = new Vector3(50f + 70f * i, Screen.height - 50f, 0f);
            var selected = new GameObject("selected", typeof(RectTransform), typeof(Image));
            selected.transform.SetParent(slot, false);
            selected.GetComponent<Image>().sprite = Sprite.Create(new Texture2D(64, 64) { name = "selected" }, new Rect(0f, 0f, 64f, 64f), Vector2.zero);
        }
    }
    private void OnDestroy() { if (instance == this) instance = null; }
}

/// <summary>The map: its mode, the large map's root and image, and a plain screen-to-world mapping.</summary>
public partial class Minimap
{
    public static Minimap instance;
    public MapMode m_mode = MapMode.Small;
    public GameObject m_largeRoot;
    public GameObject m_smallRoot;
    public RawImage m_mapImageLarge;
    /// <summary>World metres per screen pixel on the large map, and the world point at its centre.</summary>
    public float m_pixelSize = 1f;
    public Vector3 m_mapCenter;
    /// <summary>Names of the game's own click handlers that ran ("left", "middle", "removePin").</summary>
    public List<string> m_handledClicks = new List<string>();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsOpen() => instance && instance.m_mode == MapMode.Large;

    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        if (m_largeRoot) m_largeRoot.SetActive(mode == MapMode.Large);
        if (m_smallRoot) m_smallRoot.SetActive(mode == MapMode.Small);
    }

    public void Update() { }
    public void OnMapLeftClick() => m_handledClicks.Add("left");
    public void OnMapMiddleClick() => m_handledClicks.Add("middle");
    public void RemovePinUnderPointer() => m_handledClicks.Add("removePin");

    /// <summary>Offset from the large map image's centre, in pixels, times m_pixelSize, around m_mapCenter.</summary>
    public Vector3 ScreenToWorldPoint(Vector3 mousePos)
    {
        Vector3 center = m_mapImageLarge ? m_mapImageLarge.transform.position : Vector3.zero;
        return new Vector3(m_mapCenter.x + (mousePos.x - center.x) * m_pixelSize, m_mapCenter.y, m_mapCenter.z + (mousePos.y - center.y) * m_pixelSize);
    }
}

public partial class EnvMan
{
    public static EnvMan instance;
    /// <summary>While set, the time of day is pinned to m_debugTime (0..1, 0.5 is midday).</summary>
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
}

/// <summary>An event the world can run, by name.</summary>
public class RandomEvent
{
    public string m_name = "";
    public bool m_enabled = true;
    public RandomEvent() { }
    public RandomEvent(string name, bool enabled = true) { m_name = name; m_enabled = enabled; }
}

public partial class RandEventSystem
{
    public static RandEventSystem instance;
    public List<RandomEvent> m_events = new List<RandomEvent>();
    /// <summary>The event started by name and where, or null when none runs.</summary>
    public RandomEvent m_activeEvent;
    public Vector3 m_activeEventPos;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public bool HaveEvent(string name) => Find(name) != null;
    public void SetRandomEventByName(string name, Vector3 pos)
    {
        RandomEvent e = Find(name);
        if (e == null) return;
        m_activeEvent = e; m_activeEventPos = pos;
    }
    public void ResetRandomEvent() => m_activeEvent = null;
    private RandomEvent Find(string name) => m_events.Find(e => e != null && e.m_name == name);
}

/// <summary>Replaces each $token with its entry in m_translations; unknown tokens stay as written.</summary>
public partial class Localization
{
    private static Localization current;
    public static Localization instance => current ??= new Localization();
    public Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        return Regex.Replace(text, @"\$[\w\.]+", m => m_translations.TryGetValue(m.Value.Substring(1), out string v) ? v : m.Value);
    }
}

/// <summary>Named buttons read from keys the host maps in m_buttons.</summary>
public static partial class ZInput
{
    public static Dictionary<string, KeyCode> m_buttons = new Dictionary<string, KeyCode>();
    public static bool m_touchActive;

    public static bool GetButton(string name) => m_buttons.TryGetValue(name, out KeyCode key) && Input.GetKey(key);
    public static bool GetButtonDown(string name) => m_buttons.TryGetValue(name, out KeyCode key) && Input.GetKeyDown(key);
    public static bool IsTouchActive() => m_touchActive;
}

public partial class Tameable
{
    public float m_tamingTime = 1800f;
    /// <summary>Seconds of taming left; the creature counts as tamed at zero.</summary>
    public float m_remainingTime = 1800f;

    public void DecreaseRemainingTime(float time) => m_remainingTime = Mathf.Max(0f, m_remainingTime - time);
    public bool IsTamed() => m_remainingTime <= 0f;
}

/// <summary>Each Procreate call adds a love point; at m_requiredLovePoints the creature becomes
/// pregnant, and the first call after m_pregnancyDuration seconds spawns m_offspring at
/// m_offspringLevel (through Character.SetLevel or ItemDrop.SetQuality).</summary>
public partial class Procreation
{
    public int m_requiredLovePoints = 4;
    public float m_pregnancyDuration = 60f;
    public GameObject m_offspring;
    public int m_offspringLevel = 1;
    public int m_lovePoints;
    public bool m_pregnant;
    public float m_pregnancyStart;
    public GameObject m_lastOffspring;

    public void Procreate()
    {
        if (!m_pregnant)
        {
            if (++m_lovePoints >= m_requiredLovePoints) { m_pregnant = true; m_pregnancyStart = Time.time; }
            return;
        }
        if (Time.time - m_pregnancyStart < m_pregnancyDuration) return;
        m_pregnant = false; m_lovePoints = 0;
        if (!m_offspring) return;
        GameObject child = Instantiate(m_offspring, transform.position, transform.rotation);
        Character character = child.GetComponent<Character>();
        if (character) character.SetLevel(m_offspringLevel);
        ItemDrop item = child.GetComponent<ItemDrop>();
        if (item) item.SetQuality(m_offspringLevel);
        m_lastOffspring = child;
    }
}

/// <summary>Grown once m_growTime seconds have passed since Awake, checked when GrowUpdate runs.</summary>
public partial class Growup
{
    public float m_growTime = 60f;
    public float m_spawnTime;
    public bool m_grown;

    private void Awake() { m_spawnTime = Time.time; }
    public void GrowUpdate() { if (!m_grown && Time.time - m_spawnTime >= m_growTime) m_grown = true; }
}

/// <summary>Hatched once m_growTime seconds have passed since Awake, checked when GrowUpdate runs.</summary>
public partial class EggGrow
{
    public float m_growTime = 60f;
    public float m_spawnTime;
    public bool m_grown;

    private void Awake() { m_spawnTime = Time.time; }
    public void GrowUpdate() { if (!m_grown && Time.time - m_spawnTime >= m_growTime) m_grown = true; }
}

public partial class UIGamePad
{
    public string m_zinputKey = "";
    public KeyCode m_keyCode = KeyCode.None;
    public GameObject m_hint;
}

public partial class UITooltip
{
    public GameObject m_tooltipPrefab;
    public string m_topic = "";
}
