/*
 * Wraps one fixed-size block of unmanaged HGLOBAL memory. The constructor allocates it, and
 * Dispose releases it; if Dispose is never called, the finalizer does. Callers read and write
 * single bytes, copy marshalled structures in, copy spans out to managed arrays, or fill the block
 * from arrays, other blocks, streams and files. Buffer hands out the raw address, which stays
 * valid only until disposal. After that, Buffer is IntPtr.Zero and Size is 0. Each unsafe pointer
 * copy first runs size checks that throw before writing.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace DALTALIX.Primitives {
    public class UnmanagedMemory : IDisposable {
        /// <summary>
        /// Address of the owned block. Dispose sets it to IntPtr.Zero, so Buffer stops reporting
        /// the freed address.
        /// </summary>
        private IntPtr m_buffer = IntPtr.Zero;
        /// <summary>
        /// Byte count requested at construction. Every bounds check compares against it, and it
        /// drops to 0 on dispose.
        /// </summary>
        private int m_size;

        /// <summary>
        /// Guards Dispose(bool) so the block is freed at most once, even if Dispose runs repeatedly
        /// and the finalizer also runs.
        /// </summary>
        private bool disposed;

        public UnmanagedMemory(int size) {
            // AllocHGlobal leaves the contents undefined, so call ZeroMemory before relying on any
            // byte that has not been written.
            m_buffer = Marshal.AllocHGlobal(size);
            m_size = size;
        }

        // Use C# destructor syntax for finalization code.
        // This destructor will run only if the Dispose method
        // does not get called.
        // It gives your base class the opportunity to finalize.
        // Do not provide destructors in types derived from this class.
        ~UnmanagedMemory() {
            // Do not re-create Dispose clean-up code here.
            // Calling Dispose(false) is optimal in terms of
            // readability and maintainability.
            Dispose(false);
        }

        public IntPtr Buffer {
            get { return m_buffer; }
        }

        public int Size {
            get { return m_size; }
        }

        /// <summary>
        /// Sets available memory in buffer to 0.
        /// </summary>
        public void ZeroMemory() {
            ZeroMemory(0, Size);
        }

        /// <summary>
        /// Sets specified memory in buffer to 0.
        /// </summary>
        public void ZeroMemory(int offset) {
            // Clears from offset to the end. With Size 16 and offset 10, the six bytes 10 to 15
            // are zeroed.
            ZeroMemory(offset, Size - offset);
        }

        /// <summary>
        /// Sets specified memory in buffer to 0.
        /// </summary>
        public unsafe void ZeroMemory(int offset, int length) {
            byte* currPtr = (byte*)((IntPtr)m_buffer).ToPointer() + offset;
            // The loop stops at Size as well as at length, so an overlong length is clipped. For
            // example, Size 10, offset 6 and length 8 clear only bytes 6 to 9.
            for (int iLoop1 = 0, iLoop = offset; iLoop < Size && iLoop1 < length; iLoop1++, iLoop++) {
                *currPtr++ = 0;
            }
        }

        /// <summary>
        /// Copies an object into the unmanaged memory stream
        /// </summary>
        /// <param name="unManagedObj">the managed object to copy out of</param>
        /// <param name="memOffset">the offset into the UnmanagedMemory buffer to copy to</param>
        public void CopyObject(object unManagedObj, int memOffset) {
            // objEnd is exclusive, so passing the marshalled size as objEnd copies the whole
            // structure.
            CopyObject(unManagedObj, 0, Marshal.SizeOf(unManagedObj), memOffset);
        }

        /// <summary>
        /// Copies an object into the unmanaged memory stream
        /// </summary>
        /// <param name="unManagedObj">the managed object to copy out of</param>
        /// <param name="objStart">the beginning offset within the object to copy from</param>
        /// <param name="objEnd">the ending offset (last byte) to copy up to</param>
        /// <param name="memOffset">the offset into the UnmanagedMemory buffer to copy to</param>
        public unsafe void CopyObject(object unManagedObj, int objStart, int objEnd, int memOffset) {
            // is objStart and objEnd within bounds
            int objSize = Marshal.SizeOf(unManagedObj);
            // objEnd is one past the last byte copied. objStart 4 and objEnd 12 give copySize 8,
            // covering structure bytes 4 to 11.
            int copySize = objEnd - objStart;
            if (copySize < 1) {
                throw new ArgumentOutOfRangeException($"Arguments out of range: objEnd {objEnd} <- objStart {objStart}");
            }
            if (copySize > objSize || objEnd > objSize) {
                throw new ArgumentOutOfRangeException($"Arguments out of range: source object too small: objSize {objSize}, copySize {copySize}");
            }
            if (objStart >= objSize) {
                throw new ArgumentOutOfRangeException($"Arguments out of range: objStart {objStart} past end of source object, objSize {objSize}");
            }
            // The destination span, memOffset up to memOffset + copySize, must fit inside Size.
            if (copySize + memOffset > this.Size) {
                throw new ArgumentOutOfRangeException($"Arguments out of range: destination too small: copySize {copySize}, memOffset {memOffset}, Size {Size}");
            }

            // convert object to array of bytes
            IntPtr pObjData = Marshal.AllocHGlobal(objSize);
            try {
                // The structure is marshalled into a scratch block first, and the bytes are copied
                // from there; the scratch block is freed in finally.
                Marshal.StructureToPtr(unManagedObj, pObjData, false);


                byte* currPtr = (byte*)pObjData.ToPointer() + objStart;
                byte* dataPtr = (byte*)((IntPtr)this.m_buffer).ToPointer() + memOffset;
                for (int iLoop = 0; iLoop < copySize; iLoop++) {
                    *dataPtr++ = *currPtr++;
                }
            }
            finally {
                Marshal.FreeHGlobal(pObjData);
            }
        }

        /// <summary>
        /// Copies the unmanaged memory buffer to a byte array.
        /// </summary>
        /// <param name="dest">The destination byte array.</param>
        /// <remarks>May throw a ArgumentOutOfRangeException if buffer exceeds the length of the destination ref</remarks>
        public void CopyToBuffer(byte[] dest) {
            // dest may be longer than Size; only its first Size bytes are written.
            if (Size > dest.Length) {
                throw new ArgumentOutOfRangeException($"Buffer too small, Size {Size} > dest.Length {dest.Length}");
            }

            Marshal.Copy(this.m_buffer, dest, 0, this.Size);
        }

        /// <summary>
        /// Copies a portion of the unmanaged memory buffer to a byte array.
        /// </summary>
        /// <param name="dest">The destination buffer.</param>
        /// <param name="start">The start index in the source buffer (unmanged memory) to copy from</param>
        /// <param name="end">The end index in the source buffer (unmanaged memory) to copy to</param>
        public unsafe void CopyToBuffer(byte[] dest, int start, int end) {
            if (dest.Length < (end - start)) {
                throw new ArgumentOutOfRangeException($"Buffer too small, dest.Length {dest.Length} < end {end} - start {start}");
            }
            if (Size < (end - start) || end > Size) {
                throw new ArgumentOutOfRangeException($"Source too small, Size {Size} < end {end} - start {start}");
            }

            if (start >= Size) {
                throw new ArgumentOutOfRangeException($"Out of range, start {start} >= Size {Size}");
            }

            // end is exclusive. start 2 and end 6 copy buffer bytes 2 to 5 into dest[0] to
            // dest[3].
            IntPtr p = new IntPtr((byte*)((IntPtr)m_buffer).ToPointer() + start);
            int copySize = end - start;
            Marshal.Copy(p, dest, 0, copySize);
        }

        /// <summary>
        /// Fills an unmanaged buffer with the bytes from a source buffer
        /// </summary>
        /// <param name="src">The source byte array</param>
        /// <param name="start">The start index into the destination unmanaged buffer</param>
        /// <param name="end">The end index into the source byte array </param>
        public unsafe void FillBuffer(byte[] src, int start, int end) {
            if (src.Length < (end - start)) {
                throw new ArgumentOutOfRangeException($"Source too small, src.Length {src.Length} < end {end} - start {start}");
            }
            if (Size < (end - start) || end > Size) {
                throw new ArgumentOutOfRangeException($"Buffer too small, Size {Size} < end {end} - start {start}");
            }

            if (start >= Size) {
                throw new ArgumentOutOfRangeException($"Out of range, start {start} >= Size {Size}");
            }

            // convert byte array to unmanaged memory
            IntPtr p = new IntPtr((byte*)((IntPtr)m_buffer).ToPointer() + start);
            int copySize = end - start;
            // Reads from src index 0 and writes end - start bytes starting at buffer index start.
            // For example, start 4 and end 10 put src[0] to src[5] into bytes 4 to 9.
            Marshal.Copy(src, 0, p, copySize);
        }

        /// <summary>
        /// Fills an unmanaged buffer with the bytes from a source buffer
        /// </summary>
        /// <param name="offset"> The bytes from the source will be copied into s the UnmanagedMemory object. 
        /// This offset defines the location of the first byte to receive the source bytes
        /// </param>
        /// <param name="src">The source byte buffer to copy from</param>
        /// <param name="srcStart">The start index in the source buffer to copy from</param>
        /// <param name="srcEnd">The end index in the source byte array </param>
        public unsafe void FillBuffer(int offset, byte[] src, int srcStart, int srcEnd) {
            if (src.Length < (srcEnd - srcStart)) {
                throw new ArgumentOutOfRangeException($"Source too small, src.Length {src.Length} < srcEnd {srcEnd} - srcStart {srcStart}");
            }
            // The write span, offset up to offset + (srcEnd - srcStart), has to fit inside Size.
            if (Size < ((srcEnd - srcStart) + offset)) {
                throw new ArgumentOutOfRangeException($"Buffer too small, Size {Size} < srcEnd {srcEnd} - srcStart {srcStart} + offset {offset}");
            }

            byte* dataPtr = (byte*)((IntPtr)m_buffer).ToPointer() + offset;
            for (int iLoop = 0; iLoop < (srcEnd - srcStart); iLoop++) {
                *dataPtr++ = src[srcStart + iLoop];
            }
        }

        /// <summary>
        /// Fills this unmanaged memory buffer at the given offset with the bytes from the start of an umanaged memory source buffer
        /// </summary>
        /// <param name="destOffset">The index in the destination buffer to start copying to</param>
        /// <param name="src">The source UnmanagedMemory buffer to copy from</param>
        /// <param name="length">The number of bytes to copy, up to and including the buffer size</param>
        public void FillBuffer(int destOffset, UnmanagedMemory src, int length) {
            // Reads from the source block's first byte.
            FillBuffer(destOffset, src, 0, length);
        }

        /// <summary>
        /// Fills this unmanaged memory buffer from the beginning with the bytes from an umanaged memory source buffer
        /// </summary>
        /// <param name="src">The source UnmanagedMemory buffer to copy from</param>
        /// <param name="srcOffset">The index in the source buffer to start copying from</param>
        /// <param name="srcLength">The number of bytes to copy, up to and including the buffer size</param>
        public void FillBuffer(UnmanagedMemory src, int srcOffset, int srcLength) {
            // Writes from this block's first byte.
            FillBuffer(0, src, srcOffset, srcLength);
        }

        /// <summary>
        /// Fills this unmanaged memory buffer from the beginning with the bytes from an umanaged memory source buffer
        /// </summary>
        /// <param name="destOffset">The index in the destination buffer to start copying to</param>
        /// <param name="source">The source UnmanagedMemory buffer to copy from</param>
        /// <param name="srcOffset">The index in the source buffer to start copying from</param>
        /// <param name="srcLength">The number of bytes to copy, up to and including the buffer size</param>
        public unsafe void FillBuffer(int destOffset, UnmanagedMemory source, int srcOffset, int srcLength) {
            // check buffer size
            if (source.Size < (srcOffset + srcLength)) {
                // These checks throw ArgumentException, unlike the other copy methods. A handler
                // that catches only ArgumentOutOfRangeException therefore misses them.
                throw new ArgumentException($"Source too small, source.Size {source.Size} < srcOffset {srcOffset} + srcLength {srcLength}");
            }
            if (Size < (destOffset + srcLength)) {
                throw new ArgumentException($"Buffer too small, Size {Size} < destOffset {destOffset} + srcLength {srcLength}");
            }

            // convert byte array to unmanaged memory
            byte* dataPtr = (byte*)((IntPtr)this.m_buffer).ToPointer() + destOffset;
            // source must not yet be disposed here: a disposed block reports Size 0 and fails the
            // first check whenever srcLength is positive.
            byte* srcPtr = (byte*)((IntPtr)source.m_buffer).ToPointer() + srcOffset;
            // Copies forward one byte at a time.
            for (int iLoop = 0; iLoop < srcLength; iLoop++) {
                *dataPtr++ = *srcPtr++;
            }
        }

        /// <summary>
        /// Gives access to individual bytes over the buffer. Cannot be set.
        /// </summary>
        /// <param name="iLoop"></param>
        /// <returns></returns>
        public unsafe byte Buf(int iLoop) {
            // Only indexes up to Size - 1 pass; Size itself already throws.
            if (iLoop >= Size) {
                throw new ArgumentOutOfRangeException("index larger than buffer");
            }

            byte* bufPtr = (byte*)((IntPtr)this.m_buffer).ToPointer();
            return bufPtr[iLoop];
        }

        /// <summary>
        /// Sets individual bytes over the buffer.
        /// </summary>
        /// <param name="iLoop"></param>
        /// <param name="b"></param>
        public unsafe void SetBuf(int iLoop, byte b) {
            if (iLoop >= Size) {
                throw new ArgumentOutOfRangeException("index larger than buffer");
            }

            byte* bufPtr = (byte*)((IntPtr)this.m_buffer).ToPointer();
            bufPtr[iLoop] = b;
        }
        /// <summary>
        /// Suppressing finalization after the release means the finalizer will not run a second
        /// release pass.
        /// </summary>
        public void Dispose() {
            // Dispose of unmanaged resources.
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Copies bytes from a buffer into the encapsulated unmanaged memory.
        /// </summary>
        /// <param name="buffer">the buffer with bytes to copy into the buffer</param>
        /// <param name="length">the number of bytes to copy</param>
        /// <param name="memOffset">the offset to start writing into the enapsulated memory</param>
        /// <remarks>May throw a ArgumentOutOfRangeException if length exceeds the length of the input buffer</remarks>
        /// <remarks>If the memOffset + length exceeds the bounds of the encapsulated unmanaged memory then
        /// a ArgumentOutOfRangeException will be thrown</remarks>
        public unsafe void SetBuf(byte[] buffer, int length, int memOffset) {
            // memOffset 1000 with length 24 fits a 1024-byte block exactly; length 25 would throw.
            if ((memOffset + length) > Size) {
                throw new ArgumentOutOfRangeException("index larger than buffer");
            }

            if (buffer.Length < length) {
                throw new ArgumentOutOfRangeException("input buffer/Length mis-match");
            }

            byte* bufPtr = (byte*)((IntPtr)m_buffer).ToPointer();
            for (int iLoop = 0; iLoop < length; iLoop++) {
                // buffer is read from index 0, and only its first length bytes are used. This lets
                // a partly filled chunk be passed along with its read count.
                bufPtr[memOffset + iLoop] = buffer[iLoop];
            }
        }

        /// <summary>
        /// Allocate unmanaged memory and populate based on a stream
        /// </summary>
        /// <param name="stream">the stream containing the byte data</param>
        /// <param name="memory">when the function returns holds the UnmanagedMemory containing the byte data</param>
        public static void ReadFromStream(Stream stream, out UnmanagedMemory memory) {
            // Reads in 1024-byte chunks, each appended at the running offset. A 2500-byte stream
            // arrives as 1024, 1024 and 452 bytes.
            byte[] buffer = new byte[1024];
            // The block size comes from stream.Length, so the stream must support Length. It is
            // read from its current position until memOffset reaches that length or the stream ends.
            memory = new UnmanagedMemory((int)stream.Length);
            int memOffset = 0;
            while (memOffset < stream.Length) {
                int read = stream.Read(buffer, 0, buffer.Length);
                if (read <= 0) {
                    break;
                }
                // The read count, not the chunk size, is passed, so a short final read writes only
                // the bytes it filled.
                memory.SetBuf(buffer, read, memOffset);
                memOffset += read;
            }
        }

        /// <summary>
        /// Allocate unmanaged memory and populate it with the bytes from the specified file
        /// </summary>
        /// <param name="fileName">the name of the file to load from</param>
        /// <param name="memory">when the function returns will hold the unmanaged memory, populated with bytes read from the file</param>
        public static void LoadFile(string fileName, out UnmanagedMemory memory) {
            // The file stream is closed on return, while the returned UnmanagedMemory belongs to
            // the caller, who must dispose it.
            using (Stream mmfStream = new FileStream(fileName, FileMode.Open, FileAccess.Read)) {
                ReadFromStream(mmfStream, out memory);
            }
        }

        /// <summary>
        /// The block is freed whether this is called from Dispose or from the finalizer, because it
        /// is the only resource held and it is unmanaged.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            // Check to see if Dispose has already been called.
            if (!this.disposed) {
                // Release unmanaged resources.
                var savedBuffer = m_buffer;
                // The field is cleared before FreeHGlobal, so it never holds an address that has
                // already been released.
                m_buffer = IntPtr.Zero;
                Marshal.FreeHGlobal( savedBuffer );
                m_size = 0;

                // Note disposing has been done.
                disposed = true;
            }
        }
    }
}
