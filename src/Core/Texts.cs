using System.Linq;
using ExiledToolkit.Kit;

namespace SaveBackups.Core;

/// <summary>Everything the mod would say, in both languages.</summary>
public static class Texts
{
    /// <summary>The name of the mod, in both languages.</summary>
    public static readonly Phrase Source = new("Save Backups", "存档备份");

    /// <summary>A backup was made. The two `{0}` and `{1}` are the run and its day.</summary>
    public static readonly Phrase BackedUp = new("Backed up {0}, day {1}.", "已备份「{0}」，第 {1} 天。");

    /// <summary>Not at a safe moment.</summary>
    public static readonly Phrase NotNow = new("The game is busy, try again in a moment.", "游戏正忙，请稍后再试。");

    /// <summary>Asked to save with nothing in front of the player.</summary>
    public static readonly Phrase NoRun = new("There is no run to back up.", "当前没有可备份的存档。");

    /// <summary>Something went wrong. The detail is in the logs.</summary>
    public static readonly Phrase Failed = new("Save Backups failed, see BepInEx/save-backups.log.",
                                               "存档备份出错，详见 BepInEx/save-backups.log。");

    /// <summary>A run came back from its backup.</summary>
    public static readonly Phrase Restored = new("Restored {0} to day {1}.", "已将「{0}」恢复到第 {1} 天。");

    /// <summary>A run left for the trash.</summary>
    public static readonly Phrase Deleted = new(
        "Deleted {0}. Its backups are kept under Deleted saves.",
        "已删除「{0}」。它的备份保留在「已删除的存档」中。"
    );

    /// <summary>A run fetched back from the trash.</summary>
    public static readonly Phrase BroughtBack = new("{0} is back in your saves.", "「{0}」已回到存档列表。");

    /// <summary>
    /// The folder is older than its last backup, for instance because Steam
    /// Cloud put back an older copy. It names the day of the last backup.
    /// </summary>
    public static readonly Phrase Behind = new(
        "{0} is behind its last backup (day {1}). Steam Cloud may have put back an older copy. Open Load to restore it.",
        "「{0}」比最近的备份（第 {1} 天）更旧，可能是 Steam 云同步换回了旧存档。打开「读取存档」即可恢复。"
    );

    /// <summary>The name offered for a copy. The two `{0}` are the run and its day.</summary>
    public static readonly Phrase CopyName = new("{0} (day {1} copy)", "{0}（第 {1} 天副本）");

    /// <summary>A copy was made under a new name.</summary>
    public static readonly Phrase Copied = new("Copied as a new save: {0}.", "已复制为新存档：「{0}」。");

    /// <summary>Somewhere the files were exported to.</summary>
    public static readonly Phrase Exported = new("Exported to {0}", "已导出到 {0}");

    /// <summary>Files were brought in as new backups. `{0}` is the count.</summary>
    public static readonly Phrase Imported = new("Imported {0} backup(s).", "已导入 {0} 个备份。");

    /// <summary>Some files could not be brought in.</summary>
    public static readonly Phrase ImportedSome = new(
        "Imported {0} backup(s). {1} file(s) could not be imported, see BepInEx/save-backups.log.",
        "已导入 {0} 个备份。有 {1} 个文件无法导入，详见 BepInEx/save-backups.log。"
    );

    /// <summary>The import folder contained nothing recognizable.</summary>
    public static readonly Phrase NothingToImport = new(
        "Nothing to import. Put .slsave files in {0} and press Import again.",
        "没有可导入的文件。请把 .slsave 文件放进 {0}，然后再点一次「导入」。"
    );

    /// <summary>The new name a run was given.</summary>
    public static readonly Phrase Renamed = new("Renamed to {0}.", "已改名为「{0}」。");

    /// <summary>
    /// The suffix a copy of a run is given when another copy already has its
    /// name.
    /// </summary>
    public static readonly Phrase DuplicateName = new("{0} (copy)", "{0}（副本）");

