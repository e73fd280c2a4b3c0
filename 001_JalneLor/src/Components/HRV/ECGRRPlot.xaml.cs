/*
 * Draws a strip of coloured rectangles, one per RR interval of a segment, across the width of
 * gridMain, scaled to a total length in milliseconds. Each rectangle's shade shows how much its
 * interval differs from the one before.
 */
#nullable disable

using System;
using System.Windows.Media;
using System.Windows.Shapes;

namespace JalneLor.Components.HRV;

public partial class ECGRRPlot
{
    public ECGRRPlot()
    {
        InitializeComponent();
    }

    internal void ShowRR(Analysis.HrvSegment hrvSegment, Device.BTRawData data, int length)
    {
        try
        {
            // With fewer than three beats nothing is drawn, and any existing rectangles stay.
            if (hrvSegment.HeartBeats.Count < 3)
            {
                return;
            }

            gridMain.Children.Clear();

            var actualWidth = gridMain.ActualWidth;
#pragma warning disable CS0219 // The variable 'actualHeight' is assigned but its value is never used
            var actualHeight = gridMain.ActualHeight;
#pragma warning restore CS0219 // The variable 'actualHeight' is assigned but its value is never used
            var lengthMs = length;
            var pxPerMs = actualWidth / lengthMs;
            var lastRR = (double)(hrvSegment.HeartBeats[1].Position - hrvSegment.HeartBeats[0].Position);
            for (var i = 1; i < hrvSegment.HeartBeats.Count; i++)
            {
                var rr = (double)(hrvSegment.HeartBeats[i].Position - hrvSegment.HeartBeats[i - 1].Position);
                var diff = rr - lastRR;
                // The colour whitens less as the change from the previous interval grows. A
                // difference of 40 gives (255, 215, 215), and 255 or more gives pure red. The
                // first interval is compared with itself, so it is white.
                byte g = (byte)(255 - (byte)Math.Min(255, Math.Abs(diff)));
                Color c = Color.FromRgb(255, g, g);

                var middlePosit = (double)hrvSegment.HeartBeats[i].Position / lengthMs * actualWidth;
                var posit = 0.0;
                var width = rr * pxPerMs + 1;

                // The left margin puts each rectangle's right edge at its beat, and the extra
                // pixel of width overlaps the previous rectangle.
                gridMain.Children.Add(new Rectangle { Width = width, Height = 30, Fill = new SolidColorBrush(c), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = System.Windows.VerticalAlignment.Top, Margin = new System.Windows.Thickness(middlePosit - width, posit, 0, 0) });

                lastRR = rr;
            }
        }
        catch
        {
        }
    }
}
