/*
 * Turns one console message from the page into a typed command record. Parse splits the text on
 * '|', keeps the first part as the verb exactly as sent, and percent-decodes every later part
 * before matching the verb together with the argument count. Some commands check further. Flags
 * must be "1" or "0", and names and notes are read from the raw part through Notes.Decode. A
 * message that fails any step becomes Unknown holding the original text.
 */
namespace SaveBackups.Core;

/// <summary>One thing the page said, read from its console line (the text after the
/// <c>slmod|savebackups|</c> prefix). Anything that cannot be read is <see cref="Unknown"/>.</summary>
public abstract record PageCommand
{
    public sealed record Ready : PageCommand;
    public sealed record NoScript : PageCommand;
    public sealed record Close : PageCommand;
    public sealed record GameList : PageCommand;
    public sealed record NewGame : PageCommand;
    public sealed record OpenInRun : PageCommand;
    public sealed record BackUpNow : PageCommand;
    public sealed record Import : PageCommand;
    public sealed record ImportList : PageCommand;
    public sealed record BinEmpty : PageCommand;
    public sealed record Load(string FileName) : PageCommand;
    public sealed record OpenFolder(string Stem) : PageCommand;
    public sealed record BackUp(string Stem) : PageCommand;
    public sealed record DeleteSave(string Stem) : PageCommand;
    public sealed record Dismiss(string Stem) : PageCommand;
    public sealed record Duplicate(string Stem) : PageCommand;
    public sealed record Detail(string Stem) : PageCommand;
    public sealed record BinDeleteRun(string Stem) : PageCommand;
    public sealed record Restore(string Stem, string Id) : PageCommand;
    public sealed record BringBack(string Stem, string Id) : PageCommand;
    public sealed record Remove(string Stem, string Id) : PageCommand;
    public sealed record CopyAsNew(string Stem, string Id) : PageCommand;
    public sealed record Export(string Stem, string Id) : PageCommand;
    public sealed record BinPutBack(string Stem, string Id) : PageCommand;
    public sealed record BinDelete(string Stem, string Id) : PageCommand;
    /// <summary>
    /// Name is read from the still-encoded second part through Notes.Decode, not from the
    /// percent-decoded argument. A null from Notes.Decode makes the message Unknown, as it does for
    /// Note and SaveNote.
    /// </summary>
    public sealed record Rename(string Stem, string Name) : PageCommand;
    /// <summary>
    /// Built only when the third argument is exactly 1 or 0. "pin|a|b|1" gives Pin("a", "b", true),
    /// while "pin|a|b|yes" gives Unknown.
    /// </summary>
    public sealed record Pin(string Stem, string Id, bool IsPinned) : PageCommand;
    public sealed record Note(string Stem, string Id, string Text) : PageCommand;
    public sealed record RunPin(string Stem, bool IsPinned) : PageCommand;
    public sealed record SaveNote(string Stem, string Text) : PageCommand;
    /// <summary>
    /// Both flags must read 1 or 0. IsAll comes from the second argument and WithExtras from the
    /// third.
    /// </summary>
    public sealed record ExportRun(string Stem, bool IsAll, bool WithExtras) : PageCommand;
    public sealed record ImportFile(string File) : PageCommand;
    public sealed record SnapshotAsNew(string Stem, string File) : PageCommand;
    public sealed record Set(string Id, string Value) : PageCommand;
    public sealed record Typing(bool IsTyping) : PageCommand;
    /// <summary>
    /// Holds the whole unsplit text Parse received, which is null when Parse was given null.
    /// </summary>
    public sealed record Unknown(string Text) : PageCommand;

