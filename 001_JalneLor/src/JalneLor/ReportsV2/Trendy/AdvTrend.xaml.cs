/*
 * Fills a trend report view for one client from the client's 20 most recent usable
 * body-composition measurements. The constructor fills the header from stored settings and the
 * current client. It then queries that client's sessions that have non-deleted BIA records and
 * keeps the highest-priority record per session. The derived results feed the series of three
 * plots, and any exception is logged. CreateDataTable builds a bordered WPF grid with one row per
 * measure and one column per measurement, calling CondenseData to fit the column limit and
 * AddCellToGrid for every cell.
 */
using Microsoft.EntityFrameworkCore;
using JalneLor.Device;
using OxyPlot;
using OxyPlot.Axes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using static JalneLor.DB;
using static JalneLor.Model.Sessions;

namespace JalneLor.ReportsV2.Trendy
{
    /// <summary>
    /// Interakční logika pro AdvTrend.xaml
    /// </summary>
    public partial class AdvTrend : UserControl
    {
        internal List<Session> SessionsList { get; }


        internal AdvTrend(int clientId)
        {
            InitializeComponent();
            // A clientId of 0 leaves the control with only its XAML content; nothing is queried or
            // plotted.
            if (clientId == 0) return;
            try
            {

                // The month name comes from the current culture.
                txtDate.Text = DateTime.Now.ToString("dd. MMMM yyyy");
                txtClient.Text = Model.Sessions.Client?.PrivateData?.Identifier;
                var name = Model.DBSettings.GetKey("PNAME");
                var address = Model.DBSettings.GetKey("PADRESA");
                var logo = Model.DBSettings.GetImage("LOGO");
                imgCompany.Source = logo;
                txtCompanyDetails.Text = $"{name}\n\n{address}";

                using (var db = GetModel())
                {
                    // The filter and includes run in the database. After the first ToList the rest
                    // runs in memory: each session keeps its non-deleted BIA with the highest
                    // Priority, records whose GetBiaResults is null are dropped, and the last 20
                    // in session date order remain. Item1 is the BIA record and Item2 its results.
                    var bioz = db.Sessions.Where(x => x.Client.Id == clientId && x.BIAs.Any(y => !y.Smazano))
                        .Include(x => x.BIAs)
                        .Include(x => x.Client)
                        .OrderBy(x => x.Date)
                        .ToList()
                        .Select(x => x.BIAs.Where(y => !y.Smazano).OrderByDescending(y => y.Priority).FirstOrDefault())
                        .Where(x => x != null)
                        .ToList()
                        .Select(x => (x, x.GetBiaResults())).Where(x => x.Item2 != null).TakeLast(20).ToList();

                    // With fewer than two measurements there is no trend to draw, so the method
                    // returns before any series is set or any plot refreshed.
                    if (bioz.Count(x => x.Item2 != null) < 2)
                        return;

                    // Both weight axes get 10% headroom above the heaviest measurement; a maximum
                    // of 80 gives an axis top of 88.
                    var maxWeight = bioz.Select(x => (x.Item1, x.Item2.Weight)).Max(x => x.Item2);
                    pAxisY1a.Maximum = maxWeight * 1.1;
                    pAxisY1a.MajorTickSize = 10;

                    pAxisY3.Maximum = maxWeight * 1.1;

                    // ICW is a band from 0 up to ICW, and ECW is a band stacked on it from ICW to
                    // ICW + ECW, so the top edge shows their sum. TBW is overlaid as a line. These
                    // three lists keep session order, while the lists below are sorted by time.
                    var areaDataIcw = bioz.Select(x => new AreaPoint { X = DateTimeAxis.ToDouble(x.Item1.Time), Y = 0, Y2 = x.Item2.ICW })
                        .ToList();
                    var areaDataEcw = bioz.Select(x => new AreaPoint { X = DateTimeAxis.ToDouble(x.Item1.Time), Y = x.Item2.ICW, Y2 = x.Item2.ICW + x.Item2.ECW })
                        .ToList();
                    var lineDataTbw = bioz.Select(x => new DataPoint(DateTimeAxis.ToDouble(x.Item1.Time), x.Item2.TBW)).ToList();

                    seriesIcw.ItemsSource = areaDataIcw;
                    seriesEcw.ItemsSource = areaDataEcw;
                    seriesTBW.ItemsSource = lineDataTbw;

                    // Each x value is the record's Time converted to OxyPlot's numeric date scale
                    // so the DateTimeAxis can place it.
                    var lineFa = bioz.Select(x => new DataPoint(DateTimeAxis.ToDouble(x.Item1.Time), x.Item1.GetData<BIAData>().GetPA()))
                        .OrderBy(x => x.X)
                        .ToList();
                    var lineBcm = bioz.Select(x => new DataPoint(DateTimeAxis.ToDouble(x.Item1.Time), x.Item2.BCM)).OrderBy(x => x.X).ToList();
                    var lineAth = bioz.Select(x => new DataPoint(DateTimeAxis.ToDouble(x.Item1.Time), x.Item2.FFM))
                        .OrderBy(x => x.X)
                        .ToList();
                    var lineBvAth = bioz.Select(x => new DataPoint(DateTimeAxis.ToDouble(x.Item1.Time), x.Item2.BATH))
                        .OrderBy(x => x.X)
                        .ToList();


                    seriesFA.ItemsSource = lineFa;
                    seriesBcm.ItemsSource = lineBcm;
                    seriesAth.ItemsSource = lineAth;
                    seriesBvAth.ItemsSource = lineBvAth;
                }

                // Spline smoothing is set here only for the two stacked areas.
                seriesIcw.InterpolationAlgorithm = OxyPlot.InterpolationAlgorithms.CanonicalSpline;
                seriesEcw.InterpolationAlgorithm = OxyPlot.InterpolationAlgorithms.CanonicalSpline;

                // Passing true makes each plot re-read its series data before redrawing, which
                // picks up the ItemsSource values assigned above.
                plot_1.InvalidatePlot(true);
                plot_2.InvalidatePlot(true);
                plot_3.InvalidatePlot(true);
            }
            catch (Exception ex)
            {
                // Any failure while loading or plotting is logged under this tag and the control
                // stays as far as it got.
                Errors.Log("basic trends", ex);
            }
        }

