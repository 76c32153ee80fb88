/*
 * Runs each job of the plug-in end to end. Every test builds a fresh World, drives it through
 * GameWorld, Frames, GameMenu and page lines, and then reads the backup folders, config, log,
 * toasts and page calls. Backups are written by the disk worker away from the game's frames, so
 * any step that should leave files is followed by Settle or Play before it is checked. Tests that
 * need a run already back at the title start from RunAtTitle.
 */
using ExiledToolkit.Game;
using GameCore.HotUpdate;
using HarmonyLib;
using SaveBackups.Adapters;
using SaveBackups.Core;
using Stubs;
using UnityEngine;
using Xunit;

namespace SaveBackups.Tests;

/// <summary>One test for each job the plug-in offers, numbered, each through the plug-in as Load joins it
/// to the stand-in game, engine, page and toolkit.</summary>
public sealed class JobTests
{
    /// <summary>
    /// These are the names in the game's own save history, in its order; tests compare them to see
    /// what the game's list shows after a job.
    /// </summary>
    static string[] Listed => GameSingleton.Existing<GameSaveManager>().GetHistoryList().Select(row => row.Name).ToArray();

    // A run played to the title, with its quit backup.
    static World RunAtTitle(out string stem, out BackupMeta quit, string config = "")
    {
        var w = new World(config);
        stem = w.NewRun("Ann");
        GameWorld.Quit();
        w.Settle();
        // Single throws unless quitting made exactly one backup, so every caller starts from one
        // quit backup and an idle disk worker.
        quit = w.Backups(stem).Single();
        return w;
    }

    [Fact] // 1
    public void Load_binds_every_setting_puts_the_hooks_buttons_and_ticker_in_and_sweeps_the_folder()
    {
        string partial = null, binned = null;
        using var w = new World(before: w =>
        {
            // Before the plug-in loads, this leaves a save, a backup already deleted into the bin,
            // and an unfinished .sbtmp folder, so Load's sweep has one of each to deal with.
            File.WriteAllText(w.Save("Save_X"), "old save");
            // The store's clock is set 31 days back, so the binned backup is that old when Load
            // sweeps the bin.
            var old = new BackupStore(w.Root, () => DateTime.UtcNow.AddDays(-31));
            var meta = ((Result<BackupMeta>.Done)old.Create(w.Saves, new RunFacts("Save_X.bytes", "X", default, 1, 1, false), BackupKind.Manual, "1.0")).Value;
            old.Delete("Save_X", meta.Id);
            binned = Path.Combine(w.Root, "Bin", "Save_X", meta.Id);
            partial = Directory.CreateDirectory(w.Folder("Save_X", "20240101-000000-manual.sbtmp")).FullName;
        });

        var config = File.ReadAllText(w.ConfigPath);
        // Load writes every bound setting, plus UiSize, which the key table leaves out, to the
        // config file as a line of its own.
        Assert.All(SettingKeys.All.Select(key => key.Key).Append("UiSize"), key => Assert.Contains("\n" + key + " = ", config));
        Assert.Contains("===== Save Backups 0.4.3 started", w.Log);
        // This count ties the test to the number of game methods the plug-in patches, so adding or
        // dropping a hook changes it.
        Assert.Equal(10, new Harmony(World.Guid).GetPatchedMethods().Count());
        Assert.Contains("page <- install SaveBackups.page.js", w.Said);
        Assert.False(Directory.Exists(partial));
        Assert.False(Directory.Exists(binned));
        Assert.Contains("removed 1 unfinished backup(s) left by a crash", w.Log);
        // The pause menu buttons are absent after Load and appear only once a run has started.
        Assert.Empty(GameMenu.Shown(GameMenuPlace.Pause));
        w.NewRun("Ann");
        Assert.Equal(["savebackups.open", "savebackups.now"], GameMenu.Shown(GameMenuPlace.Pause).Select(button => button.Id));
    }

