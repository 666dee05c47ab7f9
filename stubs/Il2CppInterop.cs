// Stand-in for Il2CppInterop and the Il2CppSystem types: managed objects play the part of the
// wrapped native ones, so casts are plain type checks and arrays are plain managed arrays.
using System;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _next = 0x10000;
        /// <summary>Stands for the native object's address: unique per object.</summary>
        public nint Pointer { get; private set; } = (nint)Interlocked.Add(ref _next, 16);
        protected void RenewPointer() => Pointer = (nint)Interlocked.Add(ref _next, 16);
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
        public T Cast<T>() where T : Il2CppObjectBase => (T)(object)this;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppStructArray<T> where T : unmanaged
    {
        private readonly T[] _items;
        public Il2CppStructArray(long size) { _items = new T[size]; }
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public int Length => _items.Length;
        public static implicit operator T[](Il2CppStructArray<T> a) => a?._items;
    }
}

namespace Il2CppInterop.Runtime
{
    public static class IL2CPP { }
}

namespace Il2CppSystem
{
    /// <summary>A delegate wrapper; += combines handlers as Il2Cpp delegates do.</summary>
    public class Action
    {
        private readonly System.Action _fn;
        public Action(System.Action fn) { _fn = fn; }
        public void Invoke() => _fn?.Invoke();
        public static implicit operator Action(System.Action fn) => fn == null ? null : new Action(fn);
        public static Action operator +(Action a, Action b) => a == null ? b : b == null ? a : new Action(a._fn + b._fn);
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T> { }
}