        /// <summary>
        /// Returns a grid with one label column plus maxColumns - 1 data columns and seven rows:
        /// dates across row 0, then weight, muscle, fat, FFM, visceral fat and metabolic age. The
        /// data is condensed first, so the first and last measurements are kept and inner ones are
        /// thinned.
        /// </summary>
        private Grid CreateDataTable(IEnumerable<BIADataResults> data, int maxColumns)
        {
            data = this.CondenseData(data, maxColumns - 1).ToList();

            Grid grid = new Grid();

            var colCount = Math.Min(data.Count(), maxColumns);

            string[] firstColData =
            {
                "Date",
                "Hmotnost",
                "Kost. Svaly",
                "Tuk",
                "ATH/FFM",
                "Visc. Tuk",
                "Met. Věk",
            };

            foreach (var rowHeader in firstColData)
            {
                grid.RowDefinitions.Add(new RowDefinition());
            }

            grid.ColumnDefinitions.Add(new ColumnDefinition());
            // Columns are defined for the full maxColumns even when fewer measurements exist, so
            // short data leaves empty trailing columns.
            for (int i = 0; i < maxColumns - 1; i++)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition());
            }

            // Add data cells to the grid
            for (int i = 1; i <= colCount; i++)
            {
                var row = data.ElementAt(i - 1);

                // Add content to the cells in the first row (date row)
                AddCellToGrid(grid, 0, i, row.Date.ToString("dd.MM.yyyy\nHH:mm"), false);
            }

