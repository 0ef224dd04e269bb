// Stand-in for the interop runtime that reaches the game's code: the base
// object with its pointer and casts, and the game's collections.
using System.Threading;

namespace Il2CppSystem
{
    public class Object
    {
        static long lastPointer;

        // Tells objects apart, as the address of the game's object does.
        public System.IntPtr Pointer { get; } = (System.IntPtr)Interlocked.Increment(ref lastPointer);

        public T TryCast<T>() where T : Object => this as T;

        public System.Type GetIl2CppType() => GetType();
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T> { }

    public class Dictionary<TKey, TValue> : System.Collections.Generic.Dictionary<TKey, TValue> { }
}

// Imported by the plug-in only.
namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector { }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppReferenceArray<T> { }
}
