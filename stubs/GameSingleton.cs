// Stand-in for the toolkit's lookup of the game's live singletons: the start (stubs/Host) puts each
// game object it creates here, and the plug-in finds it the way it does in the game.
namespace ExiledToolkit.Game;

public static class GameSingleton
{
    static readonly Dictionary<Type, object> Live = new();

    /// <summary>The live instance of T, or null when the game has none now.</summary>
    public static T Existing<T>() where T : class
    {
        lock (Live) return Live.TryGetValue(typeof(T), out var found) ? (T)found : null;
    }

    /// <summary>Makes an instance live (null takes it away), as the game does when it creates one.</summary>
    public static void Set<T>(T instance) where T : class
    {
        lock (Live)
        {
            if (instance == null) Live.Remove(typeof(T));
            else Live[typeof(T)] = instance;
        }
    }
}