    [Fact] // 2
    public void The_morning_backup_follows_the_games_morning_save_a_moment_later()
    {
        using var w = new World();
        var stem = w.NewRun("Ann");
        GameWorld.Morning();
        // Nothing exists 1.3 seconds after the morning save, and the next 0.3 seconds produce it,
        // so the delay ends somewhere between 1.3 and 1.6 seconds.
        w.Play(1.3);
        Assert.Empty(w.Backups(stem));

        w.Play(0.3);
        var morning = Assert.Single(w.Backups(stem));
        // Stored day 1 is shown as "Day 2", so the shown day is one more than the stored day.
        Assert.Equal((BackupKind.Morning, 1, "Day 2, morning"), (morning.Kind, morning.Run.Progress.Day, morning.DayText));
        // A backup folder holds the save, the game's numbered snapshot, backup.json and two
        // screenshots; ordinal sorting makes the expected order fixed.
        Assert.Equal([stem + ".1.snap", stem + ".bytes", "backup.json", "shot-large.jpg", "shot.jpg"],
            Directory.GetFiles(w.Folder(stem, morning.Id)).Select(Path.GetFileName).Order(StringComparer.Ordinal));
    }

    [Theory] // 3-7
    [InlineData("quit", BackupKind.Quit)]
    [InlineData("exit", BackupKind.Quit)]
    [InlineData("rebirth", BackupKind.Rebirth)]
    [InlineData("expedition", BackupKind.Expedition)]
    [InlineData("wave", BackupKind.Wave)]
    [InlineData("ending", BackupKind.Ending)]
    public void An_automatic_backup_is_made_at_its_moment(string moment, BackupKind kind)
    {
        using var w = new World();
        var stem = w.NewRun("Ann");
        ((Action)(moment switch
        {
            "quit" => GameWorld.Quit, "exit" => GameWorld.Exit, "rebirth" => GameWorld.Rebirth,
            "expedition" => GameWorld.Expedition, "wave" => GameWorld.Wave, _ => () => GameWorld.Ending(7),
        }))();
        // The moment's hook only starts the backup, and Settle waits until the disk worker has
        // written it.
        w.Settle();

        var backup = Assert.Single(w.Backups(stem));
        // Taken before the moment changes the run: the new run's first morning.
        Assert.Equal((kind, new Progress(1, 0, 6 * 3600)), (backup.Kind, backup.Run.Progress));
        // Only a rebirth marks the run's note as settled.
        Assert.Equal(moment == "rebirth", w.Note(stem).Settled is not null);
        // Only an ending copies the game's ending file, numbered by the Ending call, into the
        // backup folder.
        Assert.Equal(moment == "ending", File.Exists(Path.Combine(w.Folder(stem, backup.Id), stem + ".bytes.ending.7")));
    }

    [Fact] // 8
    public void The_timer_backs_up_after_its_minutes_of_play_and_the_note_keeps_the_play_time()
    {
        using var w = new World("[Backups]\nOnTimer = true\nTimerMinutes = 5\n");
        var stem = w.NewRun("Ann");
        // 298 seconds falls short of the five timer minutes; the next five seconds cross 300, so
        // exactly one timer backup comes before the quit backup.
        w.Play(298);
        Assert.Empty(w.Backups(stem));

        w.Play(5);
        GameWorld.Quit();
        w.Settle();
        Assert.Equal([BackupKind.Timer, BackupKind.Quit], w.Backups(stem).Select(meta => meta.Kind));
        // Play steps in tenths and stops at or past its target, so the recorded play time lies
        // between 300 and 303 seconds.
        Assert.InRange(w.Note(stem).PlayedSeconds, 300, 303);
    }

    [Theory] // 9
    [InlineData("key")]
    [InlineData("button")]
    [InlineData("backupnow")]
    [InlineData("backup")]
    public void A_manual_backup_is_made_when_the_player_asks(string how)
    {
        // F5 is bound in the config so the key case has a key to press.
        using var w = new World("[Controls]\nBackupKey = F5\n");
        var stem = w.NewRun("Ann");
        switch (how)
        {
            case "key": Frames.Press(KeyCode.F5); break;
            case "button": GameMenu.Click("savebackups.now"); break;
            // backupnow takes no run, while backup names the run by its stem.
            default: w.Page(how == "backup" ? [how, stem] : [how]); break;
        }
        w.Settle();

        Assert.Equal(BackupKind.Manual, Assert.Single(w.Backups(stem)).Kind);
        Assert.Contains("toast info: Backed up Ann, day 1.", w.Toasts);
    }

