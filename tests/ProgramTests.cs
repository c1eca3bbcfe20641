/*
 * Starts the built program as a separate process and reads its output until the self-test has
 * finished and a stream count appears. It then kills the program and checks the collected lines.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace AudioCodecManager.Tests
{
    public class ProgramTests
    {
        [Fact]
        public async Task StartRunsTheSelfTestCleanlyThenOpensStreams()
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet", "AudioCodecManager.dll")
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardOutput = true,
            };
            List<string> lines = new List<string>();
            using (Process program = Process.Start(start))
            {
                try
                {
                    // The self-test ends with "Time to procoess"; the timers then print stream counts.
                    Task<bool> reading = Task.Run(() =>
                    {
                        bool selfTestDone = false;
                        for (string line; (line = program.StandardOutput.ReadLine()) != null;)
                        {
                            lines.Add(line);
                            selfTestDone |= line.StartsWith("Time to procoess");
                            // Only a line that is wholly an integer parses, and counts before the
                            // self-test marker are ignored. The task returns false if output ends
                            // first.
                            if (selfTestDone && int.TryParse(line, out int count) && count > 0) return true;
                        }
                        return false;
                    });
                    // WaitAsync throws after 60 seconds; a false result fails with every line read
                    // so far.
                    Assert.True(await reading.WaitAsync(TimeSpan.FromSeconds(60)), string.Join("\n", lines));
                }
                finally
                {
                    // The whole process tree is killed even when the wait failed.
                    program.Kill(true);
                }
            }

            // Only the metrics that need a driver or device handle fail with the null handle.
            string[] errors = lines.Where(line => line.Contains("Error") || line.Contains("Failed")).ToArray();
            // The exact array also rules out any other line containing Error or Failed.
            Assert.Equal(new[]
            {
                "acm_metric_hardware_wave_input = Error",
                "acm_metric_hardware_wave_output = Error",
                "acm_metric_driver_support = Error",
                "acm_metric_driver_priority = Error",
            }, errors);
            Assert.Contains("PCM Decoded = 4409600", lines);
        }
    }
}
