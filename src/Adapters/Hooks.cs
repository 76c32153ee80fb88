using System;
using ExiledToolkit.Game;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using GameCore.HotUpdate.ReduxUI;
using HarmonyLib;

namespace SaveBackups.Adapters;

/// <summary>The moments in the game the mod takes its backups at, each wired once.</summary>
internal static class Hooks
{
    internal static Session Session;
    static PatchKit _kit;
    const string HookRun = "running a save hook, the game carried on without the mod";
    static Il2CppSystem.Type _mainScreenType;

    /// <summary>Wires the hooks above into the game through the toolkit, saying what goes missing
    /// when one of them cannot be put in.</summary>
    public static void Apply(PatchKit kit)
    {
        _kit = kit;
        // Each hook is put in on its own, so one that cannot be found loses only the backups its
        // text names.
        Patch(typeof(CountUpTimer), nameof(CountUpTimer.CaptureRebirthDaySnapshot), null, nameof(AfterMorningSave), "morning backups are not made");
        Patch(typeof(GameSaveManager), nameof(GameSaveManager.BattleToMain), nameof(BeforeLeaveRun), nameof(AfterLeaveRun), "backups on quit to title are not made");
        Patch(typeof(GameSaveManager), nameof(GameSaveManager.OnApplicationQuitInternal), nameof(BeforeLeaveRun), nameof(AfterGameQuit), "backups on game quit are not made");
        Patch(typeof(GameSaveManager), nameof(GameSaveManager.TryBeginMinorRebirth), nameof(BeforeRebirth), null, "backups before a rebirth are not made");
        Patch(typeof(ExploreManager), nameof(ExploreManager.OnCheckAndGo), nameof(BeforeExpedition), null, "backups before an expedition are not made");
        Patch(typeof(TowerWaveManager), nameof(TowerWaveManager.StartWave), nameof(BeforeWave), null, "backups before a zombie wave are not made");
        Patch(typeof(LineEndingManager), nameof(LineEndingManager.OnEndingEventConfirmed), nameof(BeforeEndingConfirm), nameof(AfterEndingConfirm), "backups at an ending are not made");
        Patch(typeof(GirlLineEndingManager), nameof(GirlLineEndingManager.OnEndingEventConfirmed), nameof(BeforeEndingConfirm), nameof(AfterEndingConfirm), "backups at the girl line's ending are not made");
        Patch(typeof(WarehouseLineEndingManager), nameof(WarehouseLineEndingManager.OnEndingEventConfirmed), nameof(BeforeEndingConfirm), nameof(AfterEndingConfirm), "backups at the warehouse line's ending are not made");
        Patch(typeof(Reducer_Web_MainUI), nameof(Reducer_Web_MainUI.Trigger_RA_LoadGame), nameof(OnLoadButton), null, "the Load button opens the game's own list");
    }

    static void Patch(Type type, string method, string prefix, string postfix, string without) =>
        _kit?.Patch(typeof(Hooks), type, method, prefix: prefix, postfix: postfix, without: without);

    static void AfterMorningSave() => Guard(() => Session?.MorningSaved());
    static void BeforeLeaveRun() => Guard(() => Session?.LeavingRun());
    static void AfterLeaveRun() => Guard(() => Session?.LeftRun(false));
    static void AfterGameQuit() => Guard(() => Session?.LeftRun(true));
    static void BeforeRebirth() => Guard(() => Session?.RebirthStarting());
    static void BeforeExpedition() => Guard(() => Session?.ExpeditionStarting());
    static void BeforeWave() => Guard(() => Session?.WaveStarting());

    /// <summary>Taken before the ending is confirmed, since the game writes nothing once it has been.</summary>
    static void BeforeEndingConfirm(out int __state)
    {
        // Set before the read so the after-hook gets 0, meaning no ending, when the read fails.
        __state = 0;
        try { __state = GameSaves.PendingEndingId(); }
        catch (Exception ex) { ReportOnce(ex); }
    }

    /// <summary>
    /// Harmony hands the value the before-hook set to this one as __state.
    /// </summary>
    static void AfterEndingConfirm(int __state) => Guard(() => Session?.EndingConfirmed(__state));

    static bool OnLoadButton()
    {
        try
        {
            var ui = Session == null ? null : MainScreen();
            // Returning false skips the game's own Load; that happens only when the mod opened its
            // own list in its place.
            return ui == null || !Session.OpenInsteadOfGameList(ui);
        }
        catch (Exception ex) { ReportOnce(ex); return true; } // the game's own list is always available, so a failure here costs nothing
    }

    /// <summary>Found rather than passed in, since the hook receives nothing of the reducer.</summary>
    static State_Web_MainUI MainScreen() =>
        GameSingleton.Existing<ReduxUISystem>()?.GetState<State_Web_MainUI>(_mainScreenType ??= Il2CppInterop.Runtime.Il2CppType.Of<State_Web_MainUI>());

    /// <summary>Runs one step of a hook so something the mod gets wrong never reaches the game's code.</summary>
    static void Guard(Action step)
    {
        // Every failure is passed to the toolkit under one description, rather than reported at
        // each hook.
        try { step(); }
        catch (Exception ex) { ReportOnce(ex); }
    }

    static void ReportOnce(Exception ex) => _kit?.Fail(HookRun, ex);
}
