// Stand-in for the game that hosts MelonLoader, and for the loader's start-up. It sets up what the
// mods look for (screen, keyboard, mouse, event system, input maps, chat panel, cursor), starts every
// mod beside it that carries MelonInfo, and runs one frame for each command read, printing what the
// frame drew. It is not the game: nothing is played or rendered.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BeetleballMenus;
using Il2Cpp;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace Game;

public sealed class Host
{
    private const string Usage = "usage: press KEYS | type TEXT | click X Y | drag X1 Y1 X2 Y2 | chat on|off | screen W H | an empty line";
    private readonly List<MelonMod> mods = new();
    private readonly GameObject[] objects;
    private readonly TMP_InputField chatInput;
    /// <summary>The mouse point in screen pixels, origin top-left.</summary>
    private Vector2 mouse;

    public Host(int width, int height)
    {
        Screen.width = width;
        Screen.height = height;
        Mouse.current = new Mouse();
        var events = new GameObject("EventSystem");
        EventSystem.current = events.AddComponent<EventSystem>();
        EventSystem.current.currentInputModule = events.AddComponent<BaseInputModule>();
        PlayerInputManager.Controls = new PlayerControls();
        var chat = new GameObject("ChatPanel").AddComponent<ChatPanel>();
        var input = new GameObject("ChatInput");
        input.SetActive(false);
        chat.chatInput = chatInput = input.AddComponent<TMP_InputField>();
        objects = new[] { events, chat.gameObject, input };
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }

    public static int Main(string[] args)
    {
        var host = args.Length == 2 ? new Host(int.Parse(args[0]), int.Parse(args[1])) : new Host(1920, 1080);
        host.LoadMods(Directory.GetFiles(AppContext.BaseDirectory, "*.dll"));
        host.Run(Console.In, Console.Out);
        return 0;
    }

