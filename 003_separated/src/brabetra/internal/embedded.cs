using System;
using System.Linq;

// The constant table of the BIA networks (sybevel_math.cs) and of the licence layout (internal/license.cs).
// The original constants are not recoverable. Each network is filled so that it reproduces published equations over
// adults 150-200 cm, 45-130 kg, 18-80 years, men and women, with a whole-body 50 kHz impedance of 350-850 Ω
// (segment shares of it: arm 46-58 %, trunk 2.5-5.5 %, legs the rest). Its five hidden neurons take the equations'
// variables, sums of the network's inputs (below), and were fitted with the output weights by least squares over a
// grid of such adults. Largest deviation from the equation over the grid: water, ECW, ICW and visceral fat under
// 0.1 %, fat under 1 % (of the fat, or of a tenth of the weight where the fat is less), segment lean mass under 4 %.
//   TBW (50 kHz):  Kushner RF et al. 1992, TBW = 0.59 H²/Z + 0.065 W + 0.04
//   ECW:           Lukaski HC, Bolonchuk WW 1988, ECW = 0.189 H²/Z + 0.052 W + 1.03 (reactance term left out)
//   ICW:           TBW - ECW
//   fat:           W - FFM, FFM = TBW / 0.732 (hydration of the fat-free mass), split arms 12 %, trunk 55 %, legs 33 %
//   segment lean:  segmental impedance index, lean mass ∝ L²/Z (Organ LW et al. 1994), L ∝ H, sized to an adult:
//                  arm 0.0273 H²/Z arm, trunk 0.0168 H²/Z trunk, leg 0.0694 H²/Z leg
//   visceral fat:  Subramanian D et al. 2016, VFA [cm²] = -142 + 187 WHR + 1.94 W + 0.135 Z + 1.027 age - 0.97 H
//                  + 7.2 sex - 1.40 Z/W with WHR 0.9 (not measured)
// Z is the whole-body impedance, the sum of the reconstructed arm, trunk and leg impedances at 50 kHz.
internal static class EmbeddedData
{
    private static readonly double[] Doubles = new double[538];

    // 6: serial offset (after the version byte and the 2-byte model), 8: parser stage,
    // 9: signature length, 10: signature offset, 11: end of the signature
    private static readonly int[] Ints = { 0, 0, 0, 0, 0, 0, 3, 0, 2, 64, 7, 71 };

    // standardisation of the inputs: a reference adult (80 kg, 180 cm, 40 years), reconstructed segment impedances
    // (100 = the high frequency); order of the 11-input networks
    private static readonly double[] Means = { 80, 32400, 227, 259, 280, 193, 219, 230, 17.4, 20.2, 22.3 };
    private static readonly double[] Sds = { 12, 2900, 35, 40, 43, 30, 34, 35, 3, 3.5, 3.8 };

    // the equations' variables, each the sum of these inputs standardised by the sum of their sds:
    // weight, H², Z (arm + leg + trunk at 50 kHz), age, sex; and for segment lean H² and each segment at 50 kHz
    private static readonly int[][] Body = { new[] { 0 }, new[] { 1 }, new[] { 3, 6, 9 }, new[] { 11 }, new[] { 12 } };
    private static readonly int[][] Segments = { new[] { 1 }, new[] { 3 }, new[] { 6 }, new[] { 9 } };

    // the fitted networks: per hidden neuron its bias and one weight per variable, then per output its bias and one
    // weight per neuron, in the output's unit