    [Fact] // 10
    public void Keeping_trims_a_kind_to_its_limit_into_the_trash_and_mirrors_to_the_second_folder()
    {
        using var w = new World("[Keep]\nMorning = 2\n");
        var second = Path.Combine(w.Data, "Second");
        // The second folder is set through the page, and the mirroring below shows it applies
        // without a restart.
        w.Page("set", "Backups.SecondFolder", second);
        var stem = w.NewRun("Ann");
        // Three mornings make three backups; with Morning = 2, the oldest one, day 1, is moved to
        // the bin.
        for (var day = 0; day < 3; day++)
        {
            GameWorld.Morning();
            w.Play(1.6);
        }

        var kept = w.Backups(stem);
        // Only days 2 and 3 remain, and they are read oldest first.
        Assert.Equal([2, 3], kept.Select(meta => meta.Run.Progress.Day));
        var binned = Assert.Single(Directory.GetDirectories(Path.Combine(w.Root, "Bin", stem)));
        // The bin entry records why it was moved there, here by thinning.
        Assert.Contains("Thinned", File.ReadAllText(Path.Combine(binned, "bin.json")));
        // The second folder still holds all three, so trimming does not touch the mirror.
        Assert.Equal(3, Directory.GetDirectories(Path.Combine(second, stem)).Length);
        Assert.True(File.Exists(Path.Combine(w.Folder(stem, kept[1].Id), "shot.jpg")));
        // Stats are read from the game when the backup is made: satiety 50 and 8 items in all.
        Assert.Equal((50, 8), (kept[1].Stats.Satiety.Value, kept[1].Stats.ItemTotal));
    }

    [Fact] // 11
    public void The_titles_Load_button_opens_the_save_manager_and_its_buttons_answer()
    {
        using var w = RunAtTitle(out var stem, out var quit);
        // The page reports ready before Load is pressed, as a loaded page would.
        w.Page("ready");
        GameWorld.Load();
        w.Settle();
        var open = Assert.Single(w.PageCalls("open"));
        Assert.Equal(("Ann", quit.Id), (open.Text("runs/0/name"), open.Text("runs/0/backups/0/id")));
        // Settings are sent in their normalized text, and no deleted saves or bin entries exist
        // yet.
        Assert.Equal(("true", "[]", "[]"), (open.Text("settings/Backups.OnQuit"), open.Text("deleted"), open.Text("bin")));

        // Escape is passed to the page as an escape call instead of closing the manager; the page
        // answers with close.
        Frames.Press(KeyCode.Escape);
        w.Settle();
        Assert.Single(w.PageCalls("escape"));
        w.Page("close"); // the page's answer to Escape with nothing else open
        // Each reopen presses Load again, so the manager is open when the button line arrives.
        void Reopen(params string[] button)
        {
            GameWorld.Load();
            w.Settle();
            w.Page(button);
        }

        Reopen("gamelist");
        Assert.Contains("game: the load screen lists 1 save(s)", w.Said);
        Reopen("load", stem + ".bytes");
        Assert.Equal(stem + ".bytes", GameSaves.CurrentFile());
        GameWorld.Quit();
        // newgame starts a second run, so the game's history then lists two saves.
        Reopen("newgame");
        Assert.Equal(2, Listed.Length);
        // The first open plus three reopens make four, and each was matched by one close call to
        // the page, whatever ended it.
        Assert.Equal(4, w.PageCalls("open").Count);
        Assert.Equal(4, w.PageCalls("close").Count);
    }

    [Fact] // 12
    public void The_pause_button_opens_the_runs_backups_and_refuses_leaving_the_run()
    {
        using var w = new World();
        var stem = w.NewRun("Ann");
        w.Page("ready");
        GameMenu.Click("savebackups.open");
        w.Settle();
        // When opened from the pause menu, the manager is told in inRun which run is being played.
        Assert.Equal(stem, Assert.Single(w.PageCalls("open")).Text("inRun"));

        w.Page("newgame");
        Assert.Contains("toast warning: Not while you are playing this save. Quit to the title screen first.", w.Toasts);
        // The refused job still sends one done call to the page, and the game's list is unchanged.
        Assert.Single(w.PageCalls("done"));
        Assert.Equal(["Ann"], Listed);

        // A page reloaded while the screen is open leaves no run behind: at the title it is not refused.
        w.Page("ready");
        // The second ready clears the run the manager held, so after quitting and pressing Load,
        // gamelist is let through.
        GameWorld.Quit();
        GameWorld.Load();
        w.Settle();
        w.Page("gamelist");
        Assert.Contains("game: the load screen lists 1 save(s)", w.Said);
    }

