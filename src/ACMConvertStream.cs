using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace AudioCodecManager
{
    /// <summary>
    /// Wraps one ACM conversion stream. Source data must arrive in order; bytes one call does not
    /// consume are kept and converted in front of the next chunk.
    /// </summary>
    public class ACMConvertStream : IDisposable
    {
        public static int StreamCounter = 0;
        internal IntPtr handle;
        bool isDisposed;
        /// <summary>
        /// Source bytes left after the last block-aligned conversion; empty before the first call.
        /// </summary>
        byte[] previousUnusedData = new byte[0];
        bool isFirstDataConvert = true;
        ACMConvertStreamHeader header = null;
        uint headerSize = 0;
        public static int count = 0;


        static Dictionary<uint, uint> acmStreamSizeHash = new Dictionary<uint, uint>();

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="src">The source format.  You can convert the source format to the destination format using the acm system.</param>
        /// <param name="dst">The destination format.  You can query a valid destination format from the system for a given format.</param>
        public ACMConvertStream(ACM_Native.WaveFormatEx src, ACM_Native.WaveFormatEx dst)
        {
            // handle receives the stream handle that every later call on this object uses.
            // NONREALTIME lets ACM also pick drivers that cannot convert in real time.
            ACMErrorException.ThrowIfError(
                "acmStreamOpen",
                ACM_Native.acmStreamOpen(ref handle, IntPtr.Zero, ref src, ref dst, IntPtr.Zero, IntPtr.Zero, new GCHandle(), ACM_Native.StreamOpenFlags.ACM_STREAMOPENF_NONREALTIME)
                );



            isFirstDataConvert = true;

            // The first buffers hold one second of source, e.g. 22050 bytes for 11025 Hz 16-bit
            // mono PCM.
            MakeHeader((uint)src.nAvgBytesPerSec);
        }



        /// <summary>
        /// Converts some new data to the new format.  The new data must start where the last data call's left off.
        /// </summary>
        /// <param name="data">The next data chunk to convert</param>
        /// <returns>The data converted to the destination format</returns>
        public byte[] ConvertData(byte[] data)
        {
            lock (this)
            {

                // The buffers grow to fit carried-over plus new bytes and never shrink. For
                // example, 1000 new bytes after 360 left over need 1360, which fits the initial
                // 22050.
                MakeHeader((uint)( previousUnusedData.Length + data.Length));
                if (header != null)
                {


                    // BLOCKALIGN stops conversion on a whole source block, so the partial block
                    // can be carried to the next call.
                    ACM_Native.ACMStreamConvertFlags flags = ACM_Native.ACMStreamConvertFlags.ACM_STREAMCONVERTF_BLOCKALIGN;
                    // START is sent only on the first call, so the driver clears its state once
                    // and later chunks continue the same stream.
                    if (isFirstDataConvert)
                    {
                        flags |= ACM_Native.ACMStreamConvertFlags.ACM_STREAMCONVERTF_START;
                    }
                    byte[] ret = header.ConvertData(previousUnusedData,data, flags);
                    // Read right after converting, since the header replaces its unused data on
                    // every conversion.
                    previousUnusedData = header.GetUnusedSrcData();
                    isFirstDataConvert = false;
                    return ret;
                }

                return new byte[0];
            }
        }

        void MakeHeader(uint srcSize)
        {
            // A header is rebuilt only when more source space is needed. The old one is disposed
            // first, while the stream handle is still open.
            if (header == null ||  headerSize < srcSize)
            {
                if (header != null) header.Dispose();
                // ACM_STREAMSIZEF_SOURCE returns how many destination bytes srcSize source bytes
                // can produce, so converting a full source buffer fits the destination buffer.
                uint dstSize = GetDestStreamSize(srcSize);
                header = new ACMConvertStreamHeader(this, srcSize, dstSize);
                headerSize = srcSize;
            }
        }

        uint GetDestStreamSize(uint srcSize)
        {
            uint dstSize = 0;

            ACMErrorException.ThrowIfError("acmStreamSize", ACM_Native.acmStreamSize(
                            handle,
                            srcSize,
                            ref dstSize,
                            ACM_Native.StreamSizeFlags.ACM_STREAMSIZEF_SOURCE
                            ));

            return dstSize;

        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~ACMConvertStream()
        {
            try
            {
                Dispose();
            }
            catch
            {
            }
        }



        /// <summary>
        /// Cleans up the convert stream
        /// </summary>
        public void Dispose()
        {
            // Once closed, the handle value may belong to another stream, so it is not closed again.
            if (isDisposed) return;
            // The header is unprepared first because Unprepare needs the stream handle that
            // acmStreamClose releases.
            if (header != null)
                header.Dispose();
            // Dropped so its buffers can be collected while the closed stream is still referenced.
            header = null;
            ACMErrorException.ThrowIfError("acmStreamClose", ACM_Native.acmStreamClose(handle, 0));
            isDisposed = true;
            GC.SuppressFinalize(this);
        }

    }

}
