// Stand-in for the parts of Unity's UnityEngine module that the mods call: a registry of live
// objects, textures that keep their pixels, and IMGUI state. Nothing is rendered: GUI records what a
// Repaint event draws, in screen pixels, for the stand-in game (stubs/Game) to print.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public class Object
{
    private static readonly List<Object> live = new();

    public Object() => live.Add(this);

    public string name { get; set; } = "";
    public HideFlags hideFlags { get; set; }

    /// <summary>Destroying a GameObject destroys its components too; neither can be found again.</summary>
    public static void Destroy(Object obj)
    {
        // Removal happens at once, while Unity destroys the object only after the current Update
        // loop.
        live.Remove(obj);
        if (obj is GameObject gameObject) live.RemoveAll(x => x is Component component && component.gameObject == gameObject);
    }

    /// <summary>Live objects of the type, without components of inactive game objects.</summary>
    public static T[] FindObjectsOfType<T>() where T : Object =>
        live.OfType<T>().Where(x => x is not Component component || component.gameObject.activeInHierarchy).ToArray();

    internal static T[] FindAll<T>() where T : Object => live.OfType<T>().ToArray();
}

public static class Resources
{
    /// <summary>Every live object of the type, inactive ones included.</summary>
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindAll<T>();
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; } = null!;
}

public sealed class GameObject : Object
{
    private readonly List<Component> components = new();
    private bool active = true;

    public GameObject(string name) => this.name = name;

    /// <summary>
    /// Only the object's own flag counts, since this stub has no parent objects; in Unity an
    /// inactive parent also makes this false.
    /// </summary>
    public bool activeInHierarchy => active;

    public void SetActive(bool value) => active = value;

    public T AddComponent<T>() where T : Component, new()
    {
        var component = new T { gameObject = this };
        components.Add(component);
        return component;
    }

    public T? GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();
}

public sealed class Font : Object { }

public sealed class Texture2D : Object
{
    private readonly Color[] pixels;

    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
    {
        this.width = width;
        this.height = height;
        format = textureFormat;
        this.mipChain = mipChain;
        pixels = new Color[width * height];
    }

    public int width { get; }
    public int height { get; }
    public TextureFormat format { get; }
    public bool mipChain { get; }

    public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;

    /// <summary>Unity uploads the pixels to the GPU here; there is no GPU to upload to.</summary>
    public void Apply() { }
}

public struct Color(float r, float g, float b, float a = 1f)
{
    public float r = r, g = g, b = b, a = a;

    public static Color white => new(1f, 1f, 1f);
    public static Color clear => new(0f, 0f, 0f, 0f);
}

public struct Rect(float x, float y, float width, float height)
{
    public float x = x, y = y, width = width, height = height;

    public float xMax => x + width;
    public float yMax => y + height;

    public bool Contains(Vector2 point) => point.x >= x && point.x < xMax && point.y >= y && point.y < yMax;
}

public struct Vector2(float x, float y)
{
    public float x = x, y = y;

    public static Vector2 operator /(Vector2 a, float d) => new(a.x / d, a.y / d);
}

public struct Vector3(float x, float y, float z)
{
    public float x = x, y = y, z = z;

    public static Vector3 zero => new(0f, 0f, 0f);
}

public struct Quaternion
{
    public static Quaternion identity => new();
}

/// <summary>Translation and scale only, which is all the overlay sets.</summary>
public struct Matrix4x4
{
    private Vector3 position, scale;

    /// <summary>
    /// The rotation argument is ignored, unlike Unity's TRS, which applies it.
    /// </summary>
    public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) => new() { position = pos, scale = s };

    internal Rect Apply(Rect r) => new(position.x + r.x * scale.x, position.y + r.y * scale.y, r.width * scale.x, r.height * scale.y);

    internal Vector2 Invert(Vector2 p) => new((p.x - position.x) / scale.x, (p.y - position.y) / scale.y);
}

public sealed class RectOffset
{
    public int left { get; set; }
    public int right { get; set; }
    public int top { get; set; }
    public int bottom { get; set; }
}

public sealed class GUIStyleState
{
    public Texture2D? background { get; set; }
    public Color textColor { get; set; }
}

public sealed class GUIStyle
{
    public Font? font { get; set; }
    public int fontSize { get; set; }
    public TextAnchor alignment { get; set; }
    public bool wordWrap { get; set; }
    public RectOffset border { get; set; } = new();
    public RectOffset padding { get; set; } = new();
    public GUIStyleState normal { get; set; } = new();
    public GUIStyleState hover { get; set; } = new();
    public GUIStyleState active { get; set; } = new();
}

public enum TextAnchor { MiddleLeft, MiddleCenter }

public enum TextureFormat { RGBA32 }

[Flags]
public enum HideFlags { None = 0, HideAndDontSave = 61 }

public static class Screen
{
    /// <summary>
    /// These are settable here so the game can set them, while Unity's Screen.width and
    /// Screen.height are read-only.
    /// </summary>
    public static int width { get; set; }
    public static int height { get; set; }
}

public enum CursorLockMode { None, Locked, Confined }

public static class Cursor
{
    public static CursorLockMode lockState { get; set; }
    public static bool visible { get; set; } = true;
}

public enum EventType { MouseDown, MouseUp, MouseDrag, KeyDown, ScrollWheel, Repaint, Used }

public enum KeyCode
{
    None, Backspace, Return, Escape, Delete, KeypadEnter, LeftArrow, RightArrow, Home, End,
    A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z
}

public sealed class Event
{
    private bool used;

    public static Event current { get; set; } = new();

    /// <summary>Used once Use() was called; rawType keeps the type the event came with.</summary>
    public EventType type { get => used ? EventType.Used : rawType; set { rawType = value; used = false; } }
    public EventType rawType { get; private set; }
    public Vector2 mousePosition { get; set; }
    public KeyCode keyCode { get; set; }
    public char character { get; set; }
    public bool control { get; set; }
    public bool alt { get; set; }

    public void Use() => used = true;
}

public static class GUIUtility
{
    public static string systemCopyBuffer { get; set; } = "";
}

public static class GUI
{
    public static Matrix4x4 matrix { get; set; } = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(1f, 1f, 1f));
    public static Color color { get; set; } = Color.white;
    public static Color backgroundColor { get; set; } = Color.white;
    public static Color contentColor { get; set; } = Color.white;
    public static int depth { get; set; }
    public static bool enabled { get; set; } = true;

    /// <summary>What Repaint events drew, in order, in screen pixels; the stand-in game prints and clears it.</summary>
    public static List<(string Kind, string Text, Rect Rect, bool Disabled)> Drawn { get; } = new();

    /// <summary>
    /// Box and Label ignore the style argument, which Unity draws with.
    /// </summary>
    public static void Box(Rect position, string text, GUIStyle style) => Draw("box", position, text);

    public static void Label(Rect position, string text, GUIStyle style) => Draw("label", position, text);

    /// <summary>Clicked by a MouseUp inside the button while enabled; the click uses the event.</summary>
    public static bool Button(Rect position, string text, GUIStyle style)
    {
        Draw("button", position, text);
        Event current = Event.current;
        // A MouseUp inside the rect counts as a click even without an earlier MouseDown on the
        // button, while Unity's button needs the press to begin on it.
        if (!enabled || current.type != EventType.MouseUp || !position.Contains(matrix.Invert(current.mousePosition))) return false;
        current.Use();
        return true;
    }

    private static void Draw(string kind, Rect position, string text)
    {
        if (Event.current.type == EventType.Repaint) Drawn.Add((kind, text, matrix.Apply(position), !enabled));
    }
}
