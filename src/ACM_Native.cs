using System;
using System.Runtime.InteropServices;

namespace AudioCodecManager
{
    /// <summary>
    /// P/Invokes and C# wrappers for ACM functions
    /// ACM is the Audio Compression Manager
    /// </summary>
    public class ACM_Native
    {

/*
	Default structure members alignment:

	C++/WIN32   -Zp8(VC 2005 default), #pragma pack(push,8)
	VB 6.0      Natural, uses natural boundaries.  Variable boundaries use align by 2.
	C/C++/WIN64	-Zp16(VC 2005 default), #pragma pack(push,16)
	VB.Net      Align by 8 for all structures with member fields composed of types with different sizes. Default otherwise.
*/


        public const int ACMDRIVERDETAILS_SHORTNAME_CHARS = 32;
        /// <summary>
        /// With the default ANSI marshaling, each of these character counts is also the byte size
        /// of its string field.
        /// </summary>
        public const int ACMDRIVERDETAILS_LONGNAME_CHARS = 128;
        public const int ACMDRIVERDETAILS_COPYRIGHT_CHARS = 80;
        public const int ACMDRIVERDETAILS_LICENSING_CHARS = 128;
        public const int ACMDRIVERDETAILS_FEATURES_CHARS = 512;

        //////////////
        public const int ACMFORMATTAGDETAILS_FORMATTAG_CHARS = 48;
        public const int ACMFORMATDETAILS_FORMAT_CHARS = 128;

        //base values for error codes
        private const int ACMERR_BASE = 0x0200;
        private const int MMSYSERR_BASE = 0x0000;
    

        //this value was just arbitrarily picked, increase this size if you encounter heap corruption issues
        //I don't know all the possible sizes an ACM driver might offer
        private const int MaxFormatSizeSupport = 300;



        //flags for windows function acmStreamOpen
        [Flags]
        public enum StreamOpenFlags : int
        {
            /// <summary>
            /// 0 means no options.
            /// </summary>
            ACM_NULL = 0x00000000,
            /// <summary>
            /// QUERY only asks whether the conversion is possible; no stream is opened.
            /// </summary>
            ACM_STREAMOPENF_QUERY = 0x00000001,
            /// <summary>
            /// ASYNC makes conversions asynchronous, which needs a callback; this wrapper passes
            /// none.
            /// </summary>
            ACM_STREAMOPENF_ASYNC = 0x00000002,
            /// <summary>
            /// Indicates that the ACM driver providing the conversion is allowed to defer (not implement) the conversion when acmStreamConvert is
            /// called. When a driver defers a conversion, the driver will convert the data at some unspecified time. In MSDN example they show that
            /// the driver will not convert any data until the entire capacity of the driver's deferred operation list is filled. This can result in
            /// acmStreamConvert returning.  000 on a success code.  You do not need to do any special checking on acmStreamConvert calls if you specify this flag.  
            /// If the driver decides to defer the conversion, it will notify you in the ACMStreamHeader via the
            /// ACMSTREAMHEADER_STATUSF_DONE flag, and will fill in the Dest/SrceLengthUsed members when the conversion takes place.
            /// You also should poll the ACMStreamheader via the acmStreamConvert call to force the driver to do 
            /// any outstanding deferred conversions.
            /// </summary>
            ACM_STREAMOPENF_NONREALTIME = 0x00000004
        }

        /// <summary>
        /// Bit values the driver sets in ACMStreamHeader.fdwStatus; several can be set at once.
        /// </summary>
        public enum StreamHeaderFlags : uint
        {
            /// <summary>
            /// The driver is finished.
            /// </summary>
            ACMSTREAMHEADER_STATUSF_DONE = 0x00010000,
            /// <summary>
            /// The driver has prepared this structure for conversions by calling acmStreamPrepareHeader.
            /// </summary>
            ACMSTREAMHEADER_STATUSF_PREPARED = 0x00020000,
            /// <summary>
            /// The header has been sent to the driver with the acmStreamConvert function.
            /// </summary>
            ACMSTREAMHEADER_STATUSF_INQUEUE = 0x00100000
        }

