/*
 * Console harness that exercises the ACM wrapper and prints what it finds. RunTests calls each
 * test in a fixed order; each test prints a heading, calls into ACM or ACMConvertStream, and
 * writes either the results or the exception text. The tag-detail and format-list tests both walk
 * the list from GetTagFormatsList, count failures per tag, and print Passed only when the count
 * stays zero. The conversion test chains two streams over random data, encoding with one and
 * decoding with the other, then reports byte totals and elapsed time.
 */
using System; using System.Collections.Generic; using System.Text;

namespace AudioCodecManager
{
	public class ACMTest
	{
		/// <summary>
		/// One shared generator feeds GetRandomData. The data is random noise, so the conversion
		/// test compares only sizes and never checks decoded bytes against the input.
		/// </summary>
		static Random rand = new Random();

		public static void RunTests()
		{
			TestMetrics();
			TestEnumDrivers();
			TestEnumFormatTags();
			TestFormatSuggest();
			TestFormatTagDetails();
			TestEnumFormats();
			TestConvertStream();
		}

		static void TestMetrics()
		{
			Console.WriteLine("GET METRICS");
			
			// Walks every name in the metric enum and parses each name back into its value. A
			// metric that throws is printed as Error, and the loop moves on to the next one.
			foreach (string name in Enum.GetNames(typeof(ACM_Native.ACMMetricEnum)))
			{
				object val = Enum.Parse(typeof(ACM_Native.ACMMetricEnum), name, false);
				try
				{
					int ret = ACM.GetMetrics((ACM_Native.ACMMetricEnum)val);
					Console.WriteLine("{0} = {1}", name.ToLower(), ret);
				}
				catch
				{
					Console.WriteLine("{0} = Error", name.ToLower());
				}
			}
			Console.WriteLine();
		}

		static void TestEnumDrivers()
		{
			Console.WriteLine("ENUM DRIVERS");
			try
			{
				ACM_Native.ACMDriverDetails[] drivers = ACM.GetDriversList();

				foreach (ACM_Native.ACMDriverDetails driver in drivers)
				{
					Console.Write("{0},  ", driver.szLongName);
				}
				Console.WriteLine();
			}
			catch(Exception ex)
			{
				Console.WriteLine("Error retreiving drivers.");
				Console.WriteLine(ex.ToString());
			}
			Console.WriteLine();
		}

		static void TestFormatSuggest()
		{
			Console.WriteLine("FORMAT SUGGEST   PCM -> GSM");

			ACM_Native.WaveFormatEx srcFormat = new ACM_Native.WaveFormatEx();
			srcFormat.wFormatTag = 1;
			srcFormat.nSamplesPerSec = 11025;
			srcFormat.wBitsPerSample = 16;
			srcFormat.nChannels = 1;
			srcFormat.nBlockAlign = 2;
			srcFormat.nAvgBytesPerSec = 22050;

			try
			{
				ACM_Native.WaveFormatEx format = ACM.FormatSuggest(srcFormat, 49);

				Console.WriteLine("wFormatTag = {0}", format.wFormatTag);
				Console.WriteLine("nAvgBytesPerSec = {0}", format.nAvgBytesPerSec);
				Console.WriteLine("nBlockAlign = {0}", format.nBlockAlign);
				Console.WriteLine("nChannels = {0}", format.nChannels);
				Console.WriteLine("wBitsPerSample = {0}", format.wBitsPerSample);
			}
			catch (Exception ex) 
			{
				Console.WriteLine("FORMAT SUGGEST - Failed");
				Console.WriteLine(ex.ToString());
			}
			Console.WriteLine();
		}

		static void TestEnumFormatTags()
		{
			Console.WriteLine("ENUM FORMAT TAGS");
			try
			{
				ACM_Native.ACMFormatTagDetails[] tags = ACM.GetTagFormatsList();
				foreach (ACM_Native.ACMFormatTagDetails tag in tags)
				{
					Console.Write("{0}-{1},  ", tag.dwFormatTag, tag.szFormatTag);
				}
			}
			catch(Exception ex)
			{
				Console.WriteLine("Error retreiving tags.");
				Console.WriteLine(ex.ToString());
			}
			Console.WriteLine();
			Console.WriteLine();
		}

