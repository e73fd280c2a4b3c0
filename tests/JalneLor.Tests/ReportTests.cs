using ClosedXML.Excel;
using JalneLor.Analysis;
using JalneLor.API;
using JalneLor.Crypto;
using JalneLor.Device.DynProto;
using JalneLor.Export;
using JalneLor.Model;
using JalneLor.ReportsV2.Combined;
using Xunit;

namespace JalneLor.Tests
{
    public class ReportTests
    {
        // a BIA, an HRV and a grip-strength measurement of the visit, stored with their results
        internal static (BIAMeasurement, HRPMeasurement, DYNMeasurement) Measure(Session visit, double hr = 60)
        {
            var data = BiaCalculationTests.Reference();
            var bia = new BIAMeasurement { Time = data.Time, SessionId = visit.Id };
            bia.SetData(data);
            bia.SetResults(data.Calculate());

            int t = 0;
            var beats = Enumerable.Range(0, 120).Select(i =>
            {
                int length = (int)(60000 / hr) + (i % 2 == 0 ? 40 : -40);
                t += length;
                return new HeartBeat { Position = t, Length = length };
            }).ToList();
            var hrv = new HRPMeasurement { Time = data.Time.AddMinutes(10), SessionId = visit.Id, Type = HRPType.HRV, Analysis = HRPDefaultAnalysis.HRV_SHORT };
            hrv.SetResults(new HRVResults { Segments = new List<HrvSegment> { new HrvSegment { Label = "HRV", HeartBeats = beats, HR = hr, SDNN = 40, RMSSD = 80, NN50 = 90, NN20 = 95, LF = 800, HF = 600, VLF = 200 } } });

            // three 5 s grips rising to 38, 42 and 40 kg, 8 samples a second
            var raw = new DynRawData { Hand = DynHand.Right, HandlePositionMm = 50, StartTime = data.Time, EndTime = data.Time.AddSeconds(30) };
            foreach (var (start, peak) in new[] { (1.0, 38.0), (11.0, 42.0), (21.0, 40.0) })
            {
                raw.Events.Add(new DynEvent { TimeSeconds = start, Type = DynEventType.GripStart });
                raw.Events.Add(new DynEvent { TimeSeconds = start + 5, Type = DynEventType.GripEnd });
                for (int i = 0; i <= 40; i++)
                {
                    raw.ForceSamples.Add(new DynForceSample { TimeSeconds = start + i * 0.125, ForceKg = peak * (1 - Math.Abs(i - 20) / 20.0), CrcValid = true });
                }
            }
            var dyn = new DYNMeasurement { Time = data.Time.AddMinutes(20), SessionId = visit.Id, Type = DYNType.Strength, Hand = DynHand.Right };
            dyn.SetResults(DynAnalysis.ComputeStrengthResults(raw, new DynTestConfig()));

            using var db = DB.GetModel();
            db.BIAMeasurements.Add(bia);
            db.HRPMeasurements.Add(hrv);
            db.DYNMeasurements.Add(dyn);
            db.SaveChanges();
            return (bia, hrv, dyn);
        }

        [Fact]
        public async Task ExcelExportWritesEachClientsBiaAndHrvRowIntoTheTemplates()
        {
            TestDb.Fresh();
            var biaItems = new List<ExportItem>();
            var hrvItems = new List<ExportItem>();
            foreach (var (name, hr) in new[] { ("Anna", 60.0), ("Petr", 75.0) })
            {
                var client = await TestDb.AddClientAsync(name);
                var visit = await TestDb.AddVisitAsync(client);
                var (bia, hrv, _) = Measure(visit, hr);
                biaItems.Add(new ExportItem { ClientId = name, ClientName = name, Group = "A", Age = 40, GenderDisplay = "Muž", Height = 180, Weight = 80, MeasurementId = bia.Id, Session = visit, Client = client });
                hrvItems.Add(new ExportItem { ClientId = name, ClientName = name, Group = "A", Age = 40, GenderDisplay = "Muž", MeasurementId = hrv.Id, HRVMeasurement = hrv, Session = visit, Client = client });
            }
            string biaFile = Path.Combine(TestDb.Root, "bia.xlsx");
            string hrvFile = Path.Combine(TestDb.Root, "hrv.xlsx");

            await new ExcelExportService().ExportBIADataToExcel(biaItems, biaFile);
            await new ExcelExportService().ExportHRVDataToExcel(hrvItems, hrvFile);

            var expected = BiaCalculationTests.Reference().Calculate();
            using (var workbook = new XLWorkbook(biaFile))
            {
                var sheet = workbook.Worksheets.First();
                Assert.Equal("ID probanda", sheet.Cell(1, 1).GetString());
                Assert.Equal(new[] { "Anna", "Petr", "" }, new[] { sheet.Cell(2, 1).GetString(), sheet.Cell(3, 1).GetString(), sheet.Cell(4, 1).GetString() });
                Assert.Equal(180, sheet.Cell(3, 6).GetDouble());
                Assert.Equal(expected.BMI, sheet.Cell(2, 8).GetDouble(), 2);
                Assert.Equal(expected.FatPrc, sheet.Cell(3, 9).GetDouble(), 2);
                Assert.InRange(sheet.Cell(2, 15).GetDouble(), 6, 8); // phase angle from the raw data
            }
            using (var workbook = new XLWorkbook(hrvFile))
            {
                var sheet = workbook.Worksheets.First();
                Assert.Equal("SDNN (ms)", sheet.Cell(1, 7).GetString());
                Assert.Equal(new[] { 60.0, 75.0 }, new[] { sheet.Cell(2, 6).GetDouble(), sheet.Cell(3, 6).GetDouble() });
                Assert.Equal(80, sheet.Cell(3, 8).GetDouble());
            }
        }

