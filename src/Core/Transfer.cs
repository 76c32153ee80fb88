using System;
using System.Collections.Generic;
using System.IO;

namespace SaveBackups.Core;

/// <summary>
/// What bringing in one backup did. Built to be read, and to be clear.
/// </summary>
public sealed record ImportOutcome(string File, BackupMeta Meta,
    bool IsAlreadyThere, string Why)
{
    /// <summary>Did the backup reach the save folder as a new copy? A backup
    /// that was already there does not count.</summary>
    public bool IsDone => Meta != null && !IsAlreadyThere;

    /// <summary>
    /// How many backups it brought in. Init-only, so Count is set once when the outcome is built and
    /// never changes after; it plays no part in IsDone.
    /// </summary>
    public int Count { get; init; }
}

/// <summary>
/// One backup file found in a folder, as the import scan keeps it. Built to
/// be compared without opening a file: its bytes and time against the save
/// folder, and then, for the ones that really are new, its newest save --
/// which is what callers label an added backup with, and what they sort by
/// to pick the newest ones.
/// </summary>
public sealed record ImportCandidate(string File, bool IsLoose, long Bytes,
    DateTime WrittenUtc, BackupMeta Newest, int Points);

/// <summary>
/// One save chosen to travel on its own. Chosen by Id, never by file.
/// </summary>
public sealed record ExportPick(string SaveFolder, BackupMeta Now,
    IReadOnlyList<string> Ids, bool WithExtras);
