using System.Diagnostics;
using System.IO;
using System.Reflection;
using JalneLor.Device;
using JalneLor.License;
using Xunit;

namespace JalneLor.Tests
{
    // Starts the stand-in BodyTest board (stubs/BodyTestDevice) on a pseudo-terminal linked at Port, the path the
    // program gets as its FORCECOMPORT setting; the board is killed and the link deleted after the class.
    public sealed class BoardFixture : IDisposable
    {
        internal readonly string Port = Path.Combine(TestDb.Root, "bodytest-port");
        private readonly Process board;

        public BoardFixture()
        {
            TestDb.Fresh();                                          // BTDevice reads its settings from the database
            Plugins.LoadCommands();
            string dll = typeof(BoardFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .Single(x => x.Key == "BodyTestDevice").Value;
            board = Process.Start(new ProcessStartInfo("dotnet") { ArgumentList = { dll, Port }, RedirectStandardOutput = true });
            board.StandardOutput.ReadLine();                         // written once the link is there
        }

        public void Dispose()
        {
            board.Kill();
            board.Dispose();
            File.Delete(Port);
        }
    }

    public class DeviceTests : IClassFixture<BoardFixture>, IDisposable
    {
        private readonly BoardFixture board;

        public DeviceTests(BoardFixture board)
        {
            this.board = board;
            BTDevice.Error = false;
        }

        public void Dispose() => DeviceTestRunner.DetachSerial();

        private static async Task Until(Func<bool> done, double seconds)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!done())
            {
                Assert.False(BTDevice.Error, BTDevice.ErrorMessage);
                Assert.True(DateTime.Now < end, "čekání na přístroj vypršelo");
                await Task.Delay(50);
            }
        }

        private static void AssertNoLicence()
        {
            Assert.False(Globals.IsValid);
            Assert.False(Globals.CanBIA() || Globals.CanHRV() || Globals.IsResearcher() || Globals.IsDEMO());
            Assert.Null(Globals.GetSerialNumber());
            Assert.Null(Globals.EncodeCurrent(DateTime.Now));
        }

        [Fact]
        public void BoardIsFoundWithVersionAndBatteryAndItsLicenceOpensNoGate()
        {
            // BTMonitor.FindBiaDevice on the FORCECOMPORT port, then the monitor's battery check
            var serial = new BTSerial(board.Port, true);
            BTDevice.device = serial;
            Assert.True(serial.IsBiaDevice());
            Assert.Contains("ALSAREX", serial.Version);
            Assert.Equal(6.10f, serial.Battery, 2);

            serial.ReadExisting();
            serial.WriteLine("%");
            Task.Delay(100).Wait();
            Globals.Load(serial.ReadExisting().Trim());
            AssertNoLicence();

            Globals.Load("ABCDEFGH");                                // Base32, but no licence blob
            AssertNoLicence();
            Globals.Load("licence?!");                               // not Base32
            AssertNoLicence();

            serial.Battery = 0;
            Assert.True(serial.GetVoltage());
            Assert.Equal(90, BTDevice.GetBatteryPrc());
        }

