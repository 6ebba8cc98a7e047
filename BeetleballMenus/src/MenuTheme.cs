/*
 * Builds the GUI styles the overlay draws with, making rounded, bordered textures at runtime and
 * picking a loaded font by name when one is found. Every texture made is recorded in one list, and
 * Dispose destroys them all.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BeetleballMenus;

internal sealed class MenuTheme : IDisposable
{
    public GUIStyle Panel { get; }
    public GUIStyle Row { get; }
    public GUIStyle Field { get; }
    public GUIStyle Button { get; }
    public GUIStyle Accent { get; }
    public GUIStyle Title { get; }
    public GUIStyle Label { get; }
    public GUIStyle Muted { get; }
    public GUIStyle Error { get; }
    private readonly List<Texture2D> textures = new();

    public MenuTheme()
    {
        // Searches plain fonts first, then the source fonts of TextMeshPro assets; font stays null
        // if neither search matches.
        Font? font = null;
        foreach (Font candidate in Resources.FindObjectsOfTypeAll<Font>())
            if (candidate != null && candidate.name.Contains("Fredoka", StringComparison.OrdinalIgnoreCase)) { font = candidate; break; }
        if (font == null)
        {
            foreach (Il2CppTMPro.TMP_FontAsset candidate in Resources.FindObjectsOfTypeAll<Il2CppTMPro.TMP_FontAsset>())
                if (candidate != null && candidate.name.Contains("Fredoka", StringComparison.OrdinalIgnoreCase) && candidate.sourceFontFile != null) { font = candidate.sourceFontFile; break; }
        }

        Panel = Rounded(new Color(0.035f, .045f, .06f, .97f), new Color(.18f, .24f, .32f), 16);
        Row = Rounded(new Color(0.075f, .095f, .125f, .98f), new Color(.16f, .2f, .27f), 10);
        Field = Rounded(new Color(0.025f, .035f, .055f, 1f), new Color(.19f, .4f, .6f), 8);
        Button = Rounded(new Color(0.1f, .14f, .19f), new Color(.26f, .34f, .44f), 9);
        Button.font = font; Button.fontSize = 14; Button.alignment = TextAnchor.MiddleCenter;
        Button.normal.textColor = Color.white;
        Button.hover = new GUIStyleState { background = Texture(new Color(.16f, .2f, .25f), new Color(.19f, .65f, 1f), 9), textColor = Color.white };
        Button.active = new GUIStyleState { background = Texture(new Color(.08f, .12f, .18f), new Color(.19f, .65f, 1f), 9), textColor = Color.white };
        Accent = Rounded(new Color(.12f, .24f, .34f), new Color(.19f, .65f, 1f), 9);
        Accent.font = font; Accent.fontSize = 14; Accent.alignment = TextAnchor.MiddleCenter;
        // Accent reuses Button's hover and pressed looks but has its own resting look.
        Accent.hover = Button.hover; Accent.active = Button.active;
        Accent.normal = new GUIStyleState { background = Texture(new Color(.12f, .24f, .34f), new Color(.19f, .65f, 1f), 9), textColor = Color.white };
        Title = Text(24, Color.white, font);
        Label = Text(14, Color.white, font);
        Muted = Text(12, new Color(.72f, .76f, .8f), font);
        Error = Text(12, new Color(1f, .55f, .45f), font);
    }

    private static GUIStyle Text(int size, Color color, Font? font) => new()
    {
        font = font,
        fontSize = size,
        alignment = TextAnchor.MiddleLeft,
        wordWrap = true,
        normal = new GUIStyleState { textColor = color }
    };

    /// <summary>
    /// Border insets equal the radius so stretching a box keeps its corners unscaled.
    /// </summary>
    private GUIStyle Rounded(Color fill, Color edge, int radius) => new()
    {
        normal = new GUIStyleState { background = Texture(fill, edge, radius) },
        border = new RectOffset { left = radius, right = radius, top = radius, bottom = radius },
        padding = new RectOffset { left = 8, right = 8, top = 5, bottom = 5 }
    };

    /// <summary>
    /// Size is radius*2+4; radius 9 gives 22x22. Each pixel's distance d is measured from the
    /// nearest point of the inner square [radius, size-radius-1]. Pixels beyond the radius are
    /// transparent, and the outer ring and outermost rows and columns take the edge colour. E.g.
    /// (0,0) has d ≈ 12.7 and is clear, while (0,11) has d = 9 and is edge.
    /// </summary>
    private Texture2D Texture(Color fill, Color edge, int radius)
    {
        int size = radius * 2 + 4;
        // HideAndDontSave keeps these out of the scene, so they are destroyed explicitly in
        // Dispose.
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
        textures.Add(texture);
        for (int y = 0; y < size; y++)
        for (int x = 0; x < size; x++)
        {
            float qx = x - Math.Clamp(x, radius, size - radius - 1);
            float qy = y - Math.Clamp(y, radius, size - radius - 1);
            float d = MathF.Sqrt(qx * qx + qy * qy);
            bool line = x == 0 || y == 0 || x == size - 1 || y == size - 1 || d > radius - 1;
            texture.SetPixel(x, y, d > radius ? Color.clear : (line ? edge : fill));
        }
        // Apply sends the SetPixel changes to the GPU texture.
        texture.Apply();
        return texture;
    }

    public void Dispose()
    {
        foreach (Texture2D texture in textures)
            if (texture != null) UnityEngine.Object.Destroy(texture);
        textures.Clear();
    }
}
