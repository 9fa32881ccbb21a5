// Stand-in for UnityEngine.Rendering (CoreModule): AsyncGPUReadback, reading a buffer's bytes back at once.
using System;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace UnityEngine.Rendering
{
    public static class AsyncGPUReadback
    {
        /// <summary>The read is done at once: the request holds a copy of the buffer's bytes, or an error when there are none.</summary>
        public static AsyncGPUReadbackRequest Request(GraphicsBuffer src)
        {
            byte[] data = src != null ? src.data : null;
            return new AsyncGPUReadbackRequest(data != null ? (byte[])data.Clone() : null);
        }
    }

    public struct AsyncGPUReadbackRequest
    {
        readonly byte[] bytes;

        internal AsyncGPUReadbackRequest(byte[] bytes)
        {
            this.bytes = bytes;
        }

        public bool done => true;
        public bool hasError => bytes == null;

        public void WaitForCompletion()
        {
        }

        /// <summary>The bytes read as elements of T.</summary>
        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            if (bytes == null) throw new InvalidOperationException("Cannot access the data as it is not available");
            return new NativeArray<T>(MemoryMarshal.Cast<byte, T>(bytes).ToArray(), Allocator.None);
        }
    }
}
