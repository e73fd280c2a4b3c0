using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ClosedXML.Excel;
using JalneLor.Analysis;
using JalneLor.Device;

namespace JalneLor.Export
{
    /// <summary>
    /// Fills embedded xlsx templates with one row per loadable item. Items whose data fails to load
    /// are skipped without error, so the sheet can have fewer rows than items.
    /// </summary>
    public class ExcelExportService
    {
        public async Task ExportBIADataToExcel(List<ExportItem> items, string outputPath)
        {
            // The database and ClosedXML work is synchronous, so it runs on the thread pool.
            // Exceptions from WriteBIADataToExcel still surface through the await.
            await Task.Run(() =>
            {
                // Extract embedded template
                var templateStream = GetEmbeddedResourceStream("templates.bc.xlsx");
                
                var exportRows = new List<BIAExportRow>();
                
                // Process each selected item
                foreach (var item in items)
                {
                    // Null means the item was skipped.
                    var row = LoadBIAData(item);
                    if (row != null)
                    {
                        exportRows.Add(row);
                    }
                }
                
                // Write to Excel
                WriteBIADataToExcel(templateStream, exportRows, outputPath);
            });
        }

        public async Task ExportHRVDataToExcel(List<ExportItem> items, string outputPath)
        {
            await Task.Run(() =>
            {
                // Extract embedded template
                var templateStream = GetEmbeddedResourceStream("templates.hrv.xlsx");
                
                var exportRows = new List<HRVExportRow>();
                
                // Process each selected item
                foreach (var item in items)
                {
                    var row = LoadHRVData(item);
                    if (row != null)
                    {
                        exportRows.Add(row);
                    }
                }
                
                // Write to Excel
                WriteHRVDataToExcel(templateStream, exportRows, outputPath);
            });
        }

        /// <summary>
        /// Each item opens its own DB context. Any failure, including missing results, drops the
        /// row.
        /// </summary>
        private BIAExportRow LoadBIAData(ExportItem item)
        {
            try
            {
                using var db = DB.GetModel();
                var measurement = db.BIAMeasurements.Find(item.MeasurementId);
                if (measurement == null) return null;

                var results = measurement.GetBiaResults();
                if (results == null) return null;

                // Phase angle calculation
                double? phaseAngle = null;
                // A failure here only loses the phase angle, not the row. GetPA's 0 for a missing
                // segment is treated as absent, but FazovyUhel still exports 0 through "?? 0".
                try 
                {
                    var biaData = measurement.GetData<BIAData>();
                    phaseAngle = biaData?.GetPA();
                    if(phaseAngle == 0) phaseAngle = null;
                }
                catch {}

                return new BIAExportRow
                {
                    IdProbanda = item.ClientId,
                    JmenoProbanda = item.ClientName,
                    Skupina = item.Group,
                    Vek = item.Age ?? 0,
                    Pohlavi = item.GenderDisplay,
                    
                    Vyska = (float)Math.Round(item.Height ?? 0, 2),
                    Hmotnost = (float)Math.Round(item.Weight ?? 0, 2),
                    
                    BMI = (float)Math.Round(results.BMI, 2),
                    TukProcent = (float)Math.Round(results.FatPrc, 2),
                    VisceralniTuk = (float)Math.Round(results.VisceralFat, 2),
                    ATH = (float)Math.Round(results.BATH, 2),
                    CTVProcent = (float)Math.Round(results.TBWPrc, 2),
                    ECTProcent = (float)Math.Round(results.ECWPrc, 2),
                    ICTProcent = (float)Math.Round(results.ICWPrc, 2),
                    FazovyUhel = Math.Round(phaseAngle ?? 0, 2),
                    KosterniSvalstvoKg = (float)Math.Round(results.Muscle, 2),
                    KosterniSvalstvoProcent = (float)Math.Round(results.MusclePrc, 2)
                };
            }
            catch (Exception)
            {
                // Return null to skip this item
                return null;
            }
        }

        /// <summary>
        /// Requires item.HRVMeasurement, yet the measurement itself is reloaded by MeasurementId.
        /// </summary>
        private HRVExportRow LoadHRVData(ExportItem item)
        {
            try
            {
                if (item.HRVMeasurement == null) return null;

                using var db = DB.GetModel();
                var measurement = db.HRPMeasurements.Find(item.MeasurementId);
                if (measurement == null) return null;

                // Blocks on the load, since the method is already called inside Task.Run.
                measurement.LoadResults(item.Session, item.Client, measurement).Wait();
                var results = measurement.GetResults<JalneLor.Analysis.HRVResults>();
                
                if (results?.Segments == null || !results.Segments.Any()) return null;
                
                // Only the first segment is exported. The other segments are ignored.
                var seg = results.Segments.First();

                return new HRVExportRow
                {
                    IdProbanda = item.ClientId,
                    JmenoProbanda = item.ClientName,
                    Skupina = item.Group,
                    Vek = item.Age ?? 0,
                    Pohlavi = item.GenderDisplay,
                    
                    SrdecniFrekvence = Math.Round(seg.HR, 2),
                    SDNN = Math.Round(seg.SDNN, 2),
                    RMSSD = Math.Round(seg.RMSSD, 2),
                    NN50 = Math.Round(seg.NN50, 2),
                    NN20 = Math.Round(seg.NN20, 2)
                };
            }
            catch (Exception)
            {
                return null;
            }
        }

