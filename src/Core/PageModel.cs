/*
 * Turns in-memory snapshots into the UTF-8 JSON strings the page reads: the whole screen (Json),
 * one run's detail (Detail) and the import list (Imports). Json groups backups by stem and sorts
 * each group newest first. It then writes one object per current run together with its backups,
 * then the groups that match no current run as deleted runs, then the bin. The shared helpers
 * write the repeated shapes: backup lists, stats, item counts and meters. Local formats every
 * timestamp the same way. Each builder writes into a MemoryStream and reads the bytes back only
 * after the writer is disposed.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace SaveBackups.Core;

/// <summary>
/// Builds the JSON documents the page reads: one document with everything it needs.
/// </summary>
public static class PageModel
{
    /// <summary>
    /// 24-hour, minute-precision pattern, formatted with the invariant culture so the text does not
    /// vary with the machine's regional settings.
    /// </summary>
    private const string AtFormat = "yyyy-MM-dd HH:mm";

    public static string Json(Screen screen)
    {
        // Stems are grouped ignoring case, so stems that differ only in letter case share one
        // group; the listed set and the inRun comparison use the same rule so the lookups agree.
        var backupsOf = new Dictionary<string, List<BackupMeta>>(StringComparer.OrdinalIgnoreCase);
        foreach (var meta in screen.Backups)
        {
            // Creates the group on the first backup for a stem, so every list stored in the
            // dictionary holds at least one entry.
            if (!backupsOf.TryGetValue(meta.Stem, out List<BackupMeta>? group)) backupsOf[meta.Stem] = group = new List<BackupMeta>();
            group.Add(meta);
        }
        // Each group is sorted newest first, so index 0 is always the most recent backup. The
        // deleted list's ordering and the newest backup each of its entries names rely on this.
        foreach (var list in backupsOf.Values) list.Sort((a, b) => b.CreatedUtc.CompareTo(a.CreatedUtc));

        using var ms = new MemoryStream();
        // The writer gets its own using block so that disposing it flushes its buffered output
        // into ms before ms.ToArray runs; reading the stream inside the block could yield
        // truncated JSON.
        using (var json = new Utf8JsonWriter(ms))
        {
            json.WriteStartObject();
            json.WriteBoolean("zh", screen.IsChinese);
            json.WriteString("key", screen.BackupKey);
            json.WriteString("folder", screen.Folder);
            json.WriteString("version", screen.GameVersion);
            // Totals every backup across all runs, including those of runs that no longer exist,
            // and is written next to the limit.
            json.WriteNumber("bytes", screen.Backups.Sum(meta => meta.Bytes));
            json.WriteNumber("limit", screen.LimitBytes);

            // Sums the sizes of all save files on disk, whether or not they have backups.
            json.WriteNumber("saveBytes", screen.Disk.Values.Sum(disk => disk.Bytes));
            json.WriteString("shots", screen.ShotsRoot);
            json.WriteString("inRun", screen.InRunStem);
            WriteSurvivors(json, screen.Survivors);
            WriteSettings(json, screen.Settings);

            json.WriteStartArray("runs");
            // Collects the stems of runs that still exist; any backup group whose stem is missing
            // here is written under "deleted" below.
            var listed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (RunView view in screen.Runs)
            {
                string stem = RunFiles.Stem(view.FileName);
                // A run with no backups gets an empty list, so CloudCheck.Behind and WriteBackups
                // still receive a list and "backups" comes out as an empty array.
                List<BackupMeta> backups = backupsOf.TryGetValue(stem, out List<BackupMeta>? own) ? own : new List<BackupMeta>();
                DateTime? settled = screen.Settled.TryGetValue(stem, out DateTime at) ? at : null;
                RunNote note = screen.Notes.TryGetValue(stem, out RunNote found) ? found : RunNote.Empty;
                listed.Add(stem);

                json.WriteStartObject();
                json.WriteString("file", view.FileName);
                json.WriteString("stem", stem);
                json.WriteString("name", view.Name);
                // Day is held zero-based and shown one-based: a stored Day of 0 is written as
                // "day": 1. Every other day field in this class does the same.
                json.WriteNumber("day", view.Progress.Day + 1);
                json.WriteNumber("turn", view.Progress.Turn);
                json.WriteString("clock", view.Progress.Clock);
                json.WriteString("role", view.Role);
                json.WriteNumber("survivor", view.SurvivorId);
                json.WriteString("time", view.Time);
                json.WriteString("turnText", view.Turn);
                json.WriteString("status", view.Status);
                json.WriteString("diff", view.Difficulty);
                json.WriteString("phase", view.Phase);
                json.WriteBoolean("finished", view.IsFinished);
                json.WriteBoolean("endless", view.IsEndless);
                json.WriteBoolean("pinned", note.IsPinned);
                json.WriteString("note", note.Note);
                json.WriteNumber("played", note.PlayedSeconds);
                json.WriteBoolean("inRun", string.Equals(stem, screen.InRunStem, StringComparison.OrdinalIgnoreCase));
                // saveBytes, lastPlayed and lastPlayedAgo are left out of the object entirely when
                // the save has no disk entry.
                if (screen.Disk.TryGetValue(stem, out SaveDisk disk))
                {
                    json.WriteNumber("saveBytes", disk.Bytes);
                    json.WriteString("lastPlayed", Local(disk.WrittenUtc));
                    // Seconds since the save was written, truncated toward zero by the cast. A
                    // file written 90.7 s before NowUtc gives 90; a write time later than NowUtc
                    // gives a negative span, which is clamped to 0.
                    json.WriteNumber("lastPlayedAgo", Math.Max(0, (long)(screen.NowUtc - disk.WrittenUtc).TotalSeconds));
                }

                // The "behind" object appears only when CloudCheck.Behind returns a backup, and it
                // carries that backup's id and progress.
                BackupMeta? behind = CloudCheck.Behind(view.Progress, backups, settled);
                if (behind is not null)
                {
                    json.WriteStartObject("behind");
                    json.WriteString("id", behind.Id);
                    json.WriteNumber("day", behind.Run.Progress.Day + 1);
                    json.WriteNumber("turn", behind.Run.Progress.Turn);
                    json.WriteString("clock", behind.Run.Progress.Clock);
                    json.WriteEndObject();
                }

                WriteBackups(json, backups, screen.GameVersion);
                json.WriteEndObject();
            }
            json.WriteEndArray();

            json.WriteStartArray("deleted");
            // Groups not matched by any current run are written as deleted runs, ordered by their
            // newest backup, most recent first. Value[0] is that newest backup because of the sort
            // above, and every group holds at least one entry.
            foreach (KeyValuePair<string, List<BackupMeta>> pair in backupsOf.Where(pair => !listed.Contains(pair.Key)).OrderByDescending(pair => pair.Value[0].CreatedUtc))
            {
                BackupMeta newest = pair.Value[0];
                RunNote note = screen.Notes.TryGetValue(pair.Key, out RunNote found) ? found : RunNote.Empty;
                json.WriteStartObject();
                json.WriteString("stem", pair.Key);
                json.WriteString("name", newest.Run.Name);
                json.WriteNumber("day", newest.Run.Progress.Day + 1);
                json.WriteNumber("turn", newest.Run.Progress.Turn);
                json.WriteNumber("survivor", newest.Run.SurvivorId);
                // The bin countdown starts from the note's DeletedAt when one is recorded,
                // otherwise from the newest backup's creation time.
                json.WriteNumber("daysLeft", DaysLeft(note.DeletedAt ?? newest.CreatedUtc, screen.BinDays, screen.NowUtc));
                WriteBackups(json, pair.Value, screen.GameVersion);
                json.WriteEndObject();
            }
            json.WriteEndArray();
            json.WriteNumber("binDays", screen.BinDays);
            // binBytes sums the size of every bin entry and is written before the entries
            // themselves.
            json.WriteNumber("binBytes", screen.Bin.Sum(entry => entry.Meta.Bytes));
            json.WriteStartArray("bin");
            foreach (BinEntry entry in screen.Bin)
            {
                json.WriteStartObject();
                json.WriteString("stem", entry.Meta.Stem);
                json.WriteString("id", entry.Meta.Id);
                json.WriteString("kind", BackupKinds.Id(entry.Meta.Kind));
                json.WriteString("name", entry.Meta.Run.Name);
                json.WriteNumber("day", entry.Meta.Run.Progress.Day + 1);
                json.WriteNumber("turn", entry.Meta.Run.Progress.Turn);
                json.WriteString("clock", entry.Meta.Run.Progress.Clock);
                json.WriteString("at", Local(entry.Meta.CreatedUtc));
                json.WriteString("binned", Local(entry.BinnedUtc));
                json.WriteNumber("bytes", entry.Meta.Bytes);
                // Any reason other than Thinned is reported as "deleted".
                json.WriteString("why", entry.Why == BinReason.Thinned ? "thinned" : "deleted");
                json.WriteBoolean("shot", entry.HasShot);
                json.WriteNumber("daysLeft", DaysLeft(entry.BinnedUtc, screen.BinDays, screen.NowUtc));
                json.WriteEndObject();
            }
            json.WriteEndArray();
            json.WriteEndObject();
        }
        // Reads the stream only after the writer's block has closed, so the full document is
        // present.
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>
    /// Writes one run's detail. Current stats go under "now", with a sibling "nowItems", and each
    /// backup that has stats adds an item-count object under "items" keyed by backup id. A name
    /// table, the snaps and the photo file names follow.
    /// </summary>
    public static string Detail(RunDetail detail)
    {
        using var ms = new MemoryStream();
        using (var json = new Utf8JsonWriter(ms))
        {
            json.WriteStartObject();
            json.WriteString("stem", detail.Stem);
            if (detail.Now is not null) WriteStats(json, "now", detail.Now, withItems: true);
            json.WriteStartObject("items");
            // Backups without stats are skipped, so "items" has keys only for backups that carry
            // stats.
            foreach (BackupMeta meta in detail.Backups.Where(meta => meta.Stats is not null))
                WriteItems(json, meta.Id, meta.Stats!);
            json.WriteEndObject();
            json.WriteStartObject("names");
            // Item ids are written in ascending order as invariant-culture strings because JSON
            // property names must be strings. Each value is a three-element array of English name,
            // Chinese name and icon.
            foreach (KeyValuePair<int, ItemInfo> entry in detail.Items.OrderBy(pair => pair.Key))
            {
                json.WriteStartArray(entry.Key.ToString(CultureInfo.InvariantCulture));
                json.WriteStringValue(entry.Value.En);
                json.WriteStringValue(entry.Value.Zh);
                json.WriteStringValue(entry.Value.Icon);
                json.WriteEndArray();
            }
            json.WriteEndObject();
            json.WriteStartArray("snaps");
            foreach (GameSnap snap in detail.Snaps)
            {
                json.WriteStartObject();
                json.WriteString("file", snap.File);
                json.WriteBoolean("round", snap.IsRound);
                json.WriteNumber("day", snap.Progress.Day + 1);
                json.WriteNumber("turn", snap.Progress.Turn);
                json.WriteString("clock", snap.Progress.Clock);
                json.WriteNumber("bytes", snap.Bytes);
                json.WriteString("at", Local(snap.WrittenUtc));
                if (snap.Stats is not null) WriteStats(json, "stats", snap.Stats, withItems: false);
                json.WriteEndObject();
            }
            json.WriteEndArray();
            json.WriteStartArray("photos");
            foreach (string file in detail.Photos) json.WriteStringValue(file);
            json.WriteEndArray();
            json.WriteEndObject();
        }
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>
    /// Writes the import folder and one object per candidate file. The run fields are added only
    /// when the candidate's newest backup could be read.
    /// </summary>
    public static string Imports(IReadOnlyList<ImportCandidate> candidates, string importFolder)
    {
        using var ms = new MemoryStream();
        using (var json = new Utf8JsonWriter(ms))
        {
            json.WriteStartObject();
            json.WriteString("folder", importFolder);
            json.WriteStartArray("files");
            foreach (ImportCandidate candidate in candidates)
            {
                json.WriteStartObject();
                json.WriteString("file", candidate.File);
                json.WriteBoolean("loose", candidate.IsLoose);
                json.WriteNumber("bytes", candidate.Bytes);
                json.WriteString("at", Local(candidate.WrittenUtc));
                json.WriteNumber("points", candidate.Points);
                // The property pattern binds Newest only when it is non-null; otherwise name, day,
                // turn, survivor and version are omitted.
                if (candidate.Newest is { } meta)
                {
                    json.WriteString("name", meta.Run.Name);
                    json.WriteNumber("day", meta.Run.Progress.Day + 1);
                    json.WriteNumber("turn", meta.Run.Progress.Turn);
                    json.WriteNumber("survivor", meta.Run.SurvivorId);
                    json.WriteString("version", meta.GameVersion);
                }

                // A loose file counts as readable even when no backup could be read from it.
                json.WriteBoolean("readable", candidate.IsLoose || candidate.Newest is not null);
                json.WriteEndObject();
            }
            json.WriteEndArray();
            json.WriteEndObject();
        }
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>
    /// True when the backup records a game version that differs from the current one,
    /// so the page can point that out before it is restored.
    /// </summary>
    public static bool IsOldVersion(BackupMeta meta, string gameVersion) =>
        meta.GameVersion.Length > 0 && gameVersion.Length > 0 &&
        !string.Equals(meta.GameVersion, gameVersion, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns -1 when binDays is zero or negative, meaning there is no countdown. Otherwise it
    /// returns the whole days left, rounded up and clamped at 0. Example: since 2.5 days ago with
    /// binDays 7 leaves 4.5 days, written as 5; 0.1 day left still shows 1; a past expiry shows 0.
    /// </summary>
    public static int DaysLeft(DateTime since, int binDays, DateTime nowUtc)
    {
        if (binDays <= 0) return -1;
        TimeSpan left = since.AddDays(binDays) - nowUtc;
        return Math.Max(0, (int)Math.Ceiling(left.TotalDays));
    }

    /// <summary>
    /// ToLocalTime converts to the machine's time zone and treats an Unspecified kind as UTC, so
    /// callers should pass UTC values.
    /// </summary>
    private static string Local(DateTime utc) => utc.ToLocalTime().ToString(AtFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// Writes the backups in list order. Lists taken from the grouping in Json are therefore newest
    /// first.
    /// </summary>
    private static void WriteBackups(Utf8JsonWriter json, List<BackupMeta> backups, string gameVersion)
    {
        json.WriteStartArray("backups");
        foreach (BackupMeta meta in backups)
        {
            json.WriteStartObject();
            json.WriteString("id", meta.Id);
            json.WriteString("kind", BackupKinds.Id(meta.Kind));
            json.WriteString("at", Local(meta.CreatedUtc));
            json.WriteNumber("day", meta.Run.Progress.Day + 1);
            json.WriteNumber("turn", meta.Run.Progress.Turn);
            json.WriteString("clock", meta.Run.Progress.Clock);
            json.WriteBoolean("progress", BackupKinds.ShowsProgress(meta.Kind));
            json.WriteBoolean("auto", BackupKinds.IsAutomatic(meta.Kind));
            json.WriteNumber("bytes", meta.Bytes);
            json.WriteBoolean("pinned", meta.IsPinned);
            json.WriteBoolean("shot", meta.HasShot);
            json.WriteString("note", meta.Note);
            json.WriteString("dayText", meta.DayText);
            json.WriteString("version", meta.GameVersion);
            // oldVersion is false whenever either version string is empty, so backups that record
            // no version are never flagged.
            json.WriteBoolean("oldVersion", IsOldVersion(meta, gameVersion));
            if (meta.Stats is not null) WriteStats(json, "stats", meta.Stats, withItems: false);
            json.WriteEndObject();
        }
        json.WriteEndArray();
    }

    /// <summary>
    /// The stats object is closed before any items are written, so the items become a sibling named
    /// name + "Items", not a nested object. Passing "now" produces "now" and "nowItems".
    /// </summary>
    private static void WriteStats(Utf8JsonWriter json, string name, SaveStats stats, bool withItems)
    {
        json.WriteStartObject(name);
        WriteMeter(json, "life", stats.Life);
        WriteMeter(json, "satiety", stats.Satiety);
        WriteMeter(json, "mood", stats.Mood);
        WriteMeter(json, "stamina", stats.Stamina);
        json.WriteNumber("planning", stats.PlanningPoints);
        json.WriteNumber("survival", stats.SurvivalPoints);
        json.WriteNumber("items", stats.ItemTotal);
        json.WriteEndObject();
        if (withItems) WriteItems(json, name + "Items", stats);
    }

    /// <summary>
    /// Writes item counts as id-to-count properties in ascending id order.
    /// </summary>
    private static void WriteItems(Utf8JsonWriter json, string name, SaveStats stats)
    {
        json.WriteStartObject(name);
        foreach (KeyValuePair<int, int> entry in stats.Items.OrderBy(pair => pair.Key))
            json.WriteNumber(entry.Key.ToString(CultureInfo.InvariantCulture), entry.Value);
        json.WriteEndObject();
    }

    /// <summary>
    /// A meter is written as a two-element array, value first and maximum second; for example,
    /// value 40 and maximum 100 give [40, 100].
    /// </summary>
    private static void WriteMeter(Utf8JsonWriter json, string name, Meter meter)
    {
        json.WriteStartArray(name);
        json.WriteNumberValue(meter.Value);
        json.WriteNumberValue(meter.Max);
        json.WriteEndArray();
    }

    /// <summary>
    /// Survivors are keyed by their id as an invariant string in ascending order, each with both
    /// names, a portrait and a background.
    /// </summary>
    private static void WriteSurvivors(Utf8JsonWriter json, IReadOnlyDictionary<int, Survivor> survivors)
    {
        json.WriteStartObject("survivors");
        foreach (KeyValuePair<int, Survivor> entry in survivors.OrderBy(pair => pair.Key))
        {
            json.WriteStartObject(entry.Key.ToString(CultureInfo.InvariantCulture));
            json.WriteString("en", entry.Value.NameEn);
            json.WriteString("zh", entry.Value.NameZh);
            json.WriteString("pic", entry.Value.Portrait);
            json.WriteString("bg", entry.Value.Background);
            json.WriteEndObject();
        }
        json.WriteEndObject();
    }

    /// <summary>
    /// Walks SettingKeys.All rather than the dictionary, so settings come out in that order. Ids
    /// not listed there are dropped, and listed ids with no stored value are omitted.
    /// </summary>
    private static void WriteSettings(Utf8JsonWriter json, IReadOnlyDictionary<string, string> settings)
    {
        json.WriteStartObject("settings");
        foreach (SettingKey key in SettingKeys.All)
            if (settings.TryGetValue(key.Id, out string? value)) json.WriteString(key.Id, value);
        json.WriteEndObject();
    }
}