    // total body water [L] from weight, H², Z
    private static readonly double[] Water =
    {
        2.91103267, 7.61741097e-06, -0.0114020413, 0.34886411,
        1.27712482, -3.94889818e-06, -0.0037134759, 0.1019789,
        0.638690504, -6.04450833e-06, 0.00437009363, 0.113747034,
        -2.50777789, -1.20682731e-06, -0.0115034723, -0.279241337,
        -0.00237406522, -0.00192013655, -0.00272988544, -0.000286665463,
        979.543301, -1002.90366, -1100.14704, 281.448095, -854.014975, -406.281546
    };
    // fat mass [kg] from weight, H², Z
    private static readonly double[] Fat =
    {
        -3.67297337, 0.000368766712, -0.0296050586, -0.131897941,
        1.00934594, 0.00327405092, -0.00192429218, 0.00734788528,
        0.296575257, -0.0198049983, -0.00175583551, 0.0271420947,
        1.31373419, 0.0513178321, 0.0327946037, -0.187671722,
        -3.64464396, 0.00348509464, 0.0259665079, -0.24159997,
        -354.034817, 13636.8457, 4377.35857, -265.676887, 20.9642631, -10715.9402
    };
    // arm, trunk and leg lean mass [kg] from H² and the segment's impedance
    private static readonly double[] Lean =
    {
        -0.735986419, 0.0576337145, 4.64685793e-05, 0.000352988587, -0.121902709,
        5.98539416, 0.040787314, -1.30685562e-05, -0.00029372921, 0.000339679122,
        6.32388738, -0.0475626863, 0.00267677552, 0.135586715, 0.000229460872,
        -6.29365926, 0.0474619071, -0.136922453, -0.00094693019, 0.000485142622,
        -2.47307504, 0.0692774185, -0.000381227008, -0.000857114801, -0.4480513,
        171883.567, 0.0320365466, 116899.925, 6418.12495, 295198.644, 0.0208513309,
        -649393.636, 45.1566095, 649767.191, 370.656499, 587.739502, 94.5132212,
        583731.595, 0.0245028622, 350176.092, -961076.158, -27177.0232, -0.228320145
    };
    // visceral fat area [cm²] from weight, H², Z, age, sex
    private static readonly double[] Visceral =
    {
        0.156853604, 0.000233341363, -0.0237434289, 4.39451142e-05, 6.90196006e-05, 2.04003332e-05,
        3.16271265, 0.233337939, -7.48019037e-05, -0.0176032516, 5.72332774e-05, 3.76425854e-05,
        -2.83707649, -0.189154726, -0.000106950544, -0.0195535033, -9.09248766e-05, -1.40366201e-05,
        -1.51304761, 0.403938879, -0.00384505194, -0.126962162, -0.00169192551, -0.00155815,
        0.0147505612, 0.0011500648, -0.0026276077, 0.00044281256, 0.000716168831, 0.000167713766,
        -506.821579, -2125.05201, 1540.57114, 915.232102, -1.28664076, 21715.213
    };
    // ECW and ICW [L] from weight, H², Z
    private static readonly double[] LimbWater =
    {
        -0.246623253, 4.81946718e-06, -0.140359935, -0.0109072953,
        -0.257855046, 4.49726451e-06, -0.139734304, -0.0091832696,
        -0.40506387, 2.72774621e-07, 0.0928293103, -0.159260327,
        -0.00194632841, 0.0028289415, -9.46269822e-06, -2.63980274e-08,
        -1.80799664, -4.13275318e-07, 0.0865693347, -0.385068493,
        33.8404633, 143.928261, -147.923941, 7.85053956, 220.572689, 16.2886347,
        60.0432562, 305.357999, -313.806474, 16.6533324, 55.1251269, 34.5632699
    };

    internal static double GetDouble(int i) => Doubles[i];

    internal static float GetFloat(int i) => (float)Doubles[i];

    internal static int GetInt(int i) => Ints[i];

