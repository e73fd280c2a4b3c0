namespace JalneLor.Analysis.Ecg;

/// <summary>
/// Detekce QRS komplexů (vzorkování 1 kHz, délky ve vzorcích = ms): energie pásmového signálu
/// s adaptivním prahem a refrakterní dobou, vrchol R v zobrazovaném signálu podle polarity,
/// šablona tepu (medián typických tepů) a normovaná vzájemná korelace (NCC) šablony se signálem,
/// podle níž se kandidáti přijímají a dlouhé mezery dohledávají.
/// </summary>
public static class QrsDetector
{
    private const int EnergyWin = 100;       // klouzavý průměr det² (ms)
    private const int Refractory = 250;      // nejmenší vzdálenost dvou kandidátů (ms)
    private const int RefBlock = 2000;       // okno pro referenční výšku energie (ms)
    private const int RefHalf = 5;           // reference = medián maxim ±5 oken (≈ 22 s)
    private const double CandFrac = 0.2;     // kandidát: energie ≥ 20 % reference (amplituda ≈ 45 %)
    private const double SearchFrac = 0.1;   // dohledání v mezeře: energie ≥ 10 % reference
    private const double TypicalLo = 0.4, TypicalHi = 2.5; // tepy pro šablonu: energie v tomto násobku reference
    private const int RSearch = 60;          // vrchol R se hledá ±60 ms kolem maxima energie
    private const int BaseHalf = 150;        // izolinie pro polaritu: medián ±150 ms
    private const int Pre = 80, Post = 120;  // šablona: 80 ms před R a 120 ms za R
    private const int NccSlack = 10;         // NCC tepu = maximum ±10 ms kolem očekávané polohy
    private const double NccAccept = 0.5;    // přijetí kandidáta
    private const double NccSearch = 0.7;    // přijetí slabšího vrcholu v mezeře
    private const double GapFactor = 1.5;    // mezera delší než 1,5 × očekávaný RR se dohledává
    private const int MaxTemplateBeats = 300;

