// Stand-in for the engine (UnityEngine): components that live and get Update each frame, the keys
// pressed this frame, and the game's data folder. The start (stubs/Host) drives it through Frames.
using System.Reflection;

namespace UnityEngine;

public class MonoBehaviour
{
    public MonoBehaviour(IntPtr pointer) { }
}

public static class Application
{
    public static string persistentDataPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "LocalLow");
}

public static class Input
{
    public static bool GetKeyDown(KeyCode key) => Frames.IsDown(key);
    public static bool anyKeyDown => Frames.IsAnyDown;
}

/// <summary>The host's hand on the engine: it presses keys and runs frames.</summary>
public static class Frames
{
    static readonly List<MonoBehaviour> Live = new();
    static readonly HashSet<KeyCode> Pressed = new();
    static readonly HashSet<KeyCode> Down = new();

    /// <summary>The key is down in the next frame only.</summary>
    public static void Press(KeyCode key)
    {
        lock (Pressed) Pressed.Add(key);
    }

    public static void Step(double seconds)
    {
        lock (Pressed) { Down.UnionWith(Pressed); Pressed.Clear(); }
        ExiledToolkit.Clock.Advance(seconds);
        foreach (var component in Live.ToArray()) Call(component, "Update");
        Down.Clear();
    }

    public static void Quit()
    {
        foreach (var component in Live.ToArray()) Call(component, "OnApplicationQuit");
    }

    /// <summary>A new game start: the components of the one before are gone.</summary>
    public static void Reset() => Live.Clear();

    internal static T Add<T>(T component) where T : MonoBehaviour
    {
        Live.Add(component);
        return component;
    }

    internal static bool IsDown(KeyCode key) => Down.Contains(key);
    internal static bool IsAnyDown => Down.Count > 0;

    // The engine finds these messages by name, whatever their visibility, and one component that
    // throws does not stop the others.
    static void Call(MonoBehaviour component, string message)
    {
        try
        {
            component.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)
                ?.Invoke(component, null);
        }
        catch (TargetInvocationException error)
        {
            Console.WriteLine($"[Error  :Unity] {component.GetType().Name}.{message}: {error.InnerException}");
        }
    }
}

public enum KeyCode
{
    None = 0,
    Backspace = 8,
    Tab = 9,
    Return = 13,
    Pause = 19,
    Escape = 27,
    Space = 32,
    Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
    A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    Delete = 127,
    Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
    UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
    F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
}
