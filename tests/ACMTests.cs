/*
 * Exercises the ACM wrapper against the installed codecs: driver and format-tag enumeration,
 * metrics, format suggestion between PCM and GSM 6.10 (tag 49), and conversion through
 * ACMConvertStream. Pcm builds the mono PCM formats that feed FormatSuggest and the streams. The
 * GSM format used by the streams comes from FormatSuggest rather than being built by hand. Native
 * failures are checked through the Error code of ACMErrorException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace AudioCodecManager.Tests
{
    public class ACMTests
    {
        /// <summary>
        /// Builds a mono PCM format with one sample per block; for 22050 Hz at 16 bits that gives
        /// nBlockAlign 2 and nAvgBytesPerSec 44100.
        /// </summary>
        static ACM_Native.WaveFormatEx Pcm(int rate, short bits)
        {
            ACM_Native.WaveFormatEx format = new ACM_Native.WaveFormatEx();
            format.wFormatTag = 1;
            format.nChannels = 1;
            format.nSamplesPerSec = rate;
            format.wBitsPerSample = bits;
            format.nBlockAlign = (short)(bits / 8);
            format.nAvgBytesPerSec = rate * bits / 8;
            return format;
        }

        [Fact]
        public void MetricsCountTheListedDriversAndTheLargestFormat()
        {
            // Each metric is compared with what the matching enumeration call returns, not with a
            // fixed number.
            Assert.Equal(ACM.GetDriversList().Length, ACM.GetMetrics(ACM_Native.ACMMetricEnum.ACM_METRIC_COUNT_DRIVERS));
            Assert.Equal((int)ACM.GetLargestFormatSize(0), ACM.GetMetrics(ACM_Native.ACMMetricEnum.ACM_METRIC_MAX_SIZE_FORMAT));

            // A driver metric needs a driver handle, and GetMetrics passes the null handle.
            ACMErrorException error = Assert.Throws<ACMErrorException>(() => ACM.GetMetrics(ACM_Native.ACMMetricEnum.ACM_METRIC_DRIVER_SUPPORT));
            Assert.Equal(ACM_Native.ACMErrorEnum.INVALHANDLE, error.Error);
            Assert.Equal("acmMetrics: INVALHANDLE", error.ToString());
        }

        [Fact]
        public void DriverListHoldsTheGsmCodec()
        {
            // Assert.Single fails if no driver, or more than one driver, has this long name.
            ACM_Native.ACMDriverDetails driver = Assert.Single(ACM.GetDriversList(), d => d.szLongName.Contains("GSM 6.10"));
            Assert.Equal(2u, driver.cFormatTags);
            Assert.Equal(1u, driver.fdwSupport & 1);     // ACMDRIVERDETAILS_SUPPORTF_CODEC
        }

        [Fact]
        public void FormatTagsAreListedWithTheirDetails()
        {
            ACM_Native.ACMFormatTagDetails[] tags = ACM.GetTagFormatsList();
            // The tag list must hold exactly PCM and GSM 6.10, in that order, with these format
            // structure sizes.
            Assert.Equal(new uint[] { 1, 49 }, tags.Select(t => t.dwFormatTag));
            Assert.Equal(new[] { "PCM", "GSM 6.10" }, tags.Select(t => t.szFormatTag));
            Assert.Equal(new uint[] { 16, 20 }, tags.Select(t => t.cbFormatSize));

            ACM_Native.ACMFormatTagDetails gsm = ACM.FormatTagDetails(49, false);
            Assert.Equal(49u, gsm.dwFormatTag);
            Assert.Equal("GSM 6.10", gsm.szFormatTag);
            Assert.Equal(tags.Max(t => t.cbFormatSize), ACM.GetLargestFormatSize(0));
        }

        [Fact]
        public void FormatListOfATagHoldsItsStandardFormatsInOrder()
        {
            FormatDetails[] formats = ACM.GetFormatList(49);
            // There is one entry per standard format of the tag, and each entry's Index is its
            // position in the array.
            Assert.Equal(ACM.FormatTagDetails(49, false).cStandardFormats, (uint)formats.Length);
            for (int i = 0; i < formats.Length; i++)
            {
                Assert.Equal(49u, formats[i].Tag);
                Assert.Equal((uint)i, formats[i].Index);
                Assert.False(string.IsNullOrEmpty(formats[i].Name));
            }
        }

        [Fact]
        public void FormatSuggestGivesGsmForPcmAndPcmBack()
        {
            ACM_Native.WaveFormatEx gsm = ACM.FormatSuggest(Pcm(22050, 16), 49);
            Assert.Equal(49, gsm.wFormatTag);
            Assert.Equal(22050, gsm.nSamplesPerSec);
            // The suggestion keeps the PCM sample rate and fills in the GSM block size and byte
            // rate.
            Assert.Equal(65, gsm.nBlockAlign);
            Assert.Equal(4478, gsm.nAvgBytesPerSec);

            // Suggesting tag 1 from the GSM result must give 16-bit mono PCM at the same rate.
            ACM_Native.WaveFormatEx pcm = ACM.FormatSuggest(gsm, 1);
            Assert.Equal(new short[] { 1, 1, 16 }, new[] { pcm.wFormatTag, pcm.nChannels, pcm.wBitsPerSample });
            Assert.Equal(22050, pcm.nSamplesPerSec);

            // The same request with 8-bit input must be refused with ACMERR_NOTPOSSIBLE.
            ACMErrorException error = Assert.Throws<ACMErrorException>(() => ACM.FormatSuggest(Pcm(22050, 8), 49));
            Assert.Equal(ACM_Native.ACMErrorEnum.ACMERR_NOTPOSSIBLE, error.Error);
        }

        [Fact]
        public void StreamsEncodeAndDecodeWholeBlocksCarryingTheRest()
        {
            ACM_Native.WaveFormatEx pcm = Pcm(8000, 16);
            ACM_Native.WaveFormatEx gsm = ACM.FormatSuggest(pcm, 49);
            // A 440 Hz sine, two seconds long.
            short[] samples = Enumerable.Range(0, 16000).Select(i => (short)(8000 * Math.Sin(2 * Math.PI * 440 * i / 8000))).ToArray();
            byte[] input = new byte[samples.Length * 2];
            Buffer.BlockCopy(samples, 0, input, 0, input.Length);

            List<byte> decoded = new List<byte>();
            int encodedSize = 0;
            using (ACMConvertStream encoder = new ACMConvertStream(pcm, gsm))
            using (ACMConvertStream decoder = new ACMConvertStream(gsm, pcm))
            {
                // The 1000-byte chunks are not whole 640-byte blocks, so the encoder is expected
                // to hold back the rest between calls; the first call should turn 640 bytes into
                // one 65-byte block and keep 360.
                for (int offset = 0; offset < input.Length; offset += 1000)
                {
                    byte[] encoded = encoder.ConvertData(input.Skip(offset).Take(1000).ToArray());
                    Assert.Equal(0, encoded.Length % 65);
                    encodedSize += encoded.Length;
                    decoded.AddRange(decoder.ConvertData(encoded));
                }
            }
            // 16000 samples make 32000 bytes, or 50 blocks of 640, so the encoded total must be 50
            // x 65 = 3250 bytes and the decoded total 32000, with nothing lost at chunk
            // boundaries.
            int blocks = input.Length / 640;
            Assert.Equal(blocks * 65, encodedSize);
            Assert.Equal(blocks * 640, decoded.Count);

            // Once the codec has settled (after the first block), the output follows the input.
            short[] output = new short[decoded.Count / 2];
            Buffer.BlockCopy(decoded.ToArray(), 0, output, 0, decoded.Count);
            // Both series skip the first 320 samples, which is one block, and have equal length,
            // so Zip pairs each input sample with its decoded counterpart.
            double[] x = samples.Skip(320).Take(output.Length - 320).Select(s => (double)s).ToArray();
            double[] y = output.Skip(320).Select(s => (double)s).ToArray();
            double mx = x.Average(), my = y.Average();
            // This is the Pearson correlation of input and output.
            double correlation = x.Zip(y, (a, b) => (a - mx) * (b - my)).Sum()
                / Math.Sqrt(x.Sum(a => (a - mx) * (a - mx)) * y.Sum(b => (b - my) * (b - my)));
            Assert.True(correlation > 0.8, $"correlation {correlation}");
        }

        [Fact]
        public void StreamErrorsAreReported()
        {
            // A stream between PCM formats of different rates must fail in the constructor with
            // ACMERR_NOTPOSSIBLE.
            ACMErrorException error = Assert.Throws<ACMErrorException>(() => new ACMConvertStream(Pcm(8000, 16), Pcm(11025, 16)));
            Assert.Equal(ACM_Native.ACMErrorEnum.ACMERR_NOTPOSSIBLE, error.Error);

            // A second Dispose leaves the closed handle alone, as its value may belong to another stream.
            ACM_Native.WaveFormatEx pcm = Pcm(8000, 16);
            ACMConvertStream stream = new ACMConvertStream(pcm, ACM.FormatSuggest(pcm, 49));
            stream.Dispose();
            // The test passes only if this second call does not throw.
            stream.Dispose();
        }
    }
}