        /// <summary>
        /// Flags for acmStreamConvert
        /// </summary>
        [Flags]
        public enum ACMStreamConvertFlags : uint
        {
            /// <summary>
            ///  Causes the driver to force the conversion to stop on an integral source block.
            /// The driver can optionally use the ACMSTREAMHEADER_STATUSF_INQUEUE flag to report partial conversion progress.
            /// The dwSourceBytesUsed field of the ACMSTREAMHEADER structure must contain 
            /// the remainder of the last source block upon return.
            /// </summary>
            ACM_STREAMCONVERTF_BLOCKALIGN = 0x00000004,
            /// <summary>
            /// Starts a new conversion. Any pending buffers of a previous instance of a stream are canceled and 
            /// the stream's instance data is cleared.
            /// </summary>
            ACM_STREAMCONVERTF_START = 0x00000010,
            /// <summary>
            /// Ends a conversion. If the driver has any pending buffers or driver instance data, the driver flushes the data on the destination.
            /// </summary>
            ACM_STREAMCONVERTF_END = 0x00000020
        }


        //flags for acmStreamSize function
        public enum StreamSizeFlags : int
        {
            /// <summary>
            /// SOURCE means dataLen is a source size and outSize receives the destination bytes it
            /// can produce.
            /// </summary>
            ACM_STREAMSIZEF_SOURCE = 0x00000000,
            /// <summary>
            /// DESTINATION is the reverse: outSize receives the source bytes needed to fill dataLen
            /// destination bytes.
            /// </summary>
            ACM_STREAMSIZEF_DESTINATION = 0x00000001,
            ACM_STREAMSIZEF_QUERYMASK = 0x0000000F,
        }

        //flags for acmFormatTagDetails API call
        public enum FormatTagDetailsEnum : int
        {
            /// <summary>
            /// Details of exactly the tag in dwFormatTag.
            /// </summary>
            ACM_FORMATTAGDETAILSF_FORMATTAG = 0x00000001,
            /// <summary>
            /// Details of the tag with the largest cbFormatSize; a dwFormatTag of 0 searches all
            /// tags.
            /// </summary>
            ACM_FORMATTAGDETAILSF_LARGESTSIZE = 0x00000002,
            ACM_FORMATTAGDETAILSF_QUERYMASK = 0x0000000F,
        }

        //flags for acmFormatEnum
        [Flags]
        public enum FormatEnumFlags : uint
        {
            /// <summary>
            /// Each flag limits enumeration to formats matching that field of the WAVEFORMATEX at
            /// pwfx; WFORMATTAG matches the tag.
            /// </summary>
            ACM_FORMATENUMF_WFORMATTAG = 0x00010000,
            ACM_FORMATENUMF_NCHANNELS = 0x00020000,
            ACM_FORMATENUMF_NSAMPLESPERSEC = 0x00040000,
            ACM_FORMATENUMF_WBITSPERSAMPLE = 0x00080000,
            /// <summary>
            /// CONVERT and SUGGEST list formats that the format at pwfx can be converted to or
            /// suggested for.
            /// </summary>
            ACM_FORMATENUMF_CONVERT = 0x00100000,
            ACM_FORMATENUMF_SUGGEST = 0x00200000,
            ACM_FORMATENUMF_HARDWARE = 0x00400000,
            ACM_FORMATENUMF_INPUT = 0x00800000,
            ACM_FORMATENUMF_OUTPUT = 0x01000000,
        }


        /// <summary>
        /// flags for acmDriverEnum
        /// </summary>
        [Flags]
        public enum EnumDriverFlag : uint
        {
            /// <summary>
            /// DISABLED also lists disabled drivers and NOLOCAL lists only global ones. 0 lists
            /// enabled drivers of both kinds.
            /// </summary>
            ACM_DRIVERENUMF_DISABLED = 0x80000000,
            ACM_DRIVERENUMF_NOLOCAL = 0x40000000
        }

