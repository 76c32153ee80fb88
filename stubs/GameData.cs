// Stand-in for the game's save data and its file layer: the save sheet, the two kinds of snapshot, the
// save list's rows, and the files under <persistentDataPath>. JSON takes the place of the game's binary
// serializer, so a save written here reads back the same way the plug-in reads the game's.
using System.Text.Json;
using IL = Il2CppSystem.Collections.Generic;

namespace GameCore.HotUpdate;

public class GameSaveData
{
    public string FileName, Name;
    public int TurnIndex, FaithPoint, PlayerSelectId, DifficultyPresetId;
    public bool IsFinished;
    public SaveChildData CurSave;
}

/// <summary>One turn's state; a day snapshot holds just this.</summary>
public class SaveChildData
{
    public int Day, GameTime, SurvivalPoint, SurvivalTotalPoints, FaithSettledTotal, FaithSettledStages, PendingEndingChoiceEventId;
    public bool IsFaithSettled, PendingDaySettlement, PendingDeathChoice;
    public AgentSave LeadingRole;
    public IL.Dictionary<int, IL.List<AgentSave>> ChapterAgentMap = new();
    public IL.Dictionary<string, int> GameCounterDict = new();
}

public class AgentSave
{
    public int ConfigId, ShopConfigId;
    public IL.Dictionary<int, int> AttrDict = new();   // meter id -> value times GameKey.Attr_ScalingRatio
    public IL.List<ItemSave> ItemList = new();
}

public class ItemSave
{
    public int ItemConfigId, ItemCount;
}

public class HistoryChild
{
    public string FileName, Name;
    public int Turn, Day, GameTime, PlayerSelectId, DifficultyPresetId;
    public bool IsFinished;
}

public class RebirthDaySnapshot
{
    public string SaveFileName;
    public SaveChildData Child;
}

public class RebirthRoundSnapshot
{
    public string SaveFileName;
    public int TurnIndex;
    public GameSaveData Save;
}

public static class GameKey
{
    public const float Attr_ScalingRatio = 1000f;
}

public static class TemporaryFile
{
    internal static string DataPath = "";

    public static string GetRootPath() => Path.Combine(DataPath, "Saves");
    public static string GetFilePath(string name) => Path.Combine(GetRootPath(), name);

    /// <summary>Written beside the file and moved over it, so a crash never leaves half a save; keepBackup keeps the previous one as .bak.</summary>
    public static void WritFile(string path, byte[] bytes, bool keepBackup)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path + ".tmp", bytes);
        if (keepBackup && File.Exists(path)) File.Copy(path, path + ".bak", true);
        File.Move(path + ".tmp", path, true);
    }

    public static byte[] ReadFileBytes(string path) => File.Exists(path) ? File.ReadAllBytes(path) : null;

    public static void DeleteFile(string path)
    {
        if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>Every write here is whole when WritFile returns, so nothing is ever left pending.</summary>
    public static void FlushPendingWrites() { }
}

public static class MemoryPackToolsExpand
{
    static readonly JsonSerializerOptions Json = new() { IncludeFields = true };

    public static byte[] SerializeObject(this object value) => JsonSerializer.SerializeToUtf8Bytes(value, value.GetType(), Json);

    public static T DeserializeObject<T>(this byte[] bytes) =>
        bytes == null || bytes.Length == 0 ? default : JsonSerializer.Deserialize<T>(bytes, Json);
}

public static class EndingPhotoStore
{
    public static string GetDir() => Path.Combine(TemporaryFile.DataPath, "EndingPhotos");
}

public class EndingPhotoRequest
{
    public Il2CppSystem.Func<int, string> PathOf;
    public int Height, Quality;
}
