// Stand-in for MelonLoader, the mod loader that hosts both mods: a mod's base class, its logger and
// the attribute that registers it. Finding and starting the mods is the stand-in game's part
// (stubs/Game).
using System;

namespace MelonLoader;

/// <summary>
/// Names the assembly's MelonMod type; the loader starts only assemblies that carry it.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly)]
public sealed class MelonInfoAttribute(Type type, string name, string version, string author) : Attribute
{
    public Type SystemType { get; } = type;
    public string Name { get; } = name;
    public string Version { get; } = version;
    public string Author { get; } = author;
}

public abstract class MelonMod
{
    protected MelonMod() => LoggerInstance = new MelonLogger.Instance(GetType().Name);

    /// <summary>Set by the loader to a logger under the mod's MelonInfo name.</summary>
    public MelonLogger.Instance LoggerInstance { get; set; }

    public virtual void OnInitializeMelon() { }
    public virtual void OnDeinitializeMelon() { }
    public virtual void OnUpdate() { }
    public virtual void OnLateUpdate() { }
    public virtual void OnGUI() { }
}

public static class MelonLogger
{
    /// <summary>
    /// Writes each message to standard output behind the mod's name; errors are marked as such.
    /// </summary>
    public sealed class Instance(string name)
    {
        public void Msg(string text) => Console.WriteLine($"[{name}] {text}");
        public void Error(string text) => Console.WriteLine($"[{name}] [ERROR] {text}");
    }
}
