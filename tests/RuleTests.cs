/*
 * Checks, without the frame loop, the rules that the overlay and hubs rest on: the text editor's
 * caret and selection arithmetic, the MenuItem factories' argument checks and ApplyValue's bounds.
 * It also covers the registry's ordering and its handling of throwing handlers, MenuDefinition's
 * id rules, MenuTheme's font choice and texture clean-up, and InputLease's map locks and
 * event-system restore. The theme and lease tests destroy the objects they create before they end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BeetleballMenus;
using Il2Cpp;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace Tests;

/// <summary>The rules that the jobs rest on.</summary>
public class RuleTests
{
    [Fact]
    public void TextEditorStripsCutsReplacesDeletesAndMoves()
    {
        var editor = new TextEditor();
        editor.Begin("menu/item", "abc");
        // The tab is stripped, leaving nothing to insert, so "abc" stays selected. "x\ny" then
        // loses its newline and replaces the selection, and "hello" is cut to the three characters
        // that still fit under the limit of 5.
        editor.Insert("\t", 5);
        Assert.Equal("[abc]", editor.Display);
        editor.Insert("x\ny", 5);
        Assert.Equal("xy|", editor.Display);
        editor.Insert("hello", 5);
        Assert.Equal("xyhel|", editor.Display);
        // Move(-2) puts the caret after "xyh". Delete(true) removes the "h" before it and
        // Delete(false) the "e" after it, leaving xy|l. Move(-9) stops at the start, where
        // Delete(true) has nothing to remove.
        editor.Move(-2);
        editor.Delete(true);
        Assert.Equal("xy|el", editor.Display);
        editor.Delete(false);
        editor.Move(-9);
        editor.Delete(true);
        Assert.Equal("|xyl", editor.Display);
        editor.SelectAll();
        // With everything selected, a forward delete removes the whole selection.
        editor.Delete(false);
        Assert.Equal("|", editor.Display);
    }

    [Fact]
    public void MenuItemFactoriesRefuseBadArguments()
    {
        Assert.Throws<ArgumentException>(() => MenuItem.Heading(" ", "Title"));
        Assert.Throws<ArgumentNullException>(() => MenuItem.Toggle("t", "T", null!, _ => { }));
        // A text limit of 0 is refused. A slider needs a minimum below its maximum and finite
        // bounds, and a choice needs at least one option and no null ones.
        Assert.Throws<ArgumentOutOfRangeException>(() => MenuItem.Text("t", "T", () => "", _ => { }, 0));
        Assert.Throws<ArgumentException>(() => MenuItem.Slider("s", "S", () => 0f, _ => { }, 1f, 1f));
        Assert.Throws<ArgumentException>(() => MenuItem.Slider("s", "S", () => 0f, _ => { }, float.NegativeInfinity, 1f));
        Assert.Throws<ArgumentException>(() => MenuItem.Choice("c", "C", Array.Empty<string>(), () => 0, _ => { }));
        Assert.Throws<ArgumentException>(() => MenuItem.Choice("c", "C", new[] { "a", null! }, () => 0, _ => { }));
        var options = new List<string> { "a", "b" };
        MenuItem choice = MenuItem.Choice("c", "C", options, () => 0, _ => { });
        // The item keeps its own copy of the options, so adding "c" to the list afterwards leaves
        // Choices at a and b.
        options.Add("c");
        Assert.Equal(new[] { "a", "b" }, choice.Choices);
    }

    [Fact]
    public void ApplyValueClampsNumbersAndChecksChoices()
    {
        float number = 0f;
        int index = 0;
        MenuItem slider = MenuItem.Slider("s", "S", () => number, x => number = x, 0f, 10f);
        MenuItem choice = MenuItem.Choice("c", "C", new[] { "a", "b", "c" }, () => index, x => index = x);
        // 15 is clamped to the maximum of 10 and NaN is refused. With three options, only indexes
        // 0 to 2 are taken.
        slider.ApplyValue(15f);
        Assert.Equal(10f, number);
        Assert.Throws<ArgumentException>(() => slider.ApplyValue(float.NaN));
        choice.ApplyValue(2);
        Assert.Equal(2, index);
        Assert.Throws<ArgumentOutOfRangeException>(() => choice.ApplyValue(3));
        Assert.Throws<ArgumentOutOfRangeException>(() => choice.ApplyValue(-1));
    }

    [Fact]
    public void RegistryOrdersMenusAndReportsFailingHandlers()
    {
        var registry = new MenuRegistry();
        var failures = new List<Exception>();
        // Three failures reach the recording handler, the first from the throwing Changed handler,
        // even though the CallbackFailed handler ahead of it throws as well.
        registry.Changed += () => throw new InvalidOperationException("handler");
        registry.CallbackFailed += _ => throw new InvalidOperationException("report");
        registry.CallbackFailed += failures.Add;
        registry.Register(new MenuDefinition("b", "beta"));
        registry.Register(new MenuDefinition("z", "Alpha"));
        registry.Register(new MenuDefinition("a", "alpha"));
        // "alpha" and "Alpha", equal but for case, come ahead of "beta", with a before z.
        Assert.Equal(new[] { "a", "z", "b" }, registry.Menus.Select(x => x.Id));
        registry.Close();
        Assert.Equal(3, failures.Count);
        Assert.Equal("handler", failures[0].Message);
    }

    [Fact]
    public void MenuDefinitionTrimsItsIdAndRefusesDuplicateItems()
    {
        // The id is trimmed, item ids clash regardless of case, and a blank title is refused.
        var menu = new MenuDefinition(" menu ", "Title");
        Assert.Equal("menu", menu.Id);
        menu.Add(MenuItem.Heading("item", "Item"));
        Assert.Throws<ArgumentException>(() => menu.Add(MenuItem.Heading("ITEM", "Again")));
        Assert.Throws<ArgumentException>(() => new MenuDefinition("id", " "));
    }

    [Fact]
    public void ThemeTakesAFredokaFontAndDestroysItsTextures()
    {
        Texture2D[] before = Resources.FindObjectsOfTypeAll<Texture2D>();
        var source = new Font();
        var asset = new TMP_FontAsset { name = "Fredoka SDF", sourceFontFile = source };
        // fromAsset is built before the Font exists and takes the asset's source font file.
        // fromFont, built with both present, takes the Font named Fredoka-Regular.
        var fromAsset = new MenuTheme();
        var font = new Font { name = "Fredoka-Regular" };
        var fromFont = new MenuTheme();
        Assert.Same(source, fromAsset.Button.font);
        Assert.Same(font, fromFont.Label.font);
        // Each theme creates textures and Dispose destroys them, so the texture list returns to
        // what it was before.
        Assert.NotEqual(before, Resources.FindObjectsOfTypeAll<Texture2D>());
        fromAsset.Dispose();
        fromFont.Dispose();
        Assert.Equal(before, Resources.FindObjectsOfTypeAll<Texture2D>());
        foreach (UnityEngine.Object obj in new UnityEngine.Object[] { source, asset, font }) UnityEngine.Object.Destroy(obj);
    }

    [Fact]
    public void InputLeaseFollowsReplacedMapsAndRestoresTheEventSystemAsFound()
    {
        var lease = new InputLease();
        var events = new GameObject("events");
        EventSystem.current = events.AddComponent<EventSystem>();
        // The event system starts disabled, so the check after Release shows the lease restores
        // the state it found rather than switching it on.
        EventSystem.current.enabled = false;
        var old = PlayerInputManager.Controls = new PlayerControls();
        lease.Acquire();
        // Controls is replaced between the two Acquire calls, and the second Acquire moves the
        // lock from the old UI map to the new one.
        var replaced = PlayerInputManager.Controls = new PlayerControls();
        lease.Acquire();
        Assert.False(PlayerInputManager.IsLocked(old.m_UI));
        Assert.True(PlayerInputManager.IsLocked(replaced.m_UI));
        lease.Release();
        Assert.False(PlayerInputManager.IsLocked(replaced.m_UI));
        Assert.False(EventSystem.current.enabled);
        // With nothing selected, no game field is typing. A selected object carrying a UI
        // InputField counts as typing.
        Assert.False(InputLease.IsGameTyping());
        EventSystem.current.currentSelectedGameObject = new GameObject("field");
        EventSystem.current.currentSelectedGameObject.AddComponent<InputField>();
        Assert.True(InputLease.IsGameTyping());
        UnityEngine.Object.Destroy(EventSystem.current.currentSelectedGameObject);
        UnityEngine.Object.Destroy(events);
    }
}
