// Stand-in for the game's save manager and its day clock: the run being played, its save and snapshots in
// <persistentDataPath>/Saves, and the game's own list of saves (History.json there). The methods the plug-in
// patches are NoInlining so Harmony really reaches them.
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using ExiledToolkit.Game;
using GameCore.HotUpdate.Battle.Logic;
using IL = Il2CppSystem.Collections.Generic;

namespace GameCore.HotUpdate;

/// <summary>The game's few rules, kept together so every doing plays by the same numbers.</summary>
internal static class GameRules
{
    public const int Morning = 6 * 3600, BaseMax = 100;
    public static readonly int Scale = (int)GameKey.Attr_ScalingRatio;

    /// <summary>Each rebirth makes the survivor tougher, so the live maxima grow with the turns.</summary>
    public static int Max(GameSaveData save) => BaseMax + 10 * save.TurnIndex;

    public static void Change(GameSaveData save, AttrName meter, int points)
    {
        var attrs = save.CurSave.LeadingRole.AttrDict;
        attrs[(int)meter] = Math.Clamp(attrs.GetValueOrDefault((int)meter) + points * Scale, 0, Max(save) * Scale);
    }

    public static string Stem(string file) => file.EndsWith(".bytes", StringComparison.OrdinalIgnoreCase) ? file[..^6] : file;

    public static void Say(string text) => Console.WriteLine("game: " + text);
}

public class GameSaveManager
{
    const string HistoryFile = "History.json";
    public IL.List<HistoryChild> historyData;
    GameSaveData _save;

    public bool IsInBattle => _save != null;
    public GameSaveData GetGameSave() => _save;
    public IL.List<HistoryChild> GetHistoryList() => historyData;
    public bool HasSaveList() => historyData is { Count: > 0 };
    public string GetCurrentVersion() => "1.0.3";

    /// <summary>A zombie wave lasts the night, and nothing is written while it runs.</summary>
    public bool IsWorldSafeToPersist(string caller) => IsInBattle && GameSingleton.Existing<TowerWaveManager>()?.IsWaveOn != true;

    internal void ReadHistory() =>
        historyData = TemporaryFile.ReadFileBytes(TemporaryFile.GetFilePath(HistoryFile)).DeserializeObject<IL.List<HistoryChild>>() ?? new();

    public void PersistHistoryData()
    {
        if (historyData != null) TemporaryFile.WritFile(TemporaryFile.GetFilePath(HistoryFile), historyData.SerializeObject(), false);
    }

    HistoryChild Row(string file) => historyData?.FirstOrDefault(row => string.Equals(row.FileName, file, StringComparison.OrdinalIgnoreCase));

    public void AddHistoryEntry(string file, string name)
    {
        if (historyData == null || Row(file) != null) return;
        var row = new HistoryChild { FileName = file, Name = name };
        if (PeekGameSave(file) is { } save) AssignChildMetaFromGameSave(row, save);
        historyData.Add(row);
        PersistHistoryData();
        GameRules.Say($"listed {file} as \"{name}\"");
    }

    public static void AssignChildMetaFromGameSave(HistoryChild child, GameSaveData save)
    {
        child.Turn = save.TurnIndex + 1;
        child.Day = save.CurSave?.Day ?? 0;
        child.GameTime = save.CurSave?.GameTime ?? 0;
        child.PlayerSelectId = save.PlayerSelectId;
        child.DifficultyPresetId = save.DifficultyPresetId;
        child.IsFinished = save.IsFinished;
    }

    public (bool, string) DeleteGameSave(string file)
    {
        if (IsInBattle && string.Equals(_save.FileName, file, StringComparison.OrdinalIgnoreCase)) return (false, "the save is being played");
        var root = TemporaryFile.GetRootPath();
        var stem = GameRules.Stem(file);
        var files = Directory.Exists(root)
            ? Directory.EnumerateFiles(root).Where(path => Path.GetFileName(path).StartsWith(stem + ".", StringComparison.OrdinalIgnoreCase)).ToList()
            : new List<string>();
        var row = Row(file);
        if (row == null && !File.Exists(TemporaryFile.GetFilePath(file))) return (false, "there is no such save");
        files.ForEach(TemporaryFile.DeleteFile);
        if (row != null) { historyData.Remove(row); PersistHistoryData(); }
        GameRules.Say($"deleted {file} ({files.Count} file(s))");
        return (true, "");
    }

