using System;

namespace SaveBackups.Core;

/// <summary>Immutable per-kind kept-count limits (records with `with`).</summary>
public sealed record Limits(
    int Morning, int Quit, int Rebirth, int Manual, int Safety, int Expedition,
    int Wave, int Ending, int Timer, long MaxTotalBytes)
{
    /// <summary>Kept-count ceiling for a backup kind.</summary>
    public int For(BackupKind kind) => kind switch
    {
        BackupKind.Morning     => Morning,
        BackupKind.Quit        => Quit,
        BackupKind.Rebirth     => Rebirth,
        BackupKind.Manual      => Manual,
        BackupKind.Safety      => Safety,
        BackupKind.Expedition  => Expedition,
        BackupKind.Wave        => Wave,
        BackupKind.Ending      => Ending,
        BackupKind.Timer       => Timer,
        BackupKind.Imported    => 0,
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null),
    };

    /// <summary>Daily-thinning policy; defaults to Off.</summary>
    public Thinning Thin { get; init; } = Thinning.Off;
}
