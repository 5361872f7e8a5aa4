// Stand-in for Il2CppInterop, which wraps the game's IL2CPP objects: here every object is a plain
// .NET object with a pointer of its own, and an array is a plain array.
using System;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        static long _next;
        internal static IntPtr NewPointer() => new IntPtr(Interlocked.Increment(ref _next) * 16);

        public IntPtr Pointer { get; }
        public Il2CppObjectBase(IntPtr pointer) => Pointer = pointer;
        protected Il2CppObjectBase() : this(NewPointer()) { }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppStructArray<T> where T : unmanaged
    {
        internal readonly T[] Items;
        public Il2CppStructArray(T[] items) => Items = items;
    }
}
