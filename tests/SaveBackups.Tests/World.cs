using System.Reflection;
using System.Text.Json;
using BepInEx;
using ExiledToolkit.Game;
using ExiledToolkit.Web;
using GameCore.HotUpdate.Battle.Logic;
using GameCore.HotUpdate.Battle.Show;
using HarmonyLib;
using SaveBackups.Adapters;
using SaveBackups.Core;
using Stubs;
using UnityEngine;
using Xunit;

// The loader, engine, game and toolkit are static, one of each per process, as in the game.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SaveBackups.Tests;

/// <summary>A fresh game over a temp folder with the plug-in loaded, put together as the start
/// (stubs/Host) does, and what it has done so far: its folders, log, page calls and toasts.</summary>
sealed class World : IDisposable
{
    public const string Guid = "com.dev.survivallog.savebackups";
    // What the page stand-in keeps for the browser: every call given to the page, in full.
    static readonly List<string> Calls = (List<string>)typeof(WebUi).GetField("Calls", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null);
    readonly StringWriter _console = new();
    readonly TextWriter _stdout = Console.Out;
    public readonly string Data = Directory.CreateTempSubdirectory("sb-world-").FullName;

    /// <summary><paramref name="config"/> lines are the config file the loader finds; <paramref name="before"/>
    /// runs on the folders before Load.</summary>
    public World(string config = "", Action<World> before = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        File.WriteAllText(ConfigPath, config);
        Console.SetOut(TextWriter.Synchronized(_console));
        Start(before);
    }

    /// <summary>The game starts over the folder with the plug-in loaded; what an earlier start left in the
    /// engine, the hooks and the page is gone, as when the game is closed.</summary>
    public void Start(Action<World> before = null)
    {
        Application.persistentDataPath = Data;
        Paths.BepInExRootPath = Path.Combine(Data, "BepInEx");
        Frames.Reset();
        new Harmony(Guid).UnpatchAll(Guid);
        Calls.Clear();
        // A run an earlier start was in is not a run of this one; Boot makes the rest anew.
        GameSingleton.Set<BattleLogicWorld>(null);
        GameSingleton.Set<BattleShowWorld>(null);
        GameWorld.Boot(Data);
        GameWorld.Language(false);
        before?.Invoke(this);
        new Plugin().Load();
        Settle();
    }

    public string Saves => Path.Combine(Data, "Saves");
    public string Root => Path.Combine(Data, "SaveBackups");
    public string ConfigPath => Path.Combine(Data, "BepInEx", "config", Guid + ".cfg");
    public string Log => File.ReadAllText(Path.Combine(Paths.BepInExRootPath, "save-backups.log"));
    public string Said => _console.ToString();
    public IEnumerable<string> Toasts => Said.Split('\n').Where(line => line.StartsWith("toast ")).Select(line => line.TrimEnd('\r'));
    public string Save(string stem) => Path.Combine(Saves, stem + ".bytes");
    public string Folder(string stem, string id) => Path.Combine(Root, stem, id);

    /// <summary>Frames run until the disk worker has finished and its answers have run.</summary>
    public void Settle()
    {
        var worker = (DiskWorker)typeof(Session).GetField("_worker", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Ticker.Session)!;
        var until = DateTime.UtcNow.AddSeconds(20);
        do
        {
            Thread.Sleep(2);
            Frames.Step(0.01);
        } while (worker.IsBusy && DateTime.UtcNow < until);
    }

    /// <summary>Seconds of play, in frames of a tenth of a second.</summary>
    public void Play(double seconds)
    {
        for (var t = 0.0; t < seconds; t += 0.1) Frames.Step(0.1);
        Settle();
    }

    /// <summary>A line the page script says, as its console hands it on.</summary>
    public void Page(params string[] words)
    {
        PageInbox.Deliver("slmod|savebackups|" + string.Join("|", words.Select(Uri.EscapeDataString)));
        Settle();
    }

    public string NewRun(string name)
    {
        GameWorld.NewRun(name);
        return RunFiles.Stem(GameSaves.CurrentFile());
    }

    /// <summary>The backups of a run, by the folders under the root, oldest first.</summary>
    public List<BackupMeta> Backups(string stem) => Directory.Exists(Path.Combine(Root, stem))
        ? Directory.GetDirectories(Path.Combine(Root, stem)).Where(dir => File.Exists(Path.Combine(dir, "backup.json")))
            .Select(dir => BackupMeta.Parse(File.ReadAllText(Path.Combine(dir, "backup.json")))).OrderBy(meta => meta.CreatedUtc).ToList()
        : [];

    public RunNote Note(string stem) => File.Exists(Path.Combine(Root, stem, "run.json"))
        ? RunNote.Parse(File.ReadAllText(Path.Combine(Root, stem, "run.json"))) : RunNote.Empty;

    /// <summary>The calls given to the page so far whose method is <paramref name="method"/>, each with its
    /// argument (the JSON it was handed) read back.</summary>
    public List<JsonElement> PageCalls(string method)
    {
        const string Api = "window.__slsavebackups&&window.__slsavebackups.";
        return Calls.Where(call => call.StartsWith(Api + method + "(")).Select(call => call[(Api.Length + method.Length + 1)..^1])
                .Select(arg => arg.Length == 0 ? default : JsonDocument.Parse(JsonSerializer.Deserialize<string>(arg)).RootElement).ToList();
    }

    public void Dispose()
    {
        Console.SetOut(_stdout);
        try { Directory.Delete(Data, true); } catch (IOException) { }
    }
}

static class Json
{
    /// <summary>The value at a path such as "runs/0/name".</summary>
    public static JsonElement At(this JsonElement json, string path) =>
        path.Split('/').Aggregate(json, (at, step) => at.ValueKind == JsonValueKind.Array ? at[int.Parse(step)] : at.GetProperty(step));

    public static string Text(this JsonElement json, string path) => json.At(path).ToString();
}
