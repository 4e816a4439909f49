// Stand-in for the SharedMemory library's BufferReadWrite (named shared memory between two
// processes), which no package registry serves. A buffer is a file under /dev/shm that both
// processes map: an 8-byte header (the buffer's size, then a shutting-down flag) and the data.
using System;
using System.IO;
using System.IO.MemoryMappedFiles;

namespace SharedMemory
{
    public unsafe class BufferReadWrite : IDisposable
    {
        private const int HEADER_SIZE = 8;

        private readonly string path;
        private readonly bool owner;
        private readonly MemoryMappedFile file;
        private readonly MemoryMappedViewAccessor view;
        private byte* header;

        /// <summary>
        /// Creates the named buffer; its Dispose marks it shutting down and removes it.
        /// </summary>
        public BufferReadWrite(string name, int bufferSize) : this(name, bufferSize, true)
        {
        }

        /// <summary>
        /// Opens a buffer that another process created.
        /// </summary>
        public BufferReadWrite(string name) : this(name, 0, false)
        {
        }

        private BufferReadWrite(string name, int bufferSize, bool owner)
        {
            path = Path.Combine("/dev/shm", name);
            this.owner = owner;
            if (owner)
            {
                using (var f = new FileStream(path, FileMode.CreateNew))
                {
                    f.SetLength(HEADER_SIZE + bufferSize);
                }
            }
            file = MemoryMappedFile.CreateFromFile(path, FileMode.Open, null, 0, MemoryMappedFileAccess.ReadWrite);
            view = file.CreateViewAccessor();
            view.SafeMemoryMappedViewHandle.AcquirePointer(ref header);
            header += view.PointerOffset;
            if (owner)
                *(int*)header = bufferSize;
            BufferSize = *(int*)header;
        }

        public int BufferSize { get; }

        public bool ShuttingDown => *(int*)(header + 4) != 0;

        public void Write(byte[] data, long bufferPosition)
        {
            fixed (byte* source = data)
                Write(new IntPtr(source), data.Length, bufferPosition);
        }

        public void Write(IntPtr source, int length, long bufferPosition)
        {
            Buffer.MemoryCopy((void*)source, At(bufferPosition, length), length, length);
        }

        public void Read(IntPtr destination, int length, long bufferPosition)
        {
            Buffer.MemoryCopy(At(bufferPosition, length), (void*)destination, length, length);
        }

        private byte* At(long bufferPosition, int length)
        {
            if (bufferPosition < 0 || bufferPosition + length > BufferSize)
                throw new ArgumentOutOfRangeException(nameof(length));
            return header + HEADER_SIZE + bufferPosition;
        }

        public void Dispose()
        {
            if (header == null)
                return;
            if (owner)
                *(int*)(header + 4) = 1;
            header = null;
            view.SafeMemoryMappedViewHandle.ReleasePointer();
            view.Dispose();
            file.Dispose();
            if (owner)
                File.Delete(path);
        }
    }
}
