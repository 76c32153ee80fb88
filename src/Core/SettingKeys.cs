using System.Globalization;

namespace SaveBackups.Core;

/// <summary>One setting the page can show and change: its config entry and what its value is.</summary>
public sealed record SettingKey(string Id, string Section, string Key, SettingType Type);

/// <summary>Every setting that Plugin.Load binds but the UI size (the toolkit's own), in that order.</summary>
public static class SettingKeys
{
    public static readonly IReadOnlyList<SettingKey> All = new[]
    {
        Make("Controls", "BackupKey", SettingType.Key),
        Make("Backups", "Folder", SettingType.Folder),
        Make("Backups", "SecondFolder", SettingType.Folder),
        Make("Backups", "OnMorning", SettingType.Flag),
        Make("Backups", "OnQuit", SettingType.Flag),
        Make("Backups", "BeforeRebirth", SettingType.Flag),
        Make("Backups", "BeforeExpedition", SettingType.Flag),
        Make("Backups", "BeforeWave", SettingType.Flag),
        Make("Backups", "AtEnding", SettingType.Flag),
        Make("Backups", "OnTimer", SettingType.Flag),
        Make("Backups", "TimerMinutes", SettingType.Number),
        Make("Backups", "TakePictures", SettingType.Flag),
        Make("Backups", "Verify", SettingType.Flag),
        Make("Keep", "Morning", SettingType.Number),
        Make("Keep", "Quit", SettingType.Number),
        Make("Keep", "Rebirth", SettingType.Number),
        Make("Keep", "Manual", SettingType.Number),
        Make("Keep", "Safety", SettingType.Number),
        Make("Keep", "Expedition", SettingType.Number),
        Make("Keep", "Wave", SettingType.Number),
        Make("Keep", "Ending", SettingType.Number),
        Make("Keep", "Timer", SettingType.Number),
        Make("Keep", "KeepAllDays", SettingType.Number),
        Make("Keep", "DailyDays", SettingType.Number),
        Make("Keep", "PerLoop", SettingType.Flag),
        Make("Keep", "MaxTotalMB", SettingType.Number),
        Make("Keep", "TrashDays", SettingType.Number),
        Make("Screen", "ReplaceLoadScreen", SettingType.Flag),
        Make("Screen", "WarnWhenBehind", SettingType.Flag),
        Make("Screen", "ShowGameSnapshots", SettingType.Flag),
        Make("Toasts", "AutoBackupToasts", SettingType.Flag),
    };

    static SettingKey Make(string section, string key, SettingType type) => new(section + "." + key, section, key, type);

    /// <summary>The setting with that id, or null.</summary>
    public static SettingKey Find(string id) => All.FirstOrDefault(key => key.Id == id);

    /// <summary>The text as the config file writes it, or null when it is no value of the key's type.</summary>
    public static string Normalize(SettingKey key, string text)
    {
        var value = (text ?? "").Trim();
        switch (key.Type)
        {
            case SettingType.Flag:
                // The page's checkboxes say 1 or 0, a hand-written value says true or false.
                if (value == "1") return "true";
                if (value == "0") return "false";
                return bool.TryParse(value, out var flag) ? (flag ? "true" : "false") : null;
            case SettingType.Number:
                return int.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var number)
                    ? number.ToString(CultureInfo.InvariantCulture) : null;
            case SettingType.Folder:
                // Empty is the default folder; anything else must name a whole path the config line can hold.
                if (value.Length == 0) return "";
                return value.Any(char.IsControl) || value.IndexOfAny(Path.GetInvalidPathChars()) >= 0
                    || !Path.IsPathFullyQualified(value) ? null : value;
            default:
                // A key name is one word of letters and digits; Plugin turns it into the key itself.
                return value.Length > 0 && value.All(char.IsLetterOrDigit) ? value : null;
        }
    }
}
