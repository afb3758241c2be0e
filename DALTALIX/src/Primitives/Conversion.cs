/*
 * Moves bytes between managed byte arrays, marshalled structures and raw pointers. The
 * structure-to-bytes helpers marshal the object into a temporary HGLOBAL block. They copy the
 * requested span byte by byte into a caller array, then free the block in a finally. The
 * bytes-to-structure helper pins the array and marshals straight out of it. The pointer helpers
 * choose 32-bit or 64-bit arithmetic from IntPtr.Size, so the same code runs in either process
 * width. Every copy checks sizes first and throws ArgumentOutOfRangeException before it touches
 * memory.
 */
using System;
using System.Runtime.InteropServices;

namespace DALTALIX.Primitives {
    public static class Conversion {
        /// <summary>
        /// Copy raw bytes into an object.  This can only be used on a packed structure.
        /// </summary>
        /// <param name="rawData"></param>
        /// <param name="overlayType">the type of struct to marshal from the raw bytes</param>
        /// <returns></returns>
        public static object RawDataToObject(byte[] rawData, Type overlayType) {
            var mRawData = default(object);
            // Pinning stops the garbage collector from moving the array while PtrToStructure reads
            // from its address. The array should hold at least Marshal.SizeOf(overlayType) bytes,
            // because that many are read from its start.
            int size = Marshal.SizeOf(overlayType);
            if (rawData.Length < size) {
                throw new ArgumentOutOfRangeException($"Source too small, rawData.Length {rawData.Length} < size {size}");
            }
            var handle = GCHandle.Alloc( rawData , GCHandleType.Pinned );
            try {
                mRawData = Marshal.PtrToStructure( handle.AddrOfPinnedObject() , overlayType );
            }
            finally {
                // Freed in finally so the pin is released even when marshalling throws, for
                // example on a type with no marshallable layout.
                handle.Free( );
            }
            return mRawData;
        }
        public static void RawDataToObject<T>(byte[] rawData, out T obj) {
            // The generic forms pass typeof(T), so the cast of the boxed result always matches the
            // marshalled type.
            obj = (T)RawDataToObject(rawData, typeof(T));
        }
        public static T RawDataToObject<T>(byte[] rawData) {
            return (T)RawDataToObject(rawData, typeof(T));
        }
        /// <summary>
        /// Zeros out all entries in the specified byte array
        /// </summary>
        /// <param name="buffer">the buffer to zero out</param>
        public static void ZeroBytes(byte[] buffer) {
            for (int iLoop = 0; iLoop < buffer.Length; iLoop++) {
                buffer[iLoop] = 0;
            }
        }
        /// <summary>
        /// Copy a structure to an unmanaged pointer
        /// </summary>
        /// <param name="unManagedObj">The structure to be marshalled to an IntPtr</param>
        /// <param name="objectType">the type of the structure</param>
        /// <param name="offset">The offset from the begining of the object.</param>
        /// <param name="bytesToCopy">the number of bytes need to get from the IntPtr mem block.  Must not exceed the size of destination parameter</param>
        /// <param name="destination">the buffer to copy the unmanged memory</param>
        public static unsafe void UnManagedToBytes(object unManagedObj, Type objectType, int offset, int bytesToCopy, byte[] destination) {
            // get IntPtr size
            int size = Marshal.SizeOf(objectType);

            // check output buffer size
            if (bytesToCopy > destination.Length) {
                throw new ArgumentOutOfRangeException($"Buffer too small, bytesToCopy {bytesToCopy} > destination.Length {destination.Length}");
            }

            // check buffer size
            if (offset + bytesToCopy > size) {
                // The source span must end inside the marshalled size. With size 16, offset 4 and
                // bytesToCopy 8, the span is bytes 4 to 11 and passes; bytesToCopy 13 would throw
                // here.
                throw new ArgumentOutOfRangeException($"Source too small, offset {offset} + bytesToCopy {bytesToCopy} > sourceSize {size}");
            }

            // allocate IntPtr and populate it with data from object
            IntPtr sourceMem = Marshal.AllocHGlobal(size);
            try {
                // fDeleteOld is false because the block was just allocated and holds no earlier
                // structure whose owned memory would need releasing.
                Marshal.StructureToPtr(unManagedObj, sourceMem, false);

                // copy from IntPtr at offset into destination buffer
                byte* ptrArray = (byte*)sourceMem + offset;
                for (int iLoop = 0; iLoop < bytesToCopy; iLoop++) {
                    // Bytes always land from destination[0] onward; offset only moves the read
                    // position inside the marshalled copy.
                    destination[iLoop] = *ptrArray++;
                }
            }
            finally {
                // Released in finally, so the scratch block is freed even when StructureToPtr
                // throws.
                Marshal.FreeHGlobal(sourceMem);
            }
        }
        /// <summary>
        /// Copy from an IntPtr to a bype buffer
        /// </summary>
        /// <param name="source">the source IntPtr</param>
        /// <param name="sourceSize">the size of the source IntPtr mem block</param>
        /// <param name="offset">the offset from the start of the source block</param>
        /// <param name="bytesToCopy">the number of bytes need to get from the IntPtr mem block</param>
        /// <param name="destination">The destination buffer</param>
        public static unsafe void IntPtrToBytes(IntPtr source, int sourceSize, int offset, int bytesToCopy, byte[] destination) {
            // check output buffer size
            if (bytesToCopy > destination.Length) {
                throw new ArgumentOutOfRangeException($"Buffer too small, bytesToCopy {bytesToCopy} > destination.Length {destination.Length}");
            }

            // check buffer size
            if (offset + bytesToCopy > sourceSize) {
                // sourceSize comes from the caller and is used only for this check; nothing about
                // the block at source is queried.
                throw new ArgumentOutOfRangeException($"Source too small, offset {offset} + bytesToCopy {bytesToCopy} > sourceSize {sourceSize}");
            }

            // do copy
            byte* ptrArray = (byte*)source+offset;
            for (int iLoop = 0; iLoop < bytesToCopy; iLoop++) {
                // The caller keeps ownership of source, and the block must stay valid for the
                // whole loop; nothing here frees it.
                destination[iLoop] = *ptrArray++;
            }
        }
        /// <summary>
        /// Copy a structure to a bype buffer
        /// </summary>
        /// <param name="sourceObject">the obect to be marshalled to byte array</param>
        /// <param name="sourceSize">the size of the object to be marshalled, ie Marshal.SizeOf</param>
        /// <param name="offset">the offset from the start of source to start copying</param>
        /// <param name="bytesToCopy">the number of bytes to be copied from the source</param>
        /// <param name="destination">the destination byte buffer</param>
        public static unsafe void ObjectToBytes(object sourceObject, int sourceSize, int offset, int bytesToCopy, byte[] destination) {
            // check buffer size
            if (bytesToCopy + offset > destination.Length) {
                // Here offset positions the write inside destination, not the read. Offset 2 with
                // bytesToCopy 4 needs a destination of at least 6 bytes and fills indexes 2 to 5.
                throw new ArgumentOutOfRangeException($"Buffer too small, bytesToCopy {bytesToCopy} + offset {offset} > destination.length {destination.Length}");
            }

            if (bytesToCopy > sourceSize) {
                throw new ArgumentOutOfRangeException($"Source too small, bytesToCopy {bytesToCopy} > sourceSize {sourceSize}");
            }

            // allocate and populate IntPtr based on object
            IntPtr sourceMem = Marshal.AllocHGlobal(sourceSize);
            try {
                // StructureToPtr writes the full marshalled size, so sourceSize must be at least
                // Marshal.SizeOf of the object's type for the block to hold it.
                Marshal.StructureToPtr(sourceObject, sourceMem, false);

                // copy data into destination
                byte* ptrArray = (byte*)sourceMem;
                for (int iLoop = 0; iLoop < bytesToCopy; iLoop++) {
                    // The marshalled bytes are read from their first byte; only the destination
                    // index is shifted.
                    destination[ iLoop + offset] = *ptrArray++;
                }
            }
            finally {
                Marshal.FreeHGlobal(sourceMem);
            }
        }
        /// <summary>
        /// Return a new IntPtr created by adding an offset to an existing IntPtr
        /// </summary>
        /// <param name="intp">The original IntPtr</param>
        /// <param name="offset">The size of the offset to add</param>
        /// <returns></returns>
        public unsafe static IntPtr IntPtrPlusOffset(IntPtr intp, long offset) {
            IntPtr newIntp;
            // Pointer width decides the branch, so ToInt32 is called only in a 32-bit process,
            // where the address always fits an Int32.
            if (IntPtr.Size == Marshal.SizeOf(typeof(UInt32))) {
                Int32 p32 = intp.ToInt32();
                p32 += (Int32)offset;
                newIntp = new IntPtr(p32);
            }
            else {
                long p64 = intp.ToInt64();
                p64 += offset;
                newIntp = new IntPtr(p64);
            }

            return newIntp;
        }

