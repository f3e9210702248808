// Stand-in for Il2CppInterop, the bridge MelonLoader puts between a mod and the game's IL2CPP objects:
// only the cast the mod calls, and one type for each namespace that the mod names in a using.
namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime
{
    public static class IL2CPP { }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppReferenceArray<T> { }
}
