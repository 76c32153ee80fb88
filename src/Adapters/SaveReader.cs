using System.Collections.Generic;
using System.IO;
using System.Linq;
using ExiledToolkit.Game;
using ExiledToolkit.Web;
using GameCore.HotUpdate;
using SaveBackups.Core;

namespace SaveBackups.Adapters
{
    // Reads game save containers through the game's own serializer. Unreadable data returns null.
    internal static class SaveReader
    {
        private const int Satiety = 1, Mood = 2, Stamina = 3, Life = 5;
        private const int MaxOffset = 100;
        private const string SnapMark = ".snap";
        private const string RoundFile = ".round.bytes";

        // The run of the loaded game, or null when no battle is in progress.
        public static SaveStats Current()
        {
            try
            {
                var manager = GameSingleton.Existing<GameSaveManager>();
                // The save is read only while a battle is in progress. Outside a battle, or if the
                // manager is missing or throws, the result is null.
                return manager != null && manager.IsInBattle ? Of(manager.GetGameSave()) : null;
            }
            catch
            {
                return null;
            }
        }

        // The run in a save container already loaded in memory (the live game, or the detail window's current
        // run).
        public static SaveStats Of(GameSaveData save)
        {
            // A null container gives a null child and zero planning points, which the child
            // overload turns into null.
            return Of(save?.CurSave, save == null ? 0 : save.FaithPoint);
        }

        // A save container off disk, or null when the game cannot read it.
        public static SaveStats OfFile(string path)
        {
            try
            {
                return File.Exists(path) ? Of(Read(path)) : null;
            }
            catch
            {
                return null;
            }
        }

        // Reads a save container the game's own way.
        public static GameSaveData Read(string path)
        {
            return TemporaryFile.ReadFileBytes(path).DeserializeObject<GameSaveData>();
        }

        // The run inside a save container's child data.
        public static SaveStats Of(SaveChildData child, int planningPoints)
        {
            var hero = child?.LeadingRole;
            if (child == null || hero == null)
            {
                return null;
            }

            // Bag = the leading role's own items plus the stashed sub-characters'.
            var items = new Dictionary<int, int>();
            Count(hero.ItemList, items);
            var stashed = child.ChapterAgentMap;
            if (stashed != null)
            {
                foreach (var group in stashed.Values)
                {
                    if (group == null)
                    {
                        continue;
                    }
                    for (var i = 0; i < group.Count; i++)
                    {
                        var agent = group[i];
                        // Only agents with a zero ShopConfigId are counted into the bag; any other
                        // agent's items are left out of the tally.
                        if (agent != null && agent.ShopConfigId == 0)
                        {
                            Count(agent.ItemList, items);
                        }
                    }
                }
            }

            var attrs = hero.AttrDict;
            var counters = child.GameCounterDict;
            var scale = Scale();
            return new SaveStats(
                Meter(attrs, counters, Life, scale),
                Meter(attrs, counters, Satiety, scale),
                Meter(attrs, counters, Mood, scale),
                Meter(attrs, counters, Stamina, scale),
                planningPoints,
                child.SurvivalPoint,
                items);
        }

        // Every usable snapshot, ordered by progress, from the two files the game writes (.snap per in-run
        // day, .round.bytes per rebirth round). Snapshots are the game's own serialization of the state at
        // that point.
        public static List<GameSnap> Snaps(string saveFolder, string stem, int turn, int planningNow)
        {
            var snaps = new List<GameSnap>();
            foreach (var file in RunFiles.In(saveFolder, stem))
            {
                var path = Path.Combine(saveFolder, file);
                try
                {
                    var info = new FileInfo(path);
                    // A ".round.bytes" name is tested first. Any other name containing ".snap" is
                    // read as a day snapshot, and all other files are skipped.
                    if (file.EndsWith(RoundFile, System.StringComparison.OrdinalIgnoreCase))
                    {
                        var round = TemporaryFile.ReadFileBytes(path).DeserializeObject<RebirthRoundSnapshot>();
                        var child = round?.Save?.CurSave;
                        if (child == null)
                        {
                            continue;
                        }
                        snaps.Add(new GameSnap(
                            file,
                            true,
                            new Progress(round.TurnIndex + 1, child.Day, child.GameTime),
                            info.Length,
                            info.LastWriteTimeUtc,
                            Of(round.Save)));
                    }
                    else if (file.Contains(SnapMark, System.StringComparison.OrdinalIgnoreCase))
                    {
                        // The progress of a day snapshot is read from its child record.
                        var snap = TemporaryFile.ReadFileBytes(path).DeserializeObject<RebirthDaySnapshot>();
                        var child = snap?.Child;
                        if (child == null)
                        {
                            continue;
                        }
                        snaps.Add(new GameSnap(
                            file,
                            false,
                            new Progress(turn, child.Day, child.GameTime),
                            info.Length,
                            info.LastWriteTimeUtc,
                            Of(child, planningNow)));
                    }
                }
                catch
                {
                    // Unreadable or half-written snapshot: skipped, listed nowhere.
                }
            }
            // False sorts before true, so day snapshots come before round snapshots, and each
            // group is in ascending Progress order.
            return snaps.OrderBy(snap => snap.IsRound).ThenBy(snap => snap.Progress).ToList();
        }