    /// <summary>One backup was put back in the run's list.</summary>
    public static readonly Phrase PutBack = new("Put back in the list of {0}.", "已放回「{0}」的还原点列表。");

    /// <summary>One file was deleted for good.</summary>
    public static readonly Phrase BinDeleted = new("Deleted for good.", "已永久删除。");

    /// <summary>The whole trash can was emptied.</summary>
    public static readonly Phrase BinEmptied = new(
        "The trash is empty. {0} backup(s) deleted for good.",
        "回收站已清空，永久删除了 {0} 个备份。"
    );

    /// <summary>A setting was refused - its new value broke a rule.</summary>
    public static readonly Phrase SettingRefused = new("That setting could not be changed: {0}", "无法修改这项设置：{0}");

    /// <summary>A save the game kept for this backup was copied to a new name.</summary>
    public static readonly Phrase SnapCopied = new(
        "The game's snapshot of day {0} is now a new save: {1}.",
        "游戏自带的第 {0} 天快照已成为新存档：「{1}」。"
    );

    /// <summary>A run from an export was brought back.</summary>
    public static readonly Phrase ImportedSave = new("Added {0} as a new save.", "已添加为新存档：「{0}」。");

    /// <summary>The second copy could not be written. The first one is still there.</summary>
    public static readonly Phrase MirrorFailed = new("The second copy could not be written: {0}", "无法写入第二份备份：{0}");

    /// <summary>A backup was written, found not to match the save, and deleted.</summary>
    public static readonly Phrase VerifyFailed = new(
        "A backup did not match the save and was not kept. See BepInEx/save-backups.log.",
        "有一个备份与存档不一致，未保留。详见 BepInEx/save-backups.log。"
    );

    /// <summary>The picture could not be taken. The backup was still made.</summary>
    public static readonly Phrase NoPicture = new("No picture this time: {0}", "这次没有拍到画面：{0}");

    /// <summary>A refusal, for when the save asked about is the one being played.</summary>
    public static readonly Phrase InRunBlocked = new(
        "Not while you are playing this save. Quit to the title screen first.",
        "正在游玩这个存档时不能这样做。请先返回标题画面。"
    );

    /// <summary>A restore refused because a file of the save could not be replaced.</summary>
    public static readonly Phrase RestoreBlocked = new(
        "The save could not be replaced: a file of it is in use. Nothing was changed.",
        "无法替换存档：它的某个文件正被占用。没有做任何更改。"
    );

    /// <summary>A restore refused because the backup's files are not of this save.</summary>
    public static readonly Phrase RestoreMismatch = new(
        "That backup does not belong to this save. Nothing was changed.",
        "这个备份不属于该存档。没有做任何更改。"
    );

    /// <summary>A restore refused because the save now holds another run than the backup.</summary>
    public static readonly Phrase RestoreBlockedRuns = new(
        "The save now holds another run than that backup. Copy the backup as a new save instead.",
        "该存档现在是另一局游戏，与这个备份不同。请改为把备份复制为新存档。"
    );

    /// <summary>A restore of a backup whose files are gone.</summary>
    public static readonly Phrase RestoreGone = new(
        "The files of that backup are gone. Nothing was changed.",
        "这个备份的文件已不存在。没有做任何更改。"
    );

    /// <summary>A restore that failed for another reason.</summary>
    public static readonly Phrase RestoreFailed = new(
        "The restore failed, see BepInEx/save-backups.log.",
        "恢复失败，详见 BepInEx/save-backups.log。"
    );

    /// <summary>The lead-in to a reason that is told as it is.</summary>
    public static readonly Phrase FailedLead = new("That did not work: ", "操作失败：");

    /// <summary>
    /// Fills in a phrase in the chosen language.
    /// </summary>
    public static string Format(Phrase phrase, bool isChinese, params object[] args) =>
        string.Format(phrase.Pick(isChinese), args);
}