        [Fact]
        public async Task CombinedReportOfAVisitHasItsSectionsAndTheSameReportKeepsItsLink()
        {
            TestDb.Fresh();
            DBSettings.SetKey("PNAME", "Studio Zdraví");
            var client = await TestDb.AddClientAsync("Jana", Pohlavi.Zena, 1985);
            var visit = await TestDb.AddVisitAsync(client);
            var (bia, hrv, dyn) = Measure(visit, 64);

            var data = CombinedReportBuilder.Build(visit, client, bia, hrv, dyn);

            Assert.Equal(("Studio Zdraví", "F"), (data.Practice.Name, data.Subject.Sex));
            Assert.Equal(80, data.Bia.WeightKg);
            Assert.Equal(Math.Round(bia.GetBiaResults().FatPrc, 1), data.Bia.FatPct);
            Assert.Equal(498, data.Bia.Impedance50kHz);
            Assert.Equal((64, 1400), (data.Hrv.HrBpm, data.Hrv.TotalPowerMs2));
            Assert.Equal(120, data.Hrv.HrCurve.Count);
            Assert.Equal(("Strength", 42, 3), (data.Dyn.TestType, data.Dyn.Strength.MaxKg, data.Dyn.Strength.Cycles.Count));
            var bodyOnly = CombinedReportBuilder.Build(visit, client, bia, null, null);
            Assert.True(bodyOnly.HasBia && !bodyOnly.HasHrv && !bodyOnly.HasDyn);
            Assert.NotEqual(data.ReportId, bodyOnly.ReportId);

            Assert.Null(await Nd2Share.GetOrCreateLinkAsync(data, bia, hrv, dyn)); // no server set
            using var server = new AlsarexServer.Server();
            DBSettings.SetKey("ND2_URL", server.BaseUrl);
            string link = await Nd2Share.GetOrCreateLinkAsync(data, bia, hrv, dyn);

            Assert.StartsWith(server.BaseUrl, link);
            Assert.Equal(link, await Nd2Share.GetOrCreateLinkAsync(CombinedReportBuilder.Build(visit, client, bia, hrv, dyn), bia, hrv, dyn));
            Assert.NotEqual(link, await Nd2Share.GetOrCreateLinkAsync(bodyOnly, bia, null, null));
            using var http = new HttpClient();
            Assert.Contains(data.ReportId, await http.GetStringAsync(link));
        }

        [Fact]
        public async Task BiaQrLinkCarriesTheUploadedResultsIdAndWithoutTheServerThereIsNone()
        {
            TestDb.Fresh();
            var visit = await TestDb.AddVisitAsync(await TestDb.AddClientAsync("Karel"));
            var (bia, _, _) = Measure(visit);
            var (other, _, _) = Measure(visit);
            string link;
            using (var server = new AlsarexServer.Server())
            {
                DBSettings.SetKey("RESULTS_URL", server.BaseUrl + "results/upload");
                Assert.Equal(1, BTServer.Upload(bia, bia.GetBiaResults(), "klic"));

                link = bia.GetOrCreateQrLinkShort();
            }

            Assert.StartsWith("https://r.reports.example/", link);
            byte[] code = Base32.Decode(link.Substring("https://r.reports.example/".Length));
            Assert.Equal(2, BitConverter.ToUInt16(code, 0)); // the id the server gave
            using (var db = DB.GetModel())
            {
                Assert.Equal(link, db.BIAMeasurements.Find(bia.Id).QR);
            }
            Assert.Equal(0, BTServer.Upload(other, other.GetBiaResults(), "klic"));
            Assert.Equal("", other.GetOrCreateQrLinkShort());
        }
    }
}
