namespace SaveBackups.Core
{
    /// <summary>
    /// Decides which backups the retention rules ask to delete. Pure: takes a snapshot and the limits,
    /// returns the doomed entries — no I/O, so every rule is unit-testable.
    ///
    /// Two steps:
    /// 1. thinning: per run and kind, unpinned backups beyond the count limit for that kind go, the
    ///    newest stay; if thinning is on, each run is also thinned by age;
    /// 2. space: if what survives the thinning is still over the size ceiling, the oldest unpinned
    ///    backups that are not the newest of their run go until the total fits.
    /// </summary>
    public static class Retention
    {
        /// <summary>
        /// Thinning is applied first so the size check only counts what would survive it; an entry
        /// doomed by both steps is listed once, in the original order of all.
        /// </summary>
        public static IReadOnlyList<BackupMeta> Plan(IReadOnlyList<BackupMeta> all, Limits limits)
        {
            var thinned = Thin(all, limits).ToHashSet();
            var kept = all.Where(meta => !thinned.Contains(meta)).ToList();
            var space = OverSpace(kept, limits.MaxTotalBytes).ToHashSet();
            return all.Where(meta => thinned.Contains(meta) || space.Contains(meta)).ToList();
        }
        /// <summary>
        /// Pinned entries are excluded from the count step, so they don't use up a kind's
        /// allowance; with a limit of 3 and two pins, three unpinned copies still stay.
        /// </summary>
        public static IReadOnlyList<BackupMeta> Thin(IReadOnlyList<BackupMeta> all, Limits limits)
        {
            // Build O(N) sets while preserving the original selection order.
            var doomedSet = new HashSet<BackupMeta>();

            foreach (var kindRun in all.Where(meta => !meta.IsPinned).GroupBy(meta => (meta.Stem, meta.Kind)))
            {
                var keep = limits.For(kindRun.Key.Kind);
                // A limit of zero or less means no count limit for that kind, not delete
                // everything.
                if (keep <= 0)
                {
                    continue;
                }

                foreach (var meta in kindRun.OrderByDescending(meta => meta.CreatedUtc).Skip(keep))
                {
                    doomedSet.Add(meta);
                }
            }

            if (limits.Thin.IsOn)
            {
                foreach (var run in all.GroupBy(meta => meta.Stem))
                {
                    foreach (var meta in ThinRun(run.ToList(), limits.Thin))
                    {
                        doomedSet.Add(meta);
                    }
                }
            }

            // Filtering all by the set removes duplicates between the two passes and keeps the
            // caller's order.
            return all.Where(doomedSet.Contains).ToList();
        }

        /// <summary>
        /// The entries to delete once the kept set is over the size ceiling: automatic kinds before
        /// manual and imported ones, oldest first, until the kept set fits. Pinned entries and the
        /// newest entry of each run are never offered; if they alone are over the ceiling, nothing
        /// more is offered and the total stays where it is.
        /// </summary>
        public static IReadOnlyList<BackupMeta> OverSpace(IReadOnlyList<BackupMeta> kept, long maxBytes)
        {
            if (maxBytes <= 0)
            {
                return Array.Empty<BackupMeta>();
            }

            // The newest of each run is held back so a run is never wiped out by the size ceiling
            // alone.
            var newestOfRun = NewestOfEachRun(kept);
            var total = kept.Sum(meta => meta.Bytes);
            var doomed = new List<BackupMeta>();
            // Automatic kinds sort as 0 and manual or imported as 1, so every eligible automatic
            // copy goes before any manual one, whatever its age.
            foreach (var meta in kept.Where(meta => !meta.IsPinned && !newestOfRun.Contains(meta))
                         .OrderBy(meta => meta.Kind is BackupKind.Manual or BackupKind.Imported ? 1 : 0)
                         .ThenBy(meta => meta.CreatedUtc))
            {
                // Checked before each removal, so an already fitting set yields nothing and
                // removal stops at the first copy that brings the total under the ceiling.
                if (total <= maxBytes)
                {
                    break;
                }

                doomed.Add(meta);
                total -= meta.Bytes;
            }

            return doomed;
        }

        private static HashSet<BackupMeta> NewestOfEachRun(IEnumerable<BackupMeta> all)
        {
            return all.GroupBy(meta => meta.Stem).Select(run => run.OrderByDescending(meta => meta.CreatedUtc).First()).ToHashSet();
        }

        /// <summary>
        /// Thins one run by age in days, measured from its newest backup. Within the daily window one
        /// backup is kept per turn and day; anything older goes, unless per-loop thinning is on, which
        /// keeps the newest of each turn that has nothing newer left. The newest backup, pinned
        /// backups and kinds that don't thin are never returned.
        /// </summary>
        private static IEnumerable<BackupMeta> ThinRun(IReadOnlyList<BackupMeta> run, Thinning thin)
        {
            var newest = run.OrderByDescending(meta => meta.CreatedUtc).First();
            var turn = newest.Run.Progress.Turn;
            var day = newest.Run.Progress.Day;
            var thinnable = run.Where(meta => !meta.IsPinned && meta != newest && BackupKinds.Thins(meta.Kind)).ToList();
            // Copies from another turn get int.MaxValue, so they never fall in the daily window
            // and always count as older; a day earlier than the newest's gives 0 rather than a
            // negative age.
            int Age(BackupMeta meta) => meta.Run.Progress.Turn == turn ? Math.Max(0, day - meta.Run.Progress.Day) : int.MaxValue;
            // With KeepAllDays 2 and DailyDays 5, ages 2 to 6 are daily and age 7 and up are
            // older; a negative DailyDays counts as zero, leaving no daily window.
            var daily = thinnable.Where(meta => Age(meta) >= thin.KeepAllDays && Age(meta) < thin.KeepAllDays + Math.Max(0, thin.DailyDays) && Age(meta) != int.MaxValue).ToList();
            var older = thinnable.Where(meta => Age(meta) >= thin.KeepAllDays + Math.Max(0, thin.DailyDays)).ToList();

            foreach (var block in daily.GroupBy(meta => (meta.Run.Progress.Turn, meta.Run.Progress.Day)))
            {
                // The newest copy of each turn and day stays; the rest of that day goes.
                foreach (var meta in block.OrderByDescending(meta => meta.CreatedUtc).Skip(1))
                {
                    yield return meta;
                }
            }

            if (!thin.PerLoop)
            {
                foreach (var meta in older)
                {
                    yield return meta;
                }

                yield break;
            }

            // Turns still present among the newer copies need no older keeper, so their older
            // copies all go; a turn with nothing newer keeps its newest.
            var newerBlocks = run.Where(meta => !older.Contains(meta)).Select(meta => meta.Run.Progress.Turn).ToHashSet();
            foreach (var block in older.GroupBy(meta => meta.Run.Progress.Turn))
            {
                var keep = newerBlocks.Contains(block.Key) ? 0 : 1;
                foreach (var meta in block.OrderByDescending(meta => meta.CreatedUtc).Skip(keep))
                {
                    yield return meta;
                }
            }
        }
    }
}