    [Fact] // 13
    public void A_restore_takes_a_safety_backup_first_and_a_deleted_save_can_be_brought_back()
    {
        using var w = RunAtTitle(out var stem, out var quit, "[Toasts]\nAutoBackupToasts = true\n");
        GameWorld.Enter(stem);
        GameWorld.Morning();
        GameWorld.Quit();
        w.Settle();

        // Restoring the first quit backup, from before the later morning, first makes a safety
        // backup of the current save and then writes the backup's bytes over the save.
        w.Page("restore", stem, quit.Id);
        var backup = File.ReadAllBytes(Path.Combine(w.Folder(stem, quit.Id), stem + ".bytes"));
        Assert.Equal(backup, File.ReadAllBytes(w.Save(stem)));
        Assert.Equal(BackupKind.Safety, w.Backups(stem).Last().Kind);
        Assert.NotNull(w.Note(stem).Settled);
        Assert.Contains("toast info: Restored Ann to day 1.", w.Toasts);
        // The game's history row is brought back to day 0, matching the restored save.
        Assert.Equal(0, GameSingleton.Existing<GameSaveManager>().GetHistoryList().Single().Day);

        w.Page("deletesave", stem);
        // After the save is deleted, bringback writes the same bytes back and puts the run into
        // the game's list again.
        w.Page("bringback", stem, quit.Id);
        Assert.Equal(backup, File.ReadAllBytes(w.Save(stem)));
        Assert.Equal(["Ann"], Listed);
        Assert.Contains("toast info: Ann is back in your saves.", w.Toasts);
    }

    [Fact] // 14
    public void Deleting_a_save_backs_it_up_first_and_its_backups_stay_under_deleted_saves()
    {
        using var w = RunAtTitle(out var stem, out _);
        w.Page("ready");
        GameWorld.Load();
        w.Settle();

        // Deleting first makes a safety backup, then removes every save file of the stem and drops
        // its row from the game's list.
        w.Page("deletesave", stem);
        Assert.Empty(Directory.GetFiles(w.Saves, stem + ".*"));
        Assert.Empty(Listed);
        Assert.Equal([BackupKind.Quit, BackupKind.Safety], w.Backups(stem).Select(meta => meta.Kind));
        Assert.Contains("toast info: Deleted Ann. Its backups are kept under Deleted saves.", w.Toasts);
        // The deleted run appears first in the deleted list of the latest show call.
        Assert.Equal(stem, w.PageCalls("show").Last().Text("deleted/0/stem"));
        Assert.NotNull(w.Note(stem).DeletedAt);
    }

    [Fact] // 15
    public void Rename_duplicate_and_both_copies_make_saves_that_open_as_runs_of_their_own()
    {
        using var w = RunAtTitle(out var stem, out var quit);
        GameWorld.Enter(stem);
        GameWorld.Morning();
        GameWorld.Quit();
        w.Settle();

        // Each of these four jobs makes or changes a save: the rename changes the name, the
        // duplicate gets a "(copy)" suffix, the backup copy keeps the name it was backed up under,
        // and the snapshot copy names its day.
        w.Page("rename", stem, "Bea");
        w.Page("duplicate", stem);
        w.Page("copyasnew", stem, quit.Id);
        w.Page("snapshotasnew", stem, stem + ".1.snap");
        Assert.Equal(["Bea", "Bea (copy)", "Ann", "Bea (day 2 copy)"], Listed);
        Assert.Contains("toast info: Renamed to Bea.", w.Toasts);
        Assert.Contains("toast info: The game's snapshot of day 2 is now a new save: Bea (day 2 copy).", w.Toasts);
        var before = File.ReadAllBytes(w.Save(stem));
        // Skip(1) leaves out the first history row, the renamed save, and plays a morning in each
        // copy.
        foreach (var row in GameSingleton.Existing<GameSaveManager>().GetHistoryList().Skip(1).ToList())
        {
            GameWorld.Enter(row.FileName);
            GameWorld.Morning();
            GameWorld.Quit();
        }

        w.Settle();
        // The renamed save's bytes are unchanged after every copy was played, so each copy writes
        // only its own files.
        Assert.Equal(before, File.ReadAllBytes(w.Save(stem)));
    }

