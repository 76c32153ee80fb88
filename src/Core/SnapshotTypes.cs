/*
 * Positional records hold one snapshot's file, progress, size, write time and stats, and group a
 * stem's current stats, backups, snapshots, photos and int-keyed items.
 */
using System;
using System.Collections.Generic;

namespace SaveBackups.Core;

public sealed record ItemInfo(string En, string Zh, string Icon);

public sealed record GameSnap(string File, bool IsRound, Progress Progress, long Bytes, DateTime WrittenUtc, SaveStats Stats);

public sealed record RunDetail(
    string Stem, SaveStats Now,
    IReadOnlyList<BackupMeta> Backups, IReadOnlyList<GameSnap> Snaps,
    IReadOnlyList<string> Photos, IReadOnlyDictionary<int, ItemInfo> Items);
