/*
 * Tests BackupStore against a temporary folder that holds a Saves folder and a store, with a clock
 * the tests move by hand. Each test writes save text, takes backups through Make and then checks
 * one path of the store: creating with and without verification, restoring or refusing to,
 * pruning, trash expiry, exporting and importing. The last two tests check Meter's scaling and how
 * BackupMeta reads back its JSON. Dispose deletes the temporary folder with everything the test
 * made in it.
 */
using System.IO.Compression;
using SaveBackups.Core;
using Xunit;

namespace SaveBackups.Tests;

public sealed class BackupStoreTests : IDisposable
{
    const string Stem = "Save_A";
    readonly string _dir = Directory.CreateTempSubdirectory("sb-store-").FullName;
    readonly BackupStore _store;
    /// <summary>
    /// The store's clock; tests move it so that backups, deletions and expiry fall at chosen times.
    /// </summary>
    DateTime _now = new(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc);

    public BackupStoreTests()
    {
        Directory.CreateDirectory(Saves);
        // The store reads the time through this lambda on each call, so a later change to _now
        // moves its clock too.
        _store = new BackupStore(Path.Combine(_dir, "Backups"), () => _now);
    }

    public void Dispose() => Directory.Delete(_dir, true);

    string Saves => Path.Combine(_dir, "Saves");
    string SavePath => Path.Combine(Saves, Stem + ".bytes");

    /// <summary>
    /// Run facts for a stem's save file; across these tests only the stem and the survivor number
    /// vary.
    /// </summary>
    static RunFacts Run(string stem = Stem, int survivor = 1) => new(stem + ".bytes", "A", new Progress(1, 2, 0), survivor, 7, false);

    /// <summary>
    /// Limits with only the morning count and the byte ceiling set; a ceiling of 0 sets none, since
    /// the pruning test below keeps two backups under it.
    /// </summary>
    static Limits Keep(int morning = 0, long maxBytes = 0) => new(morning, 0, 0, 0, 0, 0, 0, 0, 0, maxBytes);

    void WriteSave(string text, string stem = Stem) => File.WriteAllText(Path.Combine(Saves, stem + ".bytes"), text);

