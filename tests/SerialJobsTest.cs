using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    // Runs the program's serial code against the unit's stand-in over a socat pseudo-terminal pair.
    public class SerialJobsTest : IDisposable
    {
        private String folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private String port;
        private Process socat;
        private Unit.Unit unit;

        public SerialJobsTest()
        {
            Directory.CreateDirectory(folder);
            port = Path.Combine(folder, "a");
            String unitPort = Path.Combine(folder, "b");
            // With raw and echo=0, bytes pass through unchanged and nothing is echoed back to the
            // sender. Each link option names a path for one end.
            socat = Process.Start("socat", "pty,raw,echo=0,link=" + port + " pty,raw,echo=0,link=" + unitPort);
            // Polls up to 50 times at 100 ms, about five seconds, for both links. If they never
            // appear, the Unit constructor below fails to open its end.
            for (int i = 0; i < 50 && !(File.Exists(port) && File.Exists(unitPort)); i++)
            {
                Thread.Sleep(100);
            }
            unit = new Unit.Unit(unitPort);
            // As a background thread, the reader blocked in ReadByte does not keep the test
            // process alive.
            new Thread(unit.Run) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            socat.Kill();
            Directory.Delete(folder, true);
        }

        // A serial job that does not end in time fails instead of hanging the run.
        internal static void Within(Action job)
        {
            // Wait returns false after 30 seconds, and the job keeps running. An assertion failing
            // inside the job is rethrown by Wait, wrapped in an AggregateException.
            Assert.True(Task.Run(job).Wait(TimeSpan.FromSeconds(30)), "timed out");
        }

        [Fact]
        public void WriteFlashesTheImage()
        {
            // Seventeen 64-byte chunks and a 22-byte tail: the page wraps, the address steps and
            // the tail is flushed.
            Byte[] image = new Byte[17 * 64 + 22];
            // The fixed seed gives the same 1110-byte image on every run.
            new Random(1).NextBytes(image);
            String file = Path.Combine(folder, "image.bin");
            File.WriteAllBytes(file, image);

            Within(() => Assert.Equal(0, SerialBootLoader.Program.Main(new[] { "write", port, file })));

            Assert.Equal(image, unit.memory.Values.SelectMany(chunk => chunk).ToArray());
        }

        [Fact]
        public void SetThenGetReturnsTheValuesAsSent()
        {
            SerialBootLoader.SlaveSetup setup = new SerialBootLoader.SlaveSetup { portName = port };

            Within(() => setup.SetSetting(3, 2, 5));
            String[] data = null;
            Within(() => data = setup.GetSetting());

            Assert.Equal(new[] { "GET", "13", "1", "5" }, data.Take(4));
        }

        [Fact]
        public void HitTestIsAcknowledged()
        {
            Within(() => new SerialBootLoader.SlaveSetup { portName = port }.HitTest());
        }
    }

    public class SerialRulesTest
    {
        [Fact]
        public void ImageOverTheLimitIsRefusedBeforeSending()
        {
            // With no port a send would fail and retry, so only the size check can end this.
            SerialJobsTest.Within(() => Assert.Throws<Exception>(() => new SerialBootLoader.SerialBootLoader().SendWriteCMD(new Byte[3947072 + 1])));
        }

        [Fact]
        public void CancelledWriteThrows()
        {
            // The flag is set before anything is sent and no port is ever opened.
            SerialBootLoader.SerialBootLoader loader = new SerialBootLoader.SerialBootLoader { isCancel = true };

            Assert.Throws<Exception>(() => loader.SendWriteCMD(new Byte[10]));
        }

        /// <summary>
        /// Each row puts one field just past its limit: channel 0, PAN 65536 (one over PAN_MAX) or
        /// id 17. The exception message names that field.
        /// </summary>
        [Theory]
        [InlineData(0, 1, 1, "ch")]
        [InlineData(1, 65536, 1, "pan")]
        [InlineData(1, 1, 17, "id")]
        public void OutOfRangeSettingIsRefusedBeforeOpening(int ch, int pan, int id, String refused)
        {
            // No portName is set, so a setting that got past the range check would fail at Open
            // with a different message.
            SerialBootLoader.SlaveSetup setup = new SerialBootLoader.SlaveSetup();

            Assert.Equal(refused, Assert.Throws<Exception>(() => setup.SetSetting(ch, pan, id)).Message);
        }

        [Fact]
        public void StartExitsOneOnUsageAndOnAFailedJob()
        {
            Assert.Equal(1, SerialBootLoader.Program.Main(new String[0]));
            // The failed open is caught in Main and turned into exit code 1.
            Assert.Equal(1, SerialBootLoader.Program.Main(new[] { "hit", "/nonexistent/port" }));
        }
    }
}
