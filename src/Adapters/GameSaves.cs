using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using GameCore.HotUpdate;
using GameCore.HotUpdate.ReduxUI;
using SaveBackups.Core;

namespace SaveBackups.Adapters;

/// <summary>The game's save setup, and the only place that says what the game calls things.</summary>
internal sealed class GameSaves
{
    const string Caller = nameof(SaveBackups);

    /// <summary>
    /// Looked up on every use rather than held, so every member has to allow for the manager being
    /// absent.
    /// </summary>
    static GameSaveManager Manager => ExiledToolkit.Game.GameSingleton.Existing<GameSaveManager>();

    /// <summary>Where the runs are written.</summary>
    public string SaveFolder()
    {
        if (Manager == null) return null;
        var root = TemporaryFile.GetRootPath();
        // A blank root counts as no folder, so callers only ever get a usable path or null.
        return string.IsNullOrEmpty(root) ? null : root;
    }

    /// <summary>The game's save format, or blank when nothing is loaded.</summary>
    public string Version()
    {
        // A read that throws is answered the same as nothing loaded.
        try { return Manager?.GetCurrentVersion() ?? ""; }
        catch (System.Exception) { return ""; }
    }

    /// <summary>What the run now loaded is at, or null when there is no run to back up.</summary>
    public RunFacts CurrentRun()
    {
        var manager = Manager;
        if (manager == null || !manager.IsInBattle) return null;            // nothing is taking a backup off a read of the title or the main screen
        var save = manager.GetGameSave();
        if (save == null || string.IsNullOrEmpty(save.FileName)) return null;
        var child = new HistoryChild();
        // A fresh entry is filled from the loaded save so the facts come out in the same shape as
        // the list's own entries.
        GameSaveManager.AssignChildMetaFromGameSave(child, save);
        // The list's name is preferred over the sheet's, since the sheet may still hold the name
        // the save started as; blank if neither has one.
        return Facts(save.FileName, ListedName(save.FileName) ?? save.Name ?? "", child);
    }

    /// <summary>The save the game has open, whatever it is called.</summary>
    public static string CurrentFile()
    {
        var manager = Manager;
        if (manager == null || !manager.IsInBattle) return null;
        var file = manager.GetGameSave()?.FileName;
        return string.IsNullOrEmpty(file) ? null : file;
    }