    /// <summary>Reads one message. Every argument is percent-encoded by the page, so a separator
    /// inside a name or note cannot split it; notes and names go through <see cref="Notes.Decode"/>.</summary>
    public static PageCommand Parse(string text)
    {
        // Null reads as empty text, which splits into the single verb "". That verb matches no
        // case, so the result is Unknown.
        var parts = (text ?? "").Split('|');
        // The verb itself is not decoded, so it must match a case below exactly and in lower case.
        // Empty arguments pass: "load|" gives Load("").
        var args = parts.Skip(1).Select(Decode).ToArray();
        // A part that does not decode, or the wrong number of arguments, leaves the whole message unread.
        if (args.Any(arg => arg == null)) return new Unknown(text);
        string A(int i) => args[i];
        // The argument count is part of the match, so an extra or missing separator gives a pair
        // no case names. "ready|x" is ("ready", 1) and falls to null. Cases that check a flag or
        // decode a note also yield null on a bad value.
        PageCommand command = (parts[0], args.Length) switch
        {
            ("ready", 0) => new Ready(),
            ("noscript", 0) => new NoScript(),
            ("close", 0) => new Close(),
            ("gamelist", 0) => new GameList(),
            ("newgame", 0) => new NewGame(),
            ("openinrun", 0) => new OpenInRun(),
            ("backupnow", 0) => new BackUpNow(),
            ("import", 0) => new Import(),
            ("importlist", 0) => new ImportList(),
            ("binempty", 0) => new BinEmpty(),
            ("load", 1) => new Load(A(0)),
            ("openfolder", 1) => new OpenFolder(A(0)),
            ("backup", 1) => new BackUp(A(0)),
            ("deletesave", 1) => new DeleteSave(A(0)),
            ("dismiss", 1) => new Dismiss(A(0)),
            ("duplicate", 1) => new Duplicate(A(0)),
            ("detail", 1) => new Detail(A(0)),
            ("bindeleterun", 1) => new BinDeleteRun(A(0)),
            ("restore", 2) => new Restore(A(0), A(1)),
            ("bringback", 2) => new BringBack(A(0), A(1)),
            ("remove", 2) => new Remove(A(0), A(1)),
            ("copyasnew", 2) => new CopyAsNew(A(0), A(1)),
            ("export", 2) => new Export(A(0), A(1)),
            ("binputback", 2) => new BinPutBack(A(0), A(1)),
            ("bindelete", 2) => new BinDelete(A(0), A(1)),
            ("rename", 2) => Notes.Decode(parts[2]) is { } name ? new Rename(A(0), name) : null,
            ("pin", 3) => Flag(A(2)) is { } pinned ? new Pin(A(0), A(1), pinned) : null,
            ("note", 3) => Notes.Decode(parts[3]) is { } note ? new Note(A(0), A(1), note) : null,
            ("runpin", 2) => Flag(A(1)) is { } pinned ? new RunPin(A(0), pinned) : null,
            ("savenote", 2) => Notes.Decode(parts[2]) is { } saveNote ? new SaveNote(A(0), saveNote) : null,
            ("exportrun", 3) => Flag(A(1)) is { } all && Flag(A(2)) is { } extras ? new ExportRun(A(0), all, extras) : null,
            ("importfile", 1) => new ImportFile(A(0)),
            ("snapshotasnew", 2) => new SnapshotAsNew(A(0), A(1)),
            ("set", 2) => new Set(A(0), A(1)),
            ("typing", 1) => Flag(A(0)) is { } typing ? new Typing(typing) : null,
            _ => null,
        };
        // Every null from the switch turns into Unknown with the original text, so Parse itself
        // never returns null.
        return command ?? new Unknown(text);
    }

    /// <summary>
    /// Gives null only when Uri.UnescapeDataString throws UriFormatException, and Parse then reads
    /// the whole message as Unknown.
    /// </summary>
    static string Decode(string part)
    {
        try { return Uri.UnescapeDataString(part); }
        catch (UriFormatException) { return null; }
    }

    /// <summary>Flags travel as 1 or 0; anything else is no flag.</summary>
    static bool? Flag(string text) => text switch { "1" => true, "0" => false, _ => null };
}