        //flags for acmFormatSuggest API call
        [Flags]
        public enum FormatSuggestFlags : int
        {
            /// <summary>
            /// Each flag fixes that field of the destination format, and ACM chooses the rest.
            /// </summary>
            ACM_FORMATSUGGESTF_WFORMATTAG = 0x00010000,
            ACM_FORMATSUGGESTF_NCHANNELS = 0x00020000,
            ACM_FORMATSUGGESTF_NSAMPLESPERSEC = 0x00040000,
            ACM_FORMATSUGGESTF_WBITSPERSAMPLE = 0x00080000,
            /// <summary>
            /// TYPEMASK covers all of the restriction bits above.
            /// </summary>
            ACM_FORMATSUGGESTF_TYPEMASK = 0x00FF0000,
        }

        /// <summary>
        /// Flags for acmMetrics function
        /// </summary>
        public enum ACMMetricEnum : uint
        {
            //first block is 1-99
            ACM_METRIC_COUNT_DRIVERS = 1,
            ACM_METRIC_COUNT_CODECS = 2,
            ACM_METRIC_COUNT_CONVERTERS = 3,
            ACM_METRIC_COUNT_FILTERS = 4,
            ACM_METRIC_COUNT_DISABLED = 5,
            ACM_METRIC_COUNT_HARDWARE = 6,

            //enumerate local drivers
            ACM_METRIC_COUNT_LOCAL_DRIVERS = 20,
            ACM_METRIC_COUNT_LOCAL_CODECS = 21,
            ACM_METRIC_COUNT_LOCAL_CONVERTERS = 22,
            ACM_METRIC_COUNT_LOCAL_FILTERS = 23,
            ACM_METRIC_COUNT_LOCAL_DISABLED = 24,

            //hardware stuff
            ACM_METRIC_HARDWARE_WAVE_INPUT = 30,
            ACM_METRIC_HARDWARE_WAVE_OUTPUT = 31,

            //max sizes
            ACM_METRIC_MAX_SIZE_FORMAT = 50,
            ACM_METRIC_MAX_SIZE_FILTER = 51,

            //driver info
            ACM_METRIC_DRIVER_SUPPORT = 100,
            /// <summary>
            /// The driver metrics describe one driver and need a driver handle rather than the null
            /// handle GetMetrics passes.
            /// </summary>
            ACM_METRIC_DRIVER_PRIORITY = 101,
        }


        /// <summary>
        /// Locked object to synchronize access to ACM for the entire AppDomain
        /// </summary>
        public static readonly object ACM_Lock = new object();

        //error codes returned by various ACM API calls
        public enum ACMErrorEnum : int
        {
            /// <summary>
            /// Codes 0 to 20 are the MMSYSERR values.
            /// </summary>
            NOERROR = 0,
            ERROR = 1,
            BADDEVICEID = 2,
            NOTENABLED = 3,
            ALLOCATED = 4,
            INVALHANDLE = 5,
            NODRIVER = 6,
            NOMEM = 7,
            NOTSUPPORTED = 8,
            BADERRNUM = 9,
            INVALFLAG = 10,
            INVALPARAM = 11,
            HANDLEBUSY = 12,
            INVALIDALIAS = 13,
            BADDB = 14,
            KEYNOTFOUND = 15,
            READERROR = 16,
            WRITEERROR = 17,
            DELETEERROR = 18,
            VALNOTFOUND = 19,
            NODRIVERCB = 20,
            /// <summary>
            /// LASTERROR shares 20 with NODRIVERCB, so ToString may print either name for that
            /// code.
            /// </summary>
            LASTERROR = 20,
            /// <summary>
            /// 32 is the first wave-audio error code, returned for an unsupported format.
            /// </summary>
            BADFORMAT = 32,

            /// <summary>
            /// ACMERR codes start at 0x200: NOTPOSSIBLE 512, BUSY 513, UNPREPARED 514, CANCELED
            /// 515.
            /// </summary>
            ACMERR_NOTPOSSIBLE = ACMERR_BASE + 0,
            ACMERR_BUSY = ACMERR_BASE + 1,
            ACMERR_UNPREPARED = ACMERR_BASE + 2,
            ACMERR_CANCELED = ACMERR_BASE + 3,

        }

