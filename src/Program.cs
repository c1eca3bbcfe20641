/*
 * Keeps converting PCM audio to GSM through ACM on several threads at once. Main runs the tests,
 * then starts ten timers. Each timer fires RunThread at once and then every 200 ms on a pool
 * thread, so ticks can overlap. Main then sleeps forever so the process stays alive. Each tick
 * opens a stream, converts ten chunks and closes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Win32;

namespace AudioCodecManager
{
    class Program
    {


        static Random rand = new Random();
        static List<ACMConvertStream> list = new List<ACMConvertStream> ();
        static void Main(string[] args)
        {


            ACMTest.RunTests();


            System.Threading.Timer[] timers = new System.Threading.Timer[10];
            for (int counter = 0; counter < timers.Length; counter++)
            {
                timers[counter] = new System.Threading.Timer(RunThread, null, 0, 200);
            }

            while (true)
            {
                System.Threading.Thread.Sleep(1000);
            }


        }

        private static void RunThread(object obj)
        {
          
                // 16-bit mono at 11025 Hz: each block is 1 channel × 2 bytes = 2, and 11025 × 2 =
                // 22050 bytes per second.
                ACM_Native.WaveFormatEx fmt = new ACM_Native.WaveFormatEx();
                fmt.wFormatTag = 1;     //PCM
                fmt.nSamplesPerSec = 11025;
                fmt.wBitsPerSample = 16;
                fmt.nChannels = 1;
                fmt.nBlockAlign = 2;
                fmt.nAvgBytesPerSec = 22050;
            try
            {
                
                   

                ACM_Native.WaveFormatEx gsmFmt = ACM.FormatSuggest(fmt, 0x0031);     //GSM 6.10

                // Closed when the tick is done, so native streams do not pile up; the list only
                // counts them.
                using ACMConvertStream test = new ACMConvertStream(fmt, gsmFmt);

                // Locked because the ten timers add from several pool threads at once.
                lock (list) list.Add(test);

                for (int counter = 0; counter < 10; counter++)
                {
                    // The stream made its buffer 22050 bytes when it opened, so each 1000-byte
                    // chunk of silence plus the leftover bytes fits without a new buffer.
                    test.ConvertData(new byte[1000]);
                   

                }

            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
            Console.WriteLine(list.Count);
        }
    }
}
