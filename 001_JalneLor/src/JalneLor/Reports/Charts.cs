/*
 * Renders a two-dimensional array as an OxyPlot heat map and exports it as an SVG string.
 * OpenTestPlot builds that SVG with a length of 300, writes it to plot.svg in the current working
 * directory, overwriting any earlier file, and opens it with the application the shell associates
 * with .svg.
 */
using System.IO;
using OxyPlot.Wpf;
using OxyPlot;
using OxyPlot.Series;
using OxyPlot.Axes;
using OxyPlot.Annotations;

namespace JalneLor.Reports
{
    class Charts
    {
        public static void OpenTestPlot(double[,] data)
        {
            string s = GetTestPlot(data, 300);
            File.WriteAllText("plot.svg", s);
            System.Diagnostics.Process proc = new System.Diagnostics.Process()
            {
                StartInfo = new System.Diagnostics.ProcessStartInfo("plot.svg")
                {
                    UseShellExecute = true
                }
            };
            proc.Start();
        }

        public static string GetTestPlot(double[,] data, double length)
        {

            PlotModel plotModel = new PlotModel
            {
                Title = "Heatmap"
            };

            // Colours run from black through white to red over 1000 steps, spanning values 0 to
            // 500000.
            plotModel.Axes.Add(new LinearColorAxis()
            {
                Palette = OxyPalettes.BlackWhiteRed(1000),
                Minimum = 0,
                Maximum = 500000
            });

            // OxyPlot indexes Data as [x, y]: the first dimension spreads over 0..length, and the
            // second over the frequency range from HeatMapSettings.
            HeatMapSeries heat = new HeatMapSeries()
            {
                X0 = 0,
                X1 = length,
                Y0 = Analysis.HeatMapSettings.MinFrq,
                Y1 = Analysis.HeatMapSettings.MaxFrq,
                Interpolate = true,
                RenderMethod = HeatMapRenderMethod.Bitmap,
                Data = data
            };

            plotModel.Series.Add(heat);
            plotModel.InvalidatePlot(true);


            // IsDocument false exports the SVG without a standalone document header, at 500 by
            // 200.
            var svg = new SvgExporter
            {
                Width = 500,
                Height = 200,
                IsDocument = false
            };

            return svg.ExportToString(plotModel);

        }


    }
}
