// Stand-in for the maker's toolkit, its game side: hooks through Harmony, the pause-menu buttons and
// the game's language. The start (stubs/Host) shows and clicks the buttons and picks the language.
using HarmonyLib;

namespace ExiledToolkit.Game;

/// <summary>Puts hooks in one at a time, so a method the game no longer has costs only its own hook.</summary>
public sealed class PatchKit(Harmony harmony, Action<string> log, int reportsPerText)
{
    readonly Dictionary<string, int> _reported = new();

    public bool Patch(Type owner, Type type, string method, string prefix = null, string postfix = null, string without = null)
    {
        try
        {
            var target = AccessTools.Method(type, method) ?? throw new MissingMethodException(type.Name, method);
            harmony.Patch(target, Hook(owner, prefix), Hook(owner, postfix));
            return true;
        }
        catch (Exception error)
        {
            log($"hook {type.Name}.{method} not put in: {without} ({error.Message})");
            return false;
        }
    }

    public void Fail(string what, Exception ex)
    {
        lock (_reported)
        {
            _reported.TryGetValue(what, out var count);
            if (count >= reportsPerText) return;
            _reported[what] = count + 1;
        }
        log($"{what}: {ex}");
    }

    static HarmonyMethod Hook(Type owner, string name) => name == null ? null
        : new HarmonyMethod(AccessTools.Method(owner, name) ?? throw new MissingMethodException(owner.Name, name));
}

public enum GameMenuPlace { Pause, Title }

public sealed record GameMenuButton(string Id, string Label, GameMenuPlace Place, Action OnClick)
{
    public string ChineseLabel { get; init; }
    public int Order { get; init; }
    public string Accent { get; init; }
    public Func<bool> IsShown { get; init; }
}

public static class GameMenu
{
    static readonly List<GameMenuButton> Buttons = new();

    public static void Add(GameMenuButton button)
    {
        Buttons.RemoveAll(other => other.Id == button.Id);
        Buttons.Add(button);
    }

    public static IReadOnlyList<GameMenuButton> Shown(GameMenuPlace place) =>
        Buttons.Where(button => button.Place == place && IsShown(button)).OrderBy(button => button.Order).ToList();

    public static bool Click(string id)
    {
        var button = Buttons.FirstOrDefault(other => other.Id == id);
        if (button == null || !IsShown(button)) return false;
        button.OnClick();
        return true;
    }

    static bool IsShown(GameMenuButton button) => button.IsShown?.Invoke() ?? true;
}

public static class GameLanguage
{
    static volatile bool _isChinese;
    public static bool IsChinese() => _isChinese;
    public static void Use(bool chinese) => _isChinese = chinese;
}