        private Stream GetEmbeddedResourceStream(string resourceName)
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            // Embedded resources are named with the root namespace prefix, e.g.
            // "JalneLor.templates.bc.xlsx", so the file under templates must be embedded with
            // exactly that name.
            var fullName = $"JalneLor.{resourceName}";
            
            return assembly.GetManifestResourceStream(fullName);
        }

        private void WriteBIADataToExcel(Stream templateStream, List<BIAExportRow> data, string outputPath)
        {
            try
            {
                using var workbook = new XLWorkbook(templateStream);
                var worksheet = workbook.Worksheets.First();

                // Data starts at row 2
                int currentRow = 2; 

                foreach (var row in data)
                {
                    // Column numbers must follow the header order in the template's first row.
                    worksheet.Cell(currentRow, 1).Value = row.IdProbanda;
                    worksheet.Cell(currentRow, 2).Value = row.JmenoProbanda;
                    worksheet.Cell(currentRow, 3).Value = row.Skupina;
                    worksheet.Cell(currentRow, 4).Value = row.Vek;
                    worksheet.Cell(currentRow, 5).Value = row.Pohlavi;
                    
                    worksheet.Cell(currentRow, 6).Value = row.Vyska;
                    worksheet.Cell(currentRow, 7).Value = row.Hmotnost;
                    
                    worksheet.Cell(currentRow, 8).Value = row.BMI;
                    worksheet.Cell(currentRow, 9).Value = row.TukProcent;
                    worksheet.Cell(currentRow, 10).Value = row.VisceralniTuk;
                    worksheet.Cell(currentRow, 11).Value = row.ATH;
                    worksheet.Cell(currentRow, 12).Value = row.CTVProcent;
                    worksheet.Cell(currentRow, 13).Value = row.ECTProcent;
                    worksheet.Cell(currentRow, 14).Value = row.ICTProcent;
                    
                    worksheet.Cell(currentRow, 15).Value = row.FazovyUhel;
                    
                    worksheet.Cell(currentRow, 16).Value = row.KosterniSvalstvoKg;
                    worksheet.Cell(currentRow, 17).Value = row.KosterniSvalstvoProcent;
                    
                    currentRow++;
                }

                // Without rows, the template's column widths are kept.
                if (data.Any())
                    worksheet.Columns().AdjustToContents();

                workbook.SaveAs(outputPath);
            }
            catch (Exception ex)
            {
                // The original exception stays available as InnerException.
                throw new InvalidOperationException($"Failed to write BIA data to Excel: {ex.Message}", ex);
            }
        }

        private void WriteHRVDataToExcel(Stream templateStream, List<HRVExportRow> data, string outputPath)
        {
            try
            {
                using var workbook = new XLWorkbook(templateStream);
                var worksheet = workbook.Worksheets.First();

                int currentRow = 2; 

                foreach (var row in data)
                {
                    worksheet.Cell(currentRow, 1).Value = row.IdProbanda;
                    worksheet.Cell(currentRow, 2).Value = row.JmenoProbanda;
                    worksheet.Cell(currentRow, 3).Value = row.Skupina;
                    worksheet.Cell(currentRow, 4).Value = row.Vek;
                    worksheet.Cell(currentRow, 5).Value = row.Pohlavi;
                    
                    worksheet.Cell(currentRow, 6).Value = row.SrdecniFrekvence;
                    worksheet.Cell(currentRow, 7).Value = row.SDNN;
                    worksheet.Cell(currentRow, 8).Value = row.RMSSD;
                    worksheet.Cell(currentRow, 9).Value = row.NN50;
                    worksheet.Cell(currentRow, 10).Value = row.NN20;
                    
                    currentRow++;
                }

                if (data.Any())
                    worksheet.Columns().AdjustToContents();

                workbook.SaveAs(outputPath);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to write HRV data to Excel: {ex.Message}", ex);
            }
        }
    }

    /// <summary>
    /// Properties are written to columns 1–17 in declaration order.
    /// </summary>
    public class BIAExportRow
    {
        public string IdProbanda { get; set; }
        public string JmenoProbanda { get; set; }
        public string Skupina { get; set; }
        public int Vek { get; set; }
        public string Pohlavi { get; set; }
        
        public float Vyska { get; set; }
        public float Hmotnost { get; set; }
        
        public float BMI { get; set; }
        public float TukProcent { get; set; }
        public float VisceralniTuk { get; set; }
        public float ATH { get; set; }
        public float CTVProcent { get; set; }
        public float ECTProcent { get; set; }
        public float ICTProcent { get; set; }
        public double FazovyUhel { get; set; }
        public float KosterniSvalstvoKg { get; set; }
        public float KosterniSvalstvoProcent { get; set; }
    }

    /// <summary>
    /// Properties are written to columns 1–10 in declaration order.
    /// </summary>
    public class HRVExportRow
    {
        public string IdProbanda { get; set; }
        public string JmenoProbanda { get; set; }
        public string Skupina { get; set; }
        public int Vek { get; set; }
        public string Pohlavi { get; set; }
        
        public double SrdecniFrekvence { get; set; }
        public double SDNN { get; set; }
        public double RMSSD { get; set; }
        public double NN50 { get; set; }
        public double NN20 { get; set; }
    }
}
