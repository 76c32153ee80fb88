// Stand-in for the IL2CPP interop's view of the game's runtime types (Il2CppSystem): here they are
// the plain .NET types underneath, so the plug-in's code reads them the way it does in the game.
namespace Il2CppSystem
{
    /// <summary>A runtime type, as Il2CppType.Of gives one.</summary>
    public sealed class Type
    {
        public Type(System.Type type) => Managed = type;
        public System.Type Managed { get; }
    }

    /// <summary>A delegate the game can call, wrapping a managed one.</summary>
    public sealed class Func<T, TResult>
    {
        readonly System.Func<T, TResult> _call;
        public Func(System.Func<T, TResult> call) => _call = call;
        public TResult Invoke(T arg) => _call(arg);
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T> { }

    public class Dictionary<TKey, TValue> : System.Collections.Generic.Dictionary<TKey, TValue> { }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new(typeof(T));
    }

    public static class DelegateSupport
    {
        /// <summary>Wraps a managed delegate as the game-side delegate type T.</summary>
        public static T ConvertDelegate<T>(System.Delegate call) where T : class =>
            (T)System.Activator.CreateInstance(typeof(T), call);
    }
}