        // Writes a snapshot as a fresh, independent save.
        // A round snapshot (.round.bytes) carries a whole save container and is written as it is. A day
        // snapshot (.snap) only carries the child: it replaces the live save's child, keeping the live
        // totals and clearing the pending settlement, death and ending choices.
        // Returns the error text, or null on success.
        public static string SnapshotAsNew(
            string saveFolder,
            string stem,
            string snapFile,
            string newFile,
            out int day)
        {
            day = 0;
            try
            {
                var main = Path.Combine(saveFolder, RunFiles.MainFile(stem));
                var source = Path.Combine(saveFolder, snapFile);
                if (!File.Exists(main) || !File.Exists(source))
                {
                    return "the save or the snapshot is gone";
                }

                GameSaveData save;
                // The snapshot kind is chosen by file name alone, in the same way as in Snaps.
                if (snapFile.EndsWith(RoundFile, System.StringComparison.OrdinalIgnoreCase))
                {
                    save = TemporaryFile.ReadFileBytes(source).DeserializeObject<RebirthRoundSnapshot>()?.Save;
                }
                else
                {
                    save = Read(main);
                    var child = TemporaryFile.ReadFileBytes(source).DeserializeObject<RebirthDaySnapshot>()?.Child;
                    var live = save?.CurSave;
                    if (save == null || child == null || live == null)
                    {
                        return "the snapshot could not be read";
                    }
                    // The carried-over totals come from the live save, so writing an older day's
                    // child does not roll back survival totals or faith settlement.
                    child.SurvivalTotalPoints = live.SurvivalTotalPoints;
                    child.IsFaithSettled = live.IsFaithSettled;
                    child.FaithSettledTotal = live.FaithSettledTotal;
                    child.FaithSettledStages = live.FaithSettledStages;
                    // Pending flags from the moment of the snapshot are cleared so the new save
                    // does not open on a settlement, death or ending prompt.
                    child.PendingDaySettlement = false;
                    child.PendingDeathChoice = false;
                    child.PendingEndingChoiceEventId = 0;
                    save.CurSave = child;
                }
                // Only the round branch can reach this with a null save; the day branch already
                // returned on a null save.
                if (save == null)
                {
                    return "the snapshot could not be read";
                }

                save.FileName = newFile;
                // The reported day is the snapshot's Day plus one. A container with no child
                // reports 1.
                day = (save.CurSave?.Day ?? 0) + 1;
                TemporaryFile.WritFile(TemporaryFile.GetFilePath(newFile), save.SerializeObject(), false);
                // Flush runs only after the write returns without throwing; any exception is
                // reported through its message, and day may already be set.
                GameSaves.Flush();
                return null;
            }
            catch (System.Exception ex)
            {
                return ex.Message;
            }
        }

        // The game's own survivor roster, id-keyed: names, portrait and background per survivor.
        public static Dictionary<int, Survivor> Survivors()
        {
            var map = new Dictionary<int, Survivor>();
            try
            {
                var config = GameSingleton.Existing<ConfigManager>();
                var dict = config?._Config_PlayerSelect_Dict;
                if (config == null || dict == null)
                {
                    return map;
                }
                foreach (var row in dict.Values)
                {
                    if (row == null)
                    {
                        continue;
                    }
                    // A repeated ID replaces the earlier row, so the last row read wins.
                    map[row.ID] = new Survivor(
                        Text(config, row.Name, LanguageType.English) ?? NonEmpty(row.Name_Local) ?? "",
                        Text(config, row.Name, LanguageType.zh_CN) ?? "",
                        row.NpcPic ?? "",
                        row.BgPic ?? "");
                }
            }
            catch
            {
                // No config yet or unreadable: the caller falls back to the selfie's number.
            }
            return map;
        }

