using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BeetleballMenus;
using Game;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// The overlay's jobs, through the stand-in game's own frame loop on a 1920x1080 screen: the browser's
/// first "Open ›" is at 1290,349, a menu's control column at x 928 with rows 70 pixels apart from y 323,
/// the page buttons at 1217,837 and 1345,837, "‹ All mods" at 600,837 and "×" at 1347,244.
/// </summary>
public class OverlayTests
{
    /// <summary>
    /// A frame with the overlay shut and the input as Host sets it up: cursor locked and hidden,
    /// event system on, no map locked.
    /// </summary>
    private const string Closed = "-- closed, browser, cursor Locked hidden, event system on, 0 maps locked\n";

    /// <summary>Runs the commands with the given mods loaded; returns each frame's printed lines, the last one after unload.</summary>
    internal static string[] Play(string[] mods, params string[] commands)
    {
        var host = new Host(1920, 1080);
        host.LoadMods(mods);
        var output = new StringWriter();
        host.Run(new StringReader(string.Join("\n", commands)), output);
        // The lookbehind splits just after each line that starts with "-- ". Every element then
        // ends with one status line and carries the drawn lines, and any usage text, printed
        // before it. The split leaves an empty tail after the last status line, which [..^1]
        // drops, so three commands give four elements: one per command plus the unload status.
        return Regex.Split(output.ToString(), @"(?<=^-- [^\n]*\n)", RegexOptions.Multiline)[..^1];
    }

    internal static string[] Play(params string[] commands) => Play(Directory.GetFiles(AppContext.BaseDirectory, "*.dll"), commands);

    /// <summary>
    /// Takes the first two fields of the status line; for example "-- open, menu example.menu,
    /// cursor ..." gives "open, menu example.menu".
    /// </summary>
    private static string[] States(string[] frames) => frames.Select(x => Regex.Match(x, "-- ([^,]+, [^,]+)").Groups[1].Value).ToArray();

    [Fact]
    public void CtrlMTogglesTheBrowserAndHoldsInputWhileOpen()
    {
        // The first command opens nothing because Shift is held, and the third opens nothing
        // because the chat field is focused. Only the fifth opens the browser, and the sixth
        // closes it and gives the input back.
        string[] frames = Play("press ctrl+shift+m", "chat on", "press ctrl+m", "chat off", "press ctrl+m", "press ctrl+m");
        Assert.Equal(Closed, frames[0]);
        Assert.Equal(Closed, frames[2]);
        Assert.Contains("label \"Example mod\" @568,322 624x28\n", frames[4]);
        Assert.EndsWith("-- open, browser, cursor None visible, event system off, 3 maps locked\n", frames[4]);
        Assert.Equal(Closed, frames[5]);
    }

    [Fact]
    public void BrowserPagesMoreThanSixMenusAndSaysWhenThereAreNone()
    {
        // These six menus join the menu the example mod registers, which needs a second browser
        // page; Extra 6 sorts last and lands on page two.
        var registrations = Enumerable.Range(1, 6).Select(i => MenuHub.Register(new MenuDefinition("extra" + i, "Extra " + i))).ToArray();
        try
        {
            string[] frames = Play("press ctrl+m", "click 1345 837");
            // On the first page the previous-page button is drawn disabled.
            Assert.Contains("button \"‹\" @1200,822 34x30 disabled\nlabel \"1 / 2\"", frames[0]);
            Assert.DoesNotContain("\"Extra 6\"", frames[0]);
            Assert.Contains("label \"Extra 6\" @568,322", frames[1]);
            Assert.Contains("label \"2 / 2\"", frames[1]);
        }
        finally
        {
            foreach (IDisposable registration in registrations) registration.Dispose();
        }
        // Only the framework is loaded here, and the extra menus are already disposed, so no menu
        // is registered at all.
        string[] empty = Play(new[] { Path.Combine(AppContext.BaseDirectory, "BeetleballMenus.dll") }, "press ctrl+m");
        Assert.Contains("label \"No mods have registered menus yet\"", empty[0]);
    }

    [Fact]
    public void MenusOpenAndStepBack()
    {
        // After × closes the overlay, Ctrl+M reopens it on the browser, not on the last menu. The
        // click at 1000 478 falls in the third row (463) and starts editing the nickname with all
        // of it selected. The first Escape only ends editing, the second goes back to the browser
        // and the third closes.
        string[] frames = Play("press ctrl+m", "click 1290 349", "click 600 837", "click 1290 349", "click 1347 244",
            "press ctrl+m", "click 1290 349", "click 1000 478", "press escape", "press escape", "press escape");
        Assert.Equal(new[] { "open, browser", "open, menu example.menu", "open, browser", "open, menu example.menu", "closed, browser",
            "open, browser", "open, menu example.menu", "open, menu example.menu", "open, menu example.menu", "open, browser", "closed, browser", "closed, browser" }, States(frames));
        Assert.Contains("label \"[Beetle]\"", frames[7]);
        Assert.Contains("label \"Beetle\"", frames[8]);
    }

