using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;


namespace AudioCodecManager
{
    /// <summary>
    /// This class manages and enumerates all installed ACMs on the system for converting audio formats
    /// </summary>
    public class ACM
    {

        /// <summary>
        /// Returns a list of all the ACM drivers installed
        /// </summary>
        /// <returns>The list of available ACM drivers</returns>
        public static ACM_Native.ACMDriverDetails[] GetDriversList()
        {
            // The list reaches native code only as a GCHandle value, which acmDriverEnum passes
            // back to each callback unchanged.
            List<ACM_Native.ACMDriverDetails> driverList = new List<ACM_Native.ACMDriverDetails>();
            // A normal handle keeps the list reachable while the only reference outside managed
            // code is the handle value. It is freed once enumeration has returned or failed.
            GCHandle handle = GCHandle.Alloc(driverList);
            try
            {
                // The callback runs once per installed driver before acmDriverEnum returns, so the
                // list is complete afterwards and the delegate only has to live for this call.
                // Flags 0 leave out disabled drivers.
                ACMErrorException.ThrowIfError("acmDriverEnum", ACM_Native.acmDriverEnum(DriverEnumCallback, handle, 0));
            }
            finally
            {
                handle.Free();
            }
            return driverList.ToArray();
        }

        /// <summary>
        /// Callback from acmDriverEnum
        /// </summary>
        /// <param name="hadid">handle to the ACM driver</param>
        /// <param name="dwInstance">handle to the list being filled</param>
        /// <param name="fdwSupport">flags</param>
        /// <returns>non-zero to continue enumeration, zero to end enumeration</returns>
        static private int DriverEnumCallback(IntPtr hadid, GCHandle dwInstance, uint fdwSupport)
        {
            // dwInstance is the handle made in GetDriversList, so its Target is always that list.
            List<ACM_Native.ACMDriverDetails> driverList = dwInstance.Target as List<ACM_Native.ACMDriverDetails>;

            ACM_Native.ACMDriverDetails details = new ACM_Native.ACMDriverDetails();
            // cbStruct must hold the marshaled size (920 or 924 bytes) before the call, so ACM
            // fills no more than that.
            details.cbStruct = (uint)Marshal.SizeOf(details);
            ACMErrorException.ThrowIfError("acmDriverDetails", ACM_Native.acmDriverDetails(hadid, ref details, 0));

            driverList.Add(details);

            // 1 continues the enumeration; returning 0 would stop after this driver.
            return 1;     //continue enumeration
        }

        /// <summary>
        /// Returns a list of acmFormatTag details for all drivers on the system
        /// </summary>
        /// <returns>The list of format tag details</returns>
        static public ACM_Native.ACMFormatTagDetails[] GetTagFormatsList()
        {

            ACM_Native.ACMFormatTagDetails formatDetails;

            formatDetails = new ACM_Native.ACMFormatTagDetails();
            // ACM reuses this one struct, with cbStruct already set, for every tag it reports.
            formatDetails.cbStruct = (uint)Marshal.SizeOf(formatDetails);

            List<ACM_Native.ACMFormatTagDetails> list = new List<ACM_Native.ACMFormatTagDetails>();
            GCHandle handle = GCHandle.Alloc(list);

            try
            {
                // get format tags supported on all drivers found on the system
                ACMErrorException.ThrowIfError(
                    "acmFormatTagEnum",
                    ACM_Native.acmFormatTagEnum(
                        IntPtr.Zero,
                        ref formatDetails,
                        FormatTagEnumCallback,
                        handle,
                        0)
                    );
            }
            finally
            {
                handle.Free();
            }
            return list.ToArray();
        }