    static EmbeddedData()
    {
        Set(0, 60);                                  // visceral fat area for women [cm²]
        Set(1, 1 / 0.732, 0, 1 / 0.732, 0);          // FFM = TBW / 0.732; cell-mass basis = FFM
        Set(7, 1.3, 0, 1, 1, 1);                     // muscle = 1.3 ICW; arm, leg and trunk shares of it
        Set(12, 370, 21.6);                          // BMR = 370 + 21.6 FFM (Katch-McArdle)
        Set(81, 0.5, 1);                             // rescale: 0.5 (y + 1) range + min
        Set(307, 40, 15, 0.5, 0.5);                  // age, sex (man = 1)
        // rescale (range, min) and clamp (min, max) bounds
        Set(83, 100, 0, 5, 90);
        Set(187, 50, 0, 100, 0, 50, 0, 0.1, 20, 80, 0.1, 30);
        Set(298, 50, 0, 100, 0, 50, 0, 20, 80, 0.5);
        Set(387, 600, 10, 590);
        Set(456, 100, 0, 5, 80);
        Set(532, 60, 0, 60, 0, 1, 40);

        // total body water: weight, H², arm 100/50, leg 100/50, trunk 100/50
        int[] water = { 0, 1, 2, 3, 5, 6, 8, 9 };
        Standardize(14, water);
        Output(75, 83, Water, Network(30, water, Body[..3], Water));

        // segment fat (per arm, trunk, per leg): the 11 inputs
        int[] all = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 };
        Standardize(87, all);
        int fat = Network(109, all, Body[..3], Fat);
        Output(169, 187, Fat, fat, 0.06);
        Output(175, 189, Fat, fat, 0.55);
        Output(181, 191, Fat, fat, 0.165);

        // segment lean (muscle networks, trunk metrics), visceral fat and limb water share these inputs
        Standardize(198, all);
        int lean = Network(220, all, Segments, Lean);
        Output(280, 298, Lean, lean);
        Output(286, 300, Lean, lean + 6);
        Output(292, 302, Lean, lean + 12);
        Output(450, 456, Lean, Network(390, all, Segments, Lean) + 6);

        int[] visceral = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12 };
        Output(381, 387, Visceral, Network(311, visceral, Body, Visceral));

        int limb = Network(460, all, Body[..3], LimbWater);
        Output(520, 532, LimbWater, limb);
        Output(526, 534, LimbWater, limb + 6);
    }

    private static void Set(int index, params double[] values) => values.CopyTo(Doubles, index);

    private static double Mean(int input) => input < Means.Length ? Means[input] : Doubles[307 + 2 * (input - Means.Length)];

    private static double Sd(int input) => input < Sds.Length ? Sds[input] : Doubles[308 + 2 * (input - Means.Length)];

    // means and sds of the picked inputs, at index, in the networks' order
    private static void Standardize(int index, int[] inputs)
    {
        for (int k = 0; k < inputs.Length; k++)
        {
            Set(index + 2 * k, Mean(inputs[k]), Sd(inputs[k]));
        }
    }

    // the five hidden neurons of a network at index from the fit: a variable's weight spread over its inputs;
    // returns where the fit's outputs start
    private static int Network(int index, int[] inputs, int[][] variables, double[] fit)
    {
        int at = 0;
        for (int n = 0; n < 5; n++, at += variables.Length + 1)
        {
            int start = index + n * (inputs.Length + 1);
            Doubles[start] = fit[at];
            for (int v = 0; v < variables.Length; v++)
            {
                foreach (int input in variables[v])
                {
                    Doubles[start + 1 + Array.IndexOf(inputs, input)] = fit[at + 1 + v] * Sd(input) / variables[v].Sum(Sd);
                }
            }
        }
        return at;
    }

    // output bias and weights, so that the rescaled output is share × the fitted output at the fit's index at
    private static void Output(int index, int rescale, double[] fit, int at, double share = 1)
    {
        double range = Doubles[rescale];
        double min = Doubles[rescale + 1];
        Doubles[index] = 2 * (share * fit[at] - min) / range - 1;
        for (int n = 1; n <= 5; n++)
        {
            Doubles[index + n] = 2 * share * fit[at + n] / range;
        }
    }
}