        // Name + icon for item ids. Without a resolvable icon the entry keeps an empty icon so the caller
        // falls back to its name-only rendering.
        public static Dictionary<int, ItemInfo> Items(IEnumerable<int> ids)
        {
            var map = new Dictionary<int, ItemInfo>();
            var icons = WebIcons.Icons;
            var config = GameSingleton.Existing<ConfigManager>();
            var dict = config?._Config_Item_Dict;
            if (config == null || dict == null)
            {
                return map;
            }
            foreach (var id in ids)
            {
                try
                {
                    // Duplicate ids in the input are looked up only once, and ids missing from the
                    // config table get no entry at all.
                    if (map.ContainsKey(id) || !dict.ContainsKey(id))
                    {
                        continue;
                    }
                    var row = dict[id];
                    if (row == null)
                    {
                        continue;
                    }
                    // Without a Chinese text the name becomes "#" and the id, and the English name
                    // falls back to that same text.
                    var zh = Text(config, row.ItemName, LanguageType.zh_CN) ?? "#" + id;
                    var en = Text(config, row.ItemName, LanguageType.English) ?? NonEmpty(row.ItemName_Local) ?? zh;
                    map[id] = new ItemInfo(
                        en,
                        zh,
                        icons.Resolve(GameNames.NonEmpty(row.WebIcon) ?? GameNames.NonEmpty(row.Icon)) ?? "");
                }
                catch
                {
                    // One unreadable item row must not hide the rest.
                }
            }
            return map;
        }

        // File URIs of the run's ending pictures (they live per save stem in the photo store).
        public static List<string> Photos(string stem)
        {
            try
            {
                var dir = GameCore.HotUpdate.EndingPhotoStore.GetDir();
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                {
                    return new List<string>();
                }
                // The wildcard only narrows the listing; the name must still start with "<main
                // file>.ending." or "<stem>.ending.".
                return Directory.EnumerateFiles(dir, stem + ".*.jpg")
                    .Where(path => Path.GetFileName(path).StartsWith(RunFiles.MainFile(stem) + ".ending.", System.StringComparison.OrdinalIgnoreCase)
                        || Path.GetFileName(path).StartsWith(stem + ".ending.", System.StringComparison.OrdinalIgnoreCase))
                    .OrderBy(path => path, System.StringComparer.OrdinalIgnoreCase)
                    .Select(path => new System.Uri(path).AbsoluteUri)
                    .ToList();
            }
            catch
            {
                return new List<string>();
            }
        }

        // Adds every held item in a list's stacks into the tally.
        private static void Count(Il2CppSystem.Collections.Generic.List<ItemSave> list, Dictionary<int, int> items)
        {
            if (list == null)
            {
                return;
            }
            for (var i = 0; i < list.Count; i++)
            {
                var stack = list[i];
                // Empty slots, ids of zero or less and non-positive counts are skipped, so they
                // never create a tally entry.
                if (stack != null && stack.ItemConfigId > 0 && stack.ItemCount > 0)
                {
                    // Stacks with the same item id are summed. For example, stacks of 3 and 2 of
                    // item 7 give items[7] = 5.
                    items[stack.ItemConfigId] = items.TryGetValue(stack.ItemConfigId, out var held) ? held + stack.ItemCount : stack.ItemCount;
                }
            }
        }

        private static Meter Meter(
            Il2CppSystem.Collections.Generic.Dictionary<int, int> attrs,
            Il2CppSystem.Collections.Generic.Dictionary<string, int> counters,
            int id,
            float scale)
        {
            if (attrs == null)
            {
                // With no attribute table, every meter comes back as the default value.
                return default;
            }
            var current = attrs.ContainsKey(id) ? attrs[id] : 0;
            // The maximum is read from its own backing store (LiveMax.Key).
            var key = LiveMax.Key(id + MaxOffset);
            var known = counters != null && counters.ContainsKey(key);
            // A missing counter is passed on as unknown, not as a maximum of zero.
            var maximum = LiveMax.Known(known, known ? counters[key] : 0);
            return Core.Meter.FromSave(current, maximum, scale);
        }

        private static float Scale()
        {
            try
            {
                return GameKey.Attr_ScalingRatio;
            }
            catch
            {
                // If the game's scaling ratio cannot be read, 1000 is used so the meters can still
                // be built.
                return 1000f;
            }
        }

        private static string Text(ConfigManager config, string key, LanguageType language) => GameNames.Translate(config, key, language)?.Trim();

        private static string NonEmpty(string text) => GameNames.NonEmpty(text)?.Trim();
    }
}