    /// <summary>Reads a save from disk, or null when it is not there or not a save.</summary>
    public GameSaveData PeekGameSave(string file)
    {
        try { return TemporaryFile.ReadFileBytes(TemporaryFile.GetFilePath(file)).DeserializeObject<GameSaveData>(); }
        catch (JsonException) { return null; }
    }

    public void SaveGame()
    {
        if (!IsInBattle) { GameRules.Say("no run to save"); return; }
        if (!IsWorldSafeToPersist("game")) { GameRules.Say("not saved: a zombie wave is on"); return; }
        // The sheet's own file name says where it goes, so a copy still naming its source writes over that.
        TemporaryFile.WritFile(TemporaryFile.GetFilePath(_save.FileName), _save.SerializeObject(), true);
        if (Row(_save.FileName) is { } row) { AssignChildMetaFromGameSave(row, _save); PersistHistoryData(); }
        GameRules.Say($"saved {_save.FileName} ({GetDayDescription(_save.CurSave, _save.CurSave.Day)})");
    }

    public static string GetDayDescription(SaveChildData child, int day)
    {
        var hour = (child?.GameTime ?? 0) / 3600;
        return ConfigManager.Say(
            $"Day {day + 1}, " + (hour < 12 ? "morning" : hour < 18 ? "afternoon" : "night"),
            $"第{day + 1}天 " + (hour < 12 ? "早晨" : hour < 18 ? "下午" : "夜晚"));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BattleToMain()
    {
        if (!IsInBattle) { GameRules.Say("already at the title"); return; }
        SaveGame();
        Leave();
        GameRules.Say("back at the title");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnApplicationQuitInternal()
    {
        if (IsInBattle) { SaveGame(); Leave(); }
        GameRules.Say("the game closes");
    }

    /// <summary>Ends the turn: the turn as it stood is kept as a round snapshot, and the run starts the next
    /// turn at day 0, its survival points settled into faith.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryBeginMinorRebirth()
    {
        if (!IsInBattle) { GameRules.Say("no run to rebirth"); return false; }
        var save = _save;
        var child = save.CurSave;
        var stem = GameRules.Stem(save.FileName);
        TemporaryFile.WritFile(TemporaryFile.GetFilePath($"{stem}.{save.TurnIndex}.round.bytes"),
            new RebirthRoundSnapshot { SaveFileName = save.FileName, TurnIndex = save.TurnIndex, Save = save }.SerializeObject(), false);
        // The ended turn's day snapshots no longer lead anywhere.
        foreach (var path in Directory.EnumerateFiles(TemporaryFile.GetRootPath(), stem + ".*.snap").ToList()) TemporaryFile.DeleteFile(path);
        save.FaithPoint += child.SurvivalPoint;
        child.SurvivalTotalPoints += child.SurvivalPoint;
        child.SurvivalPoint = 0;
        child.IsFaithSettled = true;
        child.FaithSettledTotal = save.FaithPoint;
        child.FaithSettledStages++;
        child.PendingEndingChoiceEventId = 0;
        save.TurnIndex++;
        child.Day = 0;
        child.GameTime = GameRules.Morning;
        foreach (var meter in new[] { AttrName.力量, AttrName.精神, AttrName.体力, AttrName.血量 }) GameRules.Change(save, meter, GameRules.Max(save));
        GameSingleton.Existing<TowerWaveManager>()?.EndWave();
        GameRules.Say($"rebirth: turn {save.TurnIndex + 1} begins, round snapshot written");
        SaveGame();
        return true;
    }

    /// <summary>Starts a new run from the title, with the next survivor in turn, and enters it.</summary>
    internal void NewRun(string name)
    {
        if (IsInBattle) { GameRules.Say("leave the run first"); return; }
        var stem = FreeStem(DateTime.Now, taken => File.Exists(TemporaryFile.GetFilePath(taken + ".bytes")) || Row(taken + ".bytes") != null);
        var config = GameSingleton.Existing<ConfigManager>();
        var survivors = config._Config_PlayerSelect_Dict.Keys.Order().ToList();
        var count = historyData.Count;
        var hero = new AgentSave { ConfigId = survivors[count % survivors.Count] };
        foreach (var (meter, value) in new[] { (AttrName.血量, 100), (AttrName.力量, 80), (AttrName.精神, 70), (AttrName.体力, 100) })
            hero.AttrDict[(int)meter] = value * GameRules.Scale;
        hero.ItemList.AddRange(new[] { new ItemSave { ItemConfigId = 101, ItemCount = 3 }, new ItemSave { ItemConfigId = 102, ItemCount = 2 }, new ItemSave { ItemConfigId = 103, ItemCount = 1 } });
        var child = new SaveChildData { GameTime = GameRules.Morning, LeadingRole = hero };
        // A companion whose bag is the survivor's, and a trader whose goods are not.
        child.ChapterAgentMap[1] = new()
        {
            new AgentSave { ConfigId = 9, ItemList = { new ItemSave { ItemConfigId = 105, ItemCount = 2 } } },
            new AgentSave { ConfigId = 10, ShopConfigId = 7, ItemList = { new ItemSave { ItemConfigId = 104, ItemCount = 5 } } },
        };
        var file = stem + ".bytes";
        name = GameNames.NonEmpty(name) ?? config.Shown(config._Config_PlayerSelect_Dict[hero.ConfigId].Name);
        var save = new GameSaveData { FileName = file, Name = name, PlayerSelectId = hero.ConfigId, DifficultyPresetId = 1 + count % 3, CurSave = child };
        TemporaryFile.WritFile(TemporaryFile.GetFilePath(file), save.SerializeObject(), false);
        GameRules.Say($"new run {file}");
        AddHistoryEntry(file, name);
        Enter(file);
    }

    /// <summary>The name the game gives a new save, after the clock, with _2, _3… when taken.</summary>
    static string FreeStem(DateTime now, Func<string, bool> isTaken)
    {
        var stem = "Save_" + now.ToString("yyyy_MM_dd_HH_mm_ss", CultureInfo.InvariantCulture);
        return Enumerable.Range(1, 99).Select(i => i == 1 ? stem : stem + "_" + i).FirstOrDefault(s => !isTaken(s))
            ?? throw new IOException("no free save name");
    }

    /// <summary>Loads a save from the title and enters its run.</summary>
    internal void Enter(string file)
    {
        if (IsInBattle) { GameRules.Say("leave the run first"); return; }
        var save = PeekGameSave(file);
        if (save?.CurSave?.LeadingRole == null) { GameRules.Say($"cannot read {file}"); return; }
        _save = save;
        GameSingleton.Set(new BattleLogicWorld(save));
        GameSingleton.Set(new Battle.Show.BattleShowWorld());
        GameRules.Say($"entered {file}: \"{save.Name}\", turn {save.TurnIndex + 1}, {GetDayDescription(save.CurSave, save.CurSave.Day)}");
    }

    void Leave()
    {
        _save = null;
        GameSingleton.Existing<TowerWaveManager>()?.EndWave();
        GameSingleton.Set<BattleLogicWorld>(null);
        GameSingleton.Set<Battle.Show.BattleShowWorld>(null);
    }
}

public class CountUpTimer
{
    /// <summary>The morning: the next day begins, its snapshot is written, and the run is saved.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CaptureRebirthDaySnapshot()
    {
        var manager = GameSingleton.Existing<GameSaveManager>();
        var save = manager?.GetGameSave();
        if (save == null) { GameRules.Say("no run, no morning"); return; }
        GameSingleton.Existing<TowerWaveManager>()?.EndWave();
        var child = save.CurSave;
        child.Day++;
        child.GameTime = GameRules.Morning;
        child.SurvivalPoint += 5;
        GameRules.Change(save, AttrName.力量, -10);
        GameRules.Change(save, AttrName.精神, -5);
        GameRules.Change(save, AttrName.体力, GameRules.Max(save));
        TemporaryFile.WritFile(TemporaryFile.GetFilePath($"{GameRules.Stem(save.FileName)}.{child.Day}.snap"),
            new RebirthDaySnapshot { SaveFileName = save.FileName, Child = child }.SerializeObject(), false);
        GameRules.Say($"morning: {GameSaveManager.GetDayDescription(child, child.Day)}, day snapshot written");
        manager.SaveGame();
    }
}
