// Stand-in for the game's web UI state store (ReduxUI): the title screen's save list, its reducer and the
// title's two buttons. The Load button's reducer step is NoInlining so Harmony really reaches it.
using System.Runtime.CompilerServices;
using ExiledToolkit.Game;
using Il2CppInterop.Runtime;
using R3;
using IL = Il2CppSystem.Collections.Generic;

namespace GameCore.HotUpdate.ReduxUI;

public class ReduxUISystem
{
    readonly Dictionary<System.Type, object> _states = new() { [typeof(State_Web_MainUI)] = new State_Web_MainUI() };
    internal readonly Reducer_Web_MainUI MainUI = new();

    public T GetState<T>(Il2CppSystem.Type type) where T : class => _states.TryGetValue(type.Managed, out var state) ? state as T : null;
}

public class State_Web_MainUI
{
    public IL.List<SaveListItem> ListView_Save = new();
}

/// <summary>One line of the load screen, worded by the game.</summary>
public class SaveListItem
{
    public string FileName;
    public ReactiveProperty<string> RoleText = new(""), TimeText = new(""), TurnText = new(""), StatusText = new(""), DiffText = new(""), PhaseText = new("");
    public ReactiveProperty<bool> IsFinished = new(false), IsEndless = new(false);
}

public class Reducer_Web_MainUI
{
    const int Endless = 3;

    public static void RebuildSaveList(State_Web_MainUI state)
    {
        state.ListView_Save.Clear();
        var rows = GameSingleton.Existing<GameSaveManager>()?.GetHistoryList();
        var config = GameSingleton.Existing<ConfigManager>();
        if (rows == null || config == null) return;
        foreach (var row in rows)
        {
            var item = new SaveListItem { FileName = row.FileName };
            item.RoleText.Value = config._Config_PlayerSelect_Dict.TryGetValue(row.PlayerSelectId, out var survivor) ? config.Shown(survivor.Name) : "?";
            item.TimeText.Value = $"{row.GameTime / 3600:00}:{row.GameTime % 3600 / 60:00}";
            item.TurnText.Value = ConfigManager.Say($"Turn {row.Turn}", $"第{row.Turn}轮");
            item.StatusText.Value = row.IsFinished ? ConfigManager.Say("Finished", "已结束") : ConfigManager.Say("In progress", "进行中");
            item.DiffText.Value = row.DifficultyPresetId switch
            {
                1 => ConfigManager.Say("Easy", "简单"), 2 => ConfigManager.Say("Normal", "普通"), Endless => ConfigManager.Say("Endless", "无尽"), _ => "?",
            };
            item.PhaseText.Value = GameSaveManager.GetDayDescription(new SaveChildData { GameTime = row.GameTime }, row.Day);
            item.IsFinished.Value = row.IsFinished;
            item.IsEndless.Value = row.DifficultyPresetId == Endless;
            state.ListView_Save.Add(item);
        }
    }

    public static void EnterSaveByFileName(string file) => GameSingleton.Existing<GameSaveManager>()?.Enter(file);

    /// <summary>The title's Load button: the game's own list, shown here on the console.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Trigger_RA_LoadGame()
    {
        var state = GameSingleton.Existing<ReduxUISystem>()?.GetState<State_Web_MainUI>(Il2CppType.Of<State_Web_MainUI>());
        if (state == null) return;
        RebuildSaveList(state);
        GameRules.Say($"the load screen lists {state.ListView_Save.Count} save(s)");
        foreach (var item in state.ListView_Save)
            GameRules.Say($"  {item.FileName}  {item.RoleText.Value} | {item.TurnText.Value} | {item.PhaseText.Value} {item.TimeText.Value} | {item.DiffText.Value} | {item.StatusText.Value}");
    }
}

public static class Ac_MainUI_LoadGame
{
    public static void SendAction() => GameSingleton.Existing<ReduxUISystem>()?.MainUI.Trigger_RA_LoadGame();
}

public static class Ac_MainUI_NewGame
{
    public static void SendAction() => GameSingleton.Existing<GameSaveManager>()?.NewRun(null);
}
