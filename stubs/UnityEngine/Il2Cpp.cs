// Stand-in for Il2CppInterop.Runtime (Il2CppType, Il2CppStructArray) and Il2CppSystem.Type: in
// the game these wrap IL2CPP objects; here they wrap the managed type and a plain array.
namespace Il2CppSystem
{
    public class Type
    {
        internal readonly System.Type Managed;
        internal Type(System.Type t) { Managed = t; }
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type From(System.Type t) => new(t);
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppStructArray<T>
    {
        internal readonly T[] Items;
        public Il2CppStructArray(T[] items) { Items = items; }
        public int Length => Items.Length;
        public T this[int i] { get => Items[i]; set => Items[i] = value; }
    }
}