        /// <summary>
        /// Marshal.SizeOf is 920 bytes with 4-byte handles and 924 with 8-byte ones: 36 bytes of
        /// numbers, the icon handle and 880 of ANSI strings. Pack = 1 leaves no padding between fields.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct ACMDriverDetails
        {
            public UInt32 cbStruct; //Specifies the size, in bytes, of the structure.  Set to Marshal.SizeOf(details)

            public FourCC fccType; //	four-character code that uniquely identifies the type of the ACM driver.
            public FourCC fccComp; //	four-character code that uniquely identifies the subtype of the ACM driver.
            public UInt16 wMid; //	Manufacturer ID. To obtain the official manufacturer ID, contact Microsoft Corporation.
            public UInt16 wPid; //	Product ID. To obtain the official product ID (based on the manufacturer ID), contact the manufacturer of the device.
            public UInt32 vdwACM; //	ACM driver version. The high-order word contains the major version number; the low-order word contains the minor version number
            public UInt32 vdwDriver;// ACM driver version for the driver. The high-order word contains the major version number; the low-order word contains the minor version number.
            public UInt32 fdwSupport;//	Driver support flags.
            public UInt32 cFormatTags;// Number of format tags supported by the driver. If the driver supports no format tags, this member is 0.
            public UInt32 cFilterTags;//Number of filter tags supported by the driver. If the driver supports no filter tags, this member is 0.
            public IntPtr hicon;//Driver's custom icon, a pointer-sized handle.
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ACMDRIVERDETAILS_SHORTNAME_CHARS)]
            public string szShortName;//Driver's short name.
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ACMDRIVERDETAILS_LONGNAME_CHARS)]
            public string szLongName;//Driver's long name.
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ACMDRIVERDETAILS_COPYRIGHT_CHARS)]
            public string szCopyright;//Driver's copyright information.
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ACMDRIVERDETAILS_LICENSING_CHARS)]
            public string szLicensing;//Driver's licensing information.
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ACMDRIVERDETAILS_FEATURES_CHARS)]
            public string szFeatures;//Descriptive text about the driver.
        };

        //callback function called by ACM_DriverEnum
        public delegate int ACMDriverEnumCallback(IntPtr hadid, GCHandle dwInstance, uint fdwSupport);

        /// <summary>
        /// dwInstance as GCHandle is pointer-sized, so the value given to acmDriverEnum reaches the
        /// callback unchanged. Native code holds the callback only during the call.
        /// </summary>
        [DllImport("Msacm32.dll", EntryPoint = "acmDriverEnum")]
        public static extern int acmDriverEnum(ACMDriverEnumCallback callback, GCHandle instance, EnumDriverFlag flags);

        /// <summary>
        /// With no CharSet, the default ANSI binding resolves to the acmDriverDetailsA export,
        /// which matches the one-byte string fields. The format calls below bind the same way.
        /// </summary>
        [DllImport("Msacm32.dll", EntryPoint = "acmDriverDetails")]
        public static extern int acmDriverDetails(IntPtr hadid, ref ACMDriverDetails details, UInt32 fdwDetails);



        //Format Tag Details

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct ACMFormatTagDetails
        {
            /// <summary>
            /// Marshaled size is 72 bytes: six 4-byte fields plus a 48-byte name.
            /// </summary>
            public UInt32 cbStruct; /* Specifies the size, in bytes, of the structure. Set to sizeof(ACMFORMATTAGDETAILS). */
            public UInt32 dwFormatTagIndex;/* Specifies the index into the drivers list of supported format tags.*/
            public UInt32 dwFormatTag;/* Specifies the format tag which is being queried. If dwFormatTagIndex is [0, n-1], this member is set by ACM before acmFormatTagDetails is called. */
            public UInt32 cbFormatSize;/* Specifies the maximum size, in bytes, required by the driver for any of the supported format tags. */
            public UInt32 fdwSupport; /* Specifies whether a driver supports the format tag. */
            public UInt32 cStandardFormats; /* Specifies the number of standard formats available under the format tag. */
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ACMFORMATTAGDETAILS_FORMATTAG_CHARS)]
            public string szFormatTag;/* Specifies a null-terminated description of the format tag. */
        };

        //callback called by ACMFormatTagEnum
        public delegate int ACMFormatTagEnumCallback(IntPtr hadid, ref ACMFormatTagDetails afd, GCHandle dwInstance, uint fdwSupport);

        //acmFormatTagEnum
        [DllImport("Msacm32.dll", EntryPoint = "acmFormatTagEnum")]
        public static extern int acmFormatTagEnum(IntPtr had, ref ACMFormatTagDetails formatTagDetails, ACMFormatTagEnumCallback callback, GCHandle dwInstance, UInt32 fdwEnum);

        //acmFormatTagDetails
        [DllImport("Msacm32.dll", EntryPoint = "acmFormatTagDetails")]
        public static extern int acmFormatTagDetails(IntPtr had, ref ACMFormatTagDetails formatTagDetails, FormatTagDetailsEnum flags);



        //
        // Format Details API
        //

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct ACMFormatDetails
        {
            /// <summary>
            /// ACM fills this struct for each enumerated format. pwfx must point at a
            /// caller-supplied buffer of cbwfx bytes.
            /// </summary>
            public UInt32 cbStruct; //Specifies the size, in bytes, of the structure.
            public UInt32 dwFormatIndex; //Specifies the index into the list of supported formats.
            public UInt32 dwFormatTag;/*Specifies the format tag for the format being queried. If dwFormatIndex is [0, n - 1] where n is the number of supported formats, this member is set by ACM before acmFormatDetails is called. */
            public UInt32 fdwSupport;/* Specifies the driver support flags. */
            public IntPtr pwfx; /*Pointer to a buffer that receives the WAVEFORMATEX structure. This member can be NULL.*/
            public UInt32 cbwfx;/*Specifies the size, in bytes, of the pwfx buffer.*/
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ACMFORMATDETAILS_FORMAT_CHARS)]
            public string szFormat;/* Specifies a null-terminated description of the format tag. */
        };

        //callback called by acmFormatEnum
        public delegate int ACMFormatEnumCallback(IntPtr hadid, ref ACMFormatDetails pafd, GCHandle dwInstance, uint fdwSupport);

        //acmFormatEnum
        [DllImport("Msacm32.dll", EntryPoint = "acmFormatEnum")]
        public static extern int acmFormatEnum(IntPtr had, ref ACMFormatDetails formatDetails, ACMFormatEnumCallback callback, GCHandle dwInstance, FormatEnumFlags flags);



        //Metric API
        [DllImport("Msacm32.dll", EntryPoint = "acmMetrics")]
        public static extern int acmMetrics(IntPtr hao, ACMMetricEnum metric, ref int value);


        //structures for ACM format stuff
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public unsafe struct WaveFormatEx
        {
            /// <summary>
            /// Pack = 1 keeps the 18 fixed bytes at their native offsets and puts xData right after
            /// cbSize, where the extra bytes follow natively. The whole struct is 318 bytes.
            /// </summary>
            public short wFormatTag;
            public short nChannels;
            public int nSamplesPerSec;
            public int nAvgBytesPerSec;
            public short nBlockAlign;
            public short wBitsPerSample;
            /// <summary>
            /// Counts the codec-specific bytes stored in xData; 0 for PCM.
            /// </summary>
            public short cbSize;
            /// <summary>
            /// ACM calls here may write up to 300 bytes beyond the fixed part.
            /// </summary>
            public fixed byte xData[MaxFormatSizeSupport];
        };

        //Use this struct if you have some waveFilter stuff.  It has the same padding as wavefilter, but no real specific order.
        //this is in win32 order currently
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public unsafe struct WaveFilter
        {
            public UInt32 cbStruct;
            public UInt32 dwFilterTag;
            public UInt32 fdwFilter;
            public fixed UInt32 dwReserved[5];
        }


        /// <summary>
        /// Size = 128 pads the managed struct beyond the native header. cbStruct tells ACM the
        /// native size separately.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 128)]
        public struct ACMStreamHeader
        {
            public UInt32 cbStruct; /* Specifies the size, in bytes, of the structure. Set to sizeof(ACMSTREAMHEADER). */
            /// <summary>
            /// Set by ACM; Prepare clears it to 0.
            /// </summary>
            public StreamHeaderFlags fdwStatus;   /* Specifies driver status. */
            public IntPtr userData;
            public IntPtr srcData;
            public UInt32 cbSrcLength;
            /// <summary>
            /// Set by acmStreamConvert to the source bytes consumed; with BLOCKALIGN this is a
            /// whole number of blocks.
            /// </summary>
            public UInt32 cbSrcLengthUsed;
            public IntPtr dwSrcUserData;
            public IntPtr dstData;
            public UInt32 cbDstLength;
            /// <summary>
            /// Set by acmStreamConvert to the bytes written to dstData.
            /// </summary>
            public UInt32 cbDstLengthUsed;
            public IntPtr dwDstUser;
            public int reserved0; //just to 64 bit align the beginning of this struct
            public int reserved1;
            public int reserved2;
            public int reserved3;
            public int reserved4;
            public int reserved5;
            public int reserved6;
            public int reserved7; //make it 128 bytes so that displacement from 16 byte alignment boundaries stays correct
            public int reserved8; //make it 128 bytes so that displacement from 16 byte alignment boundaries stays correct
            public int reserved9; //make it 128 bytes so that displacement from 16 byte alignment boundaries stays correct
        };

        //acm stream functions

        [DllImport("Msacm32.dll", EntryPoint = "acmStreamOpen")]
        public static extern int acmStreamOpen(
            ref IntPtr handle,
            IntPtr had,	    //null, or HANDLE to ACM driver to use
            ref WaveFormatEx src,
            ref WaveFormatEx dst,
            IntPtr filter,
            IntPtr callback,
            GCHandle dwInstance,
            StreamOpenFlags flags
            );

        /// <summary>
        /// fdwClose must be 0.
        /// </summary>
        [DllImport("Msacm32.dll", EntryPoint = "acmStreamClose")]
        public static extern int acmStreamClose(IntPtr handle, uint fdwClose);

        /// <summary>
        /// maxDstSize is the number of bytes ACM may write into dst.
        /// </summary>
        [DllImport("Msacm32.dll", EntryPoint = "acmFormatSuggest")]
        public static extern int acmFormatSuggest(IntPtr had, ref WaveFormatEx src, ref WaveFormatEx dst, int maxDstSize, FormatSuggestFlags flags);

        //ACM
        [DllImport("Msacm32.dll", EntryPoint = "acmStreamSize")]
        public static extern int acmStreamSize(IntPtr streamHandle, UInt32 dataLen, ref UInt32 outSize, StreamSizeFlags flags);

        //prepare the header (locks it into memory address for fast access)
        [DllImport("Msacm32.dll", EntryPoint = "acmStreamPrepareHeader")]
        public static extern int acmStreamPrepareHeader(IntPtr streamHandle, ref ACMStreamHeader header, UInt32 fdwPrepare);

        /// <summary>
        /// The header must carry the same buffer pointers and lengths it had when prepared.
        /// </summary>
        [DllImport("Msacm32.dll", EntryPoint = "acmStreamUnprepareHeader")]
        public static extern int acmStreamUnprepareHeader(IntPtr streamHandle, ref ACMStreamHeader header, UInt32 fdwPrepare);

        //convert data function
        [DllImport("Msacm32.dll", EntryPoint = "acmStreamConvert")]
        public static extern int acmStreamConvert(IntPtr streamHandle, ref ACMStreamHeader header, ACMStreamConvertFlags flags);

        /// <summary>
        /// Four bytes in memory order, so b1 is the first character of the code; 4 bytes like the
        /// native DWORD.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FourCC
        {
            public byte b1;
            public byte b2;
            public byte b3;
            public byte b4;
        }
    }
}