        [Fact]
        public async Task BiaMeasurementAfterTheElectrodeCheckGivesSevenSegmentsAndResults()
        {
            // BiaAcquisition: electrode check until all four contacts are below 600 Ω, then the measurement
            DeviceTestRunner.AttachSerial(board.Port);
            Assert.True(BTDevice.RunContinuousElectrodeCheck().Item1);
            await Until(() => BTDevice.ImpedanceCheck.Count == 4, 3);
            Assert.All(BTDevice.ImpedanceCheck.Values, z => Assert.InRange(z, 1, 600));

            BTDevice.BiaFastComplete = true;                         // no 16 s pause after the last segment
            BTDevice.CommitBIA();
            await Until(() => BTDevice.CurrentMode == BoardMode.COMPLETED_BIA, 10);

            var bia = BTDevice.measurement;
            Assert.Equal(Enum.GetValues<BiaSegmentName>(), bia.Segments.Keys);
            Assert.All(bia.Segments.Values, x => Assert.Equal(new[] { 5000, 50000, 500000 }, x.Select(i => i.Frequency)));
            Assert.True(bia.GetImp(BiaSegmentName.LeftArm, 5) > bia.GetImp(BiaSegmentName.LeftArm, 500));

            // what Sessions.AddNewBiaAndUpdate fills in before the calculation
            bia.Age = 40;
            bia.HeightCm = 180;
            bia.WeightKg = 80;
            bia.Sex = Pohlavi.Muz;
            bia.Klipy = false;
            var results = bia.Calculate();
            Assert.True(results.IsOK, results.Message);
            Assert.InRange(results.TBW, 20, 60);
        }

        [Fact]
        public async Task EcgAndPpgRecordingKeepsUpWithTheBoardAndAGapIsReported()
        {
            // HrvAcquisitionBasic: the stream starts with the preview, the recorders at the start button, and the
            // recording ends when the recorder counts the length in packets
            DeviceTestRunner.AttachSerial(board.Port);
            BTDevice.Stream_Start_ECG_PPG(HRVPlacement.All);
            await Task.Delay(300);
            BTDevice.recordECG = new StreamRecorder();
            BTDevice.recordPPG = new StreamRecorder();
            BTDevice.IsRecording = true;
            await Until(() => BTDevice.recordECG.RecordingTime > TimeSpan.FromSeconds(4), 6);
            BTDevice.IsRecording = false;
            BTDevice.StopStreamingData();
            var raw = new BTRawData(BTDevice.recordECG, BTDevice.recordPPG, "B5") { Placement = HRVPlacement.All };

            Assert.Equal(10 * raw.PacketsECG.Count, raw.DataECG.Count);
            Assert.Equal(raw.DataECG.Count, raw.DataPPG.Count);
            Assert.InRange(raw.DataECG.Max(), 500, 700);             // R waves
            Assert.InRange(raw.DataPPG.Max() - raw.DataPPG.Min(), 500, 900);
            var report = RecordingIntegrity.Check(raw, 0, 1);
            Assert.Equal(0, report.GapCount);
            Assert.False(report.IsIncomplete, report.Describe());
            Assert.InRange(report.MissingSec, 0, 0.5);

            // one packet lost, then a whole second
            BTRawData Without(int from, int count) => new BTRawData
            {
                DataECG = raw.DataECG.Where((_, i) => i / 10 < from || i / 10 >= from + count).ToList(),
                PacketsECG = raw.PacketsECG.Where((_, i) => i < from || i >= from + count).ToList(),
                RecStart = raw.RecStart,
                RecEnd = raw.RecEnd,
            };
            report = RecordingIntegrity.Check(Without(150, 1), 0, 1);
            Assert.Equal((1, 0.01), (report.GapCount, report.GapSec));
            Assert.False(report.IsIncomplete);
            report = RecordingIntegrity.Check(Without(150, 100), 0, 1);
            Assert.True(report.IsIncomplete);
            Assert.Contains("výpadek", RecordingIntegrity.Describe(new[] { report }));
        }

        [Fact]
        public async Task DeviceTestRunnerMeasuresAllSegmentsAtAllFrequencies()
        {
            DeviceTestRunner.AttachSerial(board.Port);
            var (rows, _) = await DeviceTestRunner.MeasureAsync(CancellationToken.None);

            Assert.Equal(Enum.GetNames<BiaSegmentName>(), rows.Select(x => x.Segment).Distinct());
            Assert.All(rows.GroupBy(x => x.Segment), x => Assert.Equal(new[] { 5000, 50000, 500000 }, x.Select(r => r.Frequency)));
            Assert.Equal(BoardMode.IDLE, BTDevice.CurrentMode);
        }
    }
}