    [Fact] // 16
    public void Pins_notes_stars_and_a_dismissal_are_kept()
    {
        using var w = RunAtTitle(out var stem, out var quit);
        // The last word is the pin flag, and 1 pins.
        w.Page("pin", stem, quit.Id, "1");
        w.Page("note", stem, quit.Id, "before the horde");
        w.Page("runpin", stem, "1");
        w.Page("savenote", stem, "the long one");
        w.Page("dismiss", stem);

        var backup = w.Backups(stem).Single();
        Assert.Equal((true, "before the horde"), (backup.IsPinned, backup.Note));
        var note = w.Note(stem);
        // Dismissing sets the note's settled time after the backup's creation time.
        Assert.Equal((true, "the long one", true), (note.IsPinned, note.Note, note.Settled > backup.CreatedUtc));
    }

    [Fact] // 17
    public void The_trash_takes_a_backup_gives_it_back_and_deletes_for_good()
    {
        using var w = RunAtTitle(out var stem, out var first);
        GameWorld.Enter(stem);
        GameWorld.Quit();
        w.Settle();
        var second = w.Backups(stem)[1];
        string InBin(BackupMeta meta) => Path.Combine(w.Root, "Bin", stem, meta.Id);

        // Removing moves the backup's folder under Bin, keyed by stem and id, and putting it back
        // moves it out again.
        w.Page("remove", stem, first.Id);
        Assert.True(Directory.Exists(InBin(first)));
        w.Page("binputback", stem, first.Id);
        Assert.True(Directory.Exists(w.Folder(stem, first.Id)));
        w.Page("remove", stem, first.Id);
        w.Page("bindelete", stem, first.Id);
        Assert.False(Directory.Exists(InBin(first)));
        w.Page("remove", stem, second.Id);
        // Emptying the bin deletes the one backup left in it and removes the Bin folder itself.
        w.Page("binempty");
        Assert.False(Directory.Exists(Path.Combine(w.Root, "Bin")));
        Assert.Contains("toast info: The trash is empty. 1 backup(s) deleted for good.", w.Toasts);

        w.Page("deletesave", stem);
        // Once the save is deleted, bindeleterun removes the run's whole backup folder.
        w.Page("bindeleterun", stem);
        Assert.False(Directory.Exists(Path.Combine(w.Root, stem)));
    }

    [Fact] // 18
    public void Exports_come_back_by_import_and_a_loose_save_imports_as_a_new_save()
    {
        using var w = RunAtTitle(out var stem, out var quit);
        GameWorld.Enter(stem);
        GameWorld.Quit();
        w.Settle();
        var import = Path.Combine(w.Root, "Import");
        var exports = Path.Combine(w.Root, "Exports");
        w.Page("export", stem, quit.Id);
        w.Page("exportrun", stem, "1", "1");
        // Each export is one file in Exports, named with the stem and ending in .slsave.
        Assert.Equal(2, Directory.GetFiles(exports, stem + "-*.slsave").Length);
        Assert.Contains(w.Toasts, toast => toast.StartsWith("toast info: Exported to " + stem + "-"));

        // A copy of the live save is put into Import as a loose file before the run is deleted, so
        // it survives the deletion.
        File.Copy(w.Save(stem), Path.Combine(import, "Loose.bytes"));
        w.Page("deletesave", stem);
        w.Page("bindeleterun", stem);
        foreach (var file in Directory.GetFiles(exports)) File.Move(file, Path.Combine(import, Path.GetFileName(file)));
        w.Page("importlist");
        // The import list counts the two moved exports and the loose save.
        Assert.Equal(3, w.PageCalls("imports").Last().At("files").GetArrayLength());
        w.Page("import");
        // Import brings back three backups of the deleted run, all with the Imported kind.
        Assert.Equal(3, w.Backups(stem).Count(meta => meta.Kind == BackupKind.Imported));
        Assert.Contains("toast info: Imported 3 backup(s).", w.Toasts);

        w.Page("importfile", "Loose.bytes");
        // importfile adds the loose save to the game's list as a new save.
        Assert.Equal(["Ann"], Listed);
        Assert.Contains("toast info: Added Ann as a new save.", w.Toasts);
    }