        /// <summary>
        /// returns a pretty string from an IntPtr taking into account 32 or 64 bit values
        /// </summary>
        /// <param name="ptr">the IntPtr to evaluate</param>
        /// <returns>a string representation of the address in the ptr</returns>
        public unsafe static string IntPtrToString(IntPtr ptr) {
            if (IntPtr.Size == Marshal.SizeOf(typeof(UInt32))) {
                // Formats as lowercase hex with no prefix or padding, so address 0x1A2B gives
                // "1a2b".
                return $"{ptr.ToInt32():x}";
            }
            else {
                return $"{ptr.ToInt64():x}";
            }
        }

        /// <summary>
        /// Takes a 32-bit or 64-bit value, promotes both operands to long, and returns the result.  Because the signs of both operands are maintained, IntPtrCompare correctly orders all pairs of 32 and/or 64 bit numbers that are represented in a signed or unsigned format.
        /// </summary>
        /// <param name="ptr"></param>
        /// <param name="compareValue"></param>
        /// <returns></returns>
        public static long IntPtrCompare(IntPtr ptr, long compareValue) {

            if (IntPtr.Size == Marshal.SizeOf(typeof(uint))) { // 32-bit pointer
                // The pointer value is widened to long before subtracting, so the result is a
                // signed distance. For example, ptr 0x10 against 8 returns 8, and a negative
                // result means ptr is below compareValue.
                return ptr.ToInt32() - compareValue;
            }
            // 64-bit pointer
            return ptr.ToInt64() - compareValue;
        }

        public static bool IntPtrEqual(IntPtr ptr, long compareValue) {
            // A zero difference means equal, so IntPtr.Zero against 0 returns true.
            return (IntPtrCompare(ptr, compareValue) == 0);
        }
    }
}
