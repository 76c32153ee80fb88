using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using ExiledToolkit;
using ExiledToolkit.Game;
using ExiledToolkit.Kit;
using ExiledToolkit.Web;
using GameCore.HotUpdate.ReduxUI;
using SaveBackups.Core;
using UnityEngine;

namespace SaveBackups.Adapters;

internal sealed partial class Session
{
    /// <summary>
    /// This one limit is shared by the waits at quit, before a rebirth and before an expedition. It
    /// bounds how long the game's thread can be held.
    /// </summary>
    private static readonly TimeSpan QuitWait = TimeSpan.FromSeconds(8);
    /// <summary>
    /// Both delegates are stored once, so KeyGate gets the same instances each frame instead of new
    /// ones.
    /// </summary>
    private static readonly Func<KeyCode, bool> IsKeyDown = Input.GetKeyDown;
    private static readonly Func<bool> IsTyping = () => Typing.IsActive;
    private const double MorningDelaySeconds = 1.5;
    private const string HotkeyHolder = "SaveBackups.manager";
    private const double PlayCheckSeconds = 1;
    private const double PlayWriteSeconds = 60;  // the running total is written at most this often
    private const double MostPlayStep = 5;       // any timestamp gap is counted as at most this
    private const double TimerRetrySeconds = 30; // a timer backup that could not save retries after this
    // The detail screen reads the stats of at most this many older backups at a
    // time; a later opening reads the rest.
    private const int StatsReadsPerDetail = 12;
    private readonly GameSaves _game;
    private readonly WebPage _page;
    private readonly DiskWorker _worker;
    private readonly Action<string> _log;
    private readonly Func<string, string, string> _setSetting;
    private readonly Func<IReadOnlyDictionary<string, string>> _settingValues;
    private bool _isTitleCheckDue = true;
    private string _inRunStem = "";

    private Settings _settings;
    private BackupStore _store;
    private KeyCode _backupKey;
    private State_Web_MainUI? _mainState;   // present when the game's list is what opened this, absent on the pause menu
    private bool _isOpen;
    private bool _isGameListNext;           // the next open of the game's list is ours being relayed
    private double _morningDueAt;
    private RunFacts? _leaving;             // the run being left, backed up once its file is final
    private Dictionary<int, Survivor>? _survivors;
    private readonly HashSet<string> _warnedBehind = new(StringComparer.OrdinalIgnoreCase);
    private readonly WebKeyboard _keyboard = new();
    private readonly PageMailbox _inbox = PageInbox.Listen("slmod|savebackups|");
    private string? _playStem;               // the run whose minutes are being counted
    private double _playCheckAt;
    private double _lastPlayCheck;
    private double _playedUnwritten;         // counted, not yet written
    private double _playWriteAt;
    private double _timerPlayed;             // minutes since a timer backup was last taken for this run
    private double _timerRetryAt;            // when a timer backup that could not save tries again

    public Session(GameSaves game, WebPage page, DiskWorker worker, Settings settings, Action<string> log, Func<string, string, string> setSetting, Func<IReadOnlyDictionary<string, string>> settingValues)
    {
        _game = game;
        _page = page;
        _worker = worker;
        _settings = settings;
        _log = log;
        _setSetting = setSetting;
        _settingValues = settingValues;
        // The store takes its clock as a function. Every timestamp it writes comes from
        // DateTime.UtcNow through this.
        _store = new BackupStore(settings.Root, () => DateTime.UtcNow);
    }

    public void UseSettings(Settings settings)
    {
        // The store is rebuilt only when the root folder changes. Other setting changes keep the
        // existing store.
        if (!string.Equals(settings.Root, _settings.Root, StringComparison.Ordinal))
        {
            _store = new BackupStore(settings.Root, () => DateTime.UtcNow);
        }

        _settings = settings;
        _log($"backups in {settings.Root}; morning {settings.OnMorning}, quit {settings.OnQuit}, rebirth {settings.BeforeRebirth}, expedition {settings.BeforeExpedition}, wave {settings.BeforeWave}, ending {settings.AtEnding}, timer {(settings.OnTimer ? settings.TimerMinutes + " min" : "off")}, pictures {settings.TakePictures}, verify {settings.Verify}, second folder {(settings.SecondFolder.Length > 0 ? settings.SecondFolder : "none")}, bin {settings.BinDays} days, load screen {settings.ReplaceLoadScreen}");
        // Refresh does nothing unless the page is open.
        Refresh();
    }

    public void UseKey(KeyCode key)
    {
        // Resolved from the key's name once, not on every press.
        _backupKey = key;
    }

    public void Start()
    {
        // These are read here, on the main thread, so the worker uses the values as they were at
        // start even if settings change meanwhile.
        var importPath = _store.ImportPath;
        var binDays = _settings.BinDays;
        var store = _store;
        _worker.Run(() =>
        {
            Directory.CreateDirectory(importPath);
            // A copy interrupted by a crash is not a backup: nothing in it is readable,
            // and nothing will rewrite it, so it is removed here rather than listed.
            return (Swept: store.SweepPartials(), Expired: store.ExpireBin(binDays));
        }, done =>
        {
            if (done.Swept > 0)
            {
                _log($"removed {done.Swept} unfinished backup(s) left by a crash");
            }

            // A deletion can be taken back only for a while. Said, because it is
            // the one place a backup disappears without being asked.
            if (done.Expired > 0)
            {
                _log($"{done.Expired} backup(s) were in the bin longer than {binDays} days and are deleted for good");
            }
        }, ex => _log($"could not clear unfinished backups: {ex.Message}"));
    }

    public void Update()
    {
        var now = Clock.Now;
        _page.KeepInstalled(now);
        // Completions from the worker run here on the main thread, before page commands, so a
        // command sees the results of work already finished.
        _worker.Drain();
        TakePageCommands();

        // Zero means no morning backup is pending.
        if (_morningDueAt > 0 && now >= _morningDueAt)
        {
            _morningDueAt = 0;
            BackUpRunning(BackupKind.Morning, isAsked: false);
        }

        if (now >= _playCheckAt)
        {
            CountPlay(now);
        }

        if (_isTitleCheckDue && _page.IsReady)
        {
            CheckTitle();
        }

        // Everything below reacts only to a key press, so most frames stop here.
        if (!Input.anyKeyDown)
        {
            return;
        }

        // Escape is passed to the page only while no text field holds the keyboard. Otherwise
        // Escape stays with the field being typed in.
        if (_isOpen && !_keyboard.IsClaimed && Input.GetKeyDown(KeyCode.Escape))
        {
            _page.Escape();
        }

        // A manual backup needs a run in progress. The key does nothing on the title screen or
        // while typing.
        if (KeyGate.Fires(_backupKey, KeyCode.None, IsKeyDown, IsTyping) && _game.CurrentRun() is not null)
        {
            BackUpRunning(BackupKind.Manual, isAsked: true);
        }
    }

    // -- telling how long a run has been played -------------------------------