        /// <summary>
        /// Callback from acmFormatTagEnum
        /// </summary>
        /// <param name="hadid">handle to the driver</param>
        /// <param name="afd">pointer to ACMFormatTagDetails struct</param>
        /// <param name="dwInstance">handle to the list being filled</param>
        /// <param name="fdwSupport">flags</param>
        /// <returns>non-zero to continue enumeration, zero to end enumeration</returns>
        static private int FormatTagEnumCallback(IntPtr hadid, ref ACM_Native.ACMFormatTagDetails afd, GCHandle dwInstance, uint fdwSupport)
        {
            List<ACM_Native.ACMFormatTagDetails> list = dwInstance.Target as List<ACM_Native.ACMFormatTagDetails>;

            // afd refers to the struct ACM refills for each tag. Adding it copies the current
            // value, so later tags do not overwrite earlier entries.
            list.Add(afd);

            return 1;
        }

        /// <summary>
        /// Gets a list of details on all available formats for a given format tag
        /// </summary>
        /// <param name="tagId">The tag ID of the format to enumerate</param>
        /// <returns>An array of available formats.  The Index of these formats is the index into the format list</returns>
        static public FormatDetails[] GetFormatList(ushort tagId)
        {
            uint fmtSize = GetLargestFormatSize(tagId);

            //fill in the format details struct
            ACM_Native.ACMFormatDetails format = new ACM_Native.ACMFormatDetails();
            ACM_Native.WaveFormatEx waveFormat = new ACM_Native.WaveFormatEx();

            //allocate enough space for any of the Format structures, and at least a WaveFormatEx
            IntPtr pFormatData = Marshal.AllocHGlobal(Math.Max(Marshal.SizeOf(typeof(ACM_Native.WaveFormatEx)), (int)fmtSize));

            // With ACM_FORMATENUMF_WFORMATTAG, ACM reads the tag from this buffer and reports only
            // formats of tagId.
            waveFormat.wFormatTag = (short)tagId;
            // false, because the buffer is freshly allocated and holds no earlier structure to
            // release.
            Marshal.StructureToPtr(waveFormat, pFormatData, false);

            format.cbStruct = (uint)Marshal.SizeOf(format);
            format.dwFormatTag = tagId;
            // cbwfx is the number of bytes ACM may write at pwfx for each format: the largest
            // format of tagId, which the buffer holds.
            format.cbwfx = fmtSize;
            format.pwfx = pFormatData;


            List<FormatDetails> list = new List<FormatDetails>();
            GCHandle handle = GCHandle.Alloc(list);

            try
            {
                //get all the formats for the format tag
                ACMErrorException.ThrowIfError(
                    "acmFormatEnum",
                    ACM_Native.acmFormatEnum(
                        IntPtr.Zero,
                        ref format,
                        FormatEnumCallback,
                        handle,
                        ACM_Native.FormatEnumFlags.ACM_FORMATENUMF_WFORMATTAG
                    )
                );
            }
            finally
            {
                // The buffer is freed only after acmFormatEnum has returned or failed, because ACM
                // writes each enumerated format into it during the call.
                Marshal.FreeHGlobal(pFormatData);
                handle.Free();
            }
            return list.ToArray();
        }

        /// <summary>
        /// Callback called by acmFormatEnum to build a list of ACM formats
        /// </summary>
        /// <param name="hadid">handle to the driver</param>
        /// <param name="pafd">pointer to ACMFormatDetails struct</param>
        /// <param name="dwInstance">handle to the list being filled</param>
        /// <param name="fdwSupport">flags</param>
        /// <returns>non-zero to continue enumeration, zero to end enumeration</returns>
        static private int FormatEnumCallback(IntPtr hadid, ref ACM_Native.ACMFormatDetails pafd, GCHandle dwInstance, uint fdwSupport)
        {
            List<FormatDetails> formatArray = dwInstance.Target as List<FormatDetails>;

            FormatDetails details = new FormatDetails();
            // Only index, tag and name are kept. The format at pafd.pwfx is overwritten for the
            // next format and freed when enumeration ends.
            details.Index = pafd.dwFormatIndex;
            details.Tag = pafd.dwFormatTag;
            details.Name = pafd.szFormat;

            formatArray.Add(details);

            return 1;
        }

