// Stand-in for the game's battle worlds (live only while a run is played) and the managers of the run's
// moments: the leading role's attributes, the camera, expeditions, zombie waves and the three story lines'
// endings. The methods the plug-in patches are NoInlining so Harmony really reaches them.
using System.Runtime.CompilerServices;
using ExiledToolkit.Game;
using GameCore.HotUpdate.Battle.Show;
using IL = Il2CppSystem.Collections.Generic;

namespace GameCore.HotUpdate.Battle.Logic
{
    /// <summary>A meter's id, and its maximum's at the meter's id plus 100.</summary>
    public enum AttrName { 力量 = 1, 精神 = 2, 体力 = 3, 血量 = 5, 力量上限 = 101, 精神上限 = 102, 体力上限 = 103, 血量上限 = 105 }

    public class BattleLogicWorld
    {
        public AgentManager _AgentManager;
        internal BattleLogicWorld(GameSaveData save) => _AgentManager = new AgentManager(new Agent(new AttributeComponent(save)));
    }

    public class AgentManager
    {
        readonly Agent _leading;
        internal AgentManager(Agent leading) => _leading = leading;
        public Agent GetLeadingRole() => _leading;
    }

    public class Agent
    {
        internal readonly object[] Components;
        internal Agent(params object[] components) => Components = components;
    }

    public static class AgentTools
    {
        public static T GetAgentComponent<T>(Agent agent) where T : class => agent?.Components.OfType<T>().FirstOrDefault();
    }

    /// <summary>The leading role's maxima, scaled like the meters: a base each, plus what the run's rebirths have added.</summary>
    public class AttributeComponent
    {
        readonly GameSaveData _save;
        public IL.Dictionary<AttrName, int> AttrDict = new();

        internal AttributeComponent(GameSaveData save)
        {
            _save = save;
            foreach (var max in new[] { AttrName.力量上限, AttrName.精神上限, AttrName.体力上限, AttrName.血量上限 }) AttrDict[max] = GameRules.BaseMax * GameRules.Scale;
        }

        public int GetTotalValue_Int(AttrName name) =>
            AttrDict.TryGetValue(name, out var value) ? value + (GameRules.Max(_save) - GameRules.BaseMax) * GameRules.Scale : 0;
    }

    public class ExploreManager
    {
        /// <summary>An expedition: four hours out, food and strength spent, one item found, and the run saved.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnCheckAndGo()
        {
            var manager = GameSingleton.Existing<GameSaveManager>();
            var save = manager?.GetGameSave();
            if (save == null) { GameRules.Say("no run, no expedition"); return; }
            var child = save.CurSave;
            GameRules.Change(save, AttrName.力量, -15);
            GameRules.Change(save, AttrName.体力, -30);
            child.GameTime = Math.Min(child.GameTime + 4 * 3600, 23 * 3600);
            var config = GameSingleton.Existing<ConfigManager>();
            var ids = config._Config_Item_Dict.Keys.Order().ToList();
            var found = ids[(child.Day + child.GameTime / 3600) % ids.Count];
            var bag = child.LeadingRole.ItemList;
            if (bag.FirstOrDefault(stack => stack.ItemConfigId == found) is { } held) held.ItemCount++;
            else bag.Add(new ItemSave { ItemConfigId = found, ItemCount = 1 });
            GameRules.Say($"expedition: found {config.Shown(config._Config_Item_Dict[found].ItemName)}");
            manager.SaveGame();
        }
    }

    public class TowerWaveManager
    {
        /// <summary>A wave runs from its start to the next morning; while it runs the world is not safe to save.</summary>
        internal bool IsWaveOn;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartWave()
        {
            var save = GameSingleton.Existing<GameSaveManager>()?.GetGameSave();
            if (save == null) { GameRules.Say("no run, no wave"); return; }
            if (IsWaveOn) { GameRules.Say("a zombie wave is already on"); return; }
            IsWaveOn = true;
            save.CurSave.GameTime = 22 * 3600;
            save.CurSave.SurvivalPoint += 10;
            GameRules.Change(save, AttrName.血量, -20);
            GameRules.Say("a zombie wave starts; nothing is saved until the morning");
        }

        internal void EndWave() => IsWaveOn = false;
    }

    /// <summary>What every line's ending does once confirmed: the choice is recorded, marked beside the save,
    /// photographed, and saved.</summary>
    internal static class Endings
    {
        public static void Confirm(string line, int endingId)
        {
            var manager = GameSingleton.Existing<GameSaveManager>();
            var save = manager?.GetGameSave();
            if (save == null) { GameRules.Say("no run, no ending"); return; }
            save.CurSave.PendingEndingChoiceEventId = endingId;
            save.IsFinished = true;
            var mark = $"{save.FileName}.ending.{endingId}";
            TemporaryFile.WritFile(TemporaryFile.GetFilePath(mark),
                System.Text.Encoding.UTF8.GetBytes(GameSaveManager.GetDayDescription(save.CurSave, save.CurSave.Day)), false);
            GameSingleton.Existing<BattleShowWorld>()?._CameraManager.CapturePlayerView(
                new EndingPhotoRequest { PathOf = new(_ => Path.Combine(EndingPhotoStore.GetDir(), mark + ".jpg")), Height = 1080, Quality = 90 },
                1920, 1080, 1920, 1080, 90);
            GameRules.Say($"{line} ending {endingId} confirmed");
            manager.SaveGame();
        }
    }

    public class LineEndingManager
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEndingEventConfirmed(int endingId) => Endings.Confirm("the main line's", endingId);
    }

    public class GirlLineEndingManager
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEndingEventConfirmed(int endingId) => Endings.Confirm("the girl line's", endingId);
    }

    public class WarehouseLineEndingManager
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEndingEventConfirmed(int endingId) => Endings.Confirm("the warehouse line's", endingId);
    }
}

namespace GameCore.HotUpdate.Battle.Show
{
    public class BattleShowWorld
    {
        public CameraManager _CameraManager = new();
    }

    public class CameraManager
    {
        // There is no scene to draw, so every picture is this 64x36 black JPEG
        // (made with ImageMagick: convert -size 64x36 xc:black -strip -quality 50).
        static readonly byte[] Blank = Convert.FromBase64String(
            "/9j/4AAQSkZJRgABAQAAAQABAAD/2wBDABALDA4MChAODQ4SERATGCgaGBYWGDEjJR0oOjM9PDkzODdASFxOQERXRTc4UG1RV19iZ2hnPk1xeXBkeFxlZ2P/wAALCAAkAEABAREA/8QAFQABAQAAAAAAAAAAAAAAAAAAAAf/xAAUEAEAAAAAAAAAAAAAAAAAAAAA/9oACAEBAAA/AJ+AAAAAAAAAAAAA/9k=");

        public bool CapturePlayerView(EndingPhotoRequest request, int width, int height, int viewWidth, int viewHeight, int quality)
        {
            var path = request.PathOf.Invoke(0);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, Blank);
            return true;
        }
    }
}
