// Stand-in for the Unity engine: its native array, here a view over a managed array or over raw
// bytes read as elements; writes go to the store it views.
using System;
using System.Runtime.InteropServices;

namespace Unity.Collections
{
    public struct NativeArray<T> where T : struct
    {
        // One of the two is set: the elements themselves, or the bytes they are read from.
        private readonly T[] items;
        private readonly byte[] bytes;

        internal NativeArray(T[] items)
        {
            this.items = items;
            bytes = null;
        }

        internal NativeArray(byte[] bytes)
        {
            items = null;
            this.bytes = bytes;
        }

        public T this[int index]
        {
            get { return items != null ? items[index] : MemoryMarshal.Cast<byte, T>(bytes.AsSpan())[index]; }
            set
            {
                if (items != null) items[index] = value;
                else MemoryMarshal.Cast<byte, T>(bytes.AsSpan())[index] = value;
            }
        }
    }
}
