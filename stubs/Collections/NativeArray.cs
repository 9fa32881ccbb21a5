// Stand-in for Unity.Collections (UnityEngine.CoreModule): Allocator and NativeArray<T>, a managed array here.
namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid = 0,
        None = 1,
        Temp = 2,
        TempJob = 3,
        Persistent = 4
    }

    /// <summary>Holds a copy of the given elements in a managed array.</summary>
    public struct NativeArray<T> where T : struct
    {
        T[] items;

        public NativeArray(T[] array, Allocator allocator)
        {
            items = (T[])array.Clone();
        }

        public T[] ToArray()
        {
            return items != null ? (T[])items.Clone() : new T[0];
        }
    }
}
