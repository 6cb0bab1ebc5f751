// Stand-in for Il2CppInterop and Il2Cppmscorlib: the wrapper base that gives each game and Unity
// object its own native pointer, and the IL2CPP list that the game's fields hold.
using System;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public abstract class Il2CppObjectBase
    {
        private static long last;

        protected Il2CppObjectBase() : this(NewPointer()) { }
        protected Il2CppObjectBase(IntPtr pointer) { Pointer = pointer; }

        public IntPtr Pointer { get; }

        internal static IntPtr NewPointer() => new IntPtr(Interlocked.Increment(ref last));
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        private readonly global::System.Collections.Generic.List<T> items = new();

        public int Count => items.Count;
        public void Add(T item) => items.Add(item);
        public void Clear() => items.Clear();
        public Enumerator GetEnumerator() => new Enumerator(items);

        public class Enumerator
        {
            private readonly global::System.Collections.Generic.List<T> items;
            private int index = -1;

            internal Enumerator(global::System.Collections.Generic.List<T> items) { this.items = items; }

            public T Current => items[index];
            public bool MoveNext() => ++index < items.Count;
        }
    }
}
