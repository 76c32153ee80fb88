namespace SaveBackups.Core;

/// <summary>What a save holds that the detail screen shows: the leading role's meters, the points and
/// the bag (item id to count).</summary>
public sealed record SaveStats(Meter Life, Meter Satiety, Meter Mood, Meter Stamina, int PlanningPoints,
    int SurvivalPoints, IReadOnlyDictionary<int, int> Items)
{
    public int ItemTotal => Items.Values.Sum();
}

/// <summary>A meter as the player reads it. A Max of 0 is not known.</summary>
public readonly record struct Meter(int Value, int Max)
{
    /// <summary>The game keeps meters multiplied by its scaling ratio (1000 for instance), so both are
    /// divided back and rounded; an unknown maximum of 0 stays 0.</summary>
    public static Meter FromSave(int current, int maximum, float scale) => new(Unscale(current, scale), Unscale(maximum, scale));

    // A ratio the game could not give would divide by zero, so the value is then taken as it is.
    static int Unscale(int value, float scale) =>
        scale > 0 ? (int)Math.Round(value / (double)scale, MidpointRounding.AwayFromZero) : value;
}
