using System;

// The constant table of the BIA networks (sybevel_math.cs) and of the licence layout (internal/license.cs).
// The original constants are not recoverable. Each network is filled so that it reproduces a published
// equation near its working point: one hidden neuron, in its near-linear range, carries the equation
// linearised on the standardised inputs; the other neurons are zero.
//   TBW (50 kHz):  Kushner RF et al. 1992, TBW = 0.59 H²/Z + 0.065 W + 0.04
//   ECW:           Lukaski HC, Bolonchuk WW 1988, ECW = 0.189 H²/Z + 0.052 W + 1.03 (reactance term left out)
//   ICW:           TBW - ECW
//   fat:           W - FFM, FFM = TBW / 0.732 (hydration of the fat-free mass), split arms 12 %, trunk 55 %, legs 33 %
//   segment lean:  segmental impedance index, lean mass ∝ L²/Z (Organ LW et al. 1994), L ∝ H, sized to an adult
//   visceral fat:  Subramanian D et al. 2016, VFA [cm²] = -142 + 187 WHR + 1.94 W + 0.135 Z + 1.027 age - 0.97 H
//                  + 7.2 sex - 1.40 Z/W with WHR 0.9 (not measured); level = VFA / 10
// Z is the whole-body impedance, the sum of the reconstructed arm, trunk and leg impedances at 50 kHz.
internal static class EmbeddedData
{
    private const double Gain = 0.005;

    private static readonly double[] Doubles = new double[538];

    // 6: serial offset (after the version byte and the 2-byte model), 8: parser stage,
    // 9: signature length, 10: signature offset, 11: end of the signature
    private static readonly int[] Ints = { 0, 0, 0, 0, 0, 0, 3, 0, 2, 64, 7, 71 };

    // working point: a reference adult (80 kg, 180 cm, 40 years), reconstructed segment impedances
    // (100 = the high frequency); order of the 11-input networks
    private static readonly double[] Means = { 80, 32400, 227, 259, 280, 193, 219, 230, 17.4, 20.2, 22.3 };
    private static readonly double[] Sds = { 12, 2900, 35, 40, 43, 30, 34, 35, 3, 3.5, 3.8 };

    internal static double GetDouble(int i) => Doubles[i];

    internal static float GetFloat(int i) => (float)Doubles[i];

    internal static int GetInt(int i) => Ints[i];

    static EmbeddedData()
    {
        Set(0, 6);                                   // visceral level for women
        Set(1, 1 / 0.732, 0, 1 / 0.732, 0);          // FFM = TBW / 0.732; cell-mass basis = FFM
        Set(7, 1.3, 0, 1, 1, 1);                     // muscle = 1.3 ICW; arm, leg and trunk shares of it
        Set(12, 370, 21.6);                          // BMR = 370 + 21.6 FFM (Katch-McArdle)
        Set(81, 0.5, 1);                             // rescale: 0.5 (y + 1) range + min
        Set(307, 40, 15, 0.5, 0.5);                  // age, sex (man = 1)
        // rescale (range, min) and clamp (min, max) bounds
        Set(83, 100, 0, 5, 90);
        Set(187, 50, 0, 100, 0, 50, 0, 0.1, 20, 80, 0.1, 30);
        Set(298, 50, 0, 100, 0, 50, 0, 20, 80, 0.5);
        Set(387, 60, 1, 59);
        Set(456, 100, 0, 5, 80);
        Set(532, 60, 0, 60, 0, 1, 40);

        // total body water: weight, H², arm 100/50, leg 100/50, trunk 100/50
        int[] water = { 0, 1, 2, 3, 5, 6, 8, 9 };
        Standardize(14, water);
        Output(75, 0, 83, Neuron(30, 0, water, v => Kushner(v[0], v[1], v[3] + v[6] + v[9])));

        // segment fat (per arm, trunk, per leg): the 11 inputs
        int[] all = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 };
        Standardize(87, all);
        double fat = Neuron(109, 0, all, v => v[0] - Kushner(v[0], v[1], v[3] + v[6] + v[9]) / 0.732);
        Output(169, 0, 187, fat, 0.06);
        Output(175, 0, 189, fat, 0.55);
        Output(181, 0, 191, fat, 0.165);

        // segment lean (muscle networks, trunk metrics), visceral fat and limb water share these inputs
        Standardize(198, all);
        Output(280, 0, 298, Neuron(220, 0, all, v => 0.0273 * v[1] / v[3]));
        Output(286, 1, 300, Neuron(220, 1, all, v => 0.0168 * v[1] / v[9]));
        Output(292, 2, 302, Neuron(220, 2, all, v => 0.0694 * v[1] / v[6]));
        Output(450, 0, 456, Neuron(390, 0, all, v => 0.0168 * v[1] / v[9]));

        int[] visceral = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12 };
        Output(381, 0, 387, Neuron(311, 0, visceral, v => Subramanian(v[0], v[1], v[3] + v[6] + v[9], v[11], v[12])));

        Output(520, 0, 532, Neuron(460, 0, all, v => Lukaski(v[0], v[1], v[3] + v[6] + v[9])));
        Output(526, 1, 534, Neuron(460, 1, all, v => Kushner(v[0], v[1], v[3] + v[6] + v[9]) - Lukaski(v[0], v[1], v[3] + v[6] + v[9])));
    }

    private static double Kushner(double weight, double squaredHeight, double z) => 0.59 * squaredHeight / z + 0.065 * weight + 0.04;

    private static double Lukaski(double weight, double squaredHeight, double z) => 0.189 * squaredHeight / z + 0.052 * weight + 1.03;

    private static double Subramanian(double weight, double squaredHeight, double z, double age, double sex)
    {
        double vfa = -142 + 187 * 0.9 + 1.94 * weight + 0.135 * z + 1.027 * age - 0.97 * Math.Sqrt(squaredHeight) + 7.2 * sex - 1.40 * z / weight;
        return vfa / 10;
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

    // hidden neuron n of a network: its weights are the equation's gradient at the working point per sd of
    // each input, times the gain (bias 0); returns the equation's value at the working point
    private static double Neuron(int index, int n, int[] inputs, Func<double[], double> equation)
    {
        double[] at = new double[Means.Length + 2];
        foreach (int input in inputs)
        {
            at[input] = Mean(input);
        }
        double value = equation(at);
        int start = index + n * (inputs.Length + 1);
        for (int k = 0; k < inputs.Length; k++)
        {
            double step = Sd(inputs[k]) * 1e-4;
            at[inputs[k]] += step;
            double up = equation(at);
            at[inputs[k]] -= 2 * step;
            double down = equation(at);
            at[inputs[k]] += step;
            Doubles[start + 1 + k] = Gain * (up - down) / (2 * step) * Sd(inputs[k]);
        }
        return value;
    }

    // output bias and weight on hidden neuron n, so that the rescaled output is share × (value + the neuron's change)
    private static void Output(int index, int n, int rescale, double value, double share = 1)
    {
        double range = Doubles[rescale];
        double min = Doubles[rescale + 1];
        Doubles[index] = 2 * (share * value - min) / range - 1;
        Doubles[index + 1 + n] = 2 * share / (range * Gain);
    }
}