            // Add content to the cells in the first column
            for (int i = 1; i < firstColData.Length; i++)
            {
                // Labels start at index 1, so the top-left cell gets no content and row 0 holds
                // only dates.
                AddCellToGrid(grid, i, 0, firstColData[i], isHeader: true);
            }

            for (int row = 1; row < firstColData.Length; row++)
            {
                for (int i = 1; i <= colCount; i++)
                {
                    var r = data.ElementAt(i - 1);

                    // The row index picks the measure. Most values show one decimal place, while
                    // visceral fat and metabolic age are whole numbers.
                    string txt = row switch
                    {
                        1 => r.Weight.ToString("0.0"),
                        2 => r.Muscle.ToString("0.0"),
                        3 => r.Fat.ToString("0.0"),
                        4 => r.FFM.ToString("0.0"),
                        5 => r.VisceralFat.ToString("0"),
                        6 => r.MetabolicAge.ToString("0"),
                        _ => string.Empty,
                    };

                    AddCellToGrid(grid, row, i, txt, false);
                }
            }

            return grid;
        }


        private void AddCellToGrid(Grid grid, int row, int col, string text, bool isHeader = false)
        {
            // Left and top edges are 1 on the first column and row and 0.5 elsewhere, while right
            // and bottom are always 1. An inner line therefore joins a 1 right or bottom edge with
            // a 0.5 left or top edge, and the outer frame stays at 1.
            var thickness = new Thickness(col == 0 ? 1 : 0.5, row == 0 ? 1 : 0.5, 1, 1);

            Border border = new Border
            {
                BorderThickness = thickness,
                BorderBrush = Brushes.Black
            };

            TextBlock textBlock = new TextBlock
            {
                Text = text,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(5)
            };

            border.Child = textBlock;

            if (isHeader)
            {
                textBlock.FontWeight = System.Windows.FontWeights.Bold;
            }

            // In this table only date cells contain a line break (date, then time), so this
            // shrinks them to fit two lines.
            if (text.Contains("\n"))
            {
                textBlock.TextWrapping = TextWrapping.Wrap;
                textBlock.FontSize = 8;
            }

            Grid.SetRow(border, row);
            Grid.SetColumn(border, col);

            grid.Children.Add(border);
        }

        /// <summary>
        /// Reduce the number of elements in data to the given maximum. The first and last datum will be included and
        /// the result will be sorted in chronological order. Some early measurements may be removed.
        /// </summary>
        /// <param name="data">Container to be modified</param>
        /// <param name="N">Maximum allowed length</param>
        internal IEnumerable<BIADataResults> CondenseData(IEnumerable<BIADataResults> data, int N)
        {
            // Returns the input unchanged when it has at most two items or already fits in N.
            if (data.Count() <= 2 || N >= data.Count()) // nothing to be done
                return data;

            var first = data.First();
            var last = data.Last();

            var skip1 = data.Skip(1);
            // inner holds everything between the first and last elements, in input order.
            var inner = skip1.Take(data.Count() - 2).ToList();


            // Inner points are removed one at a time until, with first and last added back, the
            // result has N items, or two items when N is below 2.
            while (inner.Count > Math.Max(N - 2, 0))
            {
                // find two adjacent points with the smallest difference and remove one of them
                var mini = 0;
                var minval = TimeSpan.MaxValue;
                // For each inner point with neighbours on both sides, the gap between those
                // neighbours is the span left if that point goes, and the smallest span wins.
                // Example: inner days 1, 2, 3, 10 give spans 2 for day 2 and 8 for day 3, so day 2
                // is removed. With fewer than three inner points the loop is skipped and mini
                // stays 0, dropping the earliest inner point.
                for (int i = 1;  i < inner.Count - 1; ++i)
                {
                    var dif = inner[i+1].Date - inner[i-1].Date;
                    if (dif < minval)
                    {
                        mini = i;
                        minval = dif;
                    }
                }
                inner.RemoveAt(mini);
            }

            // Concatenate first, middle, and last parts.
            return new[] { first }.Concat(inner).Concat(new[] { last });
        }
    }
}