    // Counts how long the run on screen is played, a gap being counted as at most
    // MostPlayStep, and takes the timer backup once enough has been played.
    private void CountPlay(double now)
    {
        _playCheckAt = now + PlayCheckSeconds;
        // Any gap since the last check counts as at most MostPlayStep seconds. A 40-second stall,
        // a paused game or a long load therefore adds only 5 seconds of play, not 40.
        var elapsed = Math.Min(now - _lastPlayCheck, MostPlayStep);
        var file = GameSaves.CurrentFile();
        var stem = file is null ? null : RunFiles.Stem(file);
        // Moved forward before the run comparison, so the first tick after a run switch does not
        // carry the gap into the new run.
        _lastPlayCheck = now;
        if (!string.Equals(stem, _playStem, StringComparison.OrdinalIgnoreCase))
        {
            // This must come before _playStem changes, because WritePlayed credits whatever is
            // unwritten to _playStem, which here is still the run being left.
            WritePlayed();
            _playStem = stem;
            // A new run, or none, starts its timer from zero, and any pending retry wait from the
            // previous run is dropped.
            _timerPlayed = 0;
            _timerRetryAt = 0;
            _playWriteAt = now + PlayWriteSeconds;
            return;
        }

        if (stem is null)
        {
            return;
        }

        _playedUnwritten += elapsed;
        _timerPlayed += elapsed;
        if (now >= _playWriteAt)
        {
            _playWriteAt = now + PlayWriteSeconds;
            WritePlayed();
        }

        // TimerMinutes is scaled by PlayWriteSeconds (60) to get seconds. A 15-minute timer fires
        // once 900 counted seconds have built up, and not before _timerRetryAt.
        if (!_settings.OnTimer || _timerPlayed < _settings.TimerMinutes * PlayWriteSeconds || now < _timerRetryAt)
        {
            return;
        }

        // A moment the game cannot save in is tried again after TimerRetrySeconds
        // rather than every frame.
        if (!_game.IsSafeToSave())
        {
            _timerRetryAt = now + TimerRetrySeconds;
            return;
        }

        // Cleared before saving, so the next timer backup waits a full interval whether or not
        // this one is skipped or fails.
        _timerPlayed = 0;
        _game.SaveNow();
        if (_game.CurrentRun() is { } current)
        {
            BackUp(current, BackupKind.Timer, isAsked: false);
        }
    }

    private void WritePlayed()
    {
        var stem = _playStem;
        // Only whole seconds are written, and the fraction stays for next time. With 61.7
        // unwritten, 61 is written and 0.7 carries over.
        var whole = (long)_playedUnwritten;
        // When there is no run, or less than one whole second counted, nothing is written.
        if (stem is null || whole <= 0)
        {
            return;
        }

        _playedUnwritten -= whole;
        var store = _store;
        // The increment is applied to whatever the note holds on disk when the worker runs. It
        // adds to the stored total rather than replacing it.
        _worker.Run(() => store.UpdateNote(stem, note => note with { PlayedSeconds = note.PlayedSeconds + whole }),
            done =>
            {
                if (done is Result<Unit>.Failed failed)
                {
                    _log($"could not keep the play time of {stem}: {failed.Why}");
                }
            },
            ex => _log($"could not keep the play time of {stem}: {ex.Message}"));
    }

    // -- when backups are taken -----------------------------------------------

    public void MorningSaved()
    {
        if (!_settings.OnMorning)
        {
            return;
        }

        // Deferred, so no backup is taken while the game is writing. The backup is
        // of the file the game has just finished writing.
        _morningDueAt = Clock.Now + MorningDelaySeconds;
    }

    public void LeavingRun()
    {
        // Leaving cancels a pending morning backup, so it cannot fire after the run is gone.
        _morningDueAt = 0;
        // The run is captured now, while it is still current. LeftRun later backs up these facts,
        // not whatever is current then.
        _leaving = _settings.OnQuit ? _game.CurrentRun() : null;
        // Play time counted so far is flushed on leaving, before the run stops being current.
        WritePlayed();
    }

    public void LeftRun(bool wait)
    {
        var facts = _leaving;
        _leaving = null;
        // The title check is rerun after every return, whether or not a quit backup was taken.
        _isTitleCheckDue = true;
        if (facts is null)
        {
            return;
        }

        // The game announces the return before the file is final, so it is written
        // here rather than waited for.
        GameSaves.Flush();
        BackUp(facts, BackupKind.Quit, isAsked: false);
        // Only a caller that passes wait blocks here. Otherwise the quit backup finishes in the
        // background.
        if (wait && !_worker.WaitIdle(QuitWait))
        {
            _log("the backup at quit did not finish in time");
        }
    }

    public void RebirthStarting()
    {
        if (!_settings.BeforeRebirth)
        {
            return;
        }

        var facts = _game.CurrentRun();
        if (facts is null)
        {
            return;
        }

        // The disk still holds the run before the rebirth bonuses.
        GameSaves.Flush();
        // settleAfter marks the run settled at this backup's time, so later checks treat this
        // pre-rebirth state as accepted.
        BackUp(facts, BackupKind.Rebirth, isAsked: false, settleAfter: true);

        // The backup is waited for here or it would still be running while the
        // game writes the new file.
        if (!_worker.WaitIdle(QuitWait))
        {
            _log("the backup before the rebirth did not finish in time");
        }
    }

    public void ExpeditionStarting()
    {
        if (!_settings.BeforeExpedition)
        {
            return;
        }

        var facts = SaveForBackup();
        if (facts is null)
        {
            return;
        }

        BackUp(facts, BackupKind.Expedition, isAsked: false);

        // Waited for, so the backup is not still reading the file when the game
        // writes the expedition's start.
        if (!_worker.WaitIdle(QuitWait))
        {
            _log("the backup before the expedition did not finish in time");
        }
    }

    public void WaveStarting()
    {
        if (!_settings.BeforeWave)
        {
            return;
        }

        var facts = SaveForBackup();
        if (facts is not null)
        {
            BackUp(facts, BackupKind.Wave, isAsked: false);
        }
    }

    public void EndingConfirmed(int pendingBefore)
    {
        if (!_settings.AtEnding)
        {
            return;
        }

        var pendingAfter = GameSaves.PendingEndingId();
        // Zero means no ending is pending. An unchanged id means the confirmation did not record a
        // new choice, so no backup is taken.
        if (pendingAfter == 0 || pendingAfter == pendingBefore)
        {
            return;
        }

        GameSaves.Flush();
        var facts = _game.CurrentRun();
        if (facts is null)
        {
            return;
        }

        _log($"ending choice {pendingAfter} saved");
        BackUp(facts, BackupKind.Ending, isAsked: false);
    }

    // Saves the run now when the game can, else flushes what it has, and returns
    // the run as it then stands.
    private RunFacts? SaveForBackup()
    {
        if (_game.CurrentRun() is null)
        {
            return null;
        }

        if (_game.IsSafeToSave())
        {
            _game.SaveNow();
        }
        else
        {
            GameSaves.Flush();
        }

        // The run is read again after saving, so the backup reflects what was just written.
        return _game.CurrentRun();
    }

