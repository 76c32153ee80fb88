namespace SaveBackups.Adapters;

using System;
using System.Reflection;
using UnityEngine;

/// <summary>The page the backups are shown on. ScriptResource is the script embedded in the assembly that
/// is installed on the page; every call goes through the object it exposes as Api.</summary>
internal sealed class WebPage
{
    const string ScriptResource = "SaveBackups.page.js";
    const string Api = "window.__slsavebackups";

    readonly ExiledToolkit.Web.WebPage _page;
    readonly Action<string> _log;
    public WebPage(Action<string> log)
    {
        _log = log;
        _page = new ExiledToolkit.Web.WebPage(typeof(WebPage).Assembly, ScriptResource, Api,
            "slmod|savebackups|noscript", log);
    }
    /// <summary>
    /// Set from outside; the class itself never reads it before running calls.
    /// </summary>
    public bool IsReady { get; set; }
    public void KeepInstalled(double now) => _page.KeepInstalled(now);
    public void Install() => _page.Install();
    /// <summary>
    /// JSON is passed as a quoted script string literal, so its content cannot break out of the
    /// call expression.
    /// </summary>
    public void Open(string viewJson) => Run($".open({ExiledToolkit.Web.JsText.Literal(viewJson)})");
    /// <summary>Refreshes what is already on the page.</summary>
    public void Show(string viewJson) => Run($".show({ExiledToolkit.Web.JsText.Literal(viewJson)})");
    public void Nudge() => Run(".nudge()");
    public void Close() => Run(".close()");
    /// <summary>The detail of one backup.</summary>
    public void Detail(string detailJson) => Run($".detail({ExiledToolkit.Web.JsText.Literal(detailJson)})");
    /// <summary>What has been brought in, or that there is none.</summary>
    public void Imports(string importsJson) => Run($".imports({ExiledToolkit.Web.JsText.Literal(importsJson)})");
    /// <summary>A message on the game's screen, under the mod's name.</summary>
    public void Toast(string text, ExiledToolkit.Kit.ToastKind kind = ExiledToolkit.Kit.ToastKind.Info, double seconds = 5) =>
        ExiledToolkit.Kit.Toast.Show(SaveBackups.Core.Texts.Source.Pick(ExiledToolkit.Game.GameLanguage.IsChinese()), text, kind, seconds);
    public void Escape() => Run(".escape()");
    public void Done() => Run(".done()");

    /// <summary>Runs a call on the page's script object, doing nothing when the script is not there.</summary>
    void Run(string call) => _page.Run(Api + "&&" + Api + call);
}
