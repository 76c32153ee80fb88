namespace SaveBackups.Core;

/// <summary>Thinning policy: keep all kept slots for KeepAllDays, then one per local day
/// up to DailyDays. Off = thinning disabled.</summary>
public sealed record Thinning(int KeepAllDays, int DailyDays, bool PerLoop)
{
    /// <summary>
    /// Zero KeepAllDays makes IsOn false, so PerLoop here has no effect.
    /// </summary>
    public static readonly Thinning Off = new(0, 0, true);

    /// <summary>Thinning is considered on when the fresh-detail window is positive.</summary>
    public bool IsOn => KeepAllDays > 0;
}
