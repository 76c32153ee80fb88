// Stand-in for the maker's toolkit, its kit: two-language texts and the toast a mod shows. A toast
// is printed on the host's console and shown on the web UI page.
namespace ExiledToolkit.Kit;

public sealed record Phrase(string En, string Zh)
{
    public string Pick(bool isChinese) => isChinese ? Zh : En;
}

public enum ToastKind { Info, Success, Warning, Error }

public static class Toast
{
    public static void Show(string source, string text, ToastKind kind, double seconds)
    {
        var name = kind.ToString().ToLowerInvariant();
        Console.WriteLine($"toast {name}: {text}");
        var line = Web.JsText.Literal(source + ": " + text);
        Stubs.WebUi.Run("(()=>{const d=document.createElement('div');d.className='toast " + name + "';d.textContent=" + line
            + ";document.getElementById('toasts').append(d);setTimeout(()=>d.remove()," + (int)(seconds * 1000) + ")})()", echo: false);
    }
}