    // A backup a minute after the one before.
    BackupMeta Make(BackupKind kind = BackupKind.Manual, RunFacts run = null)
    {
        // Fails the test at once unless Create returns Done.
        var made = Assert.IsType<Result<BackupMeta>.Done>(_store.Create(Saves, run ?? Run(), kind, "1.0"));
        // Stepping the clock gives each backup its own creation time, which the oldest-first order
        // of pruning and the trash depends on.
        _now = _now.AddMinutes(1);
        return made.Value;
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Verify_keeps_no_copy_that_differs_from_the_save(bool verify)
    {
        // Every read of this file gives new text, as a save rewritten while it is copied does.
        const string changing = "/proc/sys/kernel/random/uuid";
        // The file exists only on Linux; elsewhere the test returns at once and checks nothing.
        if (!File.Exists(changing)) return;
        File.CreateSymbolicLink(SavePath, changing);

        var made = _store.Create(Saves, Run(), BackupKind.Manual, "1.0", verify: verify);

        // With verify on, the copy is compared with the save and the mismatch is reported; with it
        // off, the differing copy is kept as a backup.
        Assert.Equal(verify, made is Result<BackupMeta>.Failed { Why: var why } && why.Contains("does not match"));
        Assert.Equal(verify ? 0 : 1, _store.Of(Stem).Count);
        // In both cases no temporary .sbtmp folder is left in the run's folder.
        Assert.Empty(Directory.GetDirectories(_store.RunFolder(Stem), "*.sbtmp"));
    }

    [Theory]
    [InlineData(Restores.FileGone)]
    [InlineData(Restores.RunMismatch)]
    [InlineData(Restores.RunsDiffer)]
    [InlineData(Restores.Occupied)]
    public void Restore_refuses_and_leaves_the_save_as_it_was(string why)
    {
        WriteSave("old");
        var backup = Make();
        WriteSave("new");
        FileStream held = null;
        switch (why)
        {
            case Restores.FileGone:
                File.Delete(Path.Combine(_store.RunFolder(Stem), backup.Id, Stem + ".bytes"));
                break;
            case Restores.RunMismatch:
                // The record now names Save_B's file while it sits under Save_A.
                _store.Rewrite(backup with { Run = Run("Save_B") });
                break;
            case Restores.RunsDiffer:
                // The safety backup Session takes of the save on disk, here another survivor's run.
                Make(BackupKind.Safety, Run(survivor: 2));
                break;
            case Restores.Occupied:
                // FileShare.None keeps the save locked until the using block below ends; in the
                // other cases held stays null, which using accepts.
                held = new FileStream(SavePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                break;
        }

        using (held)
        {
            Assert.Equal(why, Assert.IsType<Result<Unit>.Failed>(_store.Restore(Stem, backup.Id, Saves)).Why);
        }

        // Every refusal leaves the text that was written last.
        Assert.Equal("new", File.ReadAllText(SavePath));
    }

    [Fact]
    public void Restore_puts_the_backup_back_and_drops_files_it_lacks()
    {
        WriteSave("old");
        var backup = Make();
        WriteSave("new");
        // A file of the stem that the backup lacks, so the restore has to delete it.
        File.WriteAllText(Path.Combine(Saves, Stem + ".3.snap"), "snap");
        // Stands for the safety backup taken before a restore, this time of the same survivor,
        // unlike the RunsDiffer case.
        Make(BackupKind.Safety);

        Assert.IsType<Result<Unit>.Done>(_store.Restore(Stem, backup.Id, Saves));
        Assert.Equal([Stem + ".bytes"], Directory.GetFiles(Saves).Select(Path.GetFileName));
        Assert.Equal("old", File.ReadAllText(SavePath));
    }

    [Fact]
    public void Prune_moves_what_thinning_picks_to_the_trash()
    {
        WriteSave("save");
        var oldest = Make(BackupKind.Morning);
        Make(BackupKind.Morning);
        Make(BackupKind.Morning);

        // Three morning backups against a limit of 2: the oldest is moved to the trash as Thinned,
        // not deleted.
        _store.Prune(Keep(morning: 2));

        Assert.Equal(2, _store.Of(Stem).Count);
        var binned = Assert.Single(_store.Bin());
        Assert.Equal((oldest.Id, BinReason.Thinned), (binned.Meta.Id, binned.Why));
    }

    // Four backups of 100 bytes, the two oldest in the trash: past the ceiling the trash goes oldest
    // first, then the oldest backup that is not the run's newest.
    [Theory]
    [InlineData(400, new[] { 0, 1 }, new[] { 2, 3 })]
    [InlineData(300, new[] { 1 }, new[] { 2, 3 })]
    [InlineData(150, new int[0], new[] { 3 })]
    public void Prune_keeps_backups_and_trash_under_the_ceiling(long maxBytes, int[] inBin, int[] kept)
    {
        WriteSave(new string('x', 100));
        var made = Enumerable.Range(0, 4).Select(_ => Make()).ToList();
        // made[0] goes to the trash a minute before made[1], so it is the oldest entry there.
        _store.Delete(Stem, made[0].Id);
        _now = _now.AddMinutes(1);
        _store.Delete(Stem, made[1].Id);

        // With 400 bytes allowed nothing moves; with 300, made[0] leaves the trash; with 150, both
        // trash entries go (200 bytes left) and then made[2], the oldest backup that is not the
        // newest, is removed outright and only made[3] stays.
        _store.Prune(Keep(maxBytes: maxBytes));

        Assert.Equal(inBin.Select(i => made[i].Id), _store.Bin().Select(entry => entry.Meta.Id).Order());
        Assert.Equal(kept.Select(i => made[i].Id), _store.Of(Stem).Select(meta => meta.Id).Order());
    }

    [Theory]
    [InlineData(0, 0)]
    [InlineData(5, 3)]
    public void ExpireBin_deletes_what_waited_longer_than_the_days(int days, int expired)
    {
        WriteSave("a");
        WriteSave("b", "Save_B");
        var old = Make();
        _store.Delete(Stem, old.Id);
        Make(run: Run("Save_B"));
        Make(run: Run("Save_B"));
        // Save_B's run is marked deleted at this time, so its two backups wait from here.
        _store.MarkDeleted("Save_B", _now);
        // Ten days on, old and Save_B's two backups have waited 10 days, while recent has not
        // waited at all.
        _now = _now.AddDays(10);
        var recent = Make();
        _store.Delete(Stem, recent.Id);

        // With 5 days, old and Save_B's two backups expire, 3 in all, and Save_B's run folder goes
        // too; with 0 nothing expires.
        Assert.Equal(expired, _store.ExpireBin(days));
        Assert.Equal(days > 0 ? [recent.Id] : new[] { old.Id, recent.Id }, _store.Bin().Select(entry => entry.Meta.Id).Order());
        Assert.Equal(days == 0, Directory.Exists(_store.RunFolder("Save_B")));
    }

    [Fact]
    public void Import_counts_a_package_already_there_and_brings_a_new_one_in()
    {
        WriteSave("save");
        // Exporting into the store's own import folder puts the package where ImportFile looks.
        var package = Assert.IsType<Result<string>.Done>(_store.Export(Stem, Make().Id, _store.ImportPath)).Value;

        var again = _store.ImportFile(Path.GetFileName(package));
        // The store already holds this backup, so the import is skipped and counts nothing.
        Assert.Equal((true, false, 0), (again.IsAlreadyThere, again.IsDone, again.Count));

        var other = new BackupStore(Path.Combine(_dir, "Other"), () => _now);
        // A second store with its own root imports from the same folder and records the backup as
        // Imported.
        var outcome = Assert.Single(other.ImportAll(Path.GetDirectoryName(package)));
        Assert.Equal((true, 1), (outcome.IsDone, outcome.Count));
        Assert.Equal(BackupKind.Imported, Assert.Single(other.Of(Stem)).Kind);
    }

    [Fact]
    public void A_run_export_gives_the_save_now_an_id_no_backup_holds()
    {
        WriteSave("save");
        var taken = Make();
        // The save as it is now, described by a copy of the taken backup's record with a newer
        // time but the same Id.
        var now = taken with { CreatedUtc = _now };
        var package = Assert.IsType<Result<string>.Done>(_store.Export(Stem, new ExportPick(Saves, now, [taken.Id], false), _store.ImportPath, "run")).Value;

        var other = new BackupStore(Path.Combine(_dir, "Other"), () => _now);
        // Two backups arrive, so the save-now entry was not merged into the taken backup despite
        // the shared Id.
        Assert.Equal(2, Assert.Single(other.ImportAll(Path.GetDirectoryName(package))).Count);
    }

    [Theory]
    [InlineData("..", "20240501-100000-manual")]
    [InlineData("", "20240501-100000-manual")]
    [InlineData(Stem, "..")]
    [InlineData(Stem, "a\\b")]
    public void Import_refuses_a_package_naming_an_unsafe_folder(string stem, string id)
    {
        Directory.CreateDirectory(_store.ImportPath);
        using (var zip = ZipFile.Open(Path.Combine(_store.ImportPath, "evil.slsave"), ZipArchiveMode.Create))
        {
            // The record carries the stem and id under test; none of these values can stand as a
            // plain folder name.
            using (var json = new StreamWriter(zip.CreateEntry("x/y/backup.json").Open()))
                json.Write(new BackupMeta(id, stem, BackupKind.Manual, _now, Run(), 4, "1.0", false).ToJson());
            using (var save = new StreamWriter(zip.CreateEntry("x/y/" + Stem + ".bytes").Open())) save.Write("save");
        }

        var outcome = _store.ImportFile("evil.slsave");

        Assert.Null(outcome.Meta);
        Assert.Contains("unsafe", outcome.Why);
        // Apart from the store root, the only folders are the import folder and the saves folder,
        // so nothing of the package was unpacked.
        Assert.Equal([_store.ImportPath, Saves], Directory.GetDirectories(_dir, "*", SearchOption.AllDirectories)
            .Where(dir => dir != _store.Root).Order());
    }

    /// <summary>
    /// Both values are divided by the scale and rounded: 1500 / 1000 gives 2, 100000 / 1000 gives
    /// 100, 499 / 1000 gives 0, and a scale of 1 keeps 73 and 120.
    /// </summary>
    [Theory]
    [InlineData(1500, 100000, 1000f, 2, 100)]
    [InlineData(499, 0, 1000f, 0, 0)]
    [InlineData(73, 120, 1f, 73, 120)]
    public void Meter_divides_the_game_scale_back(int current, int maximum, float scale, int value, int max) =>
        Assert.Equal(new Meter(value, max), Meter.FromSave(current, maximum, scale));

    [Fact]
    public void A_backup_record_missing_fields_still_reads_and_stats_survive_a_round_trip()
    {
        var meta = BackupMeta.Parse("{\"id\":\"x\"}");
        // Absent fields fall back: the file name to empty, the kind to Manual and the stats to
        // null.
        Assert.Equal(("x", "", BackupKind.Manual, (SaveStats)null), (meta.Id, meta.Run.FileName, meta.Kind, meta.Stats));

        var stats = new SaveStats(new Meter(5, 10), default, default, default, 3, 4, new Dictionary<int, int> { [7] = 2, [9] = 3 });
        // The stats are attached to a copy of the record, written out by ToJson and read back by
        // Parse.
        var back = BackupMeta.Parse((meta with { Stats = stats }).ToJson()).Stats;
        Assert.Equal((stats.Life, 3, 4, 5), (back.Life, back.PlanningPoints, back.SurvivalPoints, back.ItemTotal));
    }
}