    /// <summary>The name the game itself keeps a save under in its own list, which is where a save made by
    /// typing one in gets it. The run's own sheet can still hold whichever of those two the save started as,
    /// so it is not to be trusted once the two have drifted apart.</summary>
    string ListedName(string fileName)
    {
        var list = Manager?.GetHistoryList();
        if (list == null) return null;
        for (int i = 0; i < list.Count; i++)
        {
            var child = list[i];
            // File names match ignoring case, and an entry with a blank name is passed over so a
            // later matching one can still answer.
            if (child != null && string.Equals(child.FileName, fileName, System.StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrEmpty(child.Name)) return child.Name;
        }
        return null;
    }

    /// <summary>The ending a run has been told it reaches but has not confirmed yet, or 0 when there is none.
    /// This is the game's own record of it, and outlives the screen that showed the ending, so it can be read
    /// when that screen is confirmed without remembering it onto the screen itself.</summary>
    public static int PendingEndingId()
    {
        var manager = Manager;
        if (manager == null || !manager.IsInBattle) return 0;
        // Any missing link in the chain gives 0, the same answer as no pending ending.
        return manager.GetGameSave()?.CurSave?.PendingEndingChoiceEventId ?? 0;
    }

    /// <summary>The day the loaded run is on, phrased the way the game words it, or blank when that is not there.</summary>
    public string DayText()
    {
        try
        {
            var manager = Manager;
            var save = manager != null && manager.IsInBattle ? manager.GetGameSave() : null;
            var child = save?.CurSave;
            if (child == null) return "";              // nothing loaded, so nothing to phrase
            var text = GameSaveManager.GetDayDescription(child, child.Day);
            // A blank or whitespace-only description is reported as blank; otherwise surrounding
            // spaces are trimmed.
            return string.IsNullOrWhiteSpace(text) ? "" : text.Trim();
        }
        catch (System.Exception) { return ""; }       // the day is only a label on the sheet
    }

    /// <summary>Gives a copied run a sheet of its own in a copied save, its snapshots included, and confirms
    /// that is what the game now reads. The game makes a run's identity from the name on its sheet, so it
    /// stamps its own name over the copy and a second copy of the same run would otherwise open as the first.</summary>
    public string MakeOwnRun(string saveFolder, string newFile, IReadOnlyList<string> copied)
    {
        var manager = Manager;
        if (manager == null) return "the save manager is not loaded";
        // The stem is only used to recognise the copy's main file among the copied files.
        var stem = SaveBackups.Core.RunFiles.Stem(newFile);

        // The copy exists now, and its own name has to be on the sheet before anything reads the list.
        try
        {
            var sheet = manager.PeekGameSave(newFile);
            if (sheet == null) return "the game could not read the copy";
            // The copy carries the source run's file name until this is stamped over it and
            // written back.
            sheet.FileName = newFile;
            TemporaryFile.WritFile(TemporaryFile.GetFilePath(newFile),
                MemoryPackToolsExpand.SerializeObject(sheet), false);
        }
        catch (System.Exception ex) { return "the copy could not be renamed inside: " + ex.Message; }

        // A snapshot belongs to one run, so each one is rewritten to name its own run, and one that cannot
        // be read as the snapshot it is named after is dropped rather than copied along with that name.
        foreach (var file in copied)
        {
            // The main file was rewritten above, so rewriting it again as a snapshot is skipped.
            if (string.Equals(file, SaveBackups.Core.RunFiles.MainFile(stem), System.StringComparison.OrdinalIgnoreCase)) continue;
            var path = System.IO.Path.Combine(saveFolder, file);
            try
            {
                // Round snapshots are tested first and also hold a whole save, whose own file name
                // has to change with them.
                if (file.EndsWith(".round.bytes", System.StringComparison.OrdinalIgnoreCase))
                {
                    var round = MemoryPackToolsExpand.DeserializeObject<RebirthRoundSnapshot>(TemporaryFile.ReadFileBytes(path));
                    if (round == null) throw new System.InvalidOperationException("empty");
                    round.SaveFileName = newFile;
                    if (round.Save != null) round.Save.FileName = newFile;
                    TemporaryFile.WritFile(path, MemoryPackToolsExpand.SerializeObject(round), false);
                }
                else if (file.Contains(".snap", System.StringComparison.OrdinalIgnoreCase))
                {
                    var day = MemoryPackToolsExpand.DeserializeObject<RebirthDaySnapshot>(TemporaryFile.ReadFileBytes(path));
                    if (day == null) throw new System.InvalidOperationException("empty");
                    day.SaveFileName = newFile;
                    TemporaryFile.WritFile(path, MemoryPackToolsExpand.SerializeObject(day), false);
                }
                else TemporaryFile.DeleteFile(path);
            }
            catch (System.Exception) { TemporaryFile.DeleteFile(path); }
        }
        // The main file is about to be read from disk, so the sheet written above has to be there before it.
        Flush();
        try
        {
            // Read from disk rather than from the game's set of saves, which may still hold the run the
            // copy was made from and would then answer with that one's sheet.
            var sheet = manager.PeekGameSave(newFile);
            // Null means the copy opens as its own run; any text is the reason it may not.
            return sheet != null && string.Equals(sheet.FileName, newFile, System.StringComparison.OrdinalIgnoreCase)
                ? null : "the copy still names the old save inside";
        }
        catch (System.Exception ex) { return "the copy could not be read back: " + ex.Message; }
    }

    /// <summary>Whether the game is at a point where a save of our own is safe.</summary>
    public bool IsSafeToSave() => Manager?.IsWorldSafeToPersist(Caller) ?? false;

    /// <summary>Writes the loaded save out through the game's own writer and then makes the write good.</summary>
    public void SaveNow()
    {
        Manager?.SaveGame();
        Flush();
    }

    /// <summary>Makes a finished write good.</summary>
    public static void Flush() => TemporaryFile.FlushPendingWrites();


    /// <summary>Whether the game's own save list has been read in.</summary>
    public bool HasHistory() => Manager?.historyData != null;

    /// <summary>Every save the game knows of, with what each one is for.</summary>
    public List<RunFacts> History()
    {
        var runs = new List<RunFacts>();
        // The list is only asked for once the game has read it in, so an unread list gives no runs
        // rather than a wrong one.
        var list = HasHistory() ? Manager.GetHistoryList() : null;
        if (list == null) return runs;
        for (int i = 0; i < list.Count; i++)
        {
            var child = list[i];
            // Entries without a file cannot be opened or matched, so they are left out.
            if (child == null || string.IsNullOrEmpty(child.FileName)) continue;
            runs.Add(Facts(child.FileName, child.Name ?? "", child));
        }
        return runs;
    }

    /// <summary>Whether the load screen's list is up, which is the only context copying and renaming
    /// one from ourselves is offered in.</summary>
    public bool HasSaveList() => HasHistory() && Manager.HasSaveList();

    /// <summary>The saves the load screen itself shows, nothing else.
    ///
    /// The game rebuilds the screen's own list the way it does, so no bookkeeping of the mod's is left
    /// over to get out of step with it. Each line is then read only for the labels the game already
    /// wrote on it, never a word the mod decides.</summary>
    public List<RunView> LoadScreenRuns(State_Web_MainUI state)
    {
        var runs = new List<RunView>();
        // The screen's list is rebuilt first so the lines read below match what the game would
        // show now.
        Reducer_Web_MainUI.RebuildSaveList(state);
        var shown = state.ListView_Save;
        if (shown == null) return runs;
        // The list is read once and looked up by file rather than spoken to per line.
        var byFile = new Dictionary<string, RunFacts>(System.StringComparer.OrdinalIgnoreCase);
        // If two entries share a file name, ignoring case, the later one wins.
        foreach (var facts in History()) byFile[facts.FileName] = facts;

        for (int i = 0; i < shown.Count; i++)
        {
            var data = shown[i];
            if (data == null || string.IsNullOrEmpty(data.FileName)) continue;
            // A line with no list entry is still shown, with a blank name, default progress and
            // survivor 0.
            byFile.TryGetValue(data.FileName, out var facts);
            runs.Add(new RunView(data.FileName, facts?.Name ?? "", facts?.Progress ?? default,
                Text(data.RoleText), Text(data.TimeText), Text(data.TurnText),
                Text(data.StatusText), Text(data.DiffText), Text(data.PhaseText),
                Flag(data.IsFinished), Flag(data.IsEndless))
                { SurvivorId = facts?.SurvivorId ?? 0 });
        }
        return runs;
    }

    /// <summary>Every save the game remembers, as lines without the load screen's labels.</summary>
    public List<RunView> HistoryRuns()
    {
        var runs = new List<RunView>();
        foreach (var run in History())
        {
            // These lines carry no labels, and the list gives no endless flag, so it is always
            // false here.
            runs.Add(new RunView(run.FileName, run.Name, run.Progress, "", "", "", "", "", "",
                IsFinished: run.IsFinished, IsEndless: false) { SurvivorId = run.SurvivorId });
        }
        return runs;
    }

    /// <summary>Gives a run a new name. Changes nothing else one of their records holds.</summary>
    public bool Rename(string fileName, string name)
    {
        var manager = Manager;
        var list = HasHistory() ? manager.GetHistoryList() : null;
        if (list == null) return false;
        for (int i = 0; i < list.Count; i++)
        {
            var child = list[i];
            if (child == null || !string.Equals(child.FileName, fileName, System.StringComparison.OrdinalIgnoreCase)) continue;
            // Only the first entry for the file is renamed; the method returns straight after it.
            child.Name = name;
            // The game holds the list in memory, so it is written out for the new name to last.
            manager.PersistHistoryData();
            // The run's own sheet holds a name too, so it is changed in step rather than left for the two to disagree.
            try
            {
                var sheet = manager.PeekGameSave(fileName);
                if (sheet != null)
                {
                    sheet.Name = name;
                    TemporaryFile.WritFile(TemporaryFile.GetFilePath(fileName),
                        MemoryPackToolsExpand.SerializeObject(sheet), false);
                    Flush(); // the file on disk is what the sheet is read from, so it has to have arrived
                }
            }
            catch (System.Exception) { /* the list already holds the new name */ }
            return true;
        }
        return false;
    }

    /// <summary>Corrects the list's own entry for a run from its sheet, which is what the game shows in the load screen.</summary>
    public void RefreshEntry(string fileName)
    {
        var manager = Manager;
        var list = manager?.GetHistoryList();
        if (manager == null || list == null) return;
        for (int i = 0; i < list.Count; i++)
        {
            var child = list[i];
            if (child == null || !string.Equals(child.FileName, fileName, System.StringComparison.OrdinalIgnoreCase)) continue;
            var sheet = manager.PeekGameSave(fileName);
            // The entry is written out even when the sheet cannot be read, in which case it is
            // left unchanged.
            if (sheet != null) GameSaveManager.AssignChildMetaFromGameSave(child, sheet);
            manager.PersistHistoryData();
            return;
        }
    }

    public (bool deleted, string message) Delete(string fileName)
    {
        var manager = Manager;
        if (manager == null) return (false, "the save manager is not loaded");
        var (deleted, message) = manager.DeleteGameSave(fileName);
        // A missing message comes back blank so callers never get null text.
        return (deleted, message ?? "");
    }

    /// <summary>Lists a run that is on disk but was never put on the game's list.</summary>
    public bool AddEntry(string fileName, string name)
    {
        var manager = Manager;
        if (manager == null) return false;
        // True only says the manager was there to ask, not that the entry was added.
        manager.AddHistoryEntry(fileName, name);
        return true;
    }

    public string SaveName(string fileName)
    {
        // Null when there is no manager, no readable save, or the read throws.
        try { return Manager?.PeekGameSave(fileName)?.Name; }
        catch (System.Exception) { return null; }
    }

    /// <summary>Whether the game's own list has a row for the file, which a write made beside it does not give one.</summary>
    public bool IsListed(string fileName)
    {
        // Reads the whole list on each call.
        foreach (var run in History())
            if (string.Equals(run.FileName, fileName, System.StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>Opens a save file by file name.</summary>
    public static void Enter(string fileName) => Reducer_Web_MainUI.EnterSaveByFileName(fileName);

    static RunFacts Facts(string fileName, string name, HistoryChild child) =>
        new(fileName, name, new Progress(child.Turn, child.Day, child.GameTime), child.PlayerSelectId, child.DifficultyPresetId, child.IsFinished);

    /// <summary>
    /// A missing property reads as blank.
    /// </summary>
    static string Text(R3.ReactiveProperty<string> property) => property?.Value ?? "";
    /// <summary>
    /// A missing property reads as false.
    /// </summary>
    static bool Flag(R3.ReactiveProperty<bool> property) => property != null && property.Value;
}
