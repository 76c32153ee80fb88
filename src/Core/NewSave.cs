using System;
using System.Globalization;

namespace SaveBackups.Core;

/// <summary>
/// Naming a brand new run's save, and the copying rules built on it.
/// </summary>
public static class NewSave
{
    /// <summary>A save stem for a brand new run, named after the clock.
    /// <paramref name="isTaken"/> says which stems are already in use; null
    /// when every candidate is taken.</summary>
    public static string FreeStem(DateTime localNow, Func<string, bool> isTaken)
    {
        // Second precision, so two new runs in the same second clash and get a suffix:
        // Save_2024_05_01_10_00_00 first, then _2, _3 and so on.
        var stem = "Save_" + localNow.ToString("yyyy_MM_dd_HH_mm_ss",
            CultureInfo.InvariantCulture);
        if (!isTaken(stem)) return stem;
        // Suffixes run from _2 to _99, so 99 stems are tried in all before giving up with null.
        for (int i = 2; i < 100; i++)    // never, unless the disk is broken
            if (!isTaken(stem + "_" + i)) return stem + "_" + i;
        return null;
    }

    /// <summary>The file renamed from one run's save under another, case
    /// insensitive like the whole mod.</summary>
    public static string Rename(string fileName, string fromStem, string toStem)
    {
        // The dot is needed so that stem "Save_1" does not rename "Save_10.json".
        if (!fileName.StartsWith(fromStem + ".",
            StringComparison.OrdinalIgnoreCase))
            return fileName;
        // Keeps the file's own casing after the stem. "save_a.Json" renamed from "Save_A" to "B"
        // gives "B.Json".
        return toStem + fileName.Substring(fromStem.Length);
    }

    /// <summary>Whether a file of a save is copied along with it: every
    /// file that belongs to the stem, except the ".bytes.ending." markers.
    /// </summary>
    public static bool IsCopied(string stem, string fileName) =>
        RunFiles.Belongs(stem, fileName)
        && fileName.IndexOf(".bytes.ending.",
            StringComparison.OrdinalIgnoreCase) < 0;
}
