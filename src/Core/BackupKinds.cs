/*
 * Maps each BackupKind to a lowercase id and back, and answers the per-kind policy questions:
 * whether a backup shows progress, whether it is made automatically, and whether daily thinning
 * applies to it.
 */
namespace SaveBackups.Core;

/// <summary>为什么做这个备份。</summary>
public static class BackupKinds
{
    /// <summary>备份类的小写名。</summary>
    public static string Id(BackupKind kind) => kind.ToString().ToLowerInvariant();

    /// <summary>
    /// Parsing ignores case. IsDefined then rejects numeric text whose value names no member, so
    /// only real kinds come back true.
    /// </summary>
    public static bool TryParse(string text, out BackupKind kind)
        => System.Enum.TryParse(text, true, out kind) && System.Enum.IsDefined(kind);

    /// <summary>哪些备份会弹出进度条；恢复或删除前的那份不弹。</summary>
    public static bool ShowsProgress(BackupKind kind) => kind != BackupKind.Safety;

    /// <summary>哪些备份是自动做的。</summary>
    public static bool IsAutomatic(BackupKind kind) => kind is BackupKind.Morning or BackupKind.Quit
        or BackupKind.Rebirth or BackupKind.Expedition or BackupKind.Wave or BackupKind.Ending
        or BackupKind.Timer;

    /// <summary>哪些类会被按天精简。</summary>
    public static bool Thins(BackupKind kind) => kind is BackupKind.Morning or BackupKind.Quit
        or BackupKind.Expedition or BackupKind.Wave or BackupKind.Timer;
}
