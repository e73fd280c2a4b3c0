namespace JalneLor.Analysis.Ecg;

/// <summary>
/// Třídění RR intervalů (normální, ektopický tep, dlouhý, krátký, chybějící a nadbytečný tep) a korekce
/// délek označených intervalů. Prahy se odvozují z variability záznamu samotného (podle myšlenky
/// Lipponen &amp; Tarvainen 2019): práh t = 5,2 × kvartilová odchylka |ΔRR| v okolí 91 intervalů,
/// nejméně 5 % lokálního mediánu; lokální medián je z 11 intervalů.
/// </summary>
public static class RrCorrector
{
    private const int MedHalf = 5;          // lokální medián z 11 intervalů
    private const int QdHalf = 45;          // kvartilová odchylka z 91 intervalů
    private const double Alpha = 5.2;       // násobek kvartilové odchylky
    private const double MinThFrac = 0.05;  // spodní mez prahu vůči lokálnímu mediánu
    private const double GrossTh = 3.0;     // odchylka nad 3 prahy je artefakt i bez náhlého skoku

    /// <summary>
    /// Jeden interval na každou dvojici sousedních tepů (indexy vzorků při 1 kHz, vzestupně).
    /// Normální intervaly mají skutečnou délku; označené délku po korekci:
    /// ektopická dvojice (krátký + kompenzační dlouhý, nebo opačně) průměr obou,
    /// nadbytečný tep sloučí své dva kusy do prvního intervalu a druhý má délku 0,
    /// chybějící tep (interval ≈ 2× či 3× okolní délka) podíl délky, dlouhý / krátký interval
    /// průměr sousedních intervalů (jinak lokální medián).
    /// </summary>
    public static List<NnInterval> Correct(int[] beats)
    {
        var nn = new List<NnInterval>();
        int n = beats.Length - 1;
        if (n < 1) return nn;
        var rr = new double[n];
        for (int i = 0; i < n; i++)
        {
            rr[i] = beats[i + 1] - beats[i];
            nn.Add(new NnInterval { Pos = beats[i], Len = rr[i] });
        }
        if (n < 3) return nn;

        var med = new double[n];
        var th = new double[n];
        var dAbs = new double[n - 1];
        for (int i = 1; i < n; i++) dAbs[i - 1] = Math.Abs(rr[i] - rr[i - 1]);
        for (int i = 0; i < n; i++)
        {
            med[i] = EcgMath.Median(Window(rr, i, MedHalf));
            var d = Window(dAbs, Math.Min(i, n - 2), QdHalf);
            double qd = (EcgMath.Percentile(d, 75) - EcgMath.Percentile(d, 25)) / 2;
            th[i] = Math.Max(Alpha * qd, MinThFrac * med[i]);
        }

        // vztažná délka úseku i..j: průměr sousedních normálních intervalů, jinak lokální medián
        double Around(int i, int j)
        {
            double sum = 0;
            int cnt = 0;
            if (i > 0 && nn[i - 1].Flag == NnFlag.N && Math.Abs(rr[i - 1] - med[i]) <= GrossTh * th[i]) { sum += rr[i - 1]; cnt++; }
            if (j + 1 < n && Math.Abs(rr[j + 1] - med[j]) <= GrossTh * th[j]) { sum += rr[j + 1]; cnt++; }
            return cnt > 0 ? sum / cnt : med[i];
        }

        for (int i = 0; i < n; i++)
        {
            if (nn[i].Flag != NnFlag.N) continue;
            double m = med[i], t = th[i], dev = rr[i] - m;
            bool nextFree = i + 1 < n && nn[i + 1].Flag == NnFlag.N;

            // ektopický tep: náhle krátký a kompenzační dlouhý (předčasný stah), nebo naopak (pozdě určený tep);
            // dvojice dohromady trvá jako dva okolní intervaly
            if (i > 0 && nextFree)
            {
                int s = Math.Sign(rr[i] - rr[i - 1]);
                double pair = rr[i] + rr[i + 1], around = 2 * Around(i, i + 1);
                if (Math.Abs(rr[i] - rr[i - 1]) > t && s * (rr[i + 1] - rr[i]) < 0 && Math.Abs(rr[i + 1] - rr[i]) > t
                    && (i + 2 >= n || s * (rr[i + 2] - rr[i + 1]) > t / 2)
                    && Math.Abs(pair - around) < Math.Max(2 * t, 0.15 * around))
                {
                    Mark(nn[i], NnFlag.Ectopic, pair / 2);
                    Mark(nn[i + 1], NnFlag.Ectopic, pair / 2);
                    continue;
                }
            }
            if (Math.Abs(dev) <= t) continue;

            if (dev < 0)
            {
                // nadbytečný tep: krátký kus, který se sousedním dává dohromady jeden běžný interval
                double eNext = nextFree ? Math.Abs(rr[i] + rr[i + 1] - Around(i, i + 1)) : double.MaxValue;
                double ePrev = i > 0 && nn[i - 1].Flag == NnFlag.N ? Math.Abs(rr[i - 1] + rr[i] - Around(i - 1, i)) : double.MaxValue;
                if (Math.Min(eNext, ePrev) < t)
                {
                    int a = eNext <= ePrev ? i : i - 1;
                    Mark(nn[a], NnFlag.Extra, rr[a] + rr[a + 1]);
                    Mark(nn[a + 1], NnFlag.Extra, 0);
                    continue;
                }
            }
            else
            {
                // chybějící tep: interval dlouhý jako dva či tři běžné
                double around = Around(i, i);
                int k = (int)Math.Round(rr[i] / around);
                if (k is 2 or 3 && Math.Abs(rr[i] / k - around) < t)
                {
                    Mark(nn[i], NnFlag.Missed, rr[i] / k);
                    continue;
                }
            }

            // dlouhý / krátký: náhlá odchylka, která se do dvou intervalů vrátí (trvalá změna rytmu artefakt není)
            if (Math.Abs(dev) > GrossTh * t || IsTransient(rr, i, t))
                Mark(nn[i], dev > 0 ? NnFlag.Long : NnFlag.Short, Around(i, i));
        }
        return nn;
    }

    private static bool IsTransient(double[] rr, int i, double t)
    {
        int n = rr.Length;
        int s = Math.Sign(rr[i] - (i > 0 ? rr[i - 1] : rr[i + 1]));
        bool jumpIn = i > 0 ? Math.Abs(rr[i] - rr[i - 1]) > t : Math.Abs(rr[i] - rr[i + 1]) > t;
        if (!jumpIn) return false;
        if (i == 0 || i + 1 >= n) return true;
        for (int j = i + 1; j <= Math.Min(i + 2, n - 1); j++)
            if (-s * (rr[j] - rr[i]) > t) return true;
        return false;
    }

    private static void Mark(NnInterval o, NnFlag flag, double len)
    {
        o.Flag = flag;
        o.Len = len;
    }

    private static double[] Window(double[] x, int center, int half)
    {
        int lo = Math.Max(0, center - half), hi = Math.Min(x.Length, center + half + 1);
        return x[lo..hi];
    }
}
