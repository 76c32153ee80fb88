namespace SaveBackups.Core;

/// <summary>
/// Every setting of the mod, with the same defaults as the config.
/// </summary>
public sealed record Settings(
    string Root,
    bool OnMorning,
    bool OnQuit,
    bool BeforeRebirth,
    bool BeforeExpedition,
    bool BeforeWave,
    bool AtEnding,
    bool ReplaceLoadScreen,
    bool AutoBackupToasts,
    Limits Limits
)
{
    /// <summary>
    /// This is not one of the positional parameters, so the constructor leaves it as an empty
    /// string, never null; set it with an initializer or a with expression. As a record member it
    /// still counts in equality, and a copy made with with carries it over unless the copy sets it
    /// again.
    /// </summary>
    public string FolderSetting { get; init; } = "";

    /// <summary>Whether to make a backup on a timer.</summary>
    public bool OnTimer { get; init; }

    /// <summary>How many minutes between backups, when <see cref="OnTimer" /> is on.</summary>
    public int TimerMinutes { get; init; } = 20;

    /// <summary>Where a second copy of every backup goes. Empty is off.</summary>
    public string SecondFolder { get; init; } = "";

    /// <summary>Whether a backup also keeps a picture of the screen.</summary>
    public bool TakePictures { get; init; } = true;

    /// <summary>Whether a backup is checked against the save it came from.</summary>
    public bool Verify { get; init; } = true;

    /// <summary>Whether the load screen warns about a folder that is behind its own backup.</summary>
    public bool WarnWhenBehind { get; init; } = true;

    /// <summary>Whether the game's own snapshots are listed and can be copied.</summary>
    public bool ShowGameSnapshots { get; init; } = true;

    /// <summary>How many days the trash keeps.</summary>
    public int BinDays { get; init; } = 30;
}