    /// <param name="det">Pásmově filtrovaný signál pro detekci (8–25 Hz).</param>
    /// <param name="disp">Zobrazovaný signál (0,5–40 Hz) pro vrchol R, šablonu a NCC.</param>
    public static QrsDetection Detect(double[] det, double[] disp)
    {
        int n = det.Length;
        var res = new QrsDetection { FidOffset = Pre };
        if (n < 2 * (Pre + Post)) return res;

        var e = MovingAverage(det.Select(v => v * v).ToArray(), EnergyWin);
        int nb = Math.Max(1, n / RefBlock);
        var blockMax = new double[nb];
        for (int i = 0; i < n; i++)
        {
            int b = Math.Min(nb - 1, i / RefBlock);
            if (e[i] > blockMax[b]) blockMax[b] = e[i];
        }
        var refAt = new double[nb];
        for (int b = 0; b < nb; b++)
            refAt[b] = EcgMath.Median(blockMax[Math.Max(0, b - RefHalf)..Math.Min(nb, b + RefHalf + 1)]);
        double Ref(int p) => refAt[Math.Min(nb - 1, p / RefBlock)];
        if (EcgMath.Median(refAt) <= 0) return res;

        double floor = SearchFrac * Math.Max(refAt.Min(), 0.05 * EcgMath.Median(refAt));
        var peaks = EcgMath.FindPeaks(e, floor, Refractory);
        var cand = peaks.Where(p => e[p] >= CandFrac * Ref(p)).ToArray();
        if (cand.Length == 0) return res;

        // polarita: převažující výchylka QRS od izolinie
        var swing = cand.Select(p =>
        {
            double bas = EcgMath.Median(disp[Math.Max(0, p - BaseHalf)..Math.Min(n, p + BaseHalf + 1)]);
            int lo = Math.Max(0, p - RSearch), hi = Math.Min(n, p + RSearch + 1);
            double up = double.NegativeInfinity, down = double.NegativeInfinity;
            for (int i = lo; i < hi; i++) { up = Math.Max(up, disp[i] - bas); down = Math.Max(down, bas - disp[i]); }
            return up - down;
        });
        int pol = EcgMath.Median(swing) >= 0 ? 1 : -1;
        res.Polarity = pol;

        int RPeak(int p)
        {
            int lo = Math.Max(0, p - RSearch), hi = Math.Min(n, p + RSearch + 1), best = lo;
            for (int i = lo; i < hi; i++) if (pol * disp[i] > pol * disp[best]) best = i;
            return best;
        }
        var rPt = cand.Select(RPeak).ToArray();
        res.Pt = rPt;

        // šablona: medián typických tepů (každý bez své střední hodnoty)
        bool Inside(int r) => r - Pre >= 0 && r + Post <= n;
        var typical = Enumerable.Range(0, cand.Length)
            .Where(k => Inside(rPt[k]) && e[cand[k]] >= TypicalLo * Ref(cand[k]) && e[cand[k]] <= TypicalHi * Ref(cand[k]))
            .Select(k => rPt[k]).ToList();
        if (typical.Count < 3) typical = rPt.Where(Inside).ToList();
        if (typical.Count < 3)
        {
            res.Rejected = rPt;
            return res;
        }
        int step = Math.Max(1, typical.Count / MaxTemplateBeats);
        var segs = typical.Where((_, k) => k % step == 0).Select(r =>
        {
            var s = disp[(r - Pre)..(r + Post)];
            double mean = s.Average();
            return s.Select(v => v - mean).ToArray();
        }).ToList();
        var template = Enumerable.Range(0, Pre + Post).Select(j => EcgMath.Median(segs.Select(s => s[j]))).ToArray();
        var ncc = Ncc(disp, template);
        if (ncc is null)
        {
            res.Rejected = rPt;
            return res;
        }
        res.Template = template;
        res.Ncc = ncc;

        double Score(int r)
        {
            int lo = Math.Max(0, r - Pre - NccSlack), hi = Math.Min(n, r - Pre + NccSlack + 1);
            double m = 0;
            for (int i = lo; i < hi; i++) m = Math.Max(m, ncc[i]);
            return m;
        }
        var accepted = rPt.Where(r => Score(r) >= NccAccept).Distinct().OrderBy(r => r).ToList();
        res.Rejected = rPt.Where(r => Score(r) < NccAccept).ToArray();

        // dohledání slabších tepů v dlouhých mezerách
        if (accepted.Count >= 2)
        {
            int rrExp = (int)EcgMath.Median(accepted.Zip(accepted.Skip(1), (a, b) => b - a));
            var added = new List<int>();
            for (int k = 0; k + 1 < accepted.Count; k++)
            {
                int a = accepted[k], b = accepted[k + 1];
                if (b - a <= GapFactor * rrExp) continue;
                foreach (int p in peaks)
                {
                    if (p <= a + Refractory || p >= b - Refractory || e[p] < SearchFrac * Ref(p)) continue;
                    int r = RPeak(p);
                    if (Score(r) >= NccSearch) added.Add(r);
                }
            }
            accepted = accepted.Concat(added).Distinct().OrderBy(r => r).ToList();
            res.RrExp = (int)EcgMath.Median(accepted.Zip(accepted.Skip(1), (a, b) => b - a));
        }
        res.Accepted = accepted.ToArray();
        res.AmpRef = accepted.Count > 0 ? EcgMath.Median(accepted.Select(r => pol * disp[r])) : 0;
        return res;
    }

    /// <summary>Centrovaný klouzavý průměr přes <paramref name="w"/> vzorků (na okrajích zkrácené okno).</summary>
    private static double[] MovingAverage(double[] x, int w)
    {
        int n = x.Length;
        var cs = new double[n + 1];
        for (int i = 0; i < n; i++) cs[i + 1] = cs[i] + x[i];
        var y = new double[n];
        for (int i = 0; i < n; i++)
        {
            int lo = Math.Max(0, i - w / 2), hi = Math.Min(n, i - w / 2 + w);
            y[i] = (cs[hi] - cs[lo]) / (hi - lo);
        }
        return y;
    }

    /// <summary>
    /// NCC šablony se signálem: prvek k je Pearsonova korelace šablony s úsekem x[k..k+L);
    /// kde se šablona nevejde nebo je úsek plochý, 0. Null, je-li šablona plochá.
    /// </summary>
    private static double[]? Ncc(double[] x, double[] template)
    {
        int n = x.Length, len = template.Length;
        double tm = template.Average();
        var t = template.Select(v => v - tm).ToArray();
        double tn = Math.Sqrt(t.Sum(v => v * v));
        if (tn <= 1e-9) return null;
        for (int j = 0; j < len; j++) t[j] /= tn;

        var s1 = new double[n + 1];
        var s2 = new double[n + 1];
        for (int i = 0; i < n; i++) { s1[i + 1] = s1[i] + x[i]; s2[i + 1] = s2[i] + x[i] * x[i]; }
        var r = new double[n];
        for (int k = 0; k + len <= n; k++)
        {
            double sx = s1[k + len] - s1[k];
            double vx = s2[k + len] - s2[k] - sx * sx / len;
            if (vx <= 1e-6) continue;
            double num = 0;
            for (int j = 0; j < len; j++) num += t[j] * x[k + j];
            r[k] = num / Math.Sqrt(vx);
        }
        return r;
    }
}
