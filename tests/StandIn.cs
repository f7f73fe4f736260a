using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FEZPanel.Tests
{
    /// <summary>
    /// Starts a stand-in from stubs/ for one test, hands on the lines it prints, and stops it.
    /// </summary>
    public class StandIn : IDisposable
    {
        public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));

        private Process process;
        private BlockingCollection<string> lines = new BlockingCollection<string>();

        public StandIn(string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo("python3", arguments);
            info.WorkingDirectory = Stubs;
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            process = Process.Start(info);
            process.OutputDataReceived += (sender, e) => { if (e.Data != null) lines.Add(e.Data); };
            process.BeginOutputReadLine();
            string ready = Expect("");
            Address = ready.Substring(ready.LastIndexOf(' ') + 1);
        }

        /// <summary>
        /// Where the stand-in serves: the last word of the first line it prints.
        /// </summary>
        public string Address { get; private set; }

        /// <summary>
        /// A board on a new /dev/ttyUSB link, playing the chipset given.
        /// </summary>
        public static StandIn Board(string chipset, string fault = null)
        {
            return new StandIn("board.py /dev/ttyUSBtest" + Guid.NewGuid().ToString("N").Substring(0, 8) + " " + chipset + (fault == null ? "" : " --fault " + fault));
        }

        /// <summary>
        /// The next line printed, which must begin with the text given.
        /// </summary>
        public string Expect(string start)
        {
            string line;
            Assert.True(lines.TryTake(out line, 10000), "no line from the stand-in");
            Assert.StartsWith(start, line);
            return line;
        }

        public static string MD5(byte[] data)
        {
            return BitConverter.ToString(System.Security.Cryptography.MD5.Create().ComputeHash(data)).Replace("-", "").ToLower();
        }

        public void Dispose()
        {
            // SIGTERM, so that the stand-in removes what it made.
            Process.Start("kill", process.Id.ToString()).WaitForExit();
            process.WaitForExit();
        }
    }
}
