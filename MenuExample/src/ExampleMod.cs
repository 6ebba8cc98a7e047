/*
 * Registers a single menu with MenuHub when the mod initializes and disposes that registration
 * when it deinitializes. The items' getter and setter lambdas read and write the private fields,
 * so those fields hold the state the menu shows and edits.
 */
using System;
using BeetleballMenus;
using MelonLoader;

[assembly: MelonInfo(typeof(MenuExample.ExampleMod), "MenuExample", "1.0.0", "MenuExample contributors")]

namespace MenuExample;

public sealed class ExampleMod : MelonMod
{
    /// <summary>
    /// Holds the handle returned by MenuHub.Register, and is null before registration and after
    /// disposal.
    /// </summary>
    private IDisposable? registration;
    private bool enabled;
    private int mode;
    private int clicks;
    private float strength = 1f;
    private string nickname = "Beetle";

    public override void OnInitializeMelon()
    {
        var strengthItem = MenuItem.Slider(
            id: "strength",
            title: "Strength",
            get: () => strength,
            set: value => strength = value,
            min: 0f,
            max: 2f);
        // Enabled is given a delegate rather than a value, so each call reads the current enabled
        // field that the toggle's setter writes.
        strengthItem.Enabled = () => enabled;
        strengthItem.Hint = "Available when the feature is enabled.";

        this.registration = MenuHub.Register(
            new MenuDefinition(
                    "example.menu",
                    "Example mod",
                    "An isolated demonstration of the shared controls")
                .Add(MenuItem.Heading("general", "General"))
                .Add(MenuItem.Toggle(
                    "enabled",
                    "Enable feature",
                    () => enabled,
                    value => enabled = value))
                .Add(MenuItem.Text(
                    "nickname",
                    "Nickname",
                    () => nickname,
                    value => nickname = value,
                    40))
                .Add(strengthItem)
                .Add(MenuItem.Choice(
                    "mode",
                    "Mode",
                    new[] { "Gentle", "Normal", "Strong" },
                    () => mode,
                    value => mode = value))
                .Add(MenuItem.Button(
                    "test",
                    "Test action",
                    () =>
                    {
                        // Increments the count that the status label's text reads.
                        clicks++;
                        LoggerInstance.Msg("Example action clicked");
                    }))
                .Add(MenuItem.Label(
                    "status",
                    () => $"{nickname} • {clicks} clicks • API {MenuHub.ApiVersion}")));
    }

    public override void OnDeinitializeMelon()
    {
        this.registration?.Dispose();
        // Clearing the field after Dispose makes a repeated deinitialize skip the call through the
        // null-conditional operator.
        this.registration = null;
    }
}
