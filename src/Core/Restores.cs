namespace SaveBackups.Core;

/// <summary>Why BackupStore.Restore refused, as the Failed text Session tells apart. Each refusal
/// leaves the save as it was.</summary>
public static class Restores
{
    /// <summary>A file of the save cannot be opened for writing: the game or another program holds it.</summary>
    public const string Occupied = "a file of the save is in use";

    /// <summary>The backup records another save file than the stem it is filed under.</summary>
    public const string RunMismatch = "the backup is of another save file";

    /// <summary>The save on disk is another run (survivor or preset) than the backup's.</summary>
    public const string RunsDiffer = "the save on disk is another run than the backup's";

    /// <summary>The backup, or its main file, is missing.</summary>
    public const string FileGone = "the backup's save file is missing";
}
