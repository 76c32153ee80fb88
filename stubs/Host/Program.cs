// The start (a host): does the mod loader's part (creates the plug-in, gives it its config and log,
// calls Load), Unity's (a frame loop that calls the components) and the player's (typed commands).
using System.Collections.Concurrent;
using BepInEx;
using ExiledToolkit.Game;
using ExiledToolkit.Web;
using Stubs;
using UnityEngine;

var data = Path.GetFullPath(Option("--data") ?? "play");
var port = int.Parse(Option("--port") ?? "5178");
Application.persistentDataPath = data;
Paths.BepInExRootPath = Path.Combine(data, "BepInEx");
GameWorld.Boot(data);
WebUi.Start(port);
new SaveBackups.Plugin().Load();

const double Frame = 1.0 / 30;
// Standard input is read on a thread of its own so the frames go on while the player types.
var typed = new BlockingCollection<string>();
new Thread(() =>
{
    while (Console.ReadLine() is { } line) typed.Add(line);
    typed.Add("exit");
}) { IsBackground = true }.Start();

while (true)
{
    if (!typed.TryTake(out var line, TimeSpan.FromSeconds(Frame)))
    {
        Frames.Step(Frame);
        continue;
    }
    var words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    var rest = words.Length > 1 ? words[1].Trim() : "";
    switch (words[0])
    {
        case "new": GameWorld.NewRun(rest); break;
        case "enter": GameWorld.Enter(rest); break;
        case "morning": GameWorld.Morning(); break;
        case "save": GameWorld.Save(); break;
        case "expedition": GameWorld.Expedition(); break;
        case "wave": GameWorld.Wave(); break;
        case "rebirth": GameWorld.Rebirth(); break;
        case "ending" when int.TryParse(rest, out var id): GameWorld.Ending(id); break;
        case "quit": GameWorld.Quit(); break;
        case "load": GameWorld.Load(); break;
        case "pause":
            var shown = GameMenu.Shown(GameMenuPlace.Pause);
            Console.WriteLine(shown.Count == 0 ? "pause: no buttons" : string.Join(Environment.NewLine, shown.Select(b => $"pause: {b.Id} \"{b.Label}\"")));
            break;
        case "click": if (!GameMenu.Click(rest)) Console.WriteLine($"no button {rest} shown"); break;
        case "key" when Enum.TryParse<KeyCode>(rest, true, out var key): Frames.Press(key); Frames.Step(Frame); break;
        case "wait" when double.TryParse(rest, System.Globalization.CultureInfo.InvariantCulture, out var seconds):
            // Game time passes quickly; then a few frames of real time let the disk work finish.
            for (var t = 0.0; t < seconds; t += Frame) Frames.Step(Frame);
            for (var i = 0; i < 20; i++) { Thread.Sleep(15); Frames.Step(0); }
            break;
        case "page": PageInbox.Deliver(rest.StartsWith("slmod|") ? rest : "slmod|savebackups|" + rest); Frames.Step(Frame); break;
        case "lang" when rest is "zh" or "en": GameWorld.Language(rest == "zh"); break;
        case "exit":
            GameWorld.Exit();
            Frames.Quit();
            WebUi.Stop();
            return;
        default:
            Console.WriteLine($"unknown command: {line.Trim()} (new NAME, enter FILE, morning, save, expedition, wave, rebirth, ending ID, quit, load, pause, click ID, key NAME, wait SECONDS, page TEXT, lang zh|en, exit)");
            break;
    }
}

string Option(string name)
{
    var at = Array.IndexOf(args, name);
    return at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
}
