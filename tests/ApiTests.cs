/*
 * Drives the public hubs and the example mod straight through their own calls, with a single Play
 * run for the presentation claim. It covers MenuHub registration, opening and closing, claims on
 * the presentation, the example menu's values, and the duplicate and stale-handle rules of ModHub
 * and BindingHub. The hubs are static, so each test disposes what it registers and closes what it
 * opens. The assembly runs its tests one at a time, so no other test sees that shared state part
 * way through.
 */
using System;
using System.Linq;
using BeetleballMenus;
using MenuExample;
using Xunit;

namespace Tests;

/// <summary>The public API's jobs, through its own calls.</summary>
public class ApiTests
{
    [Fact]
    public void MenuHubRegistersOpensAndCloses()
    {
        // Ids match without regard to case, so API.MENU clashes with api.menu, and opening an id
        // nobody registered returns false.
        IDisposable registration = MenuHub.Register(new MenuDefinition("api.menu", "Api"));
        Assert.Throws<ArgumentException>(() => MenuHub.Register(new MenuDefinition("API.MENU", "Other")));
        Assert.False(MenuHub.Open("missing"));
        Assert.True(MenuHub.Open("api.menu"));
        Assert.Equal("api.menu", MenuHub.ActiveMenuId);
        // ShowBrowser keeps the overlay open but drops the active menu.
        MenuHub.ShowBrowser();
        Assert.True(MenuHub.IsOpen);
        Assert.Null(MenuHub.ActiveMenuId);
        MenuHub.Open("api.menu");
        // Disposing the registration of the menu on show leaves the overlay open on the browser,
        // and the id can no longer be opened.
        registration.Dispose();
        Assert.True(MenuHub.IsOpen);
        Assert.Null(MenuHub.ActiveMenuId);
        Assert.False(MenuHub.Open("api.menu"));
        MenuHub.Close();
        Assert.False(MenuHub.IsOpen);
    }

    [Fact]
    public void ClaimedPresentationKeepsTheOverlayAwayUntilDisposed()
    {
        using IDisposable menu = MenuHub.Register(new MenuDefinition("claimed", "Claimed"));
        using IDisposable claim = MenuHub.ClaimPresentation();
        // Only one claim can be held at a time.
        Assert.Throws<InvalidOperationException>(() => MenuHub.ClaimPresentation());
        MenuHub.Open("claimed");
        // While the claim is held the frame draws nothing, so the whole frame is the status line.
        // Ctrl+M does not close the hub, which stays on the claimed menu, and the game's input
        // stays held: cursor free, event system off, all three maps locked.
        string[] frames = OverlayTests.Play("press ctrl+m");
        Assert.Equal("-- open, menu claimed, cursor None visible, event system off, 3 maps locked\n", frames[0]);
        // Giving up the claim closes the overlay, and a new claim can then be taken.
        MenuHub.Open("claimed");
        claim.Dispose();
        Assert.False(MenuHub.IsOpen);
        MenuHub.ClaimPresentation().Dispose();
    }

    [Fact]
    public void ExampleMenuValuesAreReadAndAppliedAndUnloadRemovesIt()
    {
        var mod = new ExampleMod();
        mod.OnInitializeMelon();
        MenuItem[] items = MenuHub.Registry.Menus.Single(x => x.Id == "example.menu").Items.ToArray();
        // The applied true and Ann read back unchanged, and applying null to test counts once in
        // the last item's "1 clicks".
        items.Single(x => x.Id == "enabled").ApplyValue(true);
        items.Single(x => x.Id == "nickname").ApplyValue("Ann");
        items.Single(x => x.Id == "test").ApplyValue(null);
        Assert.Equal(new object?[] { null, true, "Ann", 1f, 0, null, "Ann • 1 clicks • API 1" }, items.Select(x => x.ReadValue()));
        // A second deinitialize does not throw, and the example menu is gone afterwards.
        mod.OnDeinitializeMelon();
        mod.OnDeinitializeMelon();
        Assert.DoesNotContain(MenuHub.Registry.Menus, x => x.Id == "example.menu");
    }

    [Fact]
    public void ModAndBindingHubsRefuseDuplicatesAndStaleHandles()
    {
        // These Changed handlers throw, yet registering and disposing still work. The finally
        // block removes them so they don't reach other tests.
        Action failing = () => throw new InvalidOperationException();
        ModHub.Changed += failing;
        BindingHub.Changed += failing;
        try
        {
            IDisposable mod = ModHub.Register(new ModDefinition("hub.mod", "Mod"));
            Assert.Throws<ArgumentException>(() => ModHub.Register(new ModDefinition("HUB.MOD", "Other")));
            // Disposing a handle after its id has been registered again leaves the newer
            // definition in place. Disposing the newer one empties the hub.
            mod.Dispose();
            var newer = new ModDefinition("hub.mod", "Newer");
            using (ModHub.Register(newer))
            {
                mod.Dispose();
                Assert.Same(newer, ModHub.Mods.Single(x => x.Id == "hub.mod"));
            }
            Assert.Empty(ModHub.Mods);

            var binding = new ModBinding("hub.key", "Mod", "Key", () => "K", _ => { });
            IDisposable key = BindingHub.Register(binding);
            Assert.Throws<ArgumentException>(() => BindingHub.Register(new ModBinding("HUB.KEY", "Mod", "Key", () => "K", _ => { })));
            // Bindings follow the same rule: the stale handle leaves the newer binding in place.
            key.Dispose();
            var newerBinding = new ModBinding("hub.key", "Mod", "Key", () => "L", _ => { });
            using (BindingHub.Register(newerBinding))
            {
                key.Dispose();
                Assert.Same(newerBinding, BindingHub.Bindings.Single());
            }
            Assert.Empty(BindingHub.Bindings);
        }
        finally
        {
            ModHub.Changed -= failing;
            BindingHub.Changed -= failing;
        }
    }
}