    [Fact] // 19
    public void A_setting_changed_on_the_page_or_in_the_file_takes_effect_at_once()
    {
        using var w = RunAtTitle(out var stem, out _);
        // A value the key cannot take is refused with a warning toast.
        w.Page("set", "Keep.Morning", "many");
        Assert.Contains("toast warning: That setting could not be changed: not a value for Keep.Morning: many", w.Toasts);
        w.Page("set", "Backups.OnQuit", "0");
        // The flag text 0 is written to the file as false.
        Assert.Contains("\nOnQuit = false", File.ReadAllText(w.ConfigPath));
        GameWorld.Enter(stem);
        GameWorld.Quit();
        w.Settle();
        // Only the backup from RunAtTitle exists, because the quit made no new one.
        Assert.Single(w.Backups(stem));

        File.WriteAllText(w.ConfigPath, File.ReadAllText(w.ConfigPath).Replace("OnQuit = false", "OnQuit = true"));
        // A short play comes between the file edit and the next quit, and the second quit backup
        // shows the edited value was read.
        w.Play(0.1);
        GameWorld.Enter(stem);
        GameWorld.Quit();
        w.Settle();
        Assert.Equal(2, w.Backups(stem).Count);
    }

    [Fact] // 20
    public void A_runs_detail_has_its_stats_item_names_snapshots_and_ending_photos()
    {
        using var w = new World();
        var stem = w.NewRun("Ann");
        GameWorld.Morning();
        GameWorld.Ending(7);
        GameWorld.Quit();
        w.Page("ready");
        GameWorld.Load();
        w.Settle();

        w.Page("detail", stem);
        var detail = Assert.Single(w.PageCalls("detail"));
        // The detail call holds the run's current stats, the names its items are shown by, and the
        // game's snapshot files.
        Assert.Equal(("[100,0]", "Canned food", stem + ".1.snap"),
            (detail.Text("now/stamina"), detail.Text("names/101/0"), detail.Text("snaps/0/file")));
        // Ending photos are given as paths that end under EndingPhotos, named after the ending
        // file.
        Assert.EndsWith("/EndingPhotos/" + stem + ".bytes.ending.7.jpg", detail.Text("photos/0"));
    }

    [Fact] // 21
    public void A_save_older_than_its_backup_is_warned_of_on_the_title_and_in_the_manager()
    {
        using var w = new World();
        var stem = w.NewRun("Ann");
        // The save and the game's History.json are copied as they are on day 1.
        var files = new[] { w.Save(stem), Path.Combine(w.Saves, "History.json") };
        var day1 = files.Select(File.ReadAllBytes).ToList();
        GameWorld.Morning();
        GameWorld.Exit();
        w.Settle();

        // Steam Cloud puts back the copies of day 1 while the game is closed.
        for (var i = 0; i < files.Length; i++) File.WriteAllBytes(files[i], day1[i]);
        // Start reloads the plug-in over the same folder, as if the game were reopened with the
        // older files on disk.
        w.Start();
        w.Page("ready");
        // The warning appears once the page says ready, naming the day of the newest backup.
        Assert.Contains("toast warning: Ann is behind its last backup (day 2). Steam Cloud may have put back an older copy. Open Load to restore it.", w.Toasts);
        GameWorld.Load();
        w.Settle();
        // In the manager, the run carries the day it is behind on.
        Assert.Equal("2", Assert.Single(w.PageCalls("open")).Text("runs/0/behind/day"));
    }

