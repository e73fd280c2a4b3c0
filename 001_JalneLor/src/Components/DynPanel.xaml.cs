/*
 * Displays one dynamometer measurement by building its result view in code instead of XAML.
 * SetData stores the measurement and tries to read DynTestResults from it. A null measurement,
 * null results or an exception while reading show a watermark instead. Otherwise it clears
 * contentGrid and adds one strength or endurance layout, chosen by TestType. Both layouts stack
 * TextBlocks, metric blocks, detail rows and separators made by the shared helpers. Delete flags
 * the stored record as deleted in the database and resets the view; Print chooses a strength or
 * endurance PDF report by the same TestType rule.
 */
using JalneLor.Analysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace JalneLor.Components
{
    public partial class DynPanel : UserControl
    {
        /// <summary>
        /// Set by every SetData call, even to null; Delete and Print check it, and both layouts
        /// read its Time for the header.
        /// </summary>
        private DYNMeasurement _measurement;
        /// <summary>
        /// Null when there is no measurement or its results could not be read; the Build methods
        /// rely on it being non-null, and SetData calls them only in that case.
        /// </summary>
        private DynTestResults _results;

        public DynPanel()
        {
            InitializeComponent();
        }

        public void SetData(DYNMeasurement measurement)
        {
            _measurement = measurement;

            // A null measurement shows the watermark and drops the results; contentGrid keeps its
            // old children but stays inside the collapsed panel.
            if (measurement == null)
            {
                imgWatermark.Visibility = Visibility.Visible;
                panelResults.Visibility = Visibility.Collapsed;
                _results = null;
                return;
            }

            // Any exception from GetResults is swallowed and treated like missing results, so an
            // unreadable record shows the watermark instead of failing.
            try
            {
                _results = measurement.GetResults<DynTestResults>();
            }
            catch
            {
                _results = null;
            }

            if (_results == null)
            {
                imgWatermark.Visibility = Visibility.Visible;
                panelResults.Visibility = Visibility.Collapsed;
                return;
            }

            imgWatermark.Visibility = Visibility.Collapsed;
            panelResults.Visibility = Visibility.Visible;

            // Clearing first makes repeated SetData calls replace the previous layout instead of
            // stacking a second one under it.
            contentGrid.Children.Clear();

            // Any TestType other than Strength gets the endurance layout.
            if (_results.TestType == DYNType.Strength)
            {
                BuildStrengthContent();
            }
            else
            {
                BuildEnduranceContent();
            }
        }

        // =====================================================================
        //  STRENGTH LAYOUT
        // =====================================================================

        private void BuildStrengthContent()
        {
            // Strength layout, top to bottom: header, mean peak force in large type, best and CV
            // metrics, an optional warning, one row per cycle with an average row, then total
            // duration.
            var stackPanel = new StackPanel
            {
                Margin = new Thickness(12)
            };

            // -- Header row: "Maximální síla" label + L/P badge + date --
            var headerDock = new DockPanel
            {
                Margin = new Thickness(0, 0, 0, 12)
            };
            // The label is added first and takes DockPanel's default left dock. headerRight is
            // added last, so it fills the rest of the row, and its right alignment pushes it to
            // the edge.
            var headerLabel = MakeText("Maximální síla", 14, FontWeights.SemiBold, ColorFromHex("#4CAF50"));
            headerDock.Children.Add(headerLabel);

            var headerRight = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            // Only DynHand.Left shows "L"; every other value shows "P".
            var handText = MakeText(_results.Hand == JalneLor.DynHand.Left ? "L" : "P", 12, FontWeights.Normal, ColorFromHex("#999999"));
            headerRight.Children.Add(handText);
            // Day and month print without leading zeros, and the time uses the 24-hour clock.
            var dateText = MakeText(_measurement.Time.ToString("d.M.yyyy HH:mm"), 12, FontWeights.Normal, ColorFromHex("#999999"), new Thickness(8, 0, 0, 0));
            headerRight.Children.Add(dateText);
            DockPanel.SetDock(headerRight, Dock.Right);
            headerDock.Children.Add(headerRight);
            stackPanel.Children.Add(headerDock);

            // -- Big number: Mean Peak Force --
            var bigNumber = MakeText($"{_results.MeanPeakForceKg:F1} kg", 36, FontWeights.Bold, ColorFromHex("#333333"));
            stackPanel.Children.Add(bigNumber);
            stackPanel.Children.Add(MakeText("Průměrná maximální síla", 12, FontWeights.Normal, ColorFromHex("#999999"), new Thickness(0, 0, 0, 12)));

            // -- Metric row: Best / CV --
            var metricRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 16)
            };
            metricRow.Children.Add(MakeMetricBlock($"{_results.MaxPeakForceKg:F1} kg", "Nejlepší", null));
            // CV colour: below 10 green, from 10 up to under 15 orange, 15 and above red; for
            // example, 12.3 gives orange.
            var cvColor = _results.CoefficientOfVariation < 10 ? "#4CAF50" : (_results.CoefficientOfVariation < 15 ? "#FF9800" : "#F44336");
            metricRow.Children.Add(MakeMetricBlock($"{_results.CoefficientOfVariation:F1}%", "CV", cvColor));
            stackPanel.Children.Add(metricRow);

            // -- Warnings --
            if (_results.CoefficientOfVariation > 15)
            {
                stackPanel.Children.Add(MakeText("Snížená reprodukovatelnost — doporučujeme opakovat test",
                    11, FontWeights.Normal, ColorFromHex("#EF6C00"), new Thickness(0, 0, 0, 12)));
            }

            // -- Separator --
            stackPanel.Children.Add(MakeSeparator());

            // -- Cycles table --
            if (_results.Cycles != null)
            {
                // Dot colours repeat through these three greens in cycle order.
                var cycleColors = new[] { "#81C784", "#4CAF50", "#2E7D32" }; // light/medium/dark green
                foreach (var cycle in _results.Cycles)
                {
                    var row = new DockPanel { Margin = new Thickness(0, 6, 0, 6) };

                    // Left: colored dot + "Cyklus N"
                    var leftStack = new StackPanel { Orientation = Orientation.Horizontal };
                    // Assumes CycleIndex counts from 1: index 1 takes the first colour, 3 takes
                    // the third, and 4 wraps back to the first. This works for indexes of 1 or
                    // more.
                    string dotColor = cycleColors[(cycle.CycleIndex - 1) % cycleColors.Length];
                    var dot = new Border
                    {
                        Width = 8,
                        Height = 8,
                        CornerRadius = new CornerRadius(4),
                        Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(dotColor)),
                        Margin = new Thickness(0, 0, 6, 0),
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    leftStack.Children.Add(dot);
                    leftStack.Children.Add(MakeText($"Cyklus {cycle.CycleIndex}", 13, FontWeights.Normal, ColorFromHex("#666666")));
                    row.Children.Add(leftStack);

                    // Right: time-to-peak (faint, narrower column)
                    var timeText = MakeText($"{(cycle.TimeToPeakMs / 1000.0):F1} s", 11, FontWeights.Normal, ColorFromHex("#AAAAAA"));
                    // A fixed 40-unit width with right-aligned text keeps the seconds column lined
                    // up from row to row.
                    timeText.Width = 40;
                    timeText.TextAlignment = TextAlignment.Right;
                    // Docked right and added before the force text, so the time takes the outer
                    // right edge. The force text, added last, fills the space between the left
                    // stack and the time, and its right alignment places it next to the time.
                    DockPanel.SetDock(timeText, Dock.Right);
                    row.Children.Add(timeText);

                    // Right: force (bigger, prominent)
                    var forceText = MakeText($"{cycle.PeakForceKg:F1} kg", 13, FontWeights.SemiBold, ColorFromHex("#333333"), new Thickness(0, 0, 8, 0));
                    forceText.HorizontalAlignment = HorizontalAlignment.Right;
                    DockPanel.SetDock(forceText, Dock.Right);
                    row.Children.Add(forceText);

                    stackPanel.Children.Add(row);
                }

                // Separator before average
                stackPanel.Children.Add(MakeSeparator());

                // Average row (same style as cycles)
                var avgRow = new DockPanel { Margin = new Thickness(0, 6, 0, 6) };
                // The average row repeats MeanPeakForceKg, which also appears as the large number,
                // in the table's style; it appears only when Cycles is not null.
                avgRow.Children.Add(MakeText("Průměr", 13, FontWeights.SemiBold, ColorFromHex("#666666")));
                var avgVal = MakeText($"{_results.MeanPeakForceKg:F1} kg", 13, FontWeights.SemiBold, ColorFromHex("#333333"));
                avgVal.HorizontalAlignment = HorizontalAlignment.Right;
                DockPanel.SetDock(avgVal, Dock.Right);
                avgRow.Children.Add(avgVal);
                stackPanel.Children.Add(avgRow);
            }

            // Separator
            stackPanel.Children.Add(MakeSeparator());

            // -- Total duration (fainter, smaller) --
            var durationRow = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
            // Duration row in the same label-left, value-right form; the value is TotalDurationSec
            // with one decimal place.
            durationRow.Children.Add(MakeText("Trvání testu", 11, FontWeights.Normal, ColorFromHex("#AAAAAA")));
            var durationVal = MakeText($"{_results.TotalDurationSec:F1} s", 11, FontWeights.Normal, ColorFromHex("#AAAAAA"));
            durationVal.HorizontalAlignment = HorizontalAlignment.Right;
            DockPanel.SetDock(durationVal, Dock.Right);
            durationRow.Children.Add(durationVal);
            stackPanel.Children.Add(durationRow);

            contentGrid.Children.Add(stackPanel);
        }

        // =====================================================================
        //  ENDURANCE LAYOUT
        // =====================================================================

        private void BuildEnduranceContent()
        {
            // Endurance layout, top to bottom: header, endurance time in large type, MVC, target
            // and time-on-target metrics, scored time, fatigue and work rows, CRC quality, then an
            // optional list of MVC attempts.
            var stackPanel = new StackPanel
            {
                Margin = new Thickness(12)
            };

            // -- Header row: "Vytrvalostní test" label + L/P badge + date --
            var headerDock = new DockPanel
            {
                Margin = new Thickness(0, 0, 0, 12)
            };
            var headerLabel = MakeText("Vytrvalostní test", 14, FontWeights.SemiBold, ColorFromHex("#4CAF50"));
            headerDock.Children.Add(headerLabel);

            var headerRight = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            var handText2 = MakeText(_results.Hand == JalneLor.DynHand.Left ? "L" : "P", 12, FontWeights.Normal, ColorFromHex("#999999"));
            headerRight.Children.Add(handText2);
            var dateText2 = MakeText(_measurement.Time.ToString("d.M.yyyy HH:mm"), 12, FontWeights.Normal, ColorFromHex("#999999"), new Thickness(8, 0, 0, 0));
            headerRight.Children.Add(dateText2);
            DockPanel.SetDock(headerRight, Dock.Right);
            headerDock.Children.Add(headerRight);
            stackPanel.Children.Add(headerDock);

            // -- Big number: Endurance Time --
            var bigNumber = MakeText($"{_results.EnduranceTimeSec:F1} s", 36, FontWeights.Bold, ColorFromHex("#333333"));
            stackPanel.Children.Add(bigNumber);
            stackPanel.Children.Add(MakeText("Doba výdrže", 12, FontWeights.Normal, ColorFromHex("#999999"), new Thickness(0, 0, 0, 12)));

            // -- Metric row: MVC / Target / TOT% --
            var metricRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 16)
            };
            metricRow.Children.Add(MakeMetricBlock($"{_results.MvcForceKg:F1} kg", "MVC", null));
            metricRow.Children.Add(MakeMetricBlock($"{_results.TargetForceKg:F1} kg", "Cíl", null));
            // Time-on-target colour: above 80 green, 60 through 80 orange, below 60 red; for
            // example, exactly 80 is orange and 59.9 is red.
            var totColor = _results.TimeOnTargetPct > 80 ? "#4CAF50" : (_results.TimeOnTargetPct >= 60 ? "#FF9800" : "#F44336");
            metricRow.Children.Add(MakeMetricBlock($"{_results.TimeOnTargetPct:F0}%", "Na cíli", totColor));
            stackPanel.Children.Add(metricRow);

            // -- Separator --
            stackPanel.Children.Add(MakeSeparator());

            AddDetailRow(stackPanel, "Scored time", $"{_results.ScoredTimeSec:F1} s");
            // Fatigue uses three decimal places, unlike the other rows, so small kg/s values do
            // not round to zero.
            AddDetailRow(stackPanel, "Úbytek (fatigue)", $"{_results.FatigueIndex:F3} kg/s");
            AddDetailRow(stackPanel, "Práce (AUC)", $"{_results.IntegratedWork:F0} kg·s");

            // -- Separator --
            stackPanel.Children.Add(MakeSeparator());

            // CRC quality
            double crcQuality = (1.0 - _results.CrcErrorRate) * 100.0;
            // CrcErrorRate is read as a fraction and shown as the share that passed; a rate of
            // 0.02 shows "98.0 %".
            AddDetailRow(stackPanel, "CRC kvalita", $"{crcQuality:F1} %");

            // MVC attempts
            if (_results.MvcAttempts != null && _results.MvcAttempts.Count > 0)
            {
                // The attempts section appears only for a non-empty list; the rows are numbered
                // from 1, so the first element shows as "Pokus 1".
                stackPanel.Children.Add(MakeSeparator());
                stackPanel.Children.Add(MakeText("MVC pokusy", 11, FontWeights.SemiBold, ColorFromHex("#999999"), new Thickness(0, 8, 0, 4)));
                for (int i = 0; i < _results.MvcAttempts.Count; i++)
                {
                    AddDetailRow(stackPanel, $"Pokus {i + 1}", $"{_results.MvcAttempts[i]:F1} kg");
                }
            }

            contentGrid.Children.Add(stackPanel);
        }

        // =====================================================================
        //  HELPER METHODS
        // =====================================================================

        /// <summary>
        /// Creates a styled TextBlock with the given parameters.
        /// </summary>
        private TextBlock MakeText(string text, double fontSize, FontWeight weight, SolidColorBrush foreground, Thickness? margin = null)
        {
            // Without a margin, the block gets a zero thickness.
            return new TextBlock
            {
                Text = text,
                FontSize = fontSize,
                FontWeight = weight,
                Foreground = foreground,
                Margin = margin ?? new Thickness(0)
            };
        }

        /// <summary>
        /// Creates a vertical metric block: value on top (colored), label below (faint).
        /// </summary>
        private StackPanel MakeMetricBlock(string value, string label, string hexColor)
        {
            // The 24-unit right margin separates metric blocks that sit side by side in the
            // horizontal metric row.
            var stack = new StackPanel
            {
                Margin = new Thickness(0, 0, 24, 0)
            };

            // A null hexColor falls back to the default dark value colour; otherwise the string is
            // parsed the same way ColorFromHex parses it.
            var valueBrush = hexColor != null
                ? new SolidColorBrush((Color)ColorConverter.ConvertFromString(hexColor))
                : ColorFromHex("#333333");

            var valueText = new TextBlock
            {
                Text = value,
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Foreground = valueBrush
            };
            stack.Children.Add(valueText);

            var labelText = new TextBlock
            {
                Text = label,
                FontSize = 11,
                Foreground = ColorFromHex("#AAAAAA")
            };
            stack.Children.Add(labelText);

            return stack;
        }

        /// <summary>
        /// Adds a detail row with left label and right-aligned value using DockPanel.
        /// </summary>
        private void AddDetailRow(StackPanel parent, string label, string value)
        {
            // The label takes the default left dock. The value is the last child, so it fills the
            // rest of the row, and its right alignment puts it at the edge.
            var row = new DockPanel
            {
                Margin = new Thickness(0, 4, 0, 4)
            };

            var labelText = MakeText(label, 12, FontWeights.Normal, ColorFromHex("#666666"));
            row.Children.Add(labelText);

            var valueText = MakeText(value, 12, FontWeights.SemiBold, ColorFromHex("#333333"));
            valueText.HorizontalAlignment = HorizontalAlignment.Right;
            DockPanel.SetDock(valueText, Dock.Right);
            row.Children.Add(valueText);

            parent.Children.Add(row);
        }

        /// <summary>
        /// Creates a thin separator Border.
        /// </summary>
        private Border MakeSeparator()
        {
            return new Border
            {
                Height = 1,
                Background = ColorFromHex("#E0E0E0"),
                Margin = new Thickness(0, 4, 0, 4)
            };
        }

        /// <summary>
        /// Helper to create a SolidColorBrush from a hex string.
        /// </summary>
        private static SolidColorBrush ColorFromHex(string hex)
        {
            // Parses strings such as "#4CAF50". Each call makes a new brush, so no two elements
            // share one brush.
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        }

        #region Public API

        internal void Delete()
        {
            if (_measurement == null) return;
            if (MessageBox.Show("Opravdu smazat měření dynamometrie?", "Smazat", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

            // A soft delete: the record stays in the table with Smazano set to true. The model is
            // disposed when the using block ends, and if no record matches the Id, nothing is
            // saved.
            using (BTModelBase model = DB.GetModel())
            {
                var dbItem = model.DYNMeasurements.Find(_measurement.Id);
                if (dbItem != null)
                {
                    dbItem.Smazano = true;
                    model.SaveChanges();
                }
            }

            // Resetting with null shows the watermark and clears both fields, so later Delete or
            // Print calls return at once.
            SetData(null);
        }

        internal void Print()
        {
            // Print needs both a measurement and readable results; otherwise it does nothing.
            if (_results == null || _measurement == null) return;

            if (_results.TestType == DYNType.Strength)
            {
                // Both report types use the same PDF name from the measurement, with no suffix.
                ReportsV2.PdfReport.ShowReport(new ReportsV2.DynStrengthReport(_results, _measurement),
                    System.Printing.PageOrientation.Portrait, _measurement.GetPdfName());
            }
            else
            {
                ReportsV2.PdfReport.ShowReport(new ReportsV2.DynEnduranceReport(_results, _measurement),
                    System.Printing.PageOrientation.Portrait, _measurement.GetPdfName());
            }
        }

        #endregion
    }
}