        /// <summary>
        /// Gets an acm metric for a given enumeration value
        /// </summary>
        /// <param name="metric">The metric type to get</param>
        /// <returns>The acm metric data</returns>
        static public int GetMetrics(ACM_Native.ACMMetricEnum metric)
        {
            int ret = 0;

            // A null handle asks for the metric over all of ACM rather than one driver or stream.
            ACMErrorException.ThrowIfError("acmMetrics", ACM_Native.acmMetrics(IntPtr.Zero, metric, ref ret));

            return ret;
        }

        /// <summary>
        /// Suggests a valid format given a different source format
        /// </summary>
        /// <param name="srcFormat">The source format</param>
        /// <param name="dstFormatTag">destination format tag</param>
        /// <returns>A valid destination format for the given source format</returns>
        static public ACM_Native.WaveFormatEx FormatSuggest(ACM_Native.WaveFormatEx srcFormat, ushort dstFormatTag)
        {
            ACM_Native.WaveFormatEx suggestedFormat = new ACM_Native.WaveFormatEx();
            // The tag must be set here: ACM_FORMATSUGGESTF_WFORMATTAG makes ACM take it from the
            // destination and suggest only formats with that tag.
            suggestedFormat.wFormatTag = (short)dstFormatTag;

            // ACM writes at most maxSize bytes into suggestedFormat, whose marshaled size is 318
            // bytes (18 fixed plus 300 in xData), so a larger format size is cut to that.
            uint maxSize = Math.Min(GetLargestFormatSize(dstFormatTag), (uint)Marshal.SizeOf(suggestedFormat));

            ACMErrorException.ThrowIfError(
                "acmFormatSuggest",
                ACM_Native.acmFormatSuggest(
                    IntPtr.Zero,
                    ref srcFormat,
                    ref suggestedFormat,
                    (int)maxSize,
                    ACM_Native.FormatSuggestFlags.ACM_FORMATSUGGESTF_WFORMATTAG)
                );

            return suggestedFormat;
        }

        /// <summary>
        /// Gets format tag details for a given format tag
        /// </summary>
        /// <param name="tagId">The format tag to query</param>
        /// <param name="largestSize">True to get the details for the largest size variant of the given tag, false to get the default</param>
        /// <returns>The format tag details for the given ID</returns>
        static public ACM_Native.ACMFormatTagDetails FormatTagDetails(uint tagId, bool largestSize)
        {
            ACM_Native.ACMFormatTagDetails ret = new ACM_Native.ACMFormatTagDetails();
            ret.cbStruct = (uint)Marshal.SizeOf(ret);
            ret.dwFormatTag = tagId;
            // LARGESTSIZE returns the details of the tag with the largest format size, and with
            // tag 0 it searches every tag. FORMATTAG returns the details of exactly tagId.
            ACM_Native.FormatTagDetailsEnum flags = largestSize ? ACM_Native.FormatTagDetailsEnum.ACM_FORMATTAGDETAILSF_LARGESTSIZE : ACM_Native.FormatTagDetailsEnum.ACM_FORMATTAGDETAILSF_FORMATTAG;
            ACMErrorException.ThrowIfError("acmFormatTagDetails", ACM_Native.acmFormatTagDetails(IntPtr.Zero, ref ret, flags));
            return ret;
        }

        /// <summary>
        /// Gets the largest possible size of a format for a given tag
        /// </summary>
        /// <param name="tagId">The tag ID of the format to get the largest size for</param>
        /// <returns>The largest size of format for a given tag</returns>
        static public uint GetLargestFormatSize(uint tagId)
        {
            // The byte count any format of this tag can need, used to size buffers that ACM writes
            // into.
            return FormatTagDetails(tagId, true).cbFormatSize;
        }
    }
}
