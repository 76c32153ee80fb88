// Stand-in for the toolkit's two readers of game data: the counters of the run being played and the names
// in the game's config language table.
using GameCore.HotUpdate;
using IL = Il2CppSystem.Collections.Generic;

namespace ExiledToolkit.Game;

public static class GameCounter
{
    /// <summary>The loaded save's counters, or null when no run is being played.</summary>
    static IL.Dictionary<string, int> Counters =>
        GameSingleton.Existing<GameSaveManager>() is { IsInBattle: true } manager && manager.GetGameSave().CurSave is { } child
            ? child.GameCounterDict ??= new()
            : null;

    public static int GetCounter(string key) => Counters is { } counters && counters.TryGetValue(key, out var value) ? value : 0;

    public static void SetCounter(string key, int value)
    {
        if (Counters is { } counters) counters[key] = value;
    }
}

public static class GameNames
{
    public static string NonEmpty(string text) => string.IsNullOrWhiteSpace(text) ? null : text;

    public static string Translate(ConfigManager config, string key, LanguageType language) => NonEmpty(config?.Text(key, language));
}
