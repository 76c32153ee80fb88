namespace SaveBackups.Core;

/// <summary>
/// The game counter key a role's maximum is kept under.
/// </summary>
public static class LiveMax
{
    /// <summary>Namespaced so the keys stay apart from any others.</summary>
    public const string Prefix = "SaveBackups.Max.";

    /// <summary>The exact key the counter is read by: it appends the
    /// attribute id with no zero padding.</summary>
    public static string Key(int maxAttrId) =>
        Prefix + maxAttrId.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The maximum a counter holds, or 0 when there is no counter
    /// or it holds nothing yet.</summary>
    public static int Known(bool isKnown, int counter) =>
        isKnown && counter > 0 ? counter : 0;
}
