namespace SaveBackups.Core
{
    /// <summary>
    /// The files of one backup, named locally on disk. They all share one stem:
    ///
    ///     Run_story_block-15_abc123.bytes
    ///     Run_story_block-15_abc123.bytes.notes.json
    ///
    /// The stem is the main file's name without its extension. Backup and temporary files
    /// (.bak, .tmp, .sbtmp) never belong to a stem.
    /// </summary>
    public static class RunFiles
    {
        private const string MainExtension = ".bytes";

        /// <summary>The stem of a file name relative to its main file, or the name itself if it has none.</summary>
        public static string Stem(string fileName)
        {
            // A null name is treated as empty, and any folder part is dropped before matching.
            var name = Path.GetFileName(fileName ?? "");
            // Only the last .bytes is cut, case-insensitively; a name without it is its own stem.
            return name.EndsWith(MainExtension, StringComparison.OrdinalIgnoreCase)
                ? name[..^MainExtension.Length]
                : name;
        }

        public static string MainFile(string stem) => stem + MainExtension;

        /// <summary>True when a file name starts with the stem and a dot and is no backup or temporary file.</summary>
        public static bool Belongs(string stem, string fileName) =>
            !string.IsNullOrEmpty(stem)
            && fileName.StartsWith(stem + ".", StringComparison.OrdinalIgnoreCase)
            && !fileName.EndsWith(".bak", StringComparison.OrdinalIgnoreCase)
            && !fileName.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)
            && !fileName.Contains(".tmp", StringComparison.OrdinalIgnoreCase)
            && !fileName.EndsWith(".sbtmp", StringComparison.OrdinalIgnoreCase);

        /// <summary>All files in a folder that belong to a stem, in a stable order.</summary>
        public static IReadOnlyList<string> In(string folder, string stem)
        {
            if (!Directory.Exists(folder))
            {
                return Array.Empty<string>();
            }

            return Directory
                .EnumerateFiles(folder)
                .Select(Path.GetFileName)
                .Where(name => Belongs(stem, name))
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }
}
