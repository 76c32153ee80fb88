namespace SaveBackups.Core;

/// <summary>What a backup was taken for.</summary>
public enum BackupKind { Morning, Quit, Rebirth, Manual, Safety, Expedition, Wave, Ending, Imported, Timer }

/// <summary>Why a backup is going to the bin.</summary>
public enum BinReason { Deleted, Thinned }

/// <summary>What a setting presents itself as.</summary>
public enum SettingType { Flag, Number, Folder, Key }
