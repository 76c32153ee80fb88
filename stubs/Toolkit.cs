// Stand-in for the maker's toolkit (a separate mod): the few of its members the plug-in calls,
// small but working. The start (stubs/Host) advances its Clock through UnityEngine.Frames.
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace ExiledToolkit;

public static class Clock
{
    public static double Now { get; private set; }

    // The toolkit's own per-frame work rides on the tick: the engine advances the clock once a
    // frame, before any component's Update.
    public static void Advance(double seconds)
    {
        Now += seconds;
        LiveSettings.Poll();
    }
}

public static class LiveSettings
{
    static readonly Dictionary<ConfigFile, DateTime> Files = new();

    public static void Watch<T>(ConfigEntry<T> entry, Action<T> changed)
    {
        Track(entry.ConfigFile);
        entry.SettingChanged += (_, _) => changed(entry.Value);
        changed(entry.Value);
    }

    public static void Watch(Action changed, params ConfigEntryBase[] entries)
    {
        foreach (var entry in entries)
        {
            Track(entry.ConfigFile);
            entry.SettingChanged += (_, _) => changed();
        }
        changed();
    }

    // A file changed on disk is read back at the next frame; the file's own saves come back too,
    // but then nothing differs and nothing is raised.
    internal static void Poll()
    {
        foreach (var (file, seen) in Files.ToList())
        {
            var written = File.GetLastWriteTimeUtc(file.ConfigFilePath);
            if (written == seen) continue;
            Files[file] = written;
            file.Reload();
        }
    }

    static void Track(ConfigFile file) => Files.TryAdd(file, File.GetLastWriteTimeUtc(file.ConfigFilePath));
}

public sealed class ModLog
{
    readonly ManualLogSource _log;
    readonly StreamWriter _file;

    public ModLog(ManualLogSource log, string fileName)
    {
        _log = log;
        Directory.CreateDirectory(Paths.BepInExRootPath);
        var stream = new FileStream(Path.Combine(Paths.BepInExRootPath, fileName), FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
        // Written through line by line, so the file says everything up to a crash.
        _file = new StreamWriter(stream) { AutoFlush = true };
    }

    /// <summary>Called from the game's thread and the disk worker alike.</summary>
    public void Write(string text)
    {
        lock (_file) _file.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {text}");
        _log.LogInfo(text);
    }

    public void Flush()
    {
        lock (_file) _file.Flush();
    }
}

public static class ModUiSize
{
    // The toolkit's UI-size menu lists each mod's entry by name; there is no such menu here.
    public static ConfigEntry<int> Bind(ConfigFile config, string name, Action<int> changed, string description)
    {
        var entry = config.Bind("UI", "UiSize", 0, new ConfigDescription(description, new AcceptableValueRange<int>(0, 200)));
        if (changed != null) LiveSettings.Watch(entry, changed);
        return entry;
    }
}

public static class Typing
{
    public static bool IsActive => Web.WebKeyboard.Claimed > 0;
}

public static class KeyGate
{
    public static bool Fires(KeyCode key, KeyCode modifier, Func<KeyCode, bool> isDown, Func<bool> isTyping) =>
        key != KeyCode.None && !isTyping() && isDown(key) && (modifier == KeyCode.None || isDown(modifier));
}

/// <summary>Mods that show a screen of their own hold the toolkit's hotkeys while it is up.</summary>
public static class HotkeyGate
{
    static readonly HashSet<string> Holders = new();
    public static void Hold(string holder) => Holders.Add(holder);
    public static void Release(string holder) => Holders.Remove(holder);
}
