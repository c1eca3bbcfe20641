/*
 * Plain value holder pairing a format index and tag with its WaveFormatEx and name.
 */
using System; using System.Collections.Generic; using System.Text;

namespace AudioCodecManager
{
    public struct FormatDetails
    {
        public uint Index;
        public uint Tag;
        public ACM_Native.WaveFormatEx format;
        public string Name;
    }
}
