/*
 * Provides the WPF controls for an Ewing autonomic test report and a separate age-versus-power
 * page, plus a FixedDocument subclass for building printed pages in XAML.
 * EwingReportSegment.Update takes one HrvSegment and does four things. It plots the segment's
 * beat-by-beat heart rate. It fills two stacks with EwingReportResult label/value rows chosen by
 * the segment label. It adds vertical annotations at marker and extreme times read from the
 * segment's OtherResults. HrvCTP draws three logarithmic reference curves over age and one point
 * for the current client.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using JalneLor.Analysis;
using JalneLor.Model;
using OxyPlot;
using OxyPlot.Series;
using OxyPlot.Wpf;
using LineAnnotationType = OxyPlot.Annotations.LineAnnotationType;

namespace JalneLor.ReportsV2
{
    public partial class EwingReportResult : UserControl
    {
        public EwingReportResult()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Builds one label/value row; callers pass the value already formatted as text, in this
        /// file always with two decimals.
        /// </summary>
        public EwingReportResult(string label, string value)
        {
            InitializeComponent();
            SetText(label, value);
        }

        /// <summary>
        /// Overwrites both text blocks, so a row built with the parameterless constructor can be
        /// filled later.
        /// </summary>
        public void SetText(string label, string value)
        {
            this.txtLabel.Text = label;
            this.txtValue.Text = value;
        }
    }

    public partial class EwingReportSegment : UserControl
    {
        public EwingReportSegment()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Rebuilds the whole panel from one segment. Clearing both stacks and the annotations
        /// first makes repeated calls replace the previous content rather than append to it. Every
        /// X value, for curve points and annotations alike, is divided by 1000, so markers line up
        /// with the curve.
        /// </summary>
        internal void Update(HrvSegment s)
        {
            this.Visibility = Visibility.Visible;
            this.seriesHR.InterpolationAlgorithm = InterpolationAlgorithms.CanonicalSpline;
            // A beat at Position 2500 with iHR 72 becomes the point (2.5, 72).
            this.seriesHR.ItemsSource = s.HeartBeats.Select(x => new DataPoint(x.Position / 1000d, x.iHR)).ToList();
            // Pads the Y range by 10% on each side: iHR from 60 to 90 gives an axis of 54 to 99.
            // Min and Max need at least one beat in HeartBeats.
            this.pAxisY2.Minimum = s.HeartBeats.Min(x => x.iHR) * 0.9;
            this.pAxisY2.Maximum = s.HeartBeats.Max(x => x.iHR) * 1.1;
            var results = s.OtherResults;
            // Labels other than EW1, EW2 and EW3 get a null title, and the switch below adds no
            // rows or markers for them.
            this.txtTitle.Text = s.Label switch
            {
                "EW1" => "Test hlubokého dýchání",
                "EW2" => "Valsalvův manévr",
                "EW3" => "Ortostatický test",
                _ => null
            };
            this.stackLeft.Children.Clear();
            this.stackRight.Children.Clear();
            this.plot_HR.Annotations.Clear();
            // The line is shown as soon as any value in Other is non-empty. The indexer then reads
            // both BP1 and BP2, so those two keys are expected whenever that happens.
            if (s.Other != null && s.Other.Where(x => x.Value != "").Count() >= 1)
            {
                txtBP.Text = $"TK před testem  {s.Other["BP1"]}, po testu {s.Other["BP2"]}";
            }
            else
            {
                txtBP.Text = "";
            }

            // With no results, only the curve, the title and the blood-pressure line are updated;
            // no rows or markers are added.
            if (results != null)
            {
                switch (s.Label)
                {
                    case "EW1":
                        this.stackLeft.Children.Add(new EwingReportResult("Klidový srdeční tep/min", $"{results["HRrest"]:F2}"));
                        this.stackLeft.Children.Add(new EwingReportResult("Průměrný R-R interval", $"{results["MV"]:F2}"));
                        this.stackLeft.Children.Add(new EwingReportResult("Standardní odchylka", $"{results["SD"]:F2}"));
                        this.stackLeft.Children.Add(new EwingReportResult("MSSD", $"{results["MSSD"]:F2}"));
                        this.stackRight.Children.Add(new EwingReportResult("CVr-r", $"{results["CVr-r"]:F2}"));
                        this.stackRight.Children.Add(new EwingReportResult("Rozdíl TF Inspirium - Expirium (I-E)", $"{results["I-E"]:F2}"));
                        this.stackRight.Children.Add(new EwingReportResult("Koeficient max/min TF v I,E (I/E)", $"{results["I/E"]:F2}"));
                        // HRmin is read under the same check as HRmax, so the two rows appear
                        // together or not at all.
                        if (results.ContainsKey("HRmax"))
                        {
                            this.stackRight.Children.Add(new EwingReportResult("Maximální TF/min", $"{results["HRmax"]:F2}"));
                            this.stackRight.Children.Add(new EwingReportResult("Minimální TF/min", $"{results["HRmin"]:F2}"));
                        }
                        // Even codes from m0 to m6 mark inhalations, odd codes from m1 to m7 mark
                        // exhalations, and m8 marks the end. A code missing from OtherResults is
                        // skipped by AddMarker.
                        AddMarker(s, "m0", "Nádech 1");
                        AddMarker(s, "m2", "Nádech 2");
                        AddMarker(s, "m4", "Nádech 3");
                        AddMarker(s, "m6", "Nádech 4");
                        AddMarker(s, "m1", "Výdech 1");
                        AddMarker(s, "m3", "Výdech 2");
                        AddMarker(s, "m5", "Výdech 3");
                        AddMarker(s, "m7", "Výdech 4");
                        AddMarker(s, "m8", "Konec");
                        break;
                    case "EW2":
                        this.stackLeft.Children.Add(new EwingReportResult("Valsalvův koeficient (VR)", $"{results["VR"]:F2}"));
                        // tmax and tmin are shown divided by 1000, the same scale as the X axis.
                        this.stackLeft.Children.Add(new EwingReportResult("T max srdečního tepu", $"{results["tmax"] / 1000f:F2}"));
                        this.stackLeft.Children.Add(new EwingReportResult("T min srdečního tepu", $"{results["tmin"] / 1000f:F2}"));
                        this.stackLeft.Children.Add(new EwingReportResult("Srdeční tep při odpočívání", $"{results["HRrest"]:F2}"));
                        this.stackRight.Children.Add(new EwingReportResult("Maximální TF/min", $"{results["HRmax"]:F2}"));
                        this.stackRight.Children.Add(new EwingReportResult("Minimální TF/min", $"{results["HRmin"]:F2}"));
                        this.stackRight.Children.Add(new EwingReportResult("Koeficient max TF / klid. TF", $"{results["HRmax/HRrest"]:F2}"));
                        this.stackRight.Children.Add(new EwingReportResult("Rozdíl max TF - klid. TF", $"{results["HRmax-HRrest"]:F2}"));
                        this.stackRight.Children.Add(new EwingReportResult("Koeficient min TF / klid. TF", $"{results["HRmin/HRrest"]:F2}"));
                        // In this test tmax and tmin are offsets from tstart, so tstart is added
                        // before scaling. For example, tstart 30000 and tmax 12000 put the line at
                        // X = 42. The EW3 lines below use tmax and tmin directly as positions.
                        this.plot_HR.Annotations.Add(new LineAnnotation()
                        {
                            Type = LineAnnotationType.Vertical,
                            Color = Colors.DarkBlue,
                            LineStyle = LineStyle.Dash,
                            StrokeThickness = 2,
                            X = (results["tmax"] + results["tstart"]) / 1000f,
                            Text = "T(max)"
                        });
                        this.plot_HR.Annotations.Add(new LineAnnotation()
                        {
                            Type = LineAnnotationType.Vertical,
                            Color = Colors.DarkBlue,
                            LineStyle = LineStyle.Dash,
                            StrokeThickness = 2,
                            X = (results["tmin"] + results["tstart"]) / 1000f,
                            Text = "T(min)"
                        });
                        AddMarker(s, "m1", "Začátek testu");
                        AddMarker(s, "m2", "Konec testu");
                        break;
                    case "EW3":
                        this.stackLeft.Children.Add(new EwingReportResult("Koef. TF 30tého a 15tého tepu", $"{results["30:15Ratio"]:F2}"));
                        this.stackLeft.Children.Add(new EwingReportResult("Odpočinkový srdeční tep/min", $"{results["HRrest"]:F2}"));
                        this.stackLeft.Children.Add(new EwingReportResult("Maximální srdeční tep/min", $"{results["HRmax"]:F2}"));
                        this.stackLeft.Children.Add(new EwingReportResult("Minimální srdeční tep/min", $"{results["HRmin"]:F2}"));
                        this.stackLeft.Children.Add(new EwingReportResult("Brake Index", $"{results["BI"]:F2}"));
                        // Exactly one ratio row is shown: the RR ratio when it was computed,
                        // otherwise the heart-rate ratio.
                        if (results.ContainsKey("RRmax/RRmin"))
                        {
                            this.stackRight.Children.Add(new EwingReportResult("Koeficient max RR / min RR", $"{results["RRmax/RRmin"]:F2}"));
                        }
                        else
                        {
                            this.stackRight.Children.Add(new EwingReportResult("Koeficient max TF / min TF", $"{results["HRmax/HRmin"]:F2}"));
                        }
                        this.stackRight.Children.Add(new EwingReportResult("Rozdíl max TF - klid. TF", $"{results["HRmax-HRrest"]:F2}"));
                        this.stackRight.Children.Add(new EwingReportResult("Koeficient max TF / klid. TF", $"{results["HRmax/HRrest"]:F2}"));
                        this.stackRight.Children.Add(new EwingReportResult("Koeficient min TF / klid. TF", $"{results["HRmin/HRrest"]:F2}"));
                        this.plot_HR.Annotations.Add(new LineAnnotation()
                        {
                            Type = LineAnnotationType.Vertical,
                            Color = Colors.DarkBlue,
                            LineStyle = LineStyle.Dash,
                            StrokeThickness = 2,
                            X = results["tmax"] / 1000f,
                            Text = "T(max)"
                        });
                        this.plot_HR.Annotations.Add(new LineAnnotation()
                        {
                            Type = LineAnnotationType.Vertical,
                            Color = Colors.DarkBlue,
                            LineStyle = LineStyle.Dash,
                            StrokeThickness = 2,
                            X = results["tmin"] / 1000f,
                            Text = "T(min)"
                        });
                        AddMarker(s, "m0", "Změna polohy");
                        AddMarker(s, "m1", "Poloha vestoje");
                        break;
                    default:
                        break;
                }
            }
            // Passing true makes the plot re-read the new ItemsSource and redraw the annotations,
            // not just repaint.
            this.plot_HR.InvalidatePlot(true);
        }

        /// <summary>
        /// Adds a line only when the code exists in OtherResults. Dotted olive lines keep these
        /// markers apart from the dashed dark-blue T(max)/T(min) lines.
        /// </summary>
        private void AddMarker(HrvSegment s, string code, string label)
        {
            if (s.OtherResults.TryGetValue(code, out var x))
            {
                this.plot_HR.Annotations.Add(new LineAnnotation()
                {
                    Type = LineAnnotationType.Vertical,
                    Color = Colors.DarkOliveGreen,
                    LineStyle = LineStyle.Dot,
                    StrokeThickness = 2,
                    X = x / 1000,
                    Text = label
                });
            }
        }
    }

    public partial class EwingVysvetleni : UserControl
    {
        public EwingVysvetleni()
        {
            InitializeComponent();
        }
    }

    /// <summary>
    /// Routes child elements written in XAML into the new Pages collection below, not the base one.
    /// </summary>
    [System.Windows.Markup.ContentProperty(nameof(Pages))]
    public class XamlFixedDocument : System.Windows.Documents.FixedDocument
    {
        private System.Collections.ObjectModel.ObservableCollection<System.Windows.Documents.PageContent> _pages;

        public XamlFixedDocument()
        {
            this.Pages = new System.Collections.ObjectModel.ObservableCollection<System.Windows.Documents.PageContent>();
        }

        /// <summary>
        /// Hides the base Pages with a collection XAML can add to. The setter copies any existing
        /// items into base.Pages and then forwards later additions. In the normal path the
        /// constructor assigns an empty collection, the XAML parser calls Add for each PageContent,
        /// and CollectionChanged pushes each one into the base document.
        /// </summary>
        public new System.Collections.ObjectModel.ObservableCollection<System.Windows.Documents.PageContent> Pages
        {
            get => _pages; set
            {
                this._pages = value;
                foreach (var pageContent in _pages)
                {
                    base.Pages.Add(pageContent);
                }

                this._pages.CollectionChanged += (o, e) =>
                {
                    // NewItems is null for removals and resets, so only added pages are forwarded.
                    if (e.NewItems != null)
                    {
                        foreach (var item in e.NewItems)
                        {
                            base.Pages.Add((System.Windows.Documents.PageContent)item);
                        }
                    }
                };
            }
        }
    }
    public partial class HrvCTP : UserControl
    {
        /// <summary>
        /// Set only by the internal constructor; the parameterless one leaves both null.
        /// </summary>
        private HRVResults Results { get; }
        private HRPMeasurement Measurement { get; }
        public HrvCTP()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Named controls exist only after InitializeComponent, so every text and series assignment
        /// follows it.
        /// </summary>
        internal HrvCTP(HRVResults results, HRPMeasurement m)
        {
            this.Results = results;
            this.Measurement = m;
            InitializeComponent();
            // The month name comes from the current culture, for example "05. March 2024" under an
            // English culture.
            this.txtDate.Text = Measurement.Time.ToString("dd. MMMM yyyy");
            // If no client or private data is available, the field gets null text.
            this.txtClient.Text = Sessions.Client?.PrivateData?.Identifier;
            // The name and address are joined with a blank line between them; the logo image is
            // assigned unchanged.
            var pName = JalneLor.Model.DBSettings.GetKey("PNAME");
            var pAddress = JalneLor.Model.DBSettings.GetKey("PADRESA");
            var pLogo = JalneLor.Model.DBSettings.GetImage("LOGO");
            this.imgCompany.Source = pLogo;
            this.txtCompanyDetails.Text = pName + "\n\n" + pAddress;
            // F0 rounds the value to a whole number before the unit is appended.
            this.txtCTP.Text = $"{results.CumulativeTotalPower:F0} ms²";
            // An unknown age falls back to 0, which is also used for the scatter point below.
            this.txtAge.Text = $"{(Sessions.Client?.PrivateData?.GetAge() ?? 0):F0} let";
            // Generates 62 points per curve. Age runs from 20 to 81, and x runs from 1.1 to 7.2 in
            // steps of 0.1. Each curve is a·ln(x)+b with a negative a, so it falls as age rises.
            // At i = 1, ln(1.1) ≈ 0.0953, which gives about 3640 for low and 10443 for mid.
            List<DataPoint> low = [], mid = [], high = [];
            for (int i = 1; i <= 62; i++)
            {
                var age = i + 19d;
                var x = 1.0 + i / 10.0;
                low.Add(new DataPoint(age, -1566 * Math.Log(x) + 3789));
                mid.Add(new DataPoint(age, -4547 * Math.Log(x) + 10876));
                high.Add(new DataPoint(age, -9582 * Math.Log(x) + 22785));
            }
            // The fixed 0–11000 range puts the start of the high curve (about 21872 at age 20)
            // above the top. The high curve enters the view only where ln(x) exceeds about 1.23,
            // from i = 25 (age 44). A client value above 11000 likewise falls outside the plot.
            this.pAxisY.Minimum = 0;
            this.pAxisY.Maximum = 11000;
            this.seriesLow.ItemsSource = low;
            this.seriesMid.ItemsSource = mid;
            this.seriesHigh.ItemsSource = high;
            // One point places the client's age against the computed cumulative total power, for
            // comparison with the three curves.
            this.seriesScatter.ItemsSource = new List<DataPoint>
            {
                new DataPoint(Sessions.Client?.PrivateData?.GetAge() ?? 0, results.CumulativeTotalPower)
            };
            // Redraws the chart with the series and axis limits set above.
            this.plot_ctp.InvalidatePlot();
        }
    }
}
