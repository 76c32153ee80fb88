/*
 * Checks three parts of the core without a running game: how page command text is split and
 * decoded into typed commands, how setting text is normalized or refused for each key, and which
 * backup the cloud check reports as ahead of the game's list. All checks call static methods
 * directly on literal input.
 */
using SaveBackups.Core;
using Xunit;

namespace SaveBackups.Tests;

public class PageCommandTests
{
    /// <summary>
    /// Only the record type that Parse chooses is checked here; the fields each command carries are
    /// checked in the next test.
    /// </summary>
    [Theory]
    [InlineData("ready", typeof(PageCommand.Ready))]
    [InlineData("load|Save_1.bytes", typeof(PageCommand.Load))]
    [InlineData("restore|Save_1|20260101-080000-morning", typeof(PageCommand.Restore))]
    [InlineData("exportrun|Save_1|1|0", typeof(PageCommand.ExportRun))]
    [InlineData("typing|1", typeof(PageCommand.Typing))]
    public void ReadsEachShape(string text, Type expected) => Assert.IsType(expected, PageCommand.Parse(text));

    [Fact]
    public void DecodesArgumentsAndNotes()
    {
        // Each argument arrives percent-encoded, so an escaped %7C stays inside one argument
        // instead of splitting it, and the note's %0A newline comes back as a single space.
        Assert.Equal(new PageCommand.Note("Save 1", "a|b", "line one two"),
            PageCommand.Parse("note|Save%201|a%7Cb|line%20one%0Atwo"));
        // The decoded name is trimmed, so the escaped leading and trailing spaces are dropped.
        Assert.Equal(new PageCommand.Rename("Save_1", "New name"), PageCommand.Parse("rename|Save_1|%20New%20name%20"));
        // The last pin word is read as a flag, and 0 gives false; the "yes" case below shows that
        // other text makes the whole line unreadable.
        Assert.Equal(new PageCommand.Pin("Save_1", "x", false), PageCommand.Parse("pin|Save_1|x|0"));
        Assert.Equal(new PageCommand.Set("Keep.Morning", "4"), PageCommand.Parse("set|Keep.Morning|4"));
    }

    /// <summary>
    /// Empty text, an unknown command, too few or too many words, and a bad flag word are each kept
    /// whole in Unknown instead of throwing.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("fly|Save_1")]
    [InlineData("restore|Save_1")]
    [InlineData("pin|Save_1|x|yes")]
    [InlineData("ready|1")]
    public void LeavesWhatItCannotReadUnknown(string text) =>
        Assert.Equal(new PageCommand.Unknown(text), PageCommand.Parse(text));
}

public class SettingKeysTests
{
    /// <summary>
    /// Normalize returns the stored form or null for a refusal: flags take 1 and False in any case,
    /// numbers are trimmed but must be whole, folders must be empty or absolute, and a key must be
    /// one key name.
    /// </summary>
    [Theory]
    [InlineData("Backups.OnMorning", "1", "true")]
    [InlineData("Backups.OnMorning", "False", "false")]
    [InlineData("Backups.OnMorning", "maybe", null)]
    [InlineData("Keep.Morning", " 12 ", "12")]
    [InlineData("Keep.Morning", "1.5", null)]
    [InlineData("Backups.Folder", "", "")]
    [InlineData("Backups.Folder", "/tmp/backups", "/tmp/backups")]
    [InlineData("Backups.Folder", "relative/folder", null)]
    [InlineData("Controls.BackupKey", "F5", "F5")]
    [InlineData("Controls.BackupKey", "F5 F6", null)]
    public void NormalizesOrRefuses(string id, string text, string expected) =>
        Assert.Equal(expected, SettingKeys.Normalize(SettingKeys.Find(id), text));

    [Fact]
    public void HoldsEveryBoundEntryButTheUiSizeOnce()
    {
        // The count fixes the size of the setting table, so adding or removing a key means
        // changing it; the distinct count fails if two keys share an id.
        Assert.Equal(31, SettingKeys.All.Count);
        Assert.Equal(SettingKeys.All.Count, SettingKeys.All.Select(key => key.Id).Distinct().Count());
        Assert.Null(SettingKeys.Find("Screen.UiSize"));
    }
}

public class CloudCheckTests
{
    /// <summary>
    /// Backups differ only in kind, progress and a creation time set that many minutes after a
    /// fixed start, so the minutes decide their order in time.
    /// </summary>
    static BackupMeta Backup(BackupKind kind, int turn, int day, int minutes) =>
        new("id" + minutes, "Save_1", kind, new DateTime(2026, 1, 1, 8, 0, 0, DateTimeKind.Utc).AddMinutes(minutes),
            new RunFacts("Save_1.bytes", "Run", new Progress(turn, day, 0), 1, 1, false), 100, "1.0", false);

    [Fact]
    public void NewestCountedBackupAheadOfTheListIsBehind()
    {
        var ahead = Backup(BackupKind.Quit, 1, 5, 2);
        // The safety backup is newest and furthest ahead at day 9 but is not returned, so not
        // every kind counts; among the counted ones the quit is the newest and is ahead of day 3.
        var backups = new[] { Backup(BackupKind.Morning, 1, 4, 1), ahead, Backup(BackupKind.Safety, 1, 9, 3) };
        Assert.Same(ahead, CloudCheck.Behind(new Progress(1, 3, 0), backups, null));
        // Settled at or after the newest counted backup, nothing is behind.
        Assert.Null(CloudCheck.Behind(new Progress(1, 3, 0), backups, ahead.CreatedUtc));
        // A list at the same progress or further holds everything.
        Assert.Null(CloudCheck.Behind(new Progress(1, 5, 0), backups, null));
        // Loop 2 at day 0 counts as further than loop 1 at day 5, so the first progress field
        // outranks the day.
        Assert.Null(CloudCheck.Behind(new Progress(2, 0, 0), backups, null));
    }
}
