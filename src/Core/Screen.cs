/*
 * Immutable records that gather runs, backups, settled times, notes, bin entries, survivors,
 * settings and per-save disk facts into one Screen value; optional members default to empty
 * collections or strings so consumers need no null checks.
 */
namespace SaveBackups.Core;

public sealed record RunView(string FileName, string Name, Progress Progress, string Role, string Time, string Turn,
    string Status, string Difficulty, string Phase, bool IsFinished, bool IsEndless)
{
    /// <summary>
    /// Init-only and outside the positional list, so it is set with an initializer or a with
    /// expression; left unset it is 0.
    /// </summary>
    public int SurvivorId { get; init; }
}

public sealed record Survivor(string NameEn, string NameZh, string Portrait, string Background);

/// <summary>
/// A readonly record struct, so entries compare by value and are stored inline in the dictionary.
/// </summary>
public readonly record struct SaveDisk(long Bytes, DateTime WrittenUtc);

public sealed record Screen(
    IReadOnlyList<RunView> Runs,
    IReadOnlyList<BackupMeta> Backups,
    IReadOnlyDictionary<string, DateTime> Settled,
    string Folder,
    string BackupKey,
    bool IsChinese,
    string GameVersion = "",
    long LimitBytes = 0)
{
    public IReadOnlyDictionary<string, RunNote> Notes { get; init; } =
        new Dictionary<string, RunNote>();

    public IReadOnlyList<BinEntry> Bin { get; init; } = Array.Empty<BinEntry>();
    public int BinDays { get; init; }
    public string ShotsRoot { get; init; } = "";
    public IReadOnlyDictionary<int, Survivor> Survivors { get; init; } =
        new Dictionary<int, Survivor>();

    public IReadOnlyDictionary<string, string> Settings { get; init; } =
        new Dictionary<string, string>();

    public string InRunStem { get; init; } = "";

    public IReadOnlyDictionary<string, SaveDisk> Disk { get; init; } =
        new Dictionary<string, SaveDisk>();

    /// <summary>
    /// Captured once at construction; a with copy keeps this value rather than reading the clock
    /// again.
    /// </summary>
    public DateTime NowUtc { get; init; } = DateTime.UtcNow;
};
