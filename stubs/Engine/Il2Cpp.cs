// Stand-in for the game's own classes that the framework's input lease uses, and for the
// Il2CppInterop runtime namespace that it imports. The stand-in game (stubs/Game) creates them.
using System.Collections.Generic;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Il2Cpp
{
    /// <summary>The game's generated input actions, with their three action maps.</summary>
    public sealed class PlayerControls
    {
        public InputActionMap m_Actions { get; } = new("Actions");
        public InputActionMap m_MenuActions { get; } = new("MenuActions");
        public InputActionMap m_UI { get; } = new("UI");
    }

    public static class PlayerInputManager
    {
        private static readonly Dictionary<InputActionMap, HashSet<string>> locks = new();

        public static PlayerControls? Controls { get; set; }

        /// <summary>Locks the map under the key; what the game does with the flag is not known here.</summary>
        public static void AddKeyedGroupInputLock(string key, InputActionMap map, bool flag)
        {
            if (!locks.TryGetValue(map, out HashSet<string>? keys)) locks[map] = keys = new();
            keys.Add(key);
        }

        public static void RemoveKeyedGroupInputLock(string key, InputActionMap map)
        {
            if (locks.TryGetValue(map, out HashSet<string>? keys)) keys.Remove(key);
        }

        /// <summary>Whether any key holds a lock on the map.</summary>
        public static bool IsLocked(InputActionMap map) => locks.TryGetValue(map, out HashSet<string>? keys) && keys.Count > 0;
    }

    public sealed class ChatPanel : Component
    {
        public TMP_InputField? chatInput { get; set; }
    }
}

namespace Il2CppInterop.Runtime
{
    /// <summary>The mods import this namespace and call nothing in it.</summary>
    public static class IL2CPP { }
}
