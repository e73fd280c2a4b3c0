/*
 * Opens a window that shows a measurement's segment impedances as indented camel-case JSON,
 * followed by one Newtonsoft-serialised ColeCalc object per segment. All the work happens in the
 * measurement constructor, and the parameterless one leaves the text empty.
 */
using JalneLor.Analysis;
using JalneLor.Device;
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace JalneLor.Components.BIA
{
    /// <summary>
    /// Interaction logic for RawData.xaml
    /// </summary>
    public partial class RawData : Window
    {
        BIAMeasurement? data;
        Dictionary<BiaSegmentName, List<BiaImpedance>>? segs;
        public static readonly System.Text.Json.JsonSerializerOptions WriteIndentedUnsafeOptions = new System.Text.Json.JsonSerializerOptions
        {
            PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
            WriteIndented = true,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };
        public RawData()
        {
            InitializeComponent();
        }
        internal RawData(BIAMeasurement data)
        {
            InitializeComponent();
            this.data = data;
            segs = data.GetData<BIAData>()?.Segments;

            // The raw segments are written before any calculation, so they stay in the box
            // whatever happens in the loop. A null segs serialises as null.
            txtData.Text = System.Text.Json.JsonSerializer.Serialize(segs, WriteIndentedUnsafeOptions);

            try
            {
                // Each segment's output is appended directly after the previous text, with no
                // separator. An exception in any segment ends the loop, and the text appended so
                // far is kept.
                foreach (var p in segs)
                {
                    ColeCalc c = new ColeCalc(p.Value, p.Key);
                    txtData.Text += Newtonsoft.Json.JsonConvert.SerializeObject(c, Newtonsoft.Json.Formatting.Indented);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
