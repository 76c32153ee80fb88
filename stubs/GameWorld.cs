// The start's handle on the stand-in game: boots it over a real folder and runs each of the player's moves
// through the game's own (patched) methods, so the plug-in's hooks see them as they would in the game.
using ExiledToolkit.Game;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using GameCore.HotUpdate.ReduxUI;

namespace Stubs;

public static class GameWorld
{
    static GameSaveManager Saves => GameSingleton.Existing<GameSaveManager>();

    /// <summary>Creates the game's live objects, saves in persistentDataPath/Saves, and reads the save list.</summary>
    public static void Boot(string persistentDataPath)
    {
        TemporaryFile.DataPath = persistentDataPath;
        Directory.CreateDirectory(TemporaryFile.GetRootPath());
        var saves = new GameSaveManager();
        saves.ReadHistory();
        GameSingleton.Set(new ConfigManager());
        GameSingleton.Set(saves);
        GameSingleton.Set(new ReduxUISystem());
        GameSingleton.Set(new CountUpTimer());
        GameSingleton.Set(new ExploreManager());
        GameSingleton.Set(new TowerWaveManager());
        GameSingleton.Set(new LineEndingManager());
        GameSingleton.Set(new GirlLineEndingManager());
        GameSingleton.Set(new WarehouseLineEndingManager());
        Console.WriteLine($"game: started over {TemporaryFile.GetRootPath()}, {saves.historyData.Count} save(s) listed");
    }

    /// <summary>The language the game is shown in, which the toolkit reports too.</summary>
    public static void Language(bool chinese)
    {
        GameSingleton.Existing<ConfigManager>().CurLanguage = chinese ? LanguageType.zh_CN : LanguageType.English;
        GameLanguage.Use(chinese);
    }

    /// <summary>A new run listed under the name (the survivor's name when blank), entered.</summary>
    public static void NewRun(string name) => Saves.NewRun(name);

    /// <summary>Enters a save by its file name; a bare stem gets ".bytes".</summary>
    public static void Enter(string file) =>
        Reducer_Web_MainUI.EnterSaveByFileName(file.EndsWith(".bytes", StringComparison.OrdinalIgnoreCase) ? file : file + ".bytes");

    public static void Morning() => GameSingleton.Existing<CountUpTimer>().CaptureRebirthDaySnapshot();
    public static void Save() => Saves.SaveGame();
    public static void Expedition() => GameSingleton.Existing<ExploreManager>().OnCheckAndGo();
    public static void Wave() => GameSingleton.Existing<TowerWaveManager>().StartWave();
    public static void Rebirth() => Saves.TryBeginMinorRebirth();

    /// <summary>Confirms an ending: ids below 100 are the main line's, 100-199 the girl line's, 200 and up the warehouse line's.</summary>
    public static void Ending(int id)
    {
        if (id < 100) GameSingleton.Existing<LineEndingManager>().OnEndingEventConfirmed(id);
        else if (id < 200) GameSingleton.Existing<GirlLineEndingManager>().OnEndingEventConfirmed(id);
        else GameSingleton.Existing<WarehouseLineEndingManager>().OnEndingEventConfirmed(id);
    }

    /// <summary>Quit to the title.</summary>
    public static void Quit() => Saves.BattleToMain();

    /// <summary>The title's Load button, which is only on the title.</summary>
    public static void Load()
    {
        if (Saves.IsInBattle) Console.WriteLine("game: the Load button is on the title screen");
        else Ac_MainUI_LoadGame.SendAction();
    }

    /// <summary>The game closes.</summary>
    public static void Exit() => Saves.OnApplicationQuitInternal();
}
