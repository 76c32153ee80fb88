// Stand-in for the maker's toolkit, its web side: installing a mod's script into the game's web UI
// (Stubs.WebUi here), the page's console lines as messages, the keyboard, and the item icons.
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;
using BepInEx;

namespace ExiledToolkit.Web;

public static class JsText
{
    // The default encoder escapes < > & and every non-ASCII character, so the literal is safe in any script.
    public static string Literal(string text) => JsonSerializer.Serialize(text ?? "");
}

public sealed class WebPage(Assembly assembly, string resourceName, string api, string noScriptMessage, Action<string> log)
{
    const double CheckSeconds = 3;
    string _script;
    bool _isTried;
    double _checkAt;

    public void Install()
    {
        _isTried = true;
        if (_script == null)
        {
            using var stream = assembly.GetManifestResourceStream(resourceName);
            if (stream == null) { log($"page script {resourceName} is missing from {assembly.GetName().Name}"); return; }
            _script = new StreamReader(stream).ReadToEnd();
        }
        Stubs.WebUi.Install(resourceName, _script);
    }

    /// <summary>A page that navigated away lost the script; the page's own console says so.</summary>
    public void KeepInstalled(double now)
    {
        if (!_isTried) { Install(); _checkAt = now + CheckSeconds; return; }
        if (_script == null || now < _checkAt || !Stubs.WebUi.HasDocument) return;
        _checkAt = now + CheckSeconds;
        Stubs.WebUi.Run(api + "||console.log(" + JsText.Literal(noScriptMessage) + ")", echo: false);
    }

    public void Run(string js) => Stubs.WebUi.Run(js);
}

public static class PageInbox
{
    static readonly List<PageMailbox> Boxes = new();

    public static PageMailbox Listen(string prefix)
    {
        var box = new PageMailbox(prefix);
        lock (Boxes) Boxes.Add(box);
        return box;
    }

    /// <summary>One line the page wrote on its console; the web server's thread calls this.</summary>
    public static void Deliver(string consoleLine)
    {
        lock (Boxes)
            foreach (var box in Boxes.Where(box => consoleLine.StartsWith(box.Prefix, StringComparison.Ordinal)))
                box.Messages.Enqueue(consoleLine[box.Prefix.Length..]);
    }
}

public sealed class PageMailbox
{
    internal PageMailbox(string prefix) => Prefix = prefix;
    public string Prefix { get; }
    internal ConcurrentQueue<string> Messages { get; } = new();
    public bool TryTake(out string message) => Messages.TryDequeue(out message);
}

/// <summary>Held while a text field on the page has the keyboard, so the game's keys stay quiet.</summary>
public sealed class WebKeyboard
{
    internal static int Claimed;
    public bool IsClaimed { get; private set; }

    public void Claim()
    {
        if (IsClaimed) return;
        IsClaimed = true;
        Claimed++;
    }

    public void Release()
    {
        if (!IsClaimed) return;
        IsClaimed = false;
        Claimed--;
    }
}

public static class WebIcons
{
    public static IconIndex Icons { get; private set; } = new(new Dictionary<string, string>());

    // The toolkit draws the game's item icons out to files; here they are whatever pictures are in
    // BepInEx/icons, by file name.
    public static void StartScan()
    {
        var folder = Path.Combine(Paths.BepInExRootPath, "icons");
        var found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (Directory.Exists(folder))
            foreach (var file in Directory.EnumerateFiles(folder, "*.png"))
                found.TryAdd(Path.GetFileNameWithoutExtension(file), new Uri(file).AbsoluteUri);
        Icons = new IconIndex(found);
    }
}

public sealed class IconIndex
{
    readonly IReadOnlyDictionary<string, string> _urls;
    internal IconIndex(IReadOnlyDictionary<string, string> urls) => _urls = urls;

    /// <summary>The icon's file URL, or null when there is none by that name.</summary>
    public string Resolve(string name) => name != null && _urls.TryGetValue(name, out var url) ? url : null;
}
