using System.Globalization;
using System.Text;
using System.Text.Json;

namespace SaveBackups.Core;

/// <summary>One backup, as its folder's backup.json records it.</summary>
public sealed record BackupMeta(string Id, string Stem, BackupKind Kind, DateTime CreatedUtc, RunFacts Run, long Bytes,
    string GameVersion, bool HasShot)
{
    public bool IsPinned { get; init; }
    public string Note { get; init; } = "";
    public string DayText { get; init; } = "";

    /// <summary>Null when the backup was made without them; the detail screen reads them later.</summary>
    public SaveStats Stats { get; init; }

    public string ToJson()
    {
        using var buffer = new MemoryStream();
        using (var json = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = true }))
        {
            json.WriteStartObject();
            json.WriteString("id", Id);
            json.WriteString("stem", Stem);
            json.WriteString("kind", BackupKinds.Id(Kind));
            json.WriteString("created", CreatedUtc.ToString("o", CultureInfo.InvariantCulture));
            json.WriteNumber("bytes", Bytes);
            json.WriteString("version", GameVersion);
            json.WriteBoolean("shot", HasShot);
            json.WriteBoolean("pinned", IsPinned);
            json.WriteString("note", Note);
            json.WriteString("dayText", DayText);
            json.WriteStartObject("run");
            json.WriteString("file", Run.FileName);
            json.WriteString("name", Run.Name);
            json.WriteNumber("turn", Run.Progress.Turn);
            json.WriteNumber("day", Run.Progress.Day);
            json.WriteNumber("time", Run.Progress.GameTime);
            json.WriteNumber("survivor", Run.SurvivorId);
            json.WriteNumber("preset", Run.PresetId);
            json.WriteBoolean("finished", Run.IsFinished);
            json.WriteEndObject();
            if (Stats is { } stats)
            {
                json.WriteStartObject("stats");
                foreach (var (name, meter) in new[] { ("life", stats.Life), ("satiety", stats.Satiety), ("mood", stats.Mood), ("stamina", stats.Stamina) })
                {
                    json.WriteStartArray(name);
                    json.WriteNumberValue(meter.Value);
                    json.WriteNumberValue(meter.Max);
                    json.WriteEndArray();
                }

                json.WriteNumber("planning", stats.PlanningPoints);
                json.WriteNumber("survival", stats.SurvivalPoints);
                json.WriteStartObject("items");
                foreach (var (item, count) in stats.Items) json.WriteNumber(item.ToString(CultureInfo.InvariantCulture), count);
                json.WriteEndObject();
                json.WriteEndObject();
            }

            json.WriteEndObject();
        }

        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    /// <summary>Null when the text is no backup record. A missing or odd field reads as its default, so a
    /// record from an older version or edited by hand still lists.</summary>
    public static BackupMeta Parse(string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            var run = Prop(root, "run");
            var facts = new RunFacts(Str(run, "file"), Str(run, "name"),
                new Progress((int)Num(run, "turn"), (int)Num(run, "day"), (int)Num(run, "time")),
                (int)Num(run, "survivor"), (int)Num(run, "preset"), Flag(run, "finished"));
            var created = Prop(root, "created") is { ValueKind: JsonValueKind.String } at
                && DateTime.TryParse(at.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var time)
                    ? time.ToUniversalTime() : default;
            // A kind from a newer version counts as manual, the kind no rule thins.
            var kind = BackupKinds.TryParse(Str(root, "kind"), out var known) ? known : BackupKind.Manual;
            return new BackupMeta(Str(root, "id"), Str(root, "stem"), kind, created, facts, Num(root, "bytes"),
                Str(root, "version"), Flag(root, "shot"))
            {
                IsPinned = Flag(root, "pinned"),
                Note = Notes.Clean(Str(root, "note")),
                DayText = Str(root, "dayText"),
                Stats = StatsOf(Prop(root, "stats")),
            };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    static SaveStats StatsOf(JsonElement stats)
    {
        if (stats.ValueKind != JsonValueKind.Object) return null;
        var items = new Dictionary<int, int>();
        if (Prop(stats, "items") is { ValueKind: JsonValueKind.Object } bag)
            foreach (var item in bag.EnumerateObject())
                if (int.TryParse(item.Name, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id)) items[id] = Int(item.Value);
        return new SaveStats(MeterOf(stats, "life"), MeterOf(stats, "satiety"), MeterOf(stats, "mood"), MeterOf(stats, "stamina"),
            (int)Num(stats, "planning"), (int)Num(stats, "survival"), items);
    }

    static Meter MeterOf(JsonElement stats, string name) =>
        Prop(stats, name) is { ValueKind: JsonValueKind.Array } pair && pair.GetArrayLength() == 2 ? new Meter(Int(pair[0]), Int(pair[1])) : default;

    static JsonElement Prop(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) ? value : default;

    static string Str(JsonElement element, string name) => Prop(element, name) is { ValueKind: JsonValueKind.String } value ? value.GetString() : "";

    static long Num(JsonElement element, string name) =>
        Prop(element, name) is { ValueKind: JsonValueKind.Number } value && value.TryGetInt64(out var number) ? number : 0;

    static int Int(JsonElement value) => value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number) ? number : 0;

    static bool Flag(JsonElement element, string name) => Prop(element, name).ValueKind == JsonValueKind.True;
}

/// <summary>A backup in the trash: when and why it went there, and whether it has a picture.</summary>
public sealed record BinEntry(BackupMeta Meta, DateTime BinnedUtc, BinReason Why, bool HasShot);
