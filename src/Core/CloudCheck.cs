using System;
using System.Collections.Generic;

namespace SaveBackups.Core;

/// <summary>Asking the save folder, which the cloud may overwrite, whether it
/// holds the run as far as its backups reached.</summary>
public static class CloudCheck
{
    /// <summary>A backup of this run that is ahead of what <paramref
    /// name="listed"/> says the folder holds -- or null when it holds
    /// everything that matters.</summary>
    /// <remarks>
    /// Only the counted backup kinds take part, and only those written after
    /// <paramref name="settledUtc"/> when it is given.</remarks>
    public static BackupMeta Behind(Progress listed, IReadOnlyList<BackupMeta> backups,
        DateTime? settledUtc)
    {
        // Stays null when no counted backup passes the filters, and then the folder is taken to
        // hold everything.
        BackupMeta newest = null;
        foreach (var backup in backups)
        {
            // Kinds outside Morning (the day's backup), Quit (the run as last played) and Manual never
            // take part, however new they are.
            if (!Counts(backup.Kind)) continue;
            // A backup written before the folder settled cannot be the
            // behind one.
            if (settledUtc.HasValue && backup.CreatedUtc <= settledUtc.Value) continue;
            // Strictly later wins, so on equal times the first one in the list is kept.
            if (newest == null || backup.CreatedUtc > newest.CreatedUtc) newest = backup;
        }
        return newest != null && IsFurther(newest.Run.Progress, listed)
            ? newest : null;
    }

    /// <summary>
    /// Turn decides first and Day only breaks a tie: turn 3 day 1 is further than turn 2 day 9, and
    /// equal progress is never further.
    /// </summary>
    static bool IsFurther(Progress backup, Progress listed) =>
        backup.Turn > listed.Turn
        || (backup.Turn == listed.Turn && backup.Day > listed.Day);

    static bool Counts(BackupKind kind) => kind switch
    {
        BackupKind.Morning or BackupKind.Quit or BackupKind.Manual => true,
        _ => false,
    };
}
