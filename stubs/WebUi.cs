// Stand-in for the game's web UI (a host): a plain page on http://127.0.0.1:<port>/ that runs the
// installed scripts and every call given to it, and hands each console.log line back as a page
// message. Every call is printed too, so a run with no browser still shows what the page was told.
using System.Net;
using System.Text;
using System.Text.Json;
using ExiledToolkit.Web;

namespace Stubs;

public static class WebUi
{
    const int CutAt = 200;
    static readonly object Gate = new();
    static readonly Dictionary<string, string> Scripts = new();
    static readonly List<string> Calls = new();
    static int _document;
    static DateTime _lastPoll;
    static HttpListener _listener;

    public static void Start(int port)
    {
        _listener = new HttpListener();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        Console.WriteLine($"web UI on http://127.0.0.1:{port}/");
        var listener = _listener;
        Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Answer(context));
            }
        });
    }

    public static void Stop()
    {
        _listener?.Close();
        _listener = null;
        lock (Gate) Monitor.PulseAll(Gate);
    }

    /// <summary>A page has asked for calls lately, so something would answer a check.</summary>
    internal static bool HasDocument
    {
        get { lock (Gate) return _document > 0 && DateTime.UtcNow - _lastPoll < TimeSpan.FromSeconds(30); }
    }

    /// <summary>Every document served from now on runs the script; the open one gets it at once.</summary>
    internal static void Install(string name, string script)
    {
        Console.WriteLine($"page <- install {name} ({script.Length} chars)");
        lock (Gate) Scripts[name] = script;
        Run(script, echo: false);
    }

    internal static void Run(string js, bool echo = true)
    {
        if (echo) Console.WriteLine("page <- " + Cut(js));
        lock (Gate)
        {
            Calls.Add(js);
            Monitor.PulseAll(Gate);
        }
    }

    static void Answer(HttpListenerContext context)
    {
        var request = context.Request;
        try
        {
            switch (request.HttpMethod, request.Url.AbsolutePath)
            {
                case ("GET", "/"):
                    Send(context, "text/html", Document());
                    break;
                case ("GET", "/calls"):
                    var calls = Take(int.TryParse(request.QueryString["doc"], out var doc) ? doc : 0);
                    if (calls == null) context.Response.StatusCode = 410;
                    else Send(context, "application/json", JsonSerializer.Serialize(calls));
                    break;
                case ("GET", "/file"):
                    // The game's own browser shows the mod's file:// pictures; a page served over http may
                    // not, so the document asks for them here, and only for files of the game's data folder.
                    var path = Path.GetFullPath(request.QueryString["path"] ?? "");
                    if (path.StartsWith(Path.GetFullPath(UnityEngine.Application.persistentDataPath) + "/") && File.Exists(path))
                        Send(context, "image/jpeg", File.ReadAllBytes(path));
                    else context.Response.StatusCode = 404;
                    break;
                case ("POST", "/log"):
                    var line = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
                    Console.WriteLine("page -> " + Cut(line));
                    PageInbox.Deliver(line);
                    break;
                default:
                    context.Response.StatusCode = 404;
                    break;
            }
        }
        catch (Exception error) when (_listener != null)
        {
            Console.WriteLine("web UI: " + error.Message);
        }
        catch (Exception) { } // stopped while answering: nothing is listening for the answer
        try { context.Response.Close(); } catch (Exception) { }
    }

    // A new document starts from the installed scripts; calls meant for the one before it are gone.
    static string Document()
    {
        int doc;
        string scripts;
        lock (Gate)
        {
            doc = ++_document;
            _lastPoll = DateTime.UtcNow;
            Calls.Clear();
            scripts = JsonSerializer.Serialize(Scripts.Values);
        }
        return "<!doctype html><html><head><meta charset=\"utf-8\"><title>Game web UI</title></head><body>"
            + "<div id=\"toasts\" style=\"position:fixed;right:1em;bottom:1em;z-index:2147483647;font:14px sans-serif\"></div>"
            + "<script>(()=>{const doc=" + doc + ",scripts=" + scripts + ",write=console.log.bind(console);let sent=Promise.resolve();"
            + "console.log=(...a)=>{write(...a);const t=a.map(String).join(' ');sent=sent.then(()=>fetch('/log',{method:'POST',body:t})).catch(()=>{});};"
            + "addEventListener('error',e=>console.log('page error: '+e.message));"
            + "const run=code=>{const s=document.createElement('script');s.text=code;document.head.append(s);s.remove();};"
            + "scripts.forEach(run);"
            + "new MutationObserver(()=>document.querySelectorAll('img[src^=\"file:\"]').forEach(i=>i.src='/file?path='+encodeURIComponent(decodeURIComponent(new URL(i.src).pathname))))"
            + ".observe(document,{subtree:true,childList:true,attributes:true,attributeFilter:['src']});"
            + "(async()=>{for(;;){try{const r=await fetch('/calls?doc='+doc);if(r.status==410)return;if(!r.ok)throw 0;(await r.json()).forEach(run);}"
            + "catch{await new Promise(z=>setTimeout(z,1000));}}})();})();</script></body></html>";
    }

    /// <summary>The calls waiting for this document, after waiting a while for one; null once it is not the open one.</summary>
    static List<string> Take(int doc)
    {
        lock (Gate)
        {
            var until = DateTime.UtcNow.AddSeconds(20);
            while (doc == _document && Calls.Count == 0 && _listener != null && DateTime.UtcNow < until)
            {
                _lastPoll = DateTime.UtcNow;
                Monitor.Wait(Gate, until - DateTime.UtcNow);
            }
            _lastPoll = DateTime.UtcNow;
            if (doc != _document) return null;
            var calls = Calls.ToList();
            Calls.Clear();
            return calls;
        }
    }

    static void Send(HttpListenerContext context, string type, string text) => Send(context, type + "; charset=utf-8", Encoding.UTF8.GetBytes(text));

    static void Send(HttpListenerContext context, string type, byte[] bytes)
    {
        context.Response.ContentType = type;
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes);
    }

    static string Cut(string text) => text.Length <= CutAt ? text : text[..CutAt] + "…";
}
