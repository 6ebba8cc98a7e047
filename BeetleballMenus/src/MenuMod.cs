/*
 * Draws a mod-menu overlay with Unity's immediate-mode GUI. Ctrl+M and Esc are read in OnUpdate to
 * open the browser, step back or close, and OnGUI draws either the browser of registered menus or
 * the active menu's items, six rows per page. The current page, the focused text field, the
 * dragged slider and per-control error messages are shared across frames and all reset when the
 * registry raises Changed. The input lease follows the hub's open state through SyncInput on every
 * update and late update. Item callbacks that throw leave an "Unavailable" line on their row,
 * while a failure anywhere else in drawing closes the overlay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using UnityEngine;
using UnityEngine.InputSystem;

[assembly: MelonInfo(typeof(BeetleballMenus.MenuMod), "BeetleballMenus", "1.0.0", "BeetleballMenus contributors")]

namespace BeetleballMenus;

public sealed class MenuMod : MelonMod
{
    /// <summary>
    /// Created on the first draw and disposed in OnDeinitializeMelon.
    /// </summary>
    private MenuTheme? theme;
    /// <summary>
    /// Zero-based page into either the browser list or the visible item list, re-clamped by
    /// ClampPage before each use.
    /// </summary>
    private int page;
    /// <summary>
    /// Full "menuId/itemId" of the slider under drag; cleared on mouse up and on registry change.
    /// </summary>
    private string? draggingSlider;
    /// <summary>
    /// RowRect spaces rows 70 units apart, so six rows reach y+522 inside the 660-unit panel, above
    /// the footer.
    /// </summary>
    private const int PageSize = 6;
    /// <summary>
    /// Acquired and released only through SyncInput and at teardown.
    /// </summary>
    private readonly InputLease input = new();
    private readonly TextEditor editor = new();
    /// <summary>
    /// Keyed by "menuId/itemId"; a message replaces the row's hint and is removed after that
    /// control's next successful write.
    /// </summary>
    private readonly Dictionary<string, string> errors = new();
    /// <summary>
    /// Last scale used for drawing, which LogicalMouse needs to map the pointer into the scaled
    /// layout.
    /// </summary>
    private float drawScale = 1f;

    public override void OnInitializeMelon()
    {
        MenuHub.Registry.Changed += Changed;
        MenuHub.Registry.CallbackFailed += ReportCallback;
        LoggerInstance.Msg("Menu framework API v1 ready. Ctrl+M opens the mod browser. No existing mods have been migrated.");
    }

    private void ReportCallback(Exception ex) => LoggerInstance.Error(ex.ToString());

    /// <summary>
    /// Page, focus, drag and error ids may no longer match the same items once the registry
    /// changes, so all of them are dropped.
    /// </summary>
    private void Changed()
    {
        page = 0;
        editor.Blur();
        draggingSlider = null;
        errors.Clear();
        SyncInput();
    }

    /// <summary>
    /// If acquiring throws, the overlay is closed and the lease released so input is not left held
    /// with nothing on screen.
    /// </summary>
    private void SyncInput()
    {
        try
        {
            if (MenuHub.IsOpen) input.Acquire();
            else input.Release();
        }
        catch (Exception ex)
        {
            LoggerInstance.Error("Menu input acquisition failed: " + ex);
            MenuHub.Close();
            input.Release();
        }
    }

    public override void OnUpdate()
    {
        var keyboard = Keyboard.current;
        if (keyboard != null)
        {
            // The toggle needs Ctrl+M exactly; any Alt or Shift held cancels it.
            bool ctrl = keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed;
            bool modifiers = keyboard.leftAltKey.isPressed || keyboard.rightAltKey.isPressed ||
                             keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed;
            bool toggle = keyboard.mKey.wasPressedThisFrame && ctrl && !modifiers;

            // A mod-owned presenter handles navigation itself.
            if (!MenuHub.HasPresenter && toggle && (MenuHub.IsOpen || !InputLease.IsGameTyping()))
            {
                // Opening is blocked while the game reports typing, so Ctrl+M typed into a game
                // text box does not pop the overlay; closing is always allowed.
                if (MenuHub.IsOpen) MenuHub.Close();
                else MenuHub.ShowBrowser();
            }
            // Esc unwinds one step at a time: leave the text field, then go from a menu back to
            // the browser, then close.
            if (!MenuHub.HasPresenter && MenuHub.IsOpen && keyboard.escapeKey.wasPressedThisFrame)
            {
                if (editor.Focus != null) editor.Blur();
                else if (MenuHub.ActiveMenuId != null) MenuHub.ShowBrowser();
                else MenuHub.Close();
            }
        }
        // Runs every frame so the lease follows opens and closes from any source, not only this
        // key handler.
        SyncInput();
    }

    public override void OnLateUpdate()
    {
        if (MenuHub.IsOpen) SyncInput();
    }

    public override void OnGUI()
    {
        if (!MenuHub.IsOpen || MenuHub.HasPresenter) return;

        Matrix4x4 oldMatrix = GUI.matrix;
        Color oldColor = GUI.color, oldBackground = GUI.backgroundColor, oldContent = GUI.contentColor;
        int oldDepth = GUI.depth;
        bool oldEnabled = GUI.enabled;
        try
        {
            theme ??= new MenuTheme();
            // Fits an 880x680 design area (the 860x660 panel plus a margin) and never scales up;
            // e.g. a 1280x600 screen gives min(1, 1.45, 0.88) = 0.88.
            float scale = Math.Min(1f, Math.Min(Screen.width / 880f, Screen.height / 680f));
            // Guards a zero-sized screen; the finally block still restores GUI state.
            if (scale <= 0f) return;
            drawScale = scale;
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1f));
            Color normal = Color.white;
            GUI.contentColor = normal;
            GUI.backgroundColor = normal;
            GUI.color = normal;
            GUI.depth = -1200;
            GUI.enabled = true;
            // Sizes in scaled space so the panel centres correctly; at scale 0.88 on a 1280-wide
            // screen, width ≈ 1455 and panel.x ≈ 297.
            float width = Screen.width / scale, height = Screen.height / scale;
            var panel = new Rect((width - 860f) / 2f, (height - 660f) / 2f, 860f, 660f);
            GUI.Box(panel, "", theme.Panel);

            MenuDefinition? menu = MenuHub.Registry.ActiveMenu;
            GUI.Label(new Rect(panel.x + 24f, panel.y + 16f, 720f, 38f), menu?.Title ?? "MOD MENUS", theme.Title);
            // Returns at once so nothing else is drawn or triggered after closing.
            if (GUI.Button(new Rect(panel.xMax - 62f, panel.y + 18f, 38f, 32f), "×", theme.Button)) { MenuHub.Close(); return; }
            GUI.Label(new Rect(panel.x + 24f, panel.y + 55f, 812f, 36f), menu?.Description ?? "Shared menus for your Beetleball mods", theme.Muted);

            if (menu == null) DrawBrowser(panel); else DrawMenu(panel, menu);
            // A button inside the browser or menu may have closed the overlay.
            if (!MenuHub.IsOpen) return;

            if (menu != null && GUI.Button(new Rect(panel.x + 24f, panel.yMax - 48f, 140f, 30f), "‹ All mods", theme.Button))
            {
                MenuHub.ShowBrowser();
                return;
            }

            GUI.Label(new Rect(panel.x + 182f, panel.yMax - 48f, 450f, 30f), "Ctrl+M to close  •  Esc to go back", theme.Muted);

            // Mouse, key and scroll events are consumed so later GUI handlers in the frame do not
            // act on clicks meant for the overlay.
            Event current = Event.current;
            switch (current.type)
            {
                case EventType.MouseDown:
                case EventType.KeyDown:
                case EventType.MouseUp:
                case EventType.ScrollWheel:
                    current.Use();
                    break;
            }
            // rawType is checked because Use() above has already turned type into Used; a mouse up
            // anywhere still ends a slider drag.
            if (current.rawType == EventType.MouseUp) draggingSlider = null;
        }
        catch (Exception ex)
        {
            // Any unexpected failure hides the overlay instead of failing again every frame.
            LoggerInstance.Error("Menu rendering failed: " + ex);
            MenuHub.Close();
        }
        finally
        {
            // Restored even on early return or exception, since GUI state is global to every other
            // OnGUI drawn this frame.
            GUI.matrix = oldMatrix;
            GUI.color = oldColor;
            GUI.backgroundColor = oldBackground;
            GUI.contentColor = oldContent;
            GUI.depth = oldDepth;
            GUI.enabled = oldEnabled;
        }
    }

    private void DrawBrowser(Rect panel)
    {
        IReadOnlyList<MenuDefinition> menus = MenuHub.Registry.Menus;
        // Empty state: shown in place of rows and page buttons.
        if (menus.Count == 0)
        {
            GUI.Box(new Rect(panel.x + 24f, panel.y + 108f, 812f, 120f), "", theme!.Row);
            GUI.Label(new Rect(panel.x + 44f, panel.y + 120f, 772f, 42f), "No mods have registered menus yet", theme!.Title);
            GUI.Label(new Rect(panel.x + 44f, panel.y + 168f, 772f, 42f), "The framework is ready. Compatible mods will appear here automatically.", theme.Muted);
            return;
        }
        ClampPage(menus.Count);
        // With 14 menus on page 2, i runs from 12 to 13 and i % PageSize puts them in rows 0 and
        // 1.
        for (int i = page * PageSize; i < Math.Min(menus.Count, (page + 1) * PageSize); i++)
        {
            Rect row = RowRect(panel, i % PageSize);
            MenuDefinition menu = menus[i];
            GUI.Box(row, "", theme!.Row);
            GUI.Label(new Rect(row.x + 14f, row.y + 4f, 624f, 28f), menu.Title, theme.Label);
            GUI.Label(new Rect(row.x + 14f, row.y + 32f, 624f, 27f), menu.Description, theme.Muted);
            // Returns so the rest of the old list is not drawn after switching to the chosen menu.
            if (GUI.Button(new Rect(row.xMax - 132f, row.y + 14f, 116f, 34f), "Open ›", theme.Accent)) { MenuHub.Open(menu.Id); return; }
        }
        DrawPages(panel, menus.Count);
    }

    /// <summary>
    /// Visibility is evaluated first so paging counts only shown items; an item whose Visible
    /// callback throws is still listed, as its title alone with the error.
    /// </summary>
    private void DrawMenu(Rect panel, MenuDefinition menu)
    {
        var visible = new List<MenuItem>();
        var badItems = new HashSet<string>();
        foreach (MenuItem item in menu.Items)
        {
            // A null Visible callback counts as visible.
            try { if (item.Visible?.Invoke() ?? true) visible.Add(item); }
            catch (Exception ex) { RecordError(menu.Id + "/" + item.Id, ex); badItems.Add(item.Id); visible.Add(item); }
        }
        ClampPage(visible.Count);
        // With 8 visible items, page 1 holds items 6 and 7.
        MenuItem[] pageItems = visible.Skip(page * PageSize).Take(PageSize).ToArray();
        // Ends editing when the focused field is no longer on this page, e.g. after paging or when
        // its item was hidden.
        if (editor.Focus != null && !pageItems.Any(x => menu.Id + "/" + x.Id == editor.Focus)) editor.Blur();
        if (visible.Count == 0)
            GUI.Label(new Rect(panel.x + 24f, panel.y + 108f, 812f, 60f), "This menu has no visible controls.", theme!.Muted);
        for (int i = 0; i < pageItems.Length; i++)
        {
            MenuItem item = pageItems[i];
            Rect row = RowRect(panel, i);
            string id = menu.Id + "/" + item.Id;
            GUI.Box(row, "", theme!.Row);
            // Each row's Enabled result applies to that row only; the old value is restored in
            // finally.
            bool oldEnabled = GUI.enabled;
            try
            {
                if (!badItems.Contains(item.Id))
                {
                    // A null Enabled callback counts as enabled.
                    GUI.enabled = item.Enabled?.Invoke() ?? true;
                    DrawItem(row, item, id);
                }
                else GUI.Label(new Rect(row.x + 14f, row.y + 4f, row.width - 28f, 32f), item.Title, theme.Label);
            }
            catch (Exception ex) { RecordError(id, ex); }
            finally { GUI.enabled = oldEnabled; }
            // A callback may have switched menu or closed the overlay.
            if (!MenuHub.IsOpen || MenuHub.Registry.ActiveMenu != menu) return;
            // An error message takes the hint's place on the second line of the row.
            if (errors.TryGetValue(id, out string? error)) GUI.Label(new Rect(row.x + 14f, row.y + 36f, row.width - 28f, 24f), error, theme.Error);
            else if (!string.IsNullOrEmpty(item.Hint)) GUI.Label(new Rect(row.x + 14f, row.y + 36f, row.width - 28f, 24f), item.Hint, theme.Muted);
        }
        DrawPages(panel, visible.Count);
    }

    /// <summary>
    /// Draws the title on the left 340 units and the control in the remaining width; a Heading gets
    /// no control, only the larger title style.
    /// </summary>
    private void DrawItem(Rect row, MenuItem item, string id)
    {
        var title = new Rect(row.x + 14f, row.y + 4f, 340f, 32f);
        var control = new Rect(row.x + 374f, row.y + 5f, row.width - 388f, 30f);
        GUI.Label(title, item.Title, item.Kind == MenuItemKind.Heading ? theme!.Title : theme!.Label);
        switch (item.Kind)
        {
            case MenuItemKind.Label:
                GUI.Label(new Rect(row.x + 14f, row.y + 4f, row.width - 28f, 32f), item.ReadText!() ?? "", theme.Label);
                break;
            case MenuItemKind.Button:
                // Each write path first ends text editing and clears the row's error only after
                // the callback returns; if it throws, DrawMenu's catch records a new error.
                if (GUI.Button(control, item.Title, theme.Button)) { editor.Blur(); item.Action!(); errors.Remove(id); }
                break;
            case MenuItemKind.Toggle:
                bool on = item.ReadBool!();
                if (GUI.Button(control, on ? "ON" : "OFF", on ? theme.Accent : theme.Button)) { editor.Blur(); item.WriteBool!(!on); errors.Remove(id); }
                break;
            case MenuItemKind.Text:
                DrawTextField(control, item, id);
                break;
            case MenuItemKind.Slider:
                float value = item.ReadNumber!();
                // The throw reaches DrawMenu's catch and shows up as that row's error text.
                if (!float.IsFinite(value)) throw new InvalidOperationException("Setting returned a non-finite value.");
                var track = new Rect(control.x, control.y + 8f, control.width - 80f, 16f);
                // Out-of-range values are drawn at the nearest end of the track.
                float newValue = Math.Clamp(value, item.Min, item.Max);
                GUI.Box(track, "", theme.Field);
                // E.g. Min 0, Max 10, value 2.5 gives t = 0.25, placing the 12-unit knob a quarter
                // of the way along the track.
                float t = (newValue - item.Min) / (item.Max - item.Min);
                var knob = new Rect(track.x + t * (track.width - 12f), track.y - 4f, 12f, 24f);
                GUI.Box(knob, "", theme.Accent);
                Event e = Event.current;
                // LogicalMouse is used for hit tests so clicks line up with the scaled layout.
                if (GUI.enabled && e.type == EventType.MouseDown && track.Contains(LogicalMouse()))
                {
                    draggingSlider = id;
                    editor.Blur();
                }
                if (GUI.enabled && draggingSlider == id && (e.type == EventType.MouseDown || e.type == EventType.MouseDrag))
                {
                    // Maps the pointer to the range; with Min 0, Max 10 and the pointer at 40% of
                    // the track, newValue = 4.
                    newValue = item.Min + Math.Clamp((LogicalMouse().x - track.x) / track.width, 0f, 1f) * (item.Max - item.Min);
                    e.Use();
                }
                // Shows the value as read, not the dragged one, so the label updates once the
                // setter has taken effect.
                GUI.Label(new Rect(control.xMax - 72f, control.y, 72f, 30f), value.ToString("0.##"), theme.Label);
                // Writes only when the result differs from the clamped read value, so merely
                // drawing an out-of-range value never writes it back.
                if (newValue != Math.Clamp(value, item.Min, item.Max)) { editor.Blur(); item.WriteNumber!(newValue); errors.Remove(id); }
                break;
            case MenuItemKind.Choice:
                // An empty option list makes the clamp bounds invalid, so Math.Clamp throws and
                // the row shows an error.
                int current = Math.Clamp(item.ReadChoice!(), 0, item.Options.Length - 1);
                var left = new Rect(control.x, control.y, 34f, 30f);
                var right = new Rect(control.xMax - 34f, control.y, 34f, 30f);
                // Stepping wraps: with 3 options and current 0, left gives (0 + 3 - 1) % 3 = 2.
                if (GUI.Button(left, "‹", theme.Button)) { editor.Blur(); item.WriteChoice!((current + item.Options.Length - 1) % item.Options.Length); errors.Remove(id); }
                GUI.Label(new Rect(control.x + 44f, control.y, control.width - 88f, 30f), item.Options[current], theme.Label);
                if (GUI.Button(right, "›", theme.Button)) { editor.Blur(); item.WriteChoice!((current + 1) % item.Options.Length); errors.Remove(id); }
                break;
        }
    }

    /// <summary>
    /// A click starts editing with all text selected, keys edit the buffer, and each change is
    /// written through at once rather than on Enter.
    /// </summary>
    private void DrawTextField(Rect rect, MenuItem item, string id)
    {
        string value = item.ReadText!() ?? "";
        Event e = Event.current;
        if (GUI.enabled && e.type == EventType.MouseDown && rect.Contains(LogicalMouse()))
        {
            editor.Begin(id, value);
            e.Use();
        }
        // Disabling the item while it is being edited ends editing.
        if (!GUI.enabled && editor.Focus == id) editor.Blur();
        if (editor.Focus == id && e.type == EventType.KeyDown)
        {
            string before = editor.Buffer;
            // Ctrl+C copies only when the whole buffer is selected, since selection is all or
            // nothing.
            if (e.control && e.keyCode == KeyCode.A) editor.SelectAll();
            else if (e.control && e.keyCode == KeyCode.C) { if (editor.Selected) GUIUtility.systemCopyBuffer = editor.Buffer; }
            else if (e.control && e.keyCode == KeyCode.V) editor.Insert(GUIUtility.systemCopyBuffer ?? "", item.MaxLength);
            else switch (e.keyCode)
            {
                case KeyCode.Return or KeyCode.KeypadEnter or KeyCode.Escape:
                    editor.Blur();
                    break;
                case KeyCode.Backspace:
                    editor.Delete(true);
                    break;
                case KeyCode.Delete:
                    editor.Delete(false);
                    break;
                case KeyCode.LeftArrow:
                    editor.Move(-1);
                    break;
                case KeyCode.RightArrow:
                    editor.Move(1);
                    break;
                case KeyCode.Home:
                    editor.Move(-editor.Buffer.Length);
                    break;
                case KeyCode.End:
                    editor.Move(editor.Buffer.Length);
                    break;
                default:
                    // Only printable characters typed without Ctrl or Alt are inserted.
                    if (!e.control && !e.alt && e.character >= 32)
                        editor.Insert(e.character.ToString(), item.MaxLength);
                    break;
            }
            // Writes only on a real change; on failure the editor is blurred and the exception
            // passed up to DrawMenu's catch.
            if (before != editor.Buffer)
            {
                try { item.WriteText!(editor.Buffer); errors.Remove(id); }
                catch { editor.Blur(); throw; }
            }
            // Every key is consumed while focused, including unhandled ones, so it does not reach
            // anything else.
            e.Use();
        }
        GUI.Box(rect, "", editor.Focus == id ? theme!.Accent : theme!.Field);
        GUI.Label(new Rect(rect.x + 10f, rect.y, rect.width - 20f, rect.height), editor.Focus == id ? editor.Display : value, theme.Label);
    }

    private static Rect RowRect(Rect panel, int index) =>
        new(panel.x + 24f, panel.y + 108f + index * 70, 812f, 64f);

    /// <summary>
    /// The Input System measures y from the bottom and IMGUI from the top, hence the flip; e.g.
    /// height 1080, scale 1, pointer y 1000 gives 80.
    /// </summary>
    private Vector2 LogicalMouse()
    {
        // Without a mouse device, IMGUI's event position is already top-down and only needs
        // unscaling.
        if (Mouse.current == null) return Event.current.mousePosition / drawScale;
        Vector2 p = Mouse.current.position.ReadValue();
        return new Vector2(p.x / drawScale, (Screen.height - p.y) / drawScale);
    }

    /// <summary>
    /// The last valid page is (count - 1) / 6; 13 items give 2, and 0 items give 0.
    /// </summary>
    private void ClampPage(int count) => page = Math.Clamp(page, 0, Math.Max(0, (count - 1) / PageSize));

    private void DrawPages(Rect panel, int count)
    {
        // Ceiling division: 13 items give 3 pages.
        int pages = Math.Max(1, (count + PageSize - 1) / PageSize);
        if (pages == 1) return;
        bool old = GUI.enabled;
        // The previous and next buttons are disabled on the first and last page.
        GUI.enabled = page > 0;
        if (GUI.Button(new Rect(panel.xMax - 190f, panel.yMax - 48f, 34f, 30f), "‹", theme!.Button)) { page--; editor.Blur(); }
        GUI.enabled = old;
        GUI.Label(new Rect(panel.xMax - 148f, panel.yMax - 48f, 78f, 30f), $"{page + 1} / {pages}", theme.Muted);
        GUI.enabled = page < pages - 1;
        if (GUI.Button(new Rect(panel.xMax - 62f, panel.yMax - 48f, 34f, 30f), "›", theme.Button)) { page++; editor.Blur(); }
        GUI.enabled = old;
    }

    /// <summary>
    /// Logs only when the message is new or has changed, so a callback that throws every frame is
    /// logged once.
    /// </summary>
    private void RecordError(string id, Exception ex)
    {
        string message = "Unavailable: " + ex.Message;
        if (!errors.TryGetValue(id, out string? old) || old != message) LoggerInstance.Error($"Menu control {id}: {ex}");
        errors[id] = message;
    }

    /// <summary>
    /// Unsubscribes before closing so Changed does not fire into this teardown.
    /// </summary>
    public override void OnDeinitializeMelon()
    {
        MenuHub.Registry.Changed -= Changed;
        MenuHub.Registry.CallbackFailed -= ReportCallback;
        MenuHub.Close();
        input.Release();
        theme?.Dispose();
        theme = null;
    }
}