		static void TestFormatTagDetails()
		{
			Console.WriteLine("FORMAT TAG DETAILS");
			int failures = 0;
			ACM_Native.ACMFormatTagDetails[] tags = ACM.GetTagFormatsList();
			foreach (ACM_Native.ACMFormatTagDetails tag in tags)
			{
				try 
				{
 					// Asks for the tag's details with false and then with true. If either call
 					// throws, the tag counts as one failure.
 					ACM.FormatTagDetails(tag.dwFormatTag, false);
					ACM.FormatTagDetails(tag.dwFormatTag, true);
				}
				catch
				{
					Console.WriteLine("Failed: {0} - {1}", tag.dwFormatTag, tag.szFormatTag);
					failures++;
				}
			}
			if(failures == 0) Console.WriteLine("Passed");
			Console.WriteLine();
		}

		static void TestEnumFormats()
		{
			Console.WriteLine("ENUM FORMATS");
			int failures = 0;
			ACM_Native.ACMFormatTagDetails[] tags = ACM.GetTagFormatsList();
			foreach(ACM_Native.ACMFormatTagDetails tag in tags)
			{
				try
				{
					// The returned list is not inspected. A tag passes as long as GetFormatList
					// does not throw for it.
					FormatDetails[] formatList = ACM.GetFormatList((ushort)tag.dwFormatTag);
					foreach (FormatDetails format in formatList)
					{
					}
				}
				catch(Exception ex)
				{
					Console.WriteLine("Error retreiving formts:  {0} - {1}", tag.dwFormatTag, tag.szFormatTag);
					Console.WriteLine(ex.ToString());
					failures++;
				}	
			}

			if(failures == 0) Console.WriteLine("Passed");
			Console.WriteLine();
		}
		
		static void TestConvertStream()
		{
			Console.WriteLine("CONVERT STREAM PCM -> GSM -> PCM");

			ACM_Native.WaveFormatEx inFormat = new ACM_Native.WaveFormatEx();
			inFormat.wFormatTag = 1;
			inFormat.nSamplesPerSec = 11025;
			inFormat.wBitsPerSample = 16;
			inFormat.nChannels = 1;
			// With 1 channel at 16 bits, the block is 1 * (16 / 8) = 2 bytes, and the average rate
			// is 2 * 11025 = 22050 bytes per second.
			inFormat.nBlockAlign = (short)(inFormat.nChannels * (inFormat.wBitsPerSample / 8));
			inFormat.nAvgBytesPerSec = inFormat.nBlockAlign * inFormat.nSamplesPerSec;
			
			// The suggested format becomes the target of the first stream and the source of the
			// second, so the data goes out in one format and comes back in the other.
			ACM_Native.WaveFormatEx gsmFormat = ACM.FormatSuggest(inFormat, 49);
			ACMConvertStream outStream = null;
			ACMConvertStream inStream = null;

			try
			{
				outStream = new ACMConvertStream(inFormat, gsmFormat);
				inStream = new ACMConvertStream(gsmFormat, inFormat);
			}
			catch (Exception ex)
			{
				Console.WriteLine("Error initializing ACMConvertStream.");
				Console.WriteLine(ex.ToString());
				// If the second constructor failed, the first stream already exists and is
				// released here before returning.
				if (outStream != null) outStream.Dispose();
				return;
			}

			DateTime start = DateTime.Now;

			int initialSize = 0;
			int encodedSize = 0;
			int decodedSize = 0;

			try
			{
				// Each 22050-byte block is one second of the input format, so a full run feeds 200
				// * 22050 = 4,410,000 bytes. If a conversion throws, the totals keep only the
				// blocks that completed, and the streams are still disposed below.
				for(int i=0; i<200; i++)
				{
					byte[] data1 = GetRandomData(22050);
					byte[] encodedData = outStream.ConvertData(data1);
					byte[] decodedData = inStream.ConvertData(encodedData);

					initialSize += data1.Length;
					encodedSize += encodedData.Length;
					decodedSize += decodedData.Length;
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine("Error coverting data.");
				Console.WriteLine(ex.ToString());
				Console.WriteLine();
			}

			try
			{
				// The second stream is disposed even if the first Dispose throws.
				try
				{
					outStream.Dispose();
				}
				finally
				{
					inStream.Dispose();
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine("Error closing ACMConvertStream.");
				Console.WriteLine(ex.ToString());
			}

			Console.WriteLine("PCM Initial = {0}", initialSize);
			Console.WriteLine("GSM Encoded = {0}", encodedSize);
			Console.WriteLine("PCM Decoded = {0}", decodedSize);
			// The start time was taken before the conversion loop, so this figure includes both
			// the conversions and the stream disposal.
			Console.WriteLine("Time to procoess: {0} seconds", DateTime.Now.Subtract(start).TotalSeconds);
			Console.WriteLine();
		}

		static byte[] GetRandomData(int size)
		{
		    byte[] data = new byte[size];
            rand.NextBytes(data);
		    return data;
		}
	}
}