    // -- the screen that lists runs -------------------------------------------

    public bool OpenInsteadOfGameList(State_Web_MainUI state)
    {
        // The relay flag is used once. The next open of the game's list is replaced again as
        // usual.
        if (_isGameListNext)
        {
            _isGameListNext = false;
            return false;
        }

        if (!_settings.ReplaceLoadScreen || !_page.IsReady)
        {
            return false;
        }

        // With neither saves nor backups there is nothing to show, so the game's
        // own list opens.
        if (!_game.HasSaveList() && !HasAnyBackups())
        {
            return false;
        }

        _mainState = state;
        _isOpen = true;
        // The hotkey hold is released in Close and on the page's Ready.
        HotkeyGate.Hold(HotkeyHolder);
        Refresh(isOpening: true);
        return true;
    }

    private bool HasAnyBackups()
    {
        try
        {
            // A backup folder that cannot be read counts as having none, so the game's own list
            // opens.
            return _store.HasRuns();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public void BackUpFromPauseMenu()
    {
        if (_game.CurrentRun() is not null)
        {
            BackUpRunning(BackupKind.Manual, isAsked: true);
        }
    }

    // -- the screen that opens from a run -------------------------------------

    public void OpenInRun()
    {
        if (_isOpen || GameSaves.CurrentFile() is not { } file || !_page.IsReady)
        {
            return;
        }

        _inRunStem = RunFiles.Stem(file);
        _mainState = null;
        _isOpen = true;
        HotkeyGate.Hold(HotkeyHolder);
        Refresh(isOpening: true);
    }

    // -- the page, commands from it, and what it is shown ---------------------

    private void Close()
    {
        _keyboard.Release();
        _isOpen = false;
        _inRunStem = "";
        HotkeyGate.Release(HotkeyHolder);
        _page.Close();
    }

    private bool IsInRun => _inRunStem.Length > 0;

    // Everything the disk holds and everything the game holds, read off the
    // main thread: a backup's index is many files, and a save file is decoded
    // to name it.
    private void Refresh(bool isOpening = false)
    {
        if (!_isOpen)
        {
            return;
        }

        // Everything the worker needs is copied into locals first. The lambda then never reads
        // fields the main thread may change.
        var mainState = _mainState;
        // Inside a run the history is listed. On the pause menu, with no main state, the list is
        // empty.
        var runs = IsInRun ? _game.HistoryRuns() : mainState is null ? new List<RunView>() : _game.LoadScreenRuns(mainState);
        var store = _store;
        var saveFolder = _game.SaveFolder();
        var isListKnown = _game.HasHistory();

        var key = _backupKey == KeyCode.None ? "" : _backupKey.ToString();
        var isChinese = GameLanguage.IsChinese();
        var version = _game.Version();
        var limit = _settings.Limits.MaxTotalBytes;
        var binDays = _settings.BinDays;

        // The survivor table is read once and kept, but read again while it comes back empty.
        if (_survivors is null || _survivors.Count == 0)
        {
            _survivors = SaveReader.Survivors();
        }

        WebIcons.StartScan();

        var survivors = _survivors;
        var values = _settingValues();
        var inRun = _inRunStem;

        _worker.Run(() =>
        {
            var all = store.All();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var disk = new Dictionary<string, SaveDisk>(StringComparer.OrdinalIgnoreCase);
            foreach (var run in runs)
            {
                var stem = RunFiles.Stem(run.FileName);
                seen.Add(stem);
                if (saveFolder is not null)
                {
                    disk[stem] = Disk(saveFolder, stem);
                }
            }

            // Backups of a run that has left the game's list are marked deleted,
            // and marked listed again when it comes back.
            if (isListKnown)
            {
                var notes = store.AllNotes();
                foreach (var stem in all.Select(meta => meta.Stem).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    var deleted = notes.TryGetValue(stem, out var note) && note.DeletedAt is not null;
                    // A run counts as present when the game lists it or when its main file is
                    // still on disk.
                    var present = seen.Contains(stem) || saveFolder is not null && File.Exists(Path.Combine(saveFolder, RunFiles.MainFile(stem)));
                    if (!present && !deleted)
                    {
                        // Marking happens only when the game's list is known, so an unread list
                        // never marks every run deleted.
                        store.MarkDeleted(stem, DateTime.UtcNow);
                    }
                    else if (present && deleted)
                    {
                        store.MarkListed(stem);
                    }
                }
            }

            return PageModel.Json(new Screen(runs, all, store.AllSettled(), store.Root, key, isChinese, version, limit)
            {
                Notes = store.AllNotes(),
                Bin = store.Bin(),
                BinDays = binDays,
                ShotsRoot = FolderUrl(store.Root),
                Survivors = survivors,
                Settings = values,
                InRunStem = inRun,
                Disk = disk,
                NowUtc = DateTime.UtcNow,
            });
        }, json =>
        {
            // The page may have closed while the worker ran, so a late result is dropped.
            if (!_isOpen)
            {
                return;
            }

            if (isOpening)
            {
                // The first result opens the page, and later ones only update it.
                _page.Open(json);
                return;
            }

            _page.Show(json);
        });
    }

    private static SaveDisk Disk(string saveFolder, string stem)
    {
        var size = 0L;
        // If the main file is absent, the modified time stays DateTime.MinValue while the size
        // still sums the other files.
        var modified = DateTime.MinValue;
        foreach (var file in RunFiles.In(saveFolder, stem))
        {
            var info = new FileInfo(Path.Combine(saveFolder, file));
            size += info.Length;
            if (string.Equals(file, RunFiles.MainFile(stem), StringComparison.OrdinalIgnoreCase))
            {
                modified = info.LastWriteTimeUtc;
            }
        }

        return new SaveDisk(size, modified);
    }

    // A directory to link to, in the form the page can load; or nothing when
    // the folder cannot be written as one, so no shot link is shown at all.
    private static string FolderUrl(string folder)
    {
        try
        {
            var url = new Uri(Path.GetFullPath(folder)).AbsoluteUri;
            // The trailing slash makes relative shot paths resolve inside the folder instead of
            // beside it.
            return url.EndsWith("/", StringComparison.Ordinal) ? url : url + "/";
        }
        catch (UriFormatException)
        {
            // An empty string tells the page to show no shot link.
            return "";
        }
    }

    // -- backing up and restoring ---------------------------------------------

    private void BackUp(RunFacts facts, BackupKind kind, bool isAsked, bool settleAfter = false, string dayText = "")
    {
        var saveFolder = _game.SaveFolder();
        if (saveFolder is null)
        {
            // Without a save folder nothing can be copied. The backup is dropped, not queued.
            _log($"{BackupKinds.Id(kind)} backup of {facts.FileName} skipped: the save folder is not known yet");
            return;
        }

        var store = _store;
        var limits = _settings.Limits;
        var version = _game.Version();
        var stem = RunFiles.Stem(facts.FileName);
        var verify = _settings.Verify;
        var second = _settings.SecondFolder;
        // The picture is of the board on screen, so it is taken only when this
        // run is the one on screen; a write in another flow keeps its backup
        // and simply has no picture. The stats of the run on screen are in hand
        // too, so they are taken where they cost nothing.
        var isOnScreen = string.Equals(GameSaves.CurrentFile(), facts.FileName, StringComparison.OrdinalIgnoreCase);
        var shotReason = "";
        Shot? shot = null;
        if (_settings.TakePictures)
        {
            if (isOnScreen)
            {
                shot = ShotTaker.Take(out shotReason);
            }
            else
            {
                shotReason = "the run is not on screen";
            }
        }

        // The run on screen is read through the game's loaded save; any other,
        // or one that gives nothing, from its file.
        var stats = isOnScreen ? SaveReader.Current() : null;
        // The file is used when the run is not on screen, or when the loaded save yields nothing.
        stats ??= SaveReader.OfFile(Path.Combine(saveFolder, facts.FileName));

        _worker.Run<(Result<BackupMeta>? Made, Result<int>? Mirrored)>(() =>
        {
            // A second backup of a loop that has not advanced adds nothing, so no
            // copy of the save is written.
            if (Repeats.IsRepeat(kind, facts.Progress, store.Of(stem), DateTime.UtcNow, store.SettledAt(stem)))
            {
                // A pair of nulls means skipped as a repeat. Backed reports that as "already has
                // one" and not as a failure.
                return (null, null);
            }

            var created = store.Create(saveFolder, facts, kind, version, dayText, shot?.Small, verify, stats, shot?.Large);
            Result<int>? mirrored = null;
            if (created is Result<BackupMeta>.Done createdDone)
            {
                // Marked here, on the worker, rather than where a Settle request
                // lands: a save changed again before that request ran would have its
                // mark taken away, by the very change it was asked about.
                if (settleAfter)
                {
                    // createdDone.Value.CreatedUtc is used rather than the time now, so the mark
                    // matches the backup just written.
                    store.Settle(stem, createdDone.Value.CreatedUtc);
                }

                // Pruning happens only after a successful create, so a failed backup never causes
                // older ones to be removed.
                store.Prune(limits);

                if (second.Length > 0)
                {
                    // Mirroring follows the prune, so the second folder receives the set as it
                    // stands after the limits are applied.
                    mirrored = store.Mirror(second);
                }
            }

            return (created, mirrored);
        }, answer =>
        {
            // A mirror failure is reported even though the backup itself was made. The two results
            // are independent.
            if (answer.Mirrored is Result<int>.Failed mirrorFailed)
            {
                _log($"second copy in {second} failed: {mirrorFailed.Why}");
                _page.Toast(Texts.Format(Texts.MirrorFailed, GameLanguage.IsChinese(), mirrorFailed.Why), ToastKind.Warning, 10);
            }

            var made = answer.Made;

            // Only a backup the player asked for says why it has no picture.
            if (isAsked && made is Result<BackupMeta>.Done && _settings.TakePictures && shot is null)
            {
                _log("no picture with the backup: " + shotReason);
                _page.Toast(Texts.Format(Texts.NoPicture, GameLanguage.IsChinese(), shotReason), ToastKind.Info);
            }

            Backed(facts, kind, isAsked, made);
        }, ex => Backed(facts, kind, isAsked, Result.Failed<BackupMeta>(ex.ToString())));
    }

    private void Backed(RunFacts facts, BackupKind kind, bool isAsked, Result<BackupMeta>? made)
    {
        var isChinese = GameLanguage.IsChinese();
        switch (made)
        {
            case null:
                // Day is shown plus one, so a stored 0 appears as day 1. The same applies in every
                // message below.
                _log($"{BackupKinds.Id(kind)} backup of {facts.FileName} skipped: loop {facts.Progress.Turn} day {facts.Progress.Day + 1} already has one");
                break;

            case Result<BackupMeta>.Done done:
                _log($"{BackupKinds.Id(kind)} backup {done.Value.Stem}/{done.Value.Id}, day {facts.Progress.Day + 1}, {done.Value.Bytes / 1024} KB{(done.Value.HasShot ? ", with a picture" : "")}");
                // Automatic backups toast only when AutoBackupToasts is on. Asked ones always do.
                if (isAsked || _settings.AutoBackupToasts)
                {
                    _page.Toast(Texts.Format(Texts.BackedUp, isChinese, facts.Name, facts.Progress.Day + 1));
                }
                break;

            case Result<BackupMeta>.Failed failed:
                _log($"{BackupKinds.Id(kind)} backup of {facts.FileName} failed: {failed.Why}");
                // A verify mismatch is recognised only by this phrase in the failure text.
                // Changing that text elsewhere silently turns it into a plain failure toast.
                _page.Toast((failed.Why.Contains("does not match", StringComparison.Ordinal) ? Texts.VerifyFailed : Texts.Failed).Pick(isChinese), ToastKind.Error);
                break;
        }

        Refresh();
    }

    // -- a run backed up since is said to have gone behind ----------------------

    // Asked once after each return to the game's title screen: a run whose save
    // is behind one of its backups is warned about, once per file.
    private void CheckTitle()
    {
        var store = _store;
        if (_game.CurrentRun() is not null || _game.SaveFolder() is null || !_game.HasHistory())
        {
            return;
        }

        // The flag is cleared only once the check can actually run, meaning on the title screen
        // with a known folder and history. Until then it is retried every frame. It is cleared
        // even when warnings are off.
        _isTitleCheckDue = false;
        if (!_settings.WarnWhenBehind)
        {
            return;
        }

        var runs = _game.History();
        _worker.Run(() =>
        {
            var behind = new List<(RunFacts, BackupMeta)>();
            foreach (var run in runs)
            {
                var stem = RunFiles.Stem(run.FileName);
                // SettledAt is passed so that a run the player has dismissed or restored is not
                // reported as behind backups older than that mark.
                var meta = CloudCheck.Behind(run.Progress, store.Of(stem), store.SettledAt(stem));
                if (meta is not null)
                {
                    behind.Add((run, meta));
                }
            }

            return behind;
        }, behind =>
        {
            foreach (var (run, meta) in behind)
            {
                // _warnedBehind lasts as long as this Session. A file already warned about is not
                // warned again after later returns to the title.
                if (_warnedBehind.Add(run.FileName))
                {
                    _log($"{run.FileName} is at loop {run.Progress.Turn} day {run.Progress.Day + 1}, behind backup {meta.Id} (loop {meta.Run.Progress.Turn} day {meta.Run.Progress.Day + 1})");
                    _page.Toast(Texts.Format(Texts.Behind, GameLanguage.IsChinese(), run.Name, meta.Run.Progress.Day + 1), ToastKind.Warning, 12);
                }
            }
        }, ex => _log("could not compare saves with their backups: " + ex.Message));
    }

    // -- the page's commands --------------------------------------------------

    private void Handle(PageCommand command)
    {
        switch (command)
        {
            case PageCommand.Ready:
                _log("page script ready");
                // Ready means the page script was freshly loaded. Any open state belonged to the
                // old document, so it is cleared together with the hotkey hold.
                _page.IsReady = true;
                _keyboard.Release();
                if (_isOpen)
                {
                    _isOpen = false;
                    _inRunStem = "";
                    HotkeyGate.Release(HotkeyHolder);
                }
                break;

            case PageCommand.NoScript:
                // Navigation discarded the document. Install puts it back where it
                // was, so there is nothing to carry over here.
                _page.IsReady = false;
                _page.Install();
                break;

            case PageCommand.Close:
                Close();
                break;

            case PageCommand.Load loadCommand:
                // Inside a run, commands that would leave it are turned away through IsPlaying.
                if (IsInRun)
                {
                    IsPlaying(_inRunStem);
                    break;
                }

                Close();
                _log($"loading {loadCommand.FileName}");
                GameSaves.Enter(loadCommand.FileName);
                break;

            case PageCommand.GameList:
                if (IsInRun)
                {
                    IsPlaying(_inRunStem);
                    break;
                }

                // The game's own list opens once without this page taking its place.
                Close();
                _isGameListNext = true;
                Ac_MainUI_LoadGame.SendAction();
                break;

            case PageCommand.NewGame:
                if (IsInRun)
                {
                    IsPlaying(_inRunStem);
                    break;
                }

                Close();
                _log("new game");
                Ac_MainUI_NewGame.SendAction();
                break;

            case PageCommand.OpenFolder openCommand:
                OpenFolder(openCommand.Stem);
                break;

            case PageCommand.OpenInRun:
                OpenInRun();
                break;

            case PageCommand.BackUpNow:
                // With no run, BackUpRunning says so and releases the page.
                BackUpRunning(BackupKind.Manual, isAsked: true);
                break;

            case PageCommand.BackUp backUpCommand:
                BackUpListed(backUpCommand.Stem);
                break;

            case PageCommand.Restore restoreCommand:
                // A restore is refused for the run being played.
                if (IsPlaying(restoreCommand.Stem))
                {
                    break;
                }

                Restore(restoreCommand.Stem, restoreCommand.Id, isDeleted: false);
                break;

            case PageCommand.DeleteSave deleteCommand:
                if (IsPlaying(deleteCommand.Stem))
                {
                    break;
                }

                DeleteSave(deleteCommand.Stem);
                break;

            case PageCommand.Rename renameCommand:
                if (IsPlaying(renameCommand.Stem))
                {
                    break;
                }

                Rename(renameCommand.Stem, renameCommand.Name);
                break;

            case PageCommand.BringBack bringBackCommand:
                if (IsPlaying(bringBackCommand.Stem))
                {
                    break;
                }

                // A run the game no longer lists is brought back as a deleted one.
                Restore(bringBackCommand.Stem, bringBackCommand.Id, !_game.IsListed(RunFiles.MainFile(bringBackCommand.Stem)));
                break;

            case PageCommand.Pin pinCommand:
                // Pins, removals, dismissals and notes go through OnDisk, which refreshes the page
                // afterwards.
                OnDisk(() => _store.SetPinned(pinCommand.Stem, pinCommand.Id, pinCommand.IsPinned), $"pin {pinCommand.Id}");
                break;

            case PageCommand.Remove removeCommand:
                OnDisk(() => _store.Delete(removeCommand.Stem, removeCommand.Id), $"remove {removeCommand.Id}");
                break;

            case PageCommand.Dismiss dismissCommand:
                OnDisk(() => _store.Settle(dismissCommand.Stem, DateTime.UtcNow), $"dismiss {dismissCommand.Stem}");
                break;

            case PageCommand.Note noteCommand:
                OnDisk(() => _store.SetNote(noteCommand.Stem, noteCommand.Id, noteCommand.Text), $"note on {noteCommand.Id}");
                break;

            case PageCommand.CopyAsNew copyCommand:
                CopyAsNew(copyCommand.Stem, copyCommand.Id);
                break;

            case PageCommand.Export exportCommand:
                Export(exportCommand.Stem, exportCommand.Id);
                break;

            case PageCommand.Import:
                Import();
                break;

            case PageCommand.ExportRun exportRunCommand:
                ExportRun(exportRunCommand.Stem, exportRunCommand.IsAll, exportRunCommand.WithExtras);
                break;

            case PageCommand.ImportList:
                ImportList();
                break;

            case PageCommand.ImportFile importFileCommand:
                ImportFile(importFileCommand.File);
                break;

            case PageCommand.RunPin runPinCommand:
                OnDisk(() => _store.UpdateNote(runPinCommand.Stem, note => note with { IsPinned = runPinCommand.IsPinned }), $"star {runPinCommand.Stem}");
                break;

            case PageCommand.SaveNote saveNoteCommand:
                OnDisk(() => _store.UpdateNote(saveNoteCommand.Stem, note => note with { Note = Notes.Clean(saveNoteCommand.Text) }), $"note on {saveNoteCommand.Stem}");
                break;

            case PageCommand.Duplicate duplicateCommand:
                Duplicate(duplicateCommand.Stem);
                break;

            case PageCommand.Detail detailCommand:
                Detail(detailCommand.Stem);
                break;

            case PageCommand.SnapshotAsNew snapshotCommand:
                SnapshotAsNew(snapshotCommand.Stem, snapshotCommand.File);
                break;

            case PageCommand.BinPutBack putBackCommand:
                OnDisk(() => _store.PutBack(putBackCommand.Stem, putBackCommand.Id), $"put back {putBackCommand.Id}", done: Texts.PutBack, arg: RunName(putBackCommand.Stem));
                break;

            case PageCommand.BinDelete binDeleteCommand:
                OnDisk(() => _store.DeleteFromBin(binDeleteCommand.Stem, binDeleteCommand.Id), $"delete {binDeleteCommand.Id} from the bin", done: Texts.BinDeleted);
                break;

            case PageCommand.BinDeleteRun binDeleteRunCommand:
                OnDisk(() =>
                {
                    // The step reports Done regardless, because DeleteRunForever gives no result
                    // here.
                    _store.DeleteRunForever(binDeleteRunCommand.Stem, true);
                    return Result.Done(default(Unit));
                }, $"delete the backups of {binDeleteRunCommand.Stem}", done: Texts.BinDeleted);
                break;

            case PageCommand.BinEmpty:
                EmptyBin();
                break;

            case PageCommand.Set setCommand:
                SetSetting(setCommand.Id, setCommand.Value);
                break;

            case PageCommand.Typing typingCommand:
                if (typingCommand.IsTyping && _isOpen)
                {
                    _keyboard.Claim();
                }
                else
                {
                    _keyboard.Release();
                }
                break;

            case PageCommand.Unknown unknownCommand:
                _log("page said: " + unknownCommand.Text);
                break;

            default:
                // Every command type must be handled above. An unknown one fails loudly.
                throw new InvalidOperationException("unhandled page command " + command);
        }
    }

    // The run as the game listed it, or nothing when the list does not hold it.
    private RunFacts? Listed(string stem)
    {
        var mainFile = RunFiles.MainFile(stem);
        foreach (var run in _game.History())
        {
            if (string.Equals(run.FileName, mainFile, StringComparison.OrdinalIgnoreCase))
            {
                return run;
            }
        }

        return null;
    }

    // Backs up a run picked on the list, from its file.
    private void BackUpListed(string stem)
    {
        var facts = Listed(stem);
        if (facts is null)
        {
            _page.Done();
            return;
        }

        BackUp(facts, BackupKind.Manual, isAsked: true);
    }

    private void Restore(string stem, string id, bool isDeleted)
    {
        var saveFolder = _game.SaveFolder();
        // A deleted run is not looked up in the list. A listed one must be there, or the restore
        // is refused.
        var listed = isDeleted ? null : Listed(stem);
        if (saveFolder is null || (!isDeleted && listed is null))
        {
            _page.Done();
            return;
        }

        var store = _store;
        var version = _game.Version();
        _worker.Run<(BackupMeta? Meta, Result<Unit> Result)>(() =>
        {
            // The backup is looked up on the worker, so one removed since the page listed it is
            // reported as missing.
            var meta = store.Find(stem, id);
            if (meta is null)
            {
                return (null, Result.Failed<Unit>("no backup " + id));
            }

            // The current save is put aside first when it is there, so going back
            // never forces the player to lose what they had.
            if (File.Exists(Path.Combine(saveFolder, RunFiles.MainFile(stem))))
            {
                // With no listed facts, as for a deleted run, the backup's own run facts label the
                // safety copy.
                if (store.Create(saveFolder, listed ?? meta.Run, BackupKind.Safety, version) is Result<BackupMeta>.Failed safety)
                {
                    // The restore stops if the safety copy fails. The save on disk is left
                    // untouched.
                    return (meta, Result.Failed<Unit>("the safety backup failed, nothing was changed: " + safety.Why));
                }
            }

            var result = store.Restore(stem, id, saveFolder);
            if (result is Result<Unit>.Done)
            {
                // The loop being left behind is no longer the one recorded as settled.
                store.Settle(stem, DateTime.UtcNow);
            }

            return (meta, result);
        }, answer =>
        {
            // The game took a deleted save off its list, so one brought back is listed again; either
            // way the list's entry is corrected from the restored save.
            if (answer is { Meta: { } back, Result: Result<Unit>.Done })
            {
                if (isDeleted) _game.AddEntry(RunFiles.MainFile(stem), back.Run.Name);
                _game.RefreshEntry(RunFiles.MainFile(stem));
            }

            if (answer.Result is Result<Unit>.Failed failed)
            {
                _log($"restore of {stem}/{id} failed: {failed.Why}");
                // Each known reason from Restores gets its own message, and anything else gets the
                // generic failure.
                _page.Toast((failed.Why == Restores.Occupied ? Texts.RestoreBlocked
                    : failed.Why == Restores.RunMismatch ? Texts.RestoreMismatch
                    : failed.Why == Restores.RunsDiffer ? Texts.RestoreBlockedRuns
                    : failed.Why == Restores.FileGone ? Texts.RestoreGone
                    : Texts.RestoreFailed).Pick(GameLanguage.IsChinese()), ToastKind.Error);
            }
            else if (_settings.AutoBackupToasts && answer.Meta is { } meta)
            {
                _page.Toast(Texts.Format(isDeleted ? Texts.BroughtBack : Texts.Restored, GameLanguage.IsChinese(), meta.Run.Name, meta.Run.Progress.Day + 1));
            }

            Refresh();
        }, ex => { _log($"restore failed: {ex}"); Refresh(); });
    }

    // Takes a safety backup of a run the player is deleting, then has the game delete it.
    private void DeleteSave(string stem)
    {
        var saveFolder = _game.SaveFolder();
        var listed = Listed(stem);
        if (saveFolder is null || listed is null)
        {
            _page.Done();
            return;
        }

        var store = _store;
        var version = _game.Version();
        _worker.Run(() => store.Create(saveFolder, listed, BackupKind.Safety, version), answer =>
        {
            switch (answer)
            {
                case Result<BackupMeta>.Done:
                    // Only once the safety backup is made does the game delete the save.
                    var (deleted, why) = _game.Delete(listed.FileName);
                    _log(deleted ? $"deleted {listed.FileName}" : $"delete of {listed.FileName} refused: {why}");
                    _page.Toast(deleted ? Texts.Format(Texts.Deleted, GameLanguage.IsChinese(), listed.Name, listed.Progress.Day + 1)
                        : Texts.FailedLead.Pick(GameLanguage.IsChinese()) + why + ".", deleted ? ToastKind.Info : ToastKind.Error);
                    break;
                case Result<BackupMeta>.Failed failed:
                    _page.Toast(Texts.FailedLead.Pick(GameLanguage.IsChinese()) + failed.Why + ".", ToastKind.Error);
                    break;
            }

            Refresh();
        }, ex => { _page.Toast(Texts.Failed.Pick(GameLanguage.IsChinese()), ToastKind.Error); Refresh(); });
    }

    // A backup is copied into the save folder under a free stem, as a run of
    // its own.
    private void CopyAsNew(string stem, string id)
    {
        var saveFolder = _game.SaveFolder();
        if (saveFolder is null)
        {
            _page.Done();
            return;
        }

        var store = _store;
        _worker.Run<(BackupMeta? Meta, string Target, Result<IReadOnlyList<string>> Result)>(() =>
        {
            var meta = store.Find(stem, id);
            if (meta is null)
            {
                return (null, "", Result.Failed<IReadOnlyList<string>>("no backup " + id));
            }

            // Judged against what the folders hold now rather than what the
            // page last listed; one that would write over a file is refused.
            var target = NewSave.FreeStem(DateTime.Now, name => RunFiles.In(saveFolder, name).Count > 0 || Directory.Exists(store.RunFolder(name)));
            // A null from FreeStem means no name was free. No copy is attempted.
            return target is null ? (meta, "", Result.Failed<IReadOnlyList<string>>("no free save name")) : (meta, target, store.CopyAsNew(stem, id, saveFolder, target));
        }, answer =>
        {
            Copied(saveFolder, stem, answer.Target, answer.Result, "", Texts.Copied);
        }, ex => { _page.Toast(Texts.Failed.Pick(GameLanguage.IsChinese()), ToastKind.Error); Refresh(); });
    }

    // Removes the files a failed copy left behind.
    private void DeleteCopied(string saveFolder, IReadOnlyList<string> names)
    {
        foreach (var file in names)
        {
            try
            {
                // Each file is removed on its own, so one that cannot be deleted does not stop the
                // rest.
                File.Delete(Path.Combine(saveFolder, file));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _log($"could not remove {file} after a failed copy: {ex.Message}");
            }
        }
    }

    private void Export(string stem, string id)
    {
        var store = _store;
        _worker.Run(() => store.Export(stem, id, store.ExportsPath), result =>
        {
            switch (result)
            {
                case Result<string>.Done done:
                    _page.Toast(Texts.Format(Texts.Exported, GameLanguage.IsChinese(), Path.GetFileName(done.Value)));
                    break;
                case Result<string>.Failed failed:
                    _page.Toast(Texts.FailedLead.Pick(GameLanguage.IsChinese()) + failed.Why + ".", ToastKind.Error);
                    break;
            }
        }, ex => _page.Toast(Texts.Failed.Pick(GameLanguage.IsChinese()), ToastKind.Error));
    }

    private void Import()
    {
        var store = _store;
        _worker.Run(() => store.ImportAll(store.ImportPath), outcomes =>
        {
            var isChinese = GameLanguage.IsChinese();
            var stored = 0;
            var bad = 0;
            foreach (var outcome in outcomes)
            {
                stored += outcome.Count;
                // An import already present counts neither as stored nor as bad. If every import
                // was already there, the toast reports zero stored with no warning.
                bad += outcome.IsDone || outcome.IsAlreadyThere ? 0 : 1;
                _log(outcome.IsDone
                    ? $"imported {outcome.File} as {outcome.Meta!.Stem}/{outcome.Meta.Id}"
                    : $"import of {outcome.File}: {outcome.Why}");
            }

            // An empty import folder gets its own message, which names the folder so the player
            // knows where to put files.
            if (outcomes.Count == 0)
            {
                _page.Toast(Texts.Format(Texts.NothingToImport, isChinese, store.ImportPath), ToastKind.Info, 12);
            }
            else if (bad > 0)
            {
                _page.Toast(Texts.Format(Texts.ImportedSome, isChinese, stored, bad), ToastKind.Warning, 10);
            }
            else
            {
                _page.Toast(Texts.Format(Texts.Imported, isChinese, stored));
            }

            Refresh();
        }, ex => { _log("import failed: " + ex); Refresh(); });
    }

    // Runs a disk operation off the main thread and refreshes whatever it leaves
    // behind, with an optional line for the log and a toast naming the operation.
    // Several of the page's commands are exactly this shape.
    private void OnDisk(Func<Result<Unit>> step, string what, Phrase? done = null, string arg = "")
    {
        _worker.Run(step, result =>
        {
            switch (result)
            {
                case Result<Unit>.Done:
                    if (done is { } acted)
                    {
                        _page.Toast(Texts.Format(acted, GameLanguage.IsChinese(), arg));
                    }
                    break;
                case Result<Unit>.Failed failed:
                    _log($"{what} failed: {failed.Why}");
                    break;
            }

            Refresh();
        }, ex => { _log($"{what} failed: {ex}"); Refresh(); });
    }

    // The run's name as the page shows it, for the toasts that name one.
    private string RunName(string stem)
    {
        if (stem.Length == 0)
        {
            return "";
        }

        // A listed run with a name wins. Otherwise the newest backup's name is used, then the stem
        // itself.
        if (Listed(stem) is { Name.Length: > 0 } run)
        {
            return run.Name;
        }

        try
        {
            var name = _store.Of(stem).OrderByDescending(meta => meta.CreatedUtc).FirstOrDefault()?.Run.Name;
            return name is { Length: > 0 } ? name : stem;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return stem;
        }
    }

    // Empties the bin when the player asks for it.
    private void EmptyBin()
    {
        var store = _store;
        _worker.Run(() => store.EmptyBin(), count =>
        {
            _log($"emptied the bin, {count} backup(s) deleted for good");
            _page.Toast(Texts.Format(Texts.BinEmptied, GameLanguage.IsChinese(), count));
            Refresh();
        }, ex => { _log("could not empty the bin: " + ex.Message); Refresh(); });
    }

    private void SetSetting(string id, string value)
    {
        // A null answer means the setting was accepted. Any text is the reason for refusing it.
        var refusal = _setSetting(id, value);
        if (refusal is null)
        {
            _log($"setting {id} = {value}");
        }
        else
        {
            _log($"setting {id} = {value} refused: {refusal}");
            _page.Toast(Texts.Format(Texts.SettingRefused, GameLanguage.IsChinese(), refusal), ToastKind.Warning);
        }

        Refresh();
    }

    // The chosen run's files are copied under a free stem, as a new run with a
    // name of its own.
    private void Duplicate(string stem)
    {
        var saveFolder = _game.SaveFolder();
        var facts = Listed(stem);
        if (saveFolder is null || facts is null)
        {
            _page.Done();
            return;
        }

        // The run on screen is saved first, so the copy is as fresh as it can be.
        if (string.Equals(GameSaves.CurrentFile(), facts.FileName, StringComparison.OrdinalIgnoreCase))
        {
            if (_game.IsSafeToSave())
            {
                _game.SaveNow();
            }
            else
            {
                GameSaves.Flush();
            }
        }

        var store = _store;
        var name = Texts.Format(Texts.DuplicateName, GameLanguage.IsChinese(), facts.Name);
        _worker.Run<(string NewStem, Result<IReadOnlyList<string>> Result)>(() =>
        {
            var newStem = FreeStem(saveFolder, store);
            if (newStem is null)
            {
                return ("", Result.Failed<IReadOnlyList<string>>("no free save name"));
            }

            // Only files that NewSave.IsCopied accepts are duplicated, and each is renamed from
            // the old stem to the new one.
            var files = RunFiles.In(saveFolder, stem).Where(file => NewSave.IsCopied(stem, file)).ToList();
            var renamed = files.Select(file => NewSave.Rename(file, stem, newStem)).ToList();
            try
            {
                for (var index = 0; index < files.Count; index++)
                {
                    // File.Copy without the overwrite flag throws when a target exists. The catch
                    // below then removes the new names.
                    File.Copy(Path.Combine(saveFolder, files[index]), Path.Combine(saveFolder, renamed[index]));
                }

                return (newStem, Result.Done((IReadOnlyList<string>)renamed));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Every new name is tried for removal, including ones never written. Deleting a
                // missing file does not throw.
                foreach (var partial in renamed)
                {
                    try
                    {
                        File.Delete(Path.Combine(saveFolder, partial));
                    }
                    catch (Exception again) when (again is IOException or UnauthorizedAccessException)
                    {
                        // The failed copy already explains what went wrong.
                    }
                }

                return ("", Result.Failed<IReadOnlyList<string>>(ex.Message));
            }
        }, answer => Copied(saveFolder, stem, answer.NewStem, answer.Result, name, Texts.Copied));
    }

    // A stem that no save file and no backup folder uses yet.
    private static string? FreeStem(string saveFolder, BackupStore store) =>
        NewSave.FreeStem(DateTime.Now, taken => RunFiles.In(saveFolder, taken).Count > 0 || Directory.Exists(store.RunFolder(taken)));

    // Lists a run's backups for its detail screen, with the stats their saves hold.
    private void Detail(string stem)
    {
        var store = _store;
        _worker.Run(() => store.Of(stem), backups =>
        {
            if (!_isOpen)
            {
                return;
            }

            var saveFolder = _game.SaveFolder();

            // Backups written without stats are read from their saves, at most
            // StatsReadsPerDetail of them at a time.
            var filled = new List<BackupMeta>();
            var results = new List<BackupMeta>();
            foreach (var meta in backups)
            {
                // At most StatsReadsPerDetail backups are decoded on each opening. With 30 backups
                // lacking stats, 12 are read now and the rest on later openings, as written-back
                // ones drop out.
                if (meta.Stats is null && filled.Count < StatsReadsPerDetail)
                {
                    // The stats are read on the main thread, inside the worker's completion,
                    // because SaveReader is called here rather than in the worker step.
                    var stats = SaveReader.OfFile(Path.Combine(store.RunFolder(stem), meta.Id, RunFiles.MainFile(stem)));
                    if (stats is not null)
                    {
                        var withStats = meta with { Stats = stats };
                        filled.Add(withStats);
                        results.Add(withStats);
                        continue;
                    }
                }

                results.Add(meta);
            }

            // The current save decodes through the game's loaded save, and a
            // file the list knows but is not on screen right now is read from
            // its file.
            var current = string.Equals(GameSaves.CurrentFile(), RunFiles.MainFile(stem), StringComparison.OrdinalIgnoreCase)
                ? SaveReader.Current() : null;
            var facts = Listed(stem);
            if (current is null && saveFolder is not null && facts is not null)
            {
                current = SaveReader.OfFile(Path.Combine(saveFolder, RunFiles.MainFile(stem)));
            }

            // The game's own earlier saves of the listed run, when they are to be shown.
            var snaps = _settings.ShowGameSnapshots && saveFolder is not null && facts is not null
                ? SaveReader.Snaps(saveFolder, stem, facts.Progress.Turn, current?.PlanningPoints ?? 0)
                : new List<GameSnap>();

            // What the saves in hand name, so the tab can turn item numbers
            // into names.
            var items = new HashSet<int>();
            foreach (var stats in results.Select(meta => meta.Stats).Append(current).Concat(snaps.Select(snap => snap.Stats)))
            {
                if (stats is not null)
                {
                    items.UnionWith(stats.Items.Keys);
                }
            }

            // The page is shown before the write-back, so the screen does not wait on disk writes.
            _page.Detail(PageModel.Detail(new RunDetail(stem, current, results, snaps, SaveReader.Photos(stem), SaveReader.Items(items))));

            if (filled.Count == 0)
            {
                return;
            }

            // The stats read here are written back into their backups.
            _worker.Run(() => filled.Count(meta => store.Rewrite(meta) is Result<Unit>.Done), count => _log($"read the stats of {count} older backup(s) of {stem}"), ex => _log($"could not keep the stats of {stem}'s backups: {ex.Message}"));
        }, ex => { _log($"detail of {stem} failed: {ex}"); _page.Done(); });
    }

    private void ExportRun(string stem, bool isAll, bool withExtras)
    {
        var saveFolder = _game.SaveFolder();
        var facts = Listed(stem);
        var store = _store;
        // Formatting uses the invariant culture, so the stamp has the same digits and separators
        // whatever the player's locale.
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        var stats = facts is not null && saveFolder is not null ? SaveReader.OfFile(Path.Combine(saveFolder, facts.FileName)) : null;
        // A backup record is made up for the current save, with its id built from the stamp. It is
        // passed to the export only and not added to the store.
        var now = facts is not null && saveFolder is not null ? new BackupMeta(stamp + "-manual", stem, BackupKind.Manual, DateTime.UtcNow, facts, 0, _game.Version(), false) { Stats = stats } : null;
        _worker.Run(() =>
        {
            // With no current save to export, every backup is included so the export is not empty.
            // Otherwise backups are included only when isAll is set.
            var backupIds = isAll || now is null ? store.Of(stem).Select(meta => meta.Id).ToList() : new List<string>();
            return store.Export(stem, new ExportPick(saveFolder, now, backupIds, withExtras), store.ExportsPath, stem + "-" + stamp);
        }, made => Exported(stem, made), ex => Exported(stem, Result.Failed<string>(ex.ToString())));
    }

    private void ImportList()
    {
        var store = _store;
        _worker.Run(() =>
        {
            Directory.CreateDirectory(store.ImportPath);
            return PageModel.Imports(store.ImportCandidates(), store.ImportPath);
        }, json => _page.Imports(json));
    }

    private void ImportFile(string file)
    {
        var store = _store;
        // A file that is not a loose save is treated as an exported backup package and handled by
        // the store.
        if (!BackupStore.IsLooseSave(file))
        {
            _worker.Run(() => store.ImportFile(file), outcome =>
            {
                var isChinese = GameLanguage.IsChinese();
                _log(outcome.IsDone ? $"imported {file} as {outcome.Meta!.Stem}, {outcome.Count} backup(s)" : $"import of {file}: {outcome.Why}");
                if (outcome.IsDone || outcome.IsAlreadyThere)
                {
                    _page.Toast(Texts.Format(Texts.Imported, isChinese, outcome.Count));
                }
                else
                {
                    _page.Toast(Texts.Format(Texts.ImportedSome, isChinese, 0, 1), ToastKind.Warning, 10);
                }

                Refresh();
                // The import list is read again, so the page reflects what remains in the import
                // folder.
                ImportList();
            }, ex => { _log("import failed: " + ex); Refresh(); });
            return;
        }

        // A loose file is the game's own save, so it is copied into the folder the
        // game reads under a name of its own.
        var saveFolder = _game.SaveFolder();
        if (saveFolder is null)
        {
            _page.Done();
            return;
        }

        _worker.Run<(string NewStem, Result<IReadOnlyList<string>> Result)>(() =>
        {
            var newStem = FreeStem(saveFolder, store);
            return newStem is null ? ("", Result.Failed<IReadOnlyList<string>>("no free save name")) : (newStem, store.CopyLoose(file, saveFolder, newStem));
        }, answer =>
        {
            Copied(saveFolder, file, answer.NewStem, answer.Result, "", Texts.ImportedSave);
            ImportList();
        });
    }

    private void OpenFolder(string stem)
    {
        try
        {
            // A stem with no backup folder, or an empty one, opens the root instead.
            var path = stem.Length > 0 && Directory.Exists(_store.RunFolder(stem)) ? _store.RunFolder(stem) : _settings.Root;
            Directory.CreateDirectory(path);
            // The path is quoted so a folder with spaces reaches explorer.exe as one argument.
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _log("could not open the backup folder: " + ex.Message);
        }

        // The page is always released, whether or not the folder opened.
        _page.Done();
    }
}
