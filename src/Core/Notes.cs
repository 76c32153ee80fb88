using System;
using System.Text;

namespace SaveBackups.Core;

/// <summary>
/// Player notes, cleaned for anything larger than the <see cref="MaxLength"/>.
/// <see cref="Clean"/> is the line both ends share.
/// </summary>
public static class Notes
{
    /// <summary>Characters kept, after the control-char sanitising.</summary>
    public const int MaxLength = 200;

    /// <summary>A note off the wire, percent-encoded so separators inside it
    /// cannot split the message. <c>null</c> when it cannot be
    /// decoded.</summary>
    public static string Decode(string encoded)
    {
        try { return Clean(Uri.UnescapeDataString(encoded)); }
        catch (UriFormatException) { return null; }
    }

    /// <summary>Control characters become spaces, the text is trimmed and cut
    /// to <see cref="MaxLength"/> with no ellipsis.</summary>
    public static string Clean(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        // Capacity is only a hint. The builder still grows when the text is longer than MaxLength.
        var sb = new StringBuilder(Math.Min(text.Length, MaxLength));
        foreach (var c in text) sb.Append(char.IsControl(c) ? ' ' : c);
        var clean = sb.ToString().Trim();
        // The length is checked after trimming, so spaces at the ends and control characters there
        // never count toward the limit.
        if (clean.Length <= MaxLength) return clean;
        // Never split a surrogate pair, never leave a trailing space.
        var cut = char.IsHighSurrogate(clean[MaxLength - 1])
            ? MaxLength - 1 : MaxLength;
        // A high surrogate at index 199 would be cut from its pair, so only 199 characters are
        // kept then. Trimming again drops a space left at the cut point.
        return clean.Substring(0, cut).TrimEnd();
    }
}
