/*
 * Fits a Cole model to one body segment's impedance spectrum. The constructor fits a circle to the
 * measured (ReZ, ImZ) points, takes its real-axis crossings as R0 and Rinf, and derives alpha, a
 * characteristic frequency, resistances and capacitance into fields. ReconstructImpedance
 * evaluates the model magnitude at any frequency, falling back to scaled measurements when the
 * model is unusable, and ImpOK checks reconstructions against the segment's BIALimits.
 */
using MathNet.Numerics.Interpolation;
using JalneLor.Device;
using JalneLor.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace JalneLor.Analysis
{
    class ColeCalc
    {
        List<BiaImpedance> imp;
        public string Segment => seg.ToString();
        BiaSegmentName seg { get; set; }
        internal double _R0;
        internal double _Rinf;
        internal double _alpha;
        internal double _fc;
        internal double _Rint;
        internal double _Rext;
        internal double _Cm;
        internal float a, b, R;
        public double R0 => _R0;
        public double RInf => _Rinf;
        public double Alpha => _alpha;
        public double RInt => _Rint;
        public double RExt => _Rext;
        public double fc => _fc;
        public double Cm => _Cm;
        public float CircleX => a;
        public float CircleY => b;
        public float CircleR => R;

       

        public double ReconstructImpedance(double frequency)
        {
            try
            {
                double ph = imp.FirstOrDefault(imp => imp.Frequency == 5000).PhaseAngle;
                // The model is bypassed when the fit produced NaN or the 5 kHz phase exceeds
                // MaxPA5khz; a phase of exactly 0 skips the phase test.
                if (Double.IsNaN(R0) || Double.IsNaN(RInf) || (ph!=0 && ph>BIALimits.MaxPA5khz))
                {
                    switch (frequency)
                    {
                        case 1000:
                            // Fallback table: 1 kHz is the 5 kHz value times 1.015 (400 gives
                            // 406), 1 MHz is the 500 kHz value times 0.952, and any other
                            // frequency returns the measured 50 kHz value.
                            return imp.First(imp => imp.Frequency == 5000).Impedance * 1.015;
                        case 1000000:
                            return imp.First(imp => imp.Frequency == 500000).Impedance * 0.952;
                        default:
                            return imp.First(imp => imp.Frequency == 50000).Impedance;
                    }
                }
                // Magnitude of Rinf + (R0 - Rinf) / (1 + (j omega tau)^alpha), split into real and
                // imaginary parts; at 0 Hz the power terms vanish and the result is R0.
                double calc = Math.Sqrt(
                    Math.Pow(RInf + (R0 - RInf) * (1 + Math.Pow(OmegaT(frequency), Alpha) * Math.Cos(Alpha * Math.PI / 2)) /
                                  (1 + 2 * Math.Pow(OmegaT(frequency), Alpha) * Math.Cos(Alpha * Math.PI / 2) +
                                   Math.Pow(OmegaT(frequency), 2 * Alpha)), 2) +
                    Math.Pow((R0 - RInf) * Math.Pow(OmegaT(frequency), Alpha) * Math.Sin(Alpha * Math.PI / 2) /
                             (1 + 2 * Math.Pow(OmegaT(frequency), Alpha) * Math.Cos(Alpha * Math.PI / 2) +
                              Math.Pow(OmegaT(frequency), 2 * Alpha)), 2));
                if (Double.IsNaN(calc) || Double.IsInfinity(calc))
                {
                    switch (frequency)
                    {
                        case 1000:
                            return imp.First(imp => imp.Frequency == 5000).Impedance * 1.015;
                        case 1000000:
                            return imp.First(imp => imp.Frequency == 500000).Impedance * 0.952;
                        default:
                            return imp.First(imp => imp.Frequency == 50000).Impedance;
                    }
                }
                return calc;
               
            }
            catch
            {
                // Any exception, including a null list from the parameterless constructor, yields
                // 0, which fails every ImpOK range because all lower limits are positive.
                return 0;
            }
        }

        /// <summary>
        /// With this tau, OmegaT(f) reduces to f / fc, which is 1 at the characteristic frequency.
        /// </summary>
        public double Tau => 1 / (2 * Math.PI * fc);

        public double OmegaT(double frq) => 2 * Math.PI * frq * Tau;

        public ColeCalc(List<BiaImpedance> data)
        {
            imp = data;
            CalculateBasics();
        }

        public ColeCalc(List<BiaImpedance> data, BiaSegmentName segment)
        {
            imp = data;
            seg =  segment;
            CalculateBasics();
        }
        public ColeCalc()
        {
            
        }

        private void CalculateBasics()
        {
            try
            {
                // The buffer holds at most 50 points; a longer list throws in the loop, and the
                // outer catch leaves every parameter at 0.
                Point2[] p = new Point2[50];
                for (int i = 0; i < imp.Count; i++)
                {
                    p[i] = new Point2();
                    p[i].x = (float)imp[i].ReZ;
                    p[i].y = (float)imp[i].ImZ;
                }

                CircleFit.FitCircle(imp.Count, p, out a, out b, out R);
                // Crossings solve x^2 - 2ax + f = 0, giving a +/- sqrt(R^2 - b^2): centre (300,
                // -50) with radius 150 yields R0 = 441.4 and Rinf = 158.6, and a radius smaller
                // than |b| makes both NaN.
                double f = a * a + b * b - R * R;
                _R0 = (2 * a + Math.Sqrt(4 * a * a - 4 * f)) / 2;
                _Rinf = (2 * a - Math.Sqrt(4 * a * a - 4 * f)) / 2;
                // Alpha comes from the chord R0 - Rinf over the diameter: in the example
                // asin(282.8 / 300) * 2 / pi is about 0.78, and a circle centred on the axis gives
                // 1.
                _alpha = 2 / Math.PI * Math.Asin((_R0 - _Rinf) / (2 * (double)R));
                try
                {
                    // The first three measurements are taken as 5, 50 and 500 kHz; both arrays are
                    // reversed so ReZ ascends from Rinf, and fc is the frequency where ReZ equals
                    // the centre a, the midpoint of R0 and Rinf. Any failure sets fc to 50 kHz.
                    double[] frqs = { 0, 5000, 50000, 500000, 5000000 };
                    double[] reZ = new double[] { _R0, imp[0].ReZ, imp[1].ReZ, imp[2].ReZ, _Rinf }.Reverse().ToArray();
                    frqs = frqs.Reverse().ToArray();

                    var interp = CubicSpline.InterpolatePchipSorted(reZ, frqs);
                    _fc = interp.Interpolate(a);
                }
                catch
                {
                    _fc = 50000;
                }
                _Rext = _R0;
                // Rint is the resistance that gives Rinf in parallel with R0: for 441.4 and 158.6
                // it is about 247.5.
                _Rint = 1 / (1 / _Rinf - 1 / _R0);
                _Cm = (_R0 - _Rinf) / (2 * Math.PI * _fc * _R0 * _Rinf);
            }
            catch (Exception e)
            {
            }
        }


        public bool ImpOK()
        {
            switch (seg)
            {
                case BiaSegmentName.LeftArm:
                case BiaSegmentName.RightArm:
                    double a1k = ReconstructImpedance(1000), a50k = ReconstructImpedance(50000), a1M = ReconstructImpedance(1000000);
                    // All three reconstructions must lie strictly inside the limits, so an arm
                    // reading 560 at 50 kHz fails against the 550 upper bound.
                    return a1k < BIALimits.Arm1k_high && a1k > BIALimits.Arm1k_low && 
                        a50k < BIALimits.Arm50k_high && a50k > BIALimits.Arm50k_low &&
                        a1M < BIALimits.Arm1m_high && a1M > BIALimits.Arm1m_low;
                    
                case BiaSegmentName.LeftLeg:
                case BiaSegmentName.RightLeg:
                    double l1k = ReconstructImpedance(1000), l50k = ReconstructImpedance(50000), l1M = ReconstructImpedance(1000000);
                    return l1k < BIALimits.Leg1k_high && l1k > BIALimits.Leg1k_low &&
                        l50k < BIALimits.Leg50k_high && l50k > BIALimits.Leg50k_low &&
                        l1M < BIALimits.Leg1m_high && l1M > BIALimits.Leg1m_low;
                case BiaSegmentName.Trunk:
                    double t1k = ReconstructImpedance(1000), t50k = ReconstructImpedance(50000), t1M = ReconstructImpedance(1000000);
                    return t1k < BIALimits.Trunk1k_high && t1k > BIALimits.Trunk1k_low &&
                        t50k < BIALimits.Trunk50k_high && t50k > BIALimits.Trunk50k_low &&
                        t1M < BIALimits.Trunk1m_high && t1M > BIALimits.Trunk1m_low;
                // Segments without limits always pass.
                default:
                    return true;
            }
        }
    }
}
