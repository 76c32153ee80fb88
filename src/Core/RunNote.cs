/*
 * Stores a backup's player note as indented JSON and reads it back. ToJson writes only fields that
 * differ from their defaults, so Empty becomes {}. Parse fills any missing field with that same
 * default. Parse returns Empty for a non-object root or malformed JSON, and treats a field of the
 * wrong JSON type as absent.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace SaveBackups.Core
{
    /// <summary>
    /// What the player has recorded about one backup: when it was settled, whether it is pinned, its
    /// note, the seconds played, and when it was deleted. Stored as a small JSON document of its own,
    /// so the main save's bytes stay exactly as the game wrote them.
    /// </summary>
    public sealed record RunNote(DateTime? Settled, bool IsPinned, string Note, long PlayedSeconds, DateTime? DeletedAt)
    {
        /// <summary>
        /// Every field is at its default here, which is why ToJson writes it as an empty object and
        /// Parse falls back to it on bad input.
        /// </summary>
        public static readonly RunNote Empty = new(default, false, "", 0, default);

        public string ToJson()
        {
            using var buffer = new MemoryStream();
            // This inner block disposes the writer, flushing it, before buffer.ToArray reads the
            // bytes; reading inside it could return truncated output.
            using (var json = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = true }))
            {
                json.WriteStartObject();
                if (Settled is { } at)
                {
                    // The round-trip "o" format keeps the DateTime kind, which Time reads back
                    // with RoundtripKind.
                    json.WriteString("settled", at.ToString("o", CultureInfo.InvariantCulture));
                }

                if (IsPinned)
                {
                    json.WriteBoolean("pinned", true);
                }

                if (Note.Length > 0)
                {
                    json.WriteString("note", Note);
                }

                if (PlayedSeconds > 0)
                {
                    json.WriteNumber("played", PlayedSeconds);
                }

                if (DeletedAt is { } deleted)
                {
                    json.WriteString("deleted", deleted.ToString("o", CultureInfo.InvariantCulture));
                }

                json.WriteEndObject();
            }

            return Encoding.UTF8.GetString(buffer.ToArray());
        }

        public static RunNote Parse(string text)
        {
            try
            {
                using var document = JsonDocument.Parse(text);
                var root = document.RootElement;
                // Text such as "[1]" or "5" is valid JSON but not an object; TryGetProperty would
                // throw on it, so it reads as Empty instead.
                if (root.ValueKind != JsonValueKind.Object)
                {
                    return Empty;
                }

                return new RunNote(
                    Time(root, "settled"),
                    root.TryGetProperty("pinned", out var pinned) && pinned.ValueKind == JsonValueKind.True,
                    Notes.Clean(root.TryGetProperty("note", out var note) && note.ValueKind == JsonValueKind.String ? note.GetString() : ""),
                    root.TryGetProperty("played", out var played) && played.ValueKind == JsonValueKind.Number && played.TryGetInt64(out var seconds)
                        ? Math.Max(0, seconds)
                        : 0,
                    Time(root, "deleted"));
            }
            catch (JsonException)
            {
                // A damaged document reads as an empty note.
                return Empty;
            }
        }

        private static DateTime? Time(JsonElement root, string name)
        {
            // Text with an offset or a UTC marker is converted to UTC, while text with neither is
            // treated as local time before conversion.
            return root.TryGetProperty(name, out var element)
                && element.ValueKind == JsonValueKind.String
                && DateTime.TryParse(element.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at)
                    ? at.ToUniversalTime()
                    : null;
        }
    }
}
