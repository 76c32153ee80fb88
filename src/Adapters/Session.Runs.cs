using System;
using System.Collections.Generic;
using ExiledToolkit.Game;
using ExiledToolkit.Kit;
using SaveBackups.Core;

namespace SaveBackups.Adapters;

/// <summary>The part of the session that answers the page and the player about one run: taking
/// the page's messages, backing up the run on screen, and making, naming and exporting saves.</summary>
internal sealed partial class Session
{
    // Every message the page said since the last frame, in the order it said them.
    private void TakePageCommands()
    {
        while (_inbox.TryTake(out var message))
        {
            Handle(PageCommand.Parse(message));
        }
    }

    // Backs up the run on screen once the game has saved it, or says why it cannot.
    private void BackUpRunning(BackupKind kind, bool isAsked)
    {
        var isChinese = GameLanguage.IsChinese();
        if (_game.CurrentRun() is null)
        {
            Refuse(kind, isAsked, Texts.NoRun.Pick(isChinese));
            return;
        }

        // A save of our own in the middle of the game's work could write a half-made run.
        if (!_game.IsSafeToSave())
        {
            Refuse(kind, isAsked, Texts.NotNow.Pick(isChinese));
            return;
        }

        _game.SaveNow();
        // Read again after the save, so the backup is labelled with what was just written.
        if (_game.CurrentRun() is { } facts)
        {
            BackUp(facts, kind, isAsked, dayText: _game.DayText());
        }
    }

    // Only a backup the player asked for is answered on screen; an automatic one is logged.
    private void Refuse(BackupKind kind, bool isAsked, string why)
    {
        _log($"{BackupKinds.Id(kind)} backup not made: {why}");
        if (isAsked)
        {
            _page.Toast(why, ToastKind.Warning);
        }

        _page.Done();
    }

    // What would leave or change the run being played, or the one the manager was opened from in
    // a run, is turned away.
    private bool IsPlaying(string stem)
    {
        var file = GameSaves.CurrentFile();
        var isPlaying = file is not null && string.Equals(RunFiles.Stem(file), stem, StringComparison.OrdinalIgnoreCase)
            || IsInRun && string.Equals(_inRunStem, stem, StringComparison.OrdinalIgnoreCase);
        if (isPlaying)
        {
            _page.Toast(Texts.InRunBlocked.Pick(GameLanguage.IsChinese()), ToastKind.Warning);
            _page.Done();
        }

        return isPlaying;
    }

    private void Rename(string stem, string name)
    {
        var clean = Notes.Clean(name);
        if (_game.Rename(RunFiles.MainFile(stem), clean))
        {
            _log($"renamed {stem} to {clean}");
            _page.Toast(Texts.Format(Texts.Renamed, GameLanguage.IsChinese(), clean));
        }
        else
        {
            _log($"rename of {stem} failed: the game does not list it");
            _page.Toast(Texts.Failed.Pick(GameLanguage.IsChinese()), ToastKind.Error);
        }

        Refresh();
    }

    // A copy the files of which are now in the save folder becomes a run of its own on the game's
    // list; one the game would still read as its source is taken away again.
    private void Copied(string saveFolder, string source, string newStem, Result<IReadOnlyList<string>> result, string name, Phrase phrase)
    {
        var isChinese = GameLanguage.IsChinese();
        var file = RunFiles.MainFile(newStem);
        var why = result switch
        {
            Result<IReadOnlyList<string>>.Done done => _game.MakeOwnRun(saveFolder, file, done.Value),
            Result<IReadOnlyList<string>>.Failed failed => failed.Why,
            _ => "no copy",
        };
        if (why is not null)
        {
            _log($"copy of {source} failed: {why}");
            if (result is Result<IReadOnlyList<string>>.Done written)
            {
                DeleteCopied(saveFolder, written.Value);
            }

            _page.Toast(Texts.FailedLead.Pick(isChinese) + why + ".", ToastKind.Error);
            Refresh();
            return;
        }

        // With no name given, the copy is listed under the one its sheet holds.
        var listedName = name.Length > 0 ? name : _game.SaveName(file) ?? newStem;
        _game.AddEntry(file, listedName);
        _game.RefreshEntry(file);
        _log($"copied {source} as {file}, named {listedName}");
        _page.Toast(Texts.Format(phrase, isChinese, listedName));
        Refresh();
    }

    private void Exported(string stem, Result<string> result)
    {
        switch (result)
        {
            case Result<string>.Done done:
                _log($"exported {stem} to {done.Value}");
                _page.Toast(Texts.Format(Texts.Exported, GameLanguage.IsChinese(), Path.GetFileName(done.Value)));
                break;
            case Result<string>.Failed failed:
                _log($"export of {stem} failed: {failed.Why}");
                _page.Toast(Texts.FailedLead.Pick(GameLanguage.IsChinese()) + failed.Why + ".", ToastKind.Error);
                break;
        }
    }

    // One of the game's own snapshots of a run is written out as a new save of its own.
    private void SnapshotAsNew(string stem, string file)
    {
        var saveFolder = _game.SaveFolder();
        var newStem = saveFolder is null ? null : FreeStem(saveFolder, _store);
        if (saveFolder is null || newStem is null)
        {
            _page.Done();
            return;
        }

        var isChinese = GameLanguage.IsChinese();
        var newFile = RunFiles.MainFile(newStem);
        var why = SaveReader.SnapshotAsNew(saveFolder, stem, file, newFile, out var day);
        if (why is not null)
        {
            _log($"snapshot {file} of {stem} could not be copied: {why}");
            _page.Toast(Texts.FailedLead.Pick(isChinese) + why + ".", ToastKind.Error);
            _page.Done();
            return;
        }

        var name = Texts.Format(Texts.CopyName, isChinese, RunName(stem), day);
        _game.AddEntry(newFile, name);
        _game.RefreshEntry(newFile);
        _log($"snapshot {file} of {stem} copied as {newFile}");
        _page.Toast(Texts.Format(Texts.SnapCopied, isChinese, day, name));
        Refresh();
    }
}