    [Fact]
    public void ToggleEnablesTheSliderWhichThenFollowsADrag()
    {
        // The drags run in the slider's row (533) and the click at 1100 408 hits the toggle's row
        // (393). A drag while the toggle is off leaves the value at 1. The same drag after the
        // toggle sets 0.5, and the last click, on the choice row (603), leaves it there.
        string[] frames = Play("press ctrl+m", "click 1290 349", "drag 940 549 1014 549", "click 1100 408", "drag 940 549 1014 549", "click 1335 618");
        Assert.Contains("button \"OFF\"", frames[2]);
        Assert.Contains("label \"Strength\" @568,532 340x32 disabled\n", frames[2]);
        Assert.Contains("label \"1\" @1280,533 72x30 disabled\nlabel \"Available when the feature is enabled.\"", frames[2]);
        Assert.Contains("button \"ON\"", frames[3]);
        Assert.Contains("label \"Strength\" @568,532 340x32\n", frames[3]);
        Assert.Contains("label \"0.5\" @1280,533", frames[4]);
        Assert.Contains("label \"0.5\" @1280,533", frames[5]);
    }

    [Fact]
    public void ChoiceStepsBothWaysAndWraps()
    {
        // 1335 and 945 are the right and left ends of the choice row (603). Right steps Gentle to
        // Normal, left goes back to Gentle, and one more left wraps round to Strong.
        string[] frames = Play("press ctrl+m", "click 1290 349", "click 1335 618", "click 945 618", "click 945 618");
        Assert.Equal(new[] { "Gentle", "Normal", "Gentle", "Strong" },
            frames[1..5].Select(x => Regex.Match(x, "label \"(\\w+)\" @972,603").Groups[1].Value));
    }

    [Fact]
    public void TypedNicknameAndButtonClicksShowInTheStatusLabel()
    {
        // The typed Bob replaces the selected nickname and Enter ends the edit. Two clicks on the
        // button row (673) make 2 clicks, and the next-page click brings the status item to the
        // top of page two.
        string[] frames = Play("press ctrl+m", "click 1290 349", "click 1000 478", "type Bob", "press enter", "click 1100 688", "click 1100 688", "click 1345 837");
        Assert.Contains("label \"Bob|\"", frames[3]);
        Assert.Contains("label \"Bob • 2 clicks • API 1\" @568,322", frames[7]);
    }

    [Fact]
    public void TextFieldKeysEditCopyAndPaste()
    {
        // Traced: Ctrl+C keeps the selection and End collapses it to the end. Ctrl+V doubles the
        // text. Home, Delete and Right leave the caret after "e", and Backspace removes that "e".
        // Left at the start stays put. Ctrl+A selects all, typing replaces it with "x", and Ctrl+X
        // with nothing selected changes nothing.
        string[] frames = Play("press ctrl+m", "click 1290 349", "click 1000 478", "press ctrl+c", "press end", "press ctrl+v",
            "press home", "press delete", "press right", "press backspace", "press left", "press ctrl+a", "type x", "press ctrl+x");
        Assert.Equal(new[] { "[Beetle]", "[Beetle]", "Beetle|", "BeetleBeetle|", "|BeetleBeetle", "|eetleBeetle", "e|etleBeetle", "|etleBeetle", "|etleBeetle", "[etleBeetle]", "x|", "x|" },
            frames[2..14].Select(x => Regex.Match(x, "label \"([^\"]*)\" @938,463").Groups[1].Value));
    }

    [Fact]
    public void FailingCallbacksShowUnavailableInTheirRows()
    {
        var hidden = MenuItem.Heading("hidden", "Hidden");
        hidden.Visible = () => throw new InvalidOperationException("no view");
        // Broken sorts ahead of Example mod, so the first Open › opens it. Its button takes the
        // first row (323) and the heading the second (392).
        var menu = new MenuDefinition("broken", "Broken").Add(MenuItem.Button("fails", "Fails", () => throw new InvalidOperationException("boom"))).Add(hidden);
        using (MenuHub.Register(menu))
        {
            // The failure of Visible shows as soon as the menu is drawn. The button's failure
            // appears only after the click on its row.
            string[] frames = Play("press ctrl+m", "click 1290 349", "click 1100 338");
            Assert.Contains("label \"Hidden\" @568,392 784x32\nlabel \"Unavailable: no view\"", frames[1]);
            Assert.DoesNotContain("Unavailable: boom", frames[1]);
            Assert.Contains("label \"Unavailable: boom\" @568,354", frames[2]);
        }
    }

    [Fact]
    public void OverlayScalesDownOnASmallScreen()
    {
        string[] frames = Play("screen 1280 540", "press ctrl+m");
        // The box is drawn first, and 8 + 524 + 8 = 540, so it fills the short screen's height
        // less 8 pixels above and below.
        Assert.StartsWith("box \"\" @299,8 683x524\n", frames[1]);
    }
}
