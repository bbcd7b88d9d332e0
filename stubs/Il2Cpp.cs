// Stand-in for Il2CppInterop and Il2CppSystem: plain managed objects in place of the game's
// native ones. Each object gets a pointer of its own; a destroyed one counts as collected.
using System;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long next = 0x1000;

        public IntPtr Pointer { get; } = new IntPtr(System.Threading.Interlocked.Add(ref next, 16));

        public bool WasCollected { get; internal set; }

        public T TryCast<T>() where T : class => this as T;

        public T Cast<T>() where T : class => (T)(object)this;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public sealed class Il2CppStructArray<T> where T : struct
    {
        private readonly T[] items;

        public Il2CppStructArray(long size) { items = new T[size]; }

        public T this[int i] { get => items[i]; set => items[i] = value; }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T> { }
}
