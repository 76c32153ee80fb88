namespace SaveBackups.Core;

/// <summary>
/// The LIVE change-file key the action row's MAX text lives in.
/// </summary>
public static class LiveMax
{
    /// <summary>Namespaced so the keys stay apart from any others.</summary>
    public const string Prefix = "SaveBackups.Max.";

    /// <summary>The EXACT key the change-file API builds: it appends the
    /// attribute id with no zero padding.</summary>
    public static string Key(int maxAttrId) =>
        Prefix + maxAttrId.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>What the KEPT attempt had already learnt, or 0 when there is
    /// no kept attempt or it knows nothing yet.</summary>
    public static int Known(bool isKept, int kept) =>
        isKept && kept > 0 ? kept : 0;
}
