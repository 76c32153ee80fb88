/*
 * Sets the mod up when BepInEx loads it. Load binds every config entry and builds a Session from
 * the game-save adapter, a web page, a disk worker and a Settings snapshot. It also hands the
 * Session two callbacks that change or read config entries by id. It then installs the Harmony
 * hooks and registers live watchers, so config edits reach the running session. Finally it starts
 * the session, adds the two pause-menu buttons, and attaches the Ticker component. The hooks and
 * the Ticker read the session from static fields, so each field is set before its patches or
 * component are put in place.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using ExiledToolkit;
using ExiledToolkit.Game;
using ExiledToolkit.Kit;
using HarmonyLib;
using SaveBackups.Adapters;
using SaveBackups.Core;
using UnityEngine;

namespace SaveBackups;

/// <summary>
/// The dependency makes BepInEx load the toolkit first and require a toolkit version matching
/// ToolkitVersion.
/// </summary>
[BepInPlugin(Guid, "Save Backups", Version)]
[BepInDependency(ToolkitGuid, ToolkitVersion)]
public sealed class Plugin : BasePlugin
{
    /// <summary>
    /// Guid also names the Harmony instance that the hooks are patched through.
    /// </summary>
    private const string Guid = "com.dev.survivallog.savebackups";
    private const string Version = "0.4.3";
    /// <summary>
    /// 1024 × 1024 turns MaxTotalMB into bytes. The default 2048 becomes 2,147,483,648, which is
    /// past int's range, hence long.
    /// </summary>
    private const long Megabyte = 1048576;

    private const string ToolkitGuid = "com.dev.survivallog.exiledtoolkit";
    private const string ToolkitVersion = ">=0.19.0";

    // 「Exiled's Toolkit」按钮里调整界面缩放的选项，按「SaveBackups」设一项
    private const string UiSizeName = "SaveBackups";

    /// <summary>
    /// Accent colour shared by both pause-menu buttons.
    /// </summary>
    private const string Accent = "#8fc7bf";

    public override void Load()
    {
        ModUiSize.Bind(Config, UiSizeName, null,
            "How big the save manager is drawn, in percent, from 75 to 200. At 0 it follows the UI size set in Exiled's Toolkit (its UiScale). The save manager nearly fills the screen, so past about 105 it is drawn only as big as still fits.\n存档管理的显示大小（百分比），范围 75 到 200。设为 0 时跟随 Exiled's Toolkit 的界面大小设置（它的 UiScale）。存档管理几乎占满屏幕，所以超过 105 左右后只会以能完整显示的最大尺寸显示。");
        // The backup key has its own watcher below, so a change applies from the next key press
        // without rebuilding Settings.
        var backupKey = Config.Bind("Controls", "BackupKey", UnityEngine.KeyCode.None,
            "Key that saves the run you are playing and backs it up, like the Back up now button in the pause menu. It works only in a run, when the game could save. None, the default, leaves it unbound.\n在游戏中按下此键会先保存当前存档，再备份它，与暂停菜单里的「立即备份」按钮相同。只在可以存档的时候有效。默认为 None，即不绑定按键。");
        // An empty or whitespace value resolves in Settings() to persistentDataPath/SaveBackups.
        // The trimmed raw text is kept separately as FolderSetting.
        var folder = Config.Bind("Backups", "Folder", "",
            "Folder the backups are kept in. Empty, the default, keeps them in the game's own folder (LocalLow/LLS/SLGame/SaveBackups), next to Saves but out of Steam Cloud.\n备份存放的文件夹。留空（默认）则放在游戏自己的文件夹（LocalLow/LLS/SLGame/SaveBackups），与 Saves 相邻，但不会被 Steam 云同步。");
        var secondFolder = Config.Bind("Backups", "SecondFolder", "",
            "A second folder that gets a copy of every backup, such as another drive or a synced folder. Empty, the default, keeps one copy.\n第二个文件夹，每个备份都会再复制一份到这里，例如另一块硬盘或同步文件夹。留空（默认）则只保留一份。");
        var onMorning = Config.Bind("Backups", "OnMorning", true,
            "Back up the run each morning, right after the game's own save.\n每天早上游戏自动存档后，备份当前存档。");
        var onQuit = Config.Bind("Backups", "OnQuit", true,
            "Back up the run when you quit to the title screen or close the game.\n返回标题画面或关闭游戏时，备份当前存档。");
        var beforeRebirth = Config.Bind("Backups", "BeforeRebirth", true,
            "Back up the run right before a rebirth rolls it back.\n在重生让存档回退之前，备份当前存档。");
        var beforeExpedition = Config.Bind("Backups", "BeforeExpedition", true,
            "Back up the run right before the survivor sets out on an expedition. The game saves first when it can.\n幸存者出发探索之前，备份当前存档。可以存档时会先让游戏存档。");
        var beforeWave = Config.Bind("Backups", "BeforeWave", true,
            "Back up the run right before a zombie wave starts, once a day. The game saves first when it can.\n尸潮开始之前备份当前存档，每天一次。可以存档时会先让游戏存档。");
        var atEnding = Config.Bind("Backups", "AtEnding", true,
            "Back up the run when it reaches an ending and the game saved your choice, so you can restore it and try another ending.\n存档到达结局、游戏保存你的选择时备份，之后可以恢复它去尝试其他结局。");
        var onTimer = Config.Bind("Backups", "OnTimer", false,
            "Also back up the run after every TimerMinutes minutes of play. The game saves first.\n每游玩 TimerMinutes 分钟也备份一次当前存档。备份前会先让游戏存档。");
        // The range is enforced by BepInEx. Settings() clamps to the same 5–240 again, so the
        // session never sees a value outside it.
        var timerMinutes = Config.Bind("Backups", "TimerMinutes", 20,
            new ConfigDescription(
                "Minutes of play between timer backups, when OnTimer is on.\n开启 OnTimer 时，两次定时备份之间的游玩分钟数。",
                new AcceptableValueRange<int>(5, 240)));
        var takePictures = Config.Bind("Backups", "TakePictures", true,
            "Take a picture of the game with each backup made while you play, shown in the save manager.\n游玩时每次备份都会拍一张游戏画面，在存档管理中显示。");
        var verify = Config.Bind("Backups", "Verify", true,
            "Read each backup back and compare it with the save before it counts as made. A copy that does not match is not kept.\n每次备份后都会读回并与存档比对，一致才算完成。不一致的副本不会保留。");

        // Each per-kind limit goes in the Keep section under the kind's name. Negative values are
        // raised to 0, meaning keep all, when Settings() is built.
        var keepMorning = Keep(Config, "Morning", 10, "morning backups", "早上的备份");
        var keepQuit = Keep(Config, "Quit", 5, "backups made when you quit", "退出时的备份");
        var keepRebirth = Keep(Config, "Rebirth", 5, "backups made before a rebirth", "重生前的备份");
        var keepManual = Keep(Config, "Manual", 0, "backups you made yourself", "手动备份");
        var keepSafety = Keep(Config, "Safety", 5, "backups made before a restore or a delete", "恢复或删除前的备份");
        var keepExpedition = Keep(Config, "Expedition", 5, "backups made before an expedition", "探索前的备份");
        var keepWave = Keep(Config, "Wave", 5, "backups made before a zombie wave", "尸潮前的备份");
        var keepEnding = Keep(Config, "Ending", 3, "backups made at an ending", "结局时的备份");
        var keepTimer = Keep(Config, "Timer", 6, "timer backups", "定时备份");
        var keepAllDays = Config.Bind("Keep", "KeepAllDays", 3,
            "Every backup of the last this many days of play is kept. Older automatic backups are thinned to one a day (see DailyDays). 0 turns thinning off.\n最近这么多个游戏日的备份全部保留。更早的自动备份会精简为每天一个（见 DailyDays）。设为 0 表示不精简。");
        var dailyDays = Config.Bind("Keep", "DailyDays", 14,
            "After KeepAllDays, one backup a day is kept for this many more days of play; older ones keep one per loop when PerLoop is on. Thinned backups go to the trash.\n超过 KeepAllDays 之后，再往前这么多个游戏日每天保留一个备份；更早的在开启 PerLoop 时每个轮回保留一个。被精简的备份会进入回收站。");
        var perLoop = Config.Bind("Keep", "PerLoop", true,
            "Past DailyDays, keep the last backup of each loop. False lets the per-kind limits take them.\n超过 DailyDays 后，保留每个轮回的最后一个备份。设为 false 则交给各类备份的数量上限处理。");
        var maxTotal = Config.Bind("Keep", "MaxTotalMB", 2048,
            "Most space all backups and the trash together may take, in MB. Past it, the trash is emptied oldest first, then the oldest backups go, automatic ones before your own. Pinned backups and each run's newest backup are always kept. 0 means no limit.\n所有备份和回收站合计最多占用的空间（MB）。超出后先从最旧的开始清空回收站，再删除最旧的备份，自动备份先于手动备份。已固定的备份和每个存档最新的备份始终保留。设为 0 表示不限制。");
        var binDays = Config.Bind("Keep", "TrashDays", 30,
            "Days a removed backup, or a deleted save's backups, stay in the trash before they are deleted for good. 0 keeps them until you empty the trash.\n被移除的备份以及已删除存档的备份在回收站中保留的天数，之后永久删除。设为 0 表示一直保留，直到手动清空回收站。");
        var replaceLoadScreen = Config.Bind("Screen", "ReplaceLoadScreen", true,
            "The title screen's Load button opens the save manager, with every save's backups. Its Default Load screen button opens the game's own list. False keeps the game's list.\n标题画面的「读取存档」按钮会打开存档管理，显示每个存档的备份。其中的「默认读取画面」按钮可打开游戏原本的列表。设为 false 则使用游戏原本的列表。");
        var warnWhenBehind = Config.Bind("Screen", "WarnWhenBehind", true,
            "Warn on the title screen when a save is older than its last backup, as when Steam Cloud put back an older copy.\n当某个存档比它最近的备份更旧时（例如 Steam 云同步换回了旧存档），在标题画面提醒。");
        var showGameSnapshots = Config.Bind("Screen", "ShowGameSnapshots", true,
            "Show the game's own day snapshots of a save in the save manager, where each can be copied out as a new save.\n在存档管理中显示游戏自带的每日快照，每个快照都可以复制为新存档。");
        var autoToasts = Config.Bind("Toasts", "AutoBackupToasts", false,
            "Show a message for every automatic backup, not only for the ones you make.\n每次自动备份都显示提示，而不仅是手动备份。");

        // log.Write is passed to every part that logs. log.Flush is run by the Ticker when the
        // game quits.
        var log = new ModLog(Log, "save-backups.log");
        var kit = new PatchKit(new Harmony(Guid), log.Write, 1);

        var worker = new DiskWorker("SaveBackups disk");
        // The session gets a Settings snapshot, not the entries themselves. Later changes reach it
        // only through UseSettings and UseKey.
        var session = new Session(
            new GameSaves(),
            new WebPage(log.Write),
            worker,
            Settings(),
            log.Write,
            SetSetting,
            SettingValues);
        log.Write("===== Save Backups " + Version + " started");
        // The session is assigned before Apply, so it is in place once the patches are installed.
        Hooks.Session = session;
        Hooks.Apply(kit);

        // 备份键的修改下一次按键就生效；其余设置修改后生效
        LiveSettings.Watch(backupKey, key => { session.UseKey(key); log.Write("backup key " + key); });
        // A change to any listed entry rebuilds the whole snapshot and replaces the session's
        // settings. The UI size and backup key are not in this list.
        LiveSettings.Watch(() => session.UseSettings(Settings()),
            folder, secondFolder,
            onMorning, onQuit, beforeRebirth, beforeExpedition, beforeWave, atEnding, onTimer, timerMinutes,
            takePictures, verify,
            keepMorning, keepQuit, keepRebirth, keepManual, keepSafety, keepExpedition, keepWave,
            keepEnding, keepTimer, keepAllDays, dailyDays, perLoop, maxTotal, binDays,
            replaceLoadScreen, warnWhenBehind, showGameSnapshots, autoToasts);
        // Started only after both watchers are registered, so a change made from then on is not
        // missed.
        session.Start();

        AddPauseButtons(session);

        // The Ticker's static fields are filled before AddComponent creates the component.
        Ticker.Session = session;
        Ticker.Log = log.Write;
        Ticker.Quit = log.Flush;
        AddComponent<Ticker>();

        // Builds a fresh snapshot from the current entry values on each call. Math.Max floors
        // every count at 0. For example, KeepAllDays −2 becomes 0, which turns thinning off.
        // MaxTotalMB −5 becomes 0 bytes, meaning no limit, while 2048 becomes 2,147,483,648 bytes.
        SaveBackups.Core.Settings Settings() =>
            new(string.IsNullOrWhiteSpace(folder.Value)
                    ? Path.Combine(Application.persistentDataPath, UiSizeName)
                    : folder.Value.Trim(),
                onMorning.Value, onQuit.Value, beforeRebirth.Value, beforeExpedition.Value,
                beforeWave.Value, atEnding.Value, replaceLoadScreen.Value, autoToasts.Value,
                new Limits(Math.Max(0, keepMorning.Value), Math.Max(0, keepQuit.Value),
                    Math.Max(0, keepRebirth.Value), Math.Max(0, keepManual.Value),
                    Math.Max(0, keepSafety.Value), Math.Max(0, keepExpedition.Value),
                    Math.Max(0, keepWave.Value), Math.Max(0, keepEnding.Value),
                    Math.Max(0, keepTimer.Value), Math.Max(0, maxTotal.Value) * Megabyte)
                { Thin = new Thinning(Math.Max(0, keepAllDays.Value),
                    Math.Max(0, dailyDays.Value), perLoop.Value) })
            {
                // The trimmed user text, possibly empty, is kept apart from the resolved folder
                // path passed above.
                FolderSetting = folder.Value.Trim(),
                OnTimer = onTimer.Value,
                TimerMinutes = Math.Clamp(timerMinutes.Value, 5, 240),
                SecondFolder = secondFolder.Value.Trim(),
                TakePictures = takePictures.Value,
                Verify = verify.Value,
                WarnWhenBehind = warnWhenBehind.Value,
                ShowGameSnapshots = showGameSnapshots.Value,
                BinDays = Math.Max(0, binDays.Value),
            };

        // Returns null on success, or a message saying why the value was refused. The id is looked
        // up and the value normalized. A key-type value is parsed as a KeyCode and written back in
        // canonical form. Then the bound entry takes it in serialized form. An exception thrown by
        // the entry becomes the returned message rather than escaping.
        string? SetSetting(string id, string value)
        {
            var key = SettingKeys.Find(id);
            if (key == null) return "unknown setting " + id;
            var normalized = SettingKeys.Normalize(key, value);
            if (normalized == null) return "not a value for " + id + ": " + value;
            if (key.Type == SettingType.Key)
            {
                // Parsing ignores case, so "space" is accepted. Writing code.ToString() back
                // stores the enum's own spelling, "Space".
                if (!System.Enum.TryParse(normalized, true, out UnityEngine.KeyCode code))
                    return "not a key: " + value;
                normalized = code.ToString();
            }
            // An id that SettingKeys knows but that has no bound entry in this config file is
            // reported as unknown, like an unrecognised id.
            if (!Config.ContainsKey(new ConfigDefinition(key.Section, key.Key)))
                return "unknown setting " + id;
            try
            { Config[new ConfigDefinition(key.Section, key.Key)].SetSerializedValue(normalized); return null; }
            catch (Exception error) { return error.Message; }
        }

        // Returns each bound setting's serialized text keyed by its id, using ordinal matching.
        // Keys whose entry is not bound are left out. If two keys share an id, the later one wins.
        System.Collections.Generic.IReadOnlyDictionary<string, string> SettingValues()
        {
            var values = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var key in SettingKeys.All)
            {
                var definition = new ConfigDefinition(key.Section, key.Key);
                if (!Config.ContainsKey(definition)) continue;
                // 取配置文件里的序列化形式
                values[key.Id] = Config[definition].GetSerializedValue();
            }
            return values;
        }
    }

    /// <summary>
    /// Binds one per-kind limit with a bilingual description built from the kind's English and
    /// Chinese phrases.
    /// </summary>
    private static ConfigEntry<int> Keep(ConfigFile config, string kind, int keep, string what, string whatZh)
        => config.Bind("Keep", kind, keep, "How many " + what + " each save keeps. Older ones go to the trash when a new one is made; pinned backups do not count. 0 means keep them all.\n每个存档保留多少个" + whatZh + "。新备份完成后，更旧的会进入回收站，已固定的备份不计入。设为 0 表示全部保留。");

    /// <summary>
    /// A run exists only when the game reports a current save file. Both pause buttons are hidden
    /// otherwise.
    /// </summary>
    private static bool HasRun() => GameSaves.CurrentFile() != null;

    /// <summary>
    /// Adds two pause-menu buttons, one that opens this run's backups and one that backs up at
    /// once. Both share the accent colour and the HasRun visibility test.
    /// </summary>
    private static void AddPauseButtons(Session session)
    {
        GameMenu.Add(new GameMenuButton("savebackups.open", "Backups of this run", GameMenuPlace.Pause, session.OpenInRun)
        {
            ChineseLabel = "本局备份",
            Order = 200,
            Accent = Accent,
            IsShown = HasRun,
        });
        GameMenu.Add(new GameMenuButton("savebackups.now", "Back up now", GameMenuPlace.Pause, session.BackUpFromPauseMenu)
        {
            ChineseLabel = "立即备份",
            Order = 210,
            Accent = Accent,
            IsShown = HasRun,
        });
    }
}