    [Fact] // 22
    public void The_leading_roles_maxima_are_kept_in_the_runs_counters_and_read_by_the_stats()
    {
        using var w = new World();
        var stem = w.NewRun("Ann");
        GameWorld.Rebirth();
        Thread.Sleep(1100);
        w.Play(0.1);
        GameWorld.Quit();
        w.Settle();

        var quit = w.Backups(stem).Last();
        // The maxima are read as 110 for both life and stamina.
        Assert.Equal((110, 110), (quit.Stats.Life.Max, quit.Stats.Stamina.Max));
        // The save's counter for this role holds 110000, a thousand times the maximum shown.
        Assert.Contains("\"SaveBackups.Max.105\":110000", File.ReadAllText(w.Save(stem)));
    }

    [Fact] // 23
    public void Openfolder_opens_the_runs_backup_folder_in_the_file_manager()
    {
        using var w = RunAtTitle(out var stem, out _);
        var bin = Directory.CreateDirectory(Path.Combine(w.Data, "bin")).FullName;
        var opened = Path.Combine(w.Data, "opened.txt");
        // A shell script named explorer.exe is put first on PATH and records the arguments it
        // gets, so the test sees which folder the plug-in opens.
        File.WriteAllText(Path.Combine(bin, "explorer.exe"), "#!/bin/sh\necho \"$*\" > " + opened + "\n");
        File.SetUnixFileMode(Path.Combine(bin, "explorer.exe"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            w.Page("openfolder", stem);
            // The process runs apart from the test, so the test waits up to five seconds for the
            // file to be written.
            SpinWait.SpinUntil(() => File.Exists(opened) && File.ReadAllText(opened).Length > 0, 5000);
            Assert.Equal(Path.Combine(w.Root, stem), File.ReadAllText(opened).Trim());
            // openfolder sends exactly one done call to the page.
            Assert.Single(w.PageCalls("done"));
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    // -- the rules the jobs rest on --------------------------------------------

    [Theory]
    [InlineData(false, "There is no run to back up.")]
    [InlineData(true, "The game is busy, try again in a moment.")]
    public void A_manual_backup_that_cannot_be_made_says_why(bool inRun, string why)
    {
        using var w = new World();
        if (inRun)
        {
            w.NewRun("Ann");
            GameWorld.Wave();
            // Right after a zombie wave the manual backup is refused as busy; with no run it is
            // refused as having nothing to back up.
            w.Settle();
        }

        w.Page("backupnow");
        Assert.Contains("toast warning: " + why, w.Toasts);
        // Each refusal reaches both the toast and the log.
        Assert.Contains("manual backup not made: " + why, w.Log);
    }

    [Fact]
    public void A_zombie_wave_on_a_day_that_has_its_backup_makes_no_second_one()
    {
        using var w = new World();
        var stem = w.NewRun("Ann");
        GameWorld.Wave();
        // The run is quit and entered again on the same loop and day, so the second wave finds its
        // backup already made.
        GameWorld.Quit();
        GameWorld.Enter(stem);
        GameWorld.Wave();
        w.Settle();

        Assert.Single(w.Backups(stem), meta => meta.Kind == BackupKind.Wave);
        Assert.Contains("wave backup of " + stem + ".bytes skipped: loop 1 day 1 already has one", w.Log);
    }

    [Fact]
    public void A_restore_that_cannot_be_done_says_why_and_leaves_the_save()
    {
        using var w = RunAtTitle(out var stem, out var quit);
        var save = File.ReadAllBytes(w.Save(stem));
        // Removing the backup's copy of the save makes the restore fail and leaves the live save
        // byte for byte as it was.
        File.Delete(Path.Combine(w.Folder(stem, quit.Id), stem + ".bytes"));

        w.Page("restore", stem, quit.Id);
        Assert.Contains("toast error: The files of that backup are gone. Nothing was changed.", w.Toasts);
        Assert.Equal(save, File.ReadAllBytes(w.Save(stem)));
    }

    [Fact]
    public void With_ReplaceLoadScreen_off_the_Load_button_shows_the_games_own_list()
    {
        using var w = RunAtTitle(out _, out _, "[Screen]\nReplaceLoadScreen = false\n");
        w.Page("ready");
        GameWorld.Load();
        w.Settle();

        // With the setting off, the manager is never opened and the game lists its own saves.
        Assert.Empty(w.PageCalls("open"));
        Assert.Contains("game: the load screen lists 1 save(s)", w.Said);
    }
}
