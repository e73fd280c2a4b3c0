using System;
using System.Collections.Generic;
using System.Linq;

namespace JalneLor.Analysis.Ecg;

/// <summary>
/// Klouzavý výpočet jakosti signálu po blocích a odhad kmitočtu sítě (50/60 Hz).
/// </summary>
public static class SignalQuality
{
    /// <summary>Velikost bloku jakosti a krok posunu (ve vzorcích).</summary>
    public const int Block = 2000, Step = 1000;

    /// <summary>
    /// Pro každý blok: podíl saturovaných vzorků, podíl opakovaných vzorků, podíl
    /// síťového rušení ve spektru (harmonické 1.–3.), amplituda (rozsah 1.–99. percentilu
    /// detrendovaného proudu <paramref name="det"/>) a fyzikální přijatelnost.
    /// Neúplný konec kratší než jeden blok se nepočítá.
    /// </summary>
    public static List<EcgBlock> ComputeBlocks(double[] raw, double[] det, double mainsHz, double fs)
    {
        var N = raw.Length;
        var blocks = new List<EcgBlock>();
        var hann = EcgMath.HannSymmetric(Block);
        var x = new double[Block];
        double df = fs / Block;
        // Blocks overlap by half. With N = 4999 the starts are 0, 1000 and 2000, and samples
        // 4000–4998 fall in no block. With N < 2000 the list is empty.
        for (int start = 0; start + Block <= N; start += Step)
        {
            double rail = 0, flat = 0;
            for (int i = 0; i < Block; i++)
            {
                double v = raw[start + i];
                if (Math.Abs(v) >= 2040) rail++;                       // saturace ±2040
                if (i > 0 && v == raw[start + i - 1]) flat++;
                x[i] = v;                                              // dočasně signál; do FFT jde bez středu, ×Hann
            }
            // A block has Block - 1 neighbour pairs, so flat is the share of pairs that repeat.
            rail /= Block; flat /= Block - 1;
            double mean = x.Sum() / Block;
            // The mean is removed before windowing so the offset does not leak into the low bins
            // of the 0.5–150 Hz total.
            for (int i = 0; i < Block; i++) x[i] = (raw[start + i] - mean) * hann[i];
            var P = EcgMath.PowerSpectrum(x);
            // The 1e-9 keeps the division finite for a constant block, whose spectrum is zero once
            // the mean is removed.
            double total = BandPower(P, df, 0.5, 150) + 1e-9;          // kromě indexu 0
            double k50 = 0;
            for (int h = 1; h <= 3; h++)
                k50 += BandPower(P, df, h * mainsHz - 2, h * mainsHz + 2);  // harmonické 1.–3.
            k50 /= total;
            // det must be at least as long as raw. Otherwise the segment for the last block
            // throws.
            var d = new ArraySegment<double>(det, start, Block).ToArray();
            double amp = EcgMath.Percentile(d, 99) - EcgMath.Percentile(d, 1);
            bool physical = rail < 0.01 && flat < 0.5 && k50 < 0.98 && amp >= 3;
            blocks.Add(new EcgBlock
            {
                Start = start, Rail = rail, Flat = flat, Mains = k50, Amp = amp,
                Physical = physical, Usable = physical,
            });
        }
        return blocks;
    }

    // součet výkonu spektra v pásmu [lo, hi]
    private static double BandPower(double[] P, double df, double lo, double hi)
    {
        double s = 0;
        for (int i = 0; i < P.Length; i++)
        {
            double f = i * df;
            if (f >= lo && f <= hi) s += P[i];
        }
        return s;
    }

    /// <summary>
    /// Dominantní spektrální špička v pásmu 45–55 Hz; není-li výrazně nad
    /// okolním šumem, vrací 50 Hz.
    /// </summary>
    public static double MainsFrequency(double[] x, double fs)
    {
        double mean = x.Average();
        var (f, S) = EcgMath.Welch(x.Select(v => v - mean).ToArray(), fs, 8192);
        int peak = -1; double peakP = double.NegativeInfinity;
        for (int i = 0; i < f.Length; i++)
            if (f[i] >= 45 && f[i] <= 55 && S[i] > peakP) { peakP = S[i]; peak = i; }
        // peak stays -1 when no Welch bin lies in 45–55 Hz.
        if (peak < 0) return 50;
        double pf = f[peak];
        var nb = new List<double>();
        for (int i = 0; i < f.Length; i++)
            if (f[i] >= 40 && f[i] <= 60 && !(f[i] >= pf - 1 && f[i] <= pf + 1)) nb.Add(S[i]);
        double noise = nb.Count > 0 ? EcgMath.Median(nb) : 0;
        // If no neighbour bins exist, noise is 0 and any positive peak is accepted.
        return peakP > 5 * noise ? pf : 50;
    }
}
