/*
 * Holds one body impedance measurement: the subject's age, sex, height, weight and time, plus
 * impedance readings per body segment and frequency. Calculate serialises the object to JSON to
 * get a separate copy. When selected, it applies fixed linear corrections to the arm, leg and
 * trunk impedances of that copy. It then UTF-8 encodes the JSON, wraps it with ArrayPack and
 * passes it to the plugin command "B". The plugin's reply is unwrapped and deserialised into
 * results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace JalneLor.Device
{
    class BIAData
    {
        public float Age { get; set; }
        public Pohlavi Sex { get; set; }
        public float HeightCm { get; set; }
        public float WeightKg { get; set; }
        public bool? Klipy { get; set; }
        public DateTime Time { get; set; }
        public Dictionary<BiaSegmentName, List<BiaImpedance>> Segments { get; set; }

        public double? GetImp(BiaSegmentName segment, int frequency)
        {
            // The frequency argument is in kHz and stored frequencies in Hz, so GetImp(seg, 50)
            // matches Frequency 50000. An absent segment key throws. A missing frequency gives
            // null, and a found value is rounded to one decimal.
            var imp = Segments[segment].FirstOrDefault(x => x.Frequency == frequency * 1000);
            return imp != null ? Math.Round(imp.Impedance, 1) : null;
        }

        internal BIADataResults Calculate(string info = null)
        {
            // The JSON round trip builds new BiaImpedance objects, so CorrectImpedance changes
            // only the copy and this instance keeps its raw readings.
            string jsonString = System.Text.Json.JsonSerializer.Serialize(this);

            BIAData plainData = System.Text.Json.JsonSerializer.Deserialize<BIAData>(jsonString);

            // "KL" forces the correction and "EL" suppresses it. Any other info follows Klipy,
            // where null counts as not set.
            if ((Klipy == true && info != "EL") || info == "KL")
                plainData.CorrectImpedance();

            jsonString = System.Text.Json.JsonSerializer.Serialize(plainData);
            var bytes = System.Text.Encoding.UTF8.GetBytes(jsonString);
            // Without a registered plugin, or when it returns null, the method returns null rather
            // than results.
            if (Plugins.GC != null)
            {
                var results = Plugins.GC.Execute("B", ArrayPack.Encode(bytes, "plugin", "BTCommand : ICommand"));
                if (results != null)
                    return System.Text.Json.JsonSerializer.Deserialize<BIADataResults>(ArrayPack.Decode(results, "plugin", "BTCommand : ICommand"));
            }
            return null;
        }
        internal double GetPA()
        {
            // Averages left and right whole-body phase angles at 50 kHz, for example 6.2 and 6.6
            // give 6.4. Returns 0 if either reading is missing.
            var lPA = Segments[BiaSegmentName.WholeBodyL].FirstOrDefault(x => x.Frequency == 50000);
            var rPA = Segments[BiaSegmentName.WholeBodyR].FirstOrDefault(x => x.Frequency == 50000);
            return lPA != null && rPA != null ? (lPA.PhaseAngle + rPA.PhaseAngle) / 2 : 0;
        }

        public void CorrectImpedance()
        {
            // Corrects values in place, so a second call corrects them again. Segments other than
            // arms, legs and trunk, and frequencies other than 5, 50 and 500 kHz, are left
            // unchanged.
            foreach (var seg in Segments)
            {
                var name = seg.Key;
                foreach (var imp in seg.Value)
                {
                    switch (name)
                    {
                        case BiaSegmentName.LeftArm:
                        case BiaSegmentName.RightArm:
                            CorrectArmImpedance(imp); break;
                        case BiaSegmentName.LeftLeg:
                        case BiaSegmentName.RightLeg:
                            CorrectLegImpedance(imp); break;
                        case BiaSegmentName.Trunk:
                            CorrectTrunkImpedance(imp); break;
                    }
                }
            }
        }

        private void CorrectArmImpedance(BiaImpedance impedance)
        {
            switch (impedance.Frequency)
            {
                // Each case is a linear mapping (raw + offset) / slope. For example, a 50 kHz arm
                // reading of 400 becomes (400 + 11.37186) / 0.87776 ≈ 468.66.
                case 5000: impedance.Impedance = (impedance.Impedance + 0.85416) / 0.84239; break;
                case 50000: impedance.Impedance = (impedance.Impedance + 11.37186) / 0.87776; break;
                case 500000: impedance.Impedance = (impedance.Impedance + 16.37814) / 0.90082; break;
            }
        }

        private void CorrectLegImpedance(BiaImpedance impedance)
        {
            switch (impedance.Frequency)
            {
                // Leg corrections subtract the offset before dividing, unlike the arm cases, which
                // add it.
                case 5000: impedance.Impedance = (impedance.Impedance - 3.69682) / 0.79561; break;
                case 50000: impedance.Impedance = (impedance.Impedance - 3.04533) / 0.78256; break;
                case 500000: impedance.Impedance = (impedance.Impedance - 1.37150) / 0.76614; break;
            }
        }

        private void CorrectTrunkImpedance(BiaImpedance impedance)
        {
            switch (impedance.Frequency)
            {
                case 5000: impedance.Impedance = (impedance.Impedance - 2.18050) / 0.90978; break;
                case 50000: impedance.Impedance = (impedance.Impedance - 1.62762) / 0.93758; break;
                case 500000: impedance.Impedance = (impedance.Impedance - 0.96019) / 0.92533; break;
            }
        }
    }

    class BiaImpedance
    {
        public int Frequency { get; set; }
        public double Impedance { get; set; }
        public double PhaseAngle { get; set; }

        /// <summary>
        /// The phase angle is in degrees and is converted to radians. For example, 500 at 6° gives
        /// ReZ ≈ 497.3 and ImZ ≈ 52.3.
        /// </summary>
        internal double ReZ => Impedance * (float)Math.Cos(PhaseAngle * Math.PI / 180);
        internal double ImZ => Impedance * (float)Math.Sin(PhaseAngle * Math.PI / 180);
    }
}
