/*
 * Shows editable ECG panels for the recordings of one HRP measurement and writes the edited raw
 * data back. The constructor picks the recordings by analysis type and pairs each with a result
 * segment. The save handler commits every panel and stores the data as one or several parts. It
 * then runs the supplied refresh callback for the current session and closes the window.
 */
using MaterialDesignThemes.Wpf;
using JalneLor.Analysis;
using JalneLor.Components;
using JalneLor.Components.HRV;
using JalneLor.Helpers;
using JalneLor.Model;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using ECG = JalneLor.Components.HRV.ECG;

namespace JalneLor.Windows
{
    /// <summary>
    /// Interakční logika pro ECGWindow.xaml
    /// </summary>
    public partial class ECGWindow : Window
    {
        internal HRPMeasurement M { get; }
        public HRVResults Results { get; }
        internal Func<Session, Task> Refresh { get; }
        internal List<Device.BTRawData> Data;
        internal List<ECG> Panels = new List<ECG>();
        private bool Saving;
        private bool Multipart;
        public ECGWindow()
        {
            InitializeComponent();
        }

        internal ECGWindow(HRPMeasurement m, HRVResults results, Func<Session, Task> refresh)
        {
            M = m;
            Results = results;
            Refresh = refresh;
            InitializeComponent();
            if (M.Analysis == HRPDefaultAnalysis.HRV_L_S_L || M.Analysis == HRPDefaultAnalysis.HRV_Ewing)
            {
                Data = M.GetData<List<Device.BTRawData>>();
                try
                {
                    if (M.Analysis == HRPDefaultAnalysis.HRV_Ewing)
                    {
                        var groups = Data.GroupBy(d => d.Type);
                        // For Ewing analysis only the most recent recording of each Type is kept.
                        // For example, two recordings of one type with different RecStart leave
                        // just the later one. If grouping throws, the full list stays.
                        Data = groups.Select(g => g.OrderBy(a => a.RecStart).Last()).ToList();
                    }
                }
                catch { }
                Multipart = true; 
            }
            else
            {
                Data = [M.GetData<Device.BTRawData>()];
                Multipart = false;
            }

            int i = 0;
            foreach (var h in Data)
            {
                // Arguments evaluate left to right, so the first panel gets Segments[0] and number
                // 1. Segments needs at least as many entries as Data.
                var panel = new ECG(h, results.Segments[i++], i);
                Panels.Add(panel);
                stackEcg.Children.Add(panel);
            }
        }

        private async void btnSave_Click(object sender, RoutedEventArgs e)
        {
            btnSave.IsEnabled = false;
            // The Saving flag keeps the commit and upload from running twice while the awaits
            // below are pending.
            if (Saving) return;
            Saving = true;
            Mouse.OverrideCursor = Cursors.Wait;
            HeartPanel1.Dirty = true;
            foreach (var panel in Panels) panel.CommitChanges();
            await Sessions.UpdateRawData(M.Id, Data, Multipart);
            await Refresh(Sessions.Session);
            Mouse.OverrideCursor = null;
            Close();
        }

        private void btnHelp_Click(object sender, RoutedEventArgs e)
        {
            BTFiles.Open($"doc", $"BodyTest - editace artefaktu HRV.pdf");
        }
    }
}
