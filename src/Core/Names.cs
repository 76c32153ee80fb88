using System.IO;

namespace SaveBackups.Core;

/// <summary>
/// Whether a name made up somewhere outside can be turned into a folder name
/// at all, before anything is done with it.
/// </summary>
public static class Names
{
    /// <summary>Whether <paramref name="name"/> is usable as a folder name.
    /// A backup carrying this must not be able to reach out of the save
    /// folder.</summary>
    public static bool IsSafe(string name) =>
        !string.IsNullOrEmpty(name)
        && name != "."
        && name != ".."
        && name.IndexOf('/') < 0
        && name.IndexOf('\\') < 0
        && name.IndexOf(':') < 0
        && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
}