    /// <summary>Starts each mod that one of the assemblies names in its MelonInfo.</summary>
    public void LoadMods(IEnumerable<string> paths)
    {
        foreach (string path in paths.Order())
        {
            MelonInfoAttribute? info;
            try { info = Assembly.LoadFrom(path).GetCustomAttribute<MelonInfoAttribute>(); }
            catch (BadImageFormatException) { continue; }
            if (info == null) continue;
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType)!;
            mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            mod.OnInitializeMelon();
            mods.Add(mod);
        }
    }

    /// <summary>One frame a command until the input ends; then the mods are unloaded and the game's objects destroyed.</summary>
    public void Run(TextReader input, TextWriter output)
    {
        for (string? line; (line = input.ReadLine()) != null;)
        {
            var events = new List<Event>();
            if (Command(line.Trim(), events)) Frame(events, output);
            else output.WriteLine(Usage);
        }
        foreach (MelonMod mod in mods) mod.OnDeinitializeMelon();
        output.WriteLine(Status());
        foreach (GameObject obj in objects) Object.Destroy(obj);
    }

    /// <summary>Sets this frame's keyboard, chat and screen and queues its events; false for an unknown command.</summary>
    private bool Command(string command, List<Event> events)
    {
        // Unlike a Unity keyboard device, which keeps its key states from frame to frame, each
        // command here gets a fresh Keyboard. A key pressed in one frame therefore reads as up in
        // the next, and wasPressedThisFrame holds for that one frame only.
        Keyboard.current = new Keyboard();
        string[] words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        int[]? numbers = words.Skip(1).All(x => int.TryParse(x, out _)) ? words.Skip(1).Select(int.Parse).ToArray() : null;
        switch (words.FirstOrDefault())
        {
            case null:
                return true;
            case "press" when words.Length == 2:
                return Press(words[1].ToLowerInvariant().Split('+'), events);
            case "type" when command.Length > 5:
                events.AddRange(command[5..].Select(x => new Event { type = EventType.KeyDown, character = x }));
                return true;
            case "click" when numbers?.Length == 2:
                events.Add(MouseEvent(EventType.MouseDown, numbers[0], numbers[1]));
                events.Add(MouseEvent(EventType.MouseUp, numbers[0], numbers[1]));
                return true;
            case "drag" when numbers?.Length == 4:
                events.Add(MouseEvent(EventType.MouseDown, numbers[0], numbers[1]));
                events.Add(MouseEvent(EventType.MouseDrag, numbers[2], numbers[3]));
                events.Add(MouseEvent(EventType.MouseUp, numbers[2], numbers[3]));
                return true;
            case "chat" when words.Length == 2 && words[1] is "on" or "off":
                chatInput.isFocused = words[1] == "on";
                chatInput.gameObject.SetActive(chatInput.isFocused);
                return true;
            case "screen" when numbers?.Length == 2:
                Screen.width = numbers[0];
                Screen.height = numbers[1];
                return true;
            default:
                return false;
        }
    }

    /// <summary>Holds the modifiers and presses the last key this frame, and queues its KeyDown.</summary>
    private static bool Press(string[] keys, List<Event> events)
    {
        Keyboard keyboard = Keyboard.current!;
        var e = new Event { type = EventType.KeyDown };
        foreach (string modifier in keys[..^1])
        {
            switch (modifier)
            {
                case "ctrl": e.control = keyboard.leftCtrlKey.isPressed = true; break;
                case "alt": e.alt = keyboard.leftAltKey.isPressed = true; break;
                case "shift": keyboard.leftShiftKey.isPressed = true; break;
                default: return false;
            }
        }
        string name = keys[^1] switch { "enter" => "Return", "left" => "LeftArrow", "right" => "RightArrow", var other => other };
        KeyCode code = Enum.GetValues<KeyCode>().FirstOrDefault(x => x.ToString().Equals(name, StringComparison.OrdinalIgnoreCase));
        if (code == KeyCode.None) return false;
        e.keyCode = code;
        KeyControl? key = code == KeyCode.M ? keyboard.mKey : code == KeyCode.Escape ? keyboard.escapeKey : null;
        if (key != null) key.isPressed = key.wasPressedThisFrame = true;
        events.Add(e);
        return true;
    }

    private static Event MouseEvent(EventType type, int x, int y) => new() { type = type, mousePosition = new Vector2(x, y) };

    private void Frame(List<Event> events, TextWriter output)
    {
        foreach (MelonMod mod in mods) mod.OnUpdate();
        foreach (MelonMod mod in mods) mod.OnLateUpdate();
        foreach (Event e in events) Gui(e);
        GUI.Drawn.Clear();
        // Unity sends a Layout event ahead of each other IMGUI event and calls OnGUI for it. This
        // loop never does, so the mods' OnGUI sees only the queued input events and then this
        // single Repaint.
        Gui(new Event { type = EventType.Repaint });
        foreach (var (kind, text, r, disabled) in GUI.Drawn)
            output.WriteLine($"{kind} \"{text}\" @{Math.Round(r.x)},{Math.Round(r.y)} {Math.Round(r.width)}x{Math.Round(r.height)}{(disabled ? " disabled" : "")}");
        output.WriteLine(Status());
    }

    /// <summary>Hands one IMGUI event to every mod, the mouse moved to a mouse event's point first.</summary>
    private void Gui(Event e)
    {
        if (e.type is EventType.MouseDown or EventType.MouseDrag or EventType.MouseUp) mouse = e.mousePosition;
        else e.mousePosition = mouse;
        Mouse.current!.position.value = new Vector2(mouse.x, Screen.height - mouse.y);
        Event.current = e;
        foreach (MelonMod mod in mods) mod.OnGUI();
    }

    private static string Status()
    {
        PlayerControls controls = PlayerInputManager.Controls!;
        int locked = new[] { controls.m_Actions, controls.m_MenuActions, controls.m_UI }.Count(PlayerInputManager.IsLocked);
        return $"-- {(MenuHub.IsOpen ? "open" : "closed")}, {(MenuHub.ActiveMenuId is { } id ? "menu " + id : "browser")}, " +
            $"cursor {Cursor.lockState} {(Cursor.visible ? "visible" : "hidden")}, event system {(EventSystem.current!.enabled ? "on" : "off")}, {locked} maps locked";
    }
}
