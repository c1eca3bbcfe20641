using System;
using System.Runtime.InteropServices;

namespace AudioCodecManager
{
    /// <summary>
    /// This class encapsulates an ACM stream header since only one can be tied up on an ACM at once
    /// </summary>
    class ACMConvertStreamHeader : IDisposable
    {
        /// <summary>
        /// Count conversions that succeeded or threw, over all instances.
        /// </summary>
        public static int succ = 0, fail = 0;
        private ACMConvertStream convertStream;

        //source data buffer
        private byte[] srcData;
        /// <summary>
        /// Pinned so the address handed to ACM at prepare time stays valid until Dispose frees the
        /// handle.
        /// </summary>
        private GCHandle srcHandle;

        //destination data buffer
        private byte[] dstData;
        private GCHandle dstHandle;


        private int maxHeaderSize = 0;

        //the actual native struct for this stream header
        ACM_Native.ACMStreamHeader header = new ACM_Native.ACMStreamHeader();

        //dispose interface hook
        bool isDisposed = false;

        //unused source data after conversion
        byte[] unusedSrcData = new byte[0];



        /// <summary>
        /// Both buffers are allocated and pinned before Prepare, because acmStreamPrepareHeader
        /// records their addresses and lengths.
        /// </summary>
        public ACMConvertStreamHeader(ACMConvertStream convertStream, uint srcSize, uint dstSize)
        {
            this.convertStream = convertStream;
            srcData = new byte[srcSize];
            srcHandle = GCHandle.Alloc(srcData, GCHandleType.Pinned);

            dstData = new byte[dstSize];
            dstHandle = GCHandle.Alloc(dstData, GCHandleType.Pinned);

            Prepare();
        }


        void Prepare()
        {
            lock (this)
            {
                // 84 is the native header size with 4-byte pointers: eleven 4-byte fields plus ten
                // reserved 4-byte words.
                header.cbStruct = 84;
                // Status starts clear so the header is not taken as already prepared.
                header.fdwStatus = 0;

                header.srcData = srcHandle.AddrOfPinnedObject();
                header.cbSrcLength = (uint)srcData.Length;

                header.dstData = dstHandle.AddrOfPinnedObject();
                header.cbDstLength = (uint)dstData.Length;

                ACMErrorException.ThrowIfError(
                    "acmStreamPrepareHeader",
                    ACM_Native.acmStreamPrepareHeader(convertStream.handle, ref header, 0)
                );
            }
        }

        void Unprepare()
        {
            lock (this)
            {

                // Pointers and lengths are restored to their prepare-time values. ACM expects
                // unprepare with the same buffers and lengths as prepare, and ConvertData shortens
                // cbSrcLength.
                header.srcData = srcHandle.AddrOfPinnedObject();
                header.cbSrcLength = (uint)srcData.Length;

                header.dstData = dstHandle.AddrOfPinnedObject();
                header.cbDstLength = (uint)dstData.Length;


                ACMErrorException.ThrowIfError(
                    "acmStreamUnprepareHeader",
                    ACM_Native.acmStreamUnprepareHeader(convertStream.handle, ref header, 0)
                );
            }
        }



        //receives overflow data from last call
        //extra data to convert, what ever is left doesn't include partial blocks
        public byte[] ConvertData(byte[] previousData, byte[] newData, ACM_Native.ACMStreamConvertFlags streamConvertFlags)
        {
            lock (this)
            {
                uint dataSize = (uint)(previousData.Length + newData.Length);

                // The combined data must fit the pinned source buffer. ACMConvertStream grows the
                // header before calling, so this holds when called from there.
                if (dataSize > srcData.Length)
                {
                    throw new Exception("Source buffer not large enough to hold both buffers");
                }


                // Carried-over bytes go first so the driver sees the source in stream order.
                Buffer.BlockCopy(previousData, 0, srcData, 0, previousData.Length);
                Buffer.BlockCopy(newData, 0, srcData, previousData.Length, newData.Length);

                try
                {
                    // Only the filled part of the prepared buffer is offered; it may be shorter
                    // than the length set at prepare time.
                    header.cbSrcLength = dataSize;


                    // Cleared so counts from the previous conversion are never read as this one's.
                    header.cbSrcLengthUsed = 0;
                    header.cbDstLengthUsed = 0;




                    ACMErrorException.ThrowIfError(
                        "acmStreamConvert",
                        ACM_Native.acmStreamConvert(convertStream.handle, ref header, streamConvertFlags)
                    );


                    // Only cbDstLengthUsed bytes are output. They are copied out because dstData
                    // is reused on the next call.
                    byte[] ret = new byte[header.cbDstLengthUsed];
                    Buffer.BlockCopy(dstData, 0, ret, 0, ret.Length);

                    System.Diagnostics.Debug.Assert(dataSize >= header.cbSrcLengthUsed);


                    // The unconsumed tail, such as a partial block left by BLOCKALIGN. Offering
                    // 1000 bytes of which 640 are used keeps 360 for the next call.
                    unusedSrcData = new byte[header.cbSrcLength - header.cbSrcLengthUsed];
                    Buffer.BlockCopy(srcData, (int)header.cbSrcLengthUsed, unusedSrcData, 0, unusedSrcData.Length);



                    succ++;
                    return ret;
                }
                catch
                {
                    fail++;
                    throw;
                }
            }
        }

        public byte[] GetUnusedSrcData()
        {
            lock (ACM_Native.ACM_Lock)
            {
                return unusedSrcData;
            }
        }

        /// <summary>
        /// destructor
        /// </summary>
        ~ACMConvertStreamHeader()
        {
            try
            {
                this.Dispose();
            }
            catch
            {
            }
        }



        /// <summary>
        /// Dispose our resources
        /// </summary>
        public void Dispose()
        {
            // The handles are freed once; freeing them again would throw.
            if (isDisposed) return;
            isDisposed = true;
            // Suppressing the finalizer first keeps Unprepare and the handle frees from running
            // again from the finalizer.
            GC.SuppressFinalize(this);

            // Unprepared before the pins are released, since ACM holds the buffer addresses until
            // then. The pins are released even if Unprepare throws, as after a failed prepare.
            try
            {
                Unprepare();
            }
            finally
            {
                srcHandle.Free();
                dstHandle.Free();
            }
        }
    }

}
