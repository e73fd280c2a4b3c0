/*
 * Declares an internal Measurement class whose only member is an empty parameterless constructor,
 * so it holds no state and does no work.
 */
using JalneLor.Analysis;
using JalneLor.Device;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using System.ComponentModel.Design.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;

namespace JalneLor.Export
{
    class Measurement
    {
        public Measurement()
        {

        }
    }
}
