// Stand-in for Unity's Input System, EventSystems, UI and TextMeshPro modules: the devices, event
// system and input fields that the mods read. The stand-in game (stubs/Game) sets their state.
using UnityEngine;

namespace UnityEngine.InputSystem
{
    public sealed class KeyControl
    {
        public bool isPressed { get; set; }
        public bool wasPressedThisFrame { get; set; }
    }

    public sealed class Keyboard
    {
        public static Keyboard? current { get; set; }

        public KeyControl leftCtrlKey { get; } = new();
        public KeyControl rightCtrlKey { get; } = new();
        public KeyControl leftAltKey { get; } = new();
        public KeyControl rightAltKey { get; } = new();
        public KeyControl leftShiftKey { get; } = new();
        public KeyControl rightShiftKey { get; } = new();
        public KeyControl mKey { get; } = new();
        public KeyControl escapeKey { get; } = new();
    }

    /// <summary>A position in screen pixels, origin bottom-left.</summary>
    public sealed class Vector2Control
    {
        public Vector2 value { get; set; }

        public Vector2 ReadValue() => value;
    }

    public sealed class Mouse
    {
        public static Mouse? current { get; set; }

        public Vector2Control position { get; } = new();
    }

    public sealed class InputActionMap(string name)
    {
        public string name { get; } = name;
    }
}

namespace UnityEngine.EventSystems
{
    public class BaseInputModule : Component
    {
        /// <summary>The base module holds nothing to let go of.</summary>
        public virtual void DeactivateModule() { }
    }

    public sealed class EventSystem : Component
    {
        public static EventSystem? current { get; set; }

        public bool enabled { get; set; } = true;
        public BaseInputModule? currentInputModule { get; set; }
        public GameObject? currentSelectedGameObject { get; set; }
    }
}

namespace UnityEngine.UI
{
    public sealed class InputField : Component { }
}

namespace Il2CppTMPro
{
    public sealed class TMP_InputField : Component
    {
        public bool isFocused { get; set; }
    }

    public sealed class TMP_FontAsset : Object
    {
        public Font? sourceFontFile { get; set; }
    }
}
