using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;

namespace SaveBackups.Core;

/// <summary>
/// A point in a run, ordered by turn, then day, then game time.
/// </summary>
public readonly record struct Progress(int Turn, int Day, int GameTime) : IComparable<Progress>
{
    /// <summary>
    /// Turn comes first, so a later turn always ranks above an earlier one regardless of the day.
    /// </summary>
    public int CompareTo(Progress other)
    {
        if (Turn != other.Turn) return Turn.CompareTo(other.Turn);
        if (Day != other.Day) return Day.CompareTo(other.Day);
        return GameTime.CompareTo(other.GameTime);
    }

    /// <summary>GameTime in seconds, shown as hh:mm.</summary>
    public string Clock
    {
        get
        {
            // Negative times are clamped to 00:00. For example, 45300 seconds gives 12:35, and
            // hours beyond 99 produce more than two digits.
            int value = Math.Max(0, GameTime);
            return (value / 3600).ToString("00", CultureInfo.InvariantCulture) + ":" + (value % 3600 / 60).ToString("00", CultureInfo.InvariantCulture);
        }
    }

    public static bool operator >(Progress a, Progress b) => a.CompareTo(b) > 0;
    public static bool operator <(Progress a, Progress b) => a.CompareTo(b) < 0;
}

/// <summary>
/// Decides whether a new automatic backup would only repeat one that already exists.
/// </summary>
public static class Repeats
{
    public static readonly TimeSpan ExpeditionGap = TimeSpan.FromMinutes(3);

    public static bool IsRepeat(BackupKind kind, Progress progress, IReadOnlyList<BackupMeta> existing, DateTime utcNow,
        DateTime? settledUtc = null)
    {
        // A backup only counts as a repeat if it has the same kind and the same turn and day. Game
        // time is ignored.
        foreach (BackupMeta meta in existing)
        {
            // Backups made before the slot was settled do not count as repeats.
            if (settledUtc.HasValue && meta.CreatedUtc <= settledUtc.Value) continue;
            if (meta.Kind != kind) continue;
            if (meta.Run.Progress.Turn != progress.Turn || meta.Run.Progress.Day != progress.Day) continue;
            switch (kind)
            {
                case BackupKind.Morning:
                case BackupKind.Wave:
                    return true;
                case BackupKind.Expedition:
                    // An Expedition backup repeats only if a matching one was created less than
                    // three minutes ago. Older matches do not block a new backup.
                    if (utcNow - meta.CreatedUtc < ExpeditionGap) return true;
                    break;
            }
        }
        return false;
    }
}
