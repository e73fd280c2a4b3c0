/*
 * Converts a raw single-lead ECG sampled at 1000 Hz into beat positions, NN intervals, a quality
 * verdict with readable reasons, and the HR, SDNN and RMSSD values. Preprocess filters the signal
 * once into a display trace and an 8–25 Hz detection trace. Analyze passes these traces to QRS
 * detection, block quality assessment and RR correction, then marks blocks usable from their match
 * scores and flagged-interval ratios. It also turns NN intervals whose midpoint falls in unusable
 * signal into gaps, and every later fraction, reason, verdict and HRV value reads that same mask
 * and the filtered interval list. LiveEvaluate reruns Analyze on the live buffer with looser
 * limits, and EcgMath supplies numpy/scipy-like numeric helpers.
 */
namespace JalneLor.Analysis.Ecg;

/// <summary>
/// Celý postup analýzy EKG: předzpracování, detekce QRS, korekce RR,
/// hodnocení kvality signálu a HRV parametry.
/// </summary>
public static class EcgAnalysis
{
    // Verze analyzačního engine.
    public const string EngineVersion = "ecg2026.4";

    /// <summary>
    /// One sample equals 1 ms, so interval lengths in samples are read directly as milliseconds,
    /// for example in 60000 / mean NN.
    /// </summary>
    public const double Fs = 1000.0;
    public const int MaxAdc = 2047;
    /// <summary>
    /// Outside Ewing mode this fraction is trimmed from each end, e.g. 120000 samples lose 9000 at
    /// each side.
    /// </summary>
    public const double MarginPct = 0.075;
    /// <summary>
    /// Fixed trim of 500 samples (0.5 s) at each end in Ewing mode.
    /// </summary>
    public const int EwingMargin = 500;
    /// <summary>
    /// The allowed longest hole is max(3 s, 2 % of duration), e.g. a 600 s record allows 12 s;
    /// HoleFrac is also reused as the rail-fraction threshold.
    /// </summary>
    public const double HoleMinS = 3.0;
    public const double HoleFrac = 0.02;

    /// <summary>Předzpracování signálu — pro živý náhled bez detekce QRS (rychlé).</summary>
    public static (double[] Filtered, double[] Disp, double[] QrsSig, double MainsHz)
        Preprocess(double[] raw)
    {
        // Mains frequency is estimated from the unfiltered signal so the notches below can target
        // its harmonics.
        double mainsHz = SignalQuality.MainsFrequency(raw, Fs);
        // Subtracting the median removes the DC offset before the high-pass filter runs.
        double med = EcgMath.Median(raw);
        var xc = raw.Select(v => v - med).ToArray();
        var bHp = IirFilter.ButterHigh(2, 0.5, Fs);
        // FiltFilt runs forward and backward, giving zero phase, so beat positions line up across
        // the display and detection traces.
        xc = bHp.FiltFilt(xc);
        // Notches at the first three harmonics, e.g. 50, 100 and 150 Hz for 50 Hz mains.
        for (int k = 1; k <= 3; k++)
        {
            var bN = IirFilter.Notch(k * mainsHz, 30.0, Fs);
            xc = bN.FiltFilt(xc);
        }
        var bLp = IirFilter.ButterLow(3, 40.0, Fs);
        var disp = bLp.FiltFilt(xc);
        var bBand = IirFilter.ButterBand(2, 8.0, 25.0, Fs);
        // The detection trace is band-limited to the QRS energy range; the first return value is
        // the notched signal before the 40 Hz low-pass.
        var det = bBand.FiltFilt(xc);
        return (xc, disp, det, mainsHz);
    }

    /// <summary>Aplikuje ruční úpravy lékaře na algoritmické kandidáty tepů.</summary>
    public static int[] ApplyEvents(int[] beats, IEnumerable<int>? additions,
                                    IEnumerable<int>? removals, int tol = 200)
    {
        // Removals run first: each one drops every beat within tol samples (200 ms). Additions are
        // then accepted only when no kept or already added beat lies within tol. Example: beats
        // [1000, 1800], removal 1900 drops 1800, and addition 1150 is ignored because it is 150
        // from 1000.
        var b = beats.ToList();
        if (removals is not null)
            foreach (var r in removals)
                b = b.Where(x => Math.Abs(x - r) > tol).ToList();
        if (additions is not null)
            foreach (var a in additions)
                if (b.All(x => Math.Abs(x - a) > tol)) b.Add(a);
        // Added beats are appended at the end, so the list is deduplicated and re-sorted here.
        return b.Distinct().OrderBy(x => x).ToArray();
    }

    public static EcgAnalysisResult Analyze(double[] raw, bool ewing,
        IEnumerable<int>? additions = null, IEnumerable<int>? removals = null)
    {
        // The unfiltered-by-low-pass signal is not needed here; only the display and detection
        // traces are used.
        var (_, disp, det, mainsHz) = Preprocess(raw);
        int n = raw.Length;
        var blocks = SignalQuality.ComputeBlocks(raw, det, mainsHz, Fs);

        var detection = QrsDetector.Detect(det, disp);
        // allCands includes the manual edits and is what Beats and the per-beat scores refer to.
        var allCands = ApplyEvents(detection.Accepted, additions, removals);
        int margin = ewing ? EwingMargin : (int)(n * MarginPct);
        // Both bounds are inclusive and apply to manual additions as well.
        var cands = allCands.Where(b => b >= margin && b <= n - margin).ToArray();

        // Per-sample mask that is false inside every non-physical block; Math.Min clips a last
        // block running past the signal end.
        var phys = new bool[n];
        Array.Fill(phys, true);
        foreach (var b in blocks)
            if (!b.Physical)
                for (int i = b.Start; i < Math.Min(n, b.Start + SignalQuality.Block); i++) phys[i] = false;
        // The clamp keeps beats at the very edge indexable when the margin is zero.
        var physCands = cands.Where(b => phys[Math.Clamp(b, 0, n - 1)]).ToArray();

        // RR correction sees only beats inside physically valid signal, so nn holds only intervals
        // between those beats.
        var nn = RrCorrector.Correct(physCands);
        double[]? ncc = detection.Ncc;
        int fidOff = detection.FidOffset;
        // Each beat's score is the highest ncc value within ±40 samples of the beat shifted by
        // FidOffset. Example: b=5000, fidOff=20 gives window [4940, 5020). The score is 0 when the
        // detector returned no ncc.
        var beatScore = allCands.Select(b =>
        {
            if (ncc is null) return 0.0;
            int pos = b - fidOff;
            int lo2 = Math.Max(0, pos - 40), hi2 = Math.Min(n, pos + 40);
            if (hi2 <= lo2) return 0.0; // okno leží mimo signál
            return Max(ncc, lo2, hi2);
        }).ToArray();

        var rejArr = detection.Rejected;
        // Per block: count beats and their mean score, count rejected detections, and the share of
        // intervals starting in the block flagged Long, Short, Missed or Extra. A usable block
        // needs a mean score of at least 0.7. Its flagged ratio must be ≤ 0.5 unless fewer than 2
        // intervals are flagged: 3 of 4 fails, but 1 of 1 passes.
        foreach (var b in blocks)
        {
            int s0 = b.Start, s1 = b.Start + SignalQuality.Block;
            int cnt = 0; double sum = 0;
            for (int i = 0; i < allCands.Length; i++)
                if (allCands[i] >= s0 && allCands[i] < s1) { cnt++; sum += beatScore[i]; }
            int rjCnt = rejArr.Count(p => p >= s0 && p < s1);
            double score = cnt > 0 ? sum / cnt : 0.0;
            int flg = 0, tot = 0;
            foreach (var o in nn)
                if (o.Pos >= s0 && o.Pos < s1)
                {
                    tot++;
                    if (o.Flag is NnFlag.Long or NnFlag.Short or NnFlag.Missed or NnFlag.Extra) flg++;
                }
            double flgRatio = tot > 0 ? (double)flg / tot : 0.0;
            b.NAcc = cnt; b.NRej = rjCnt; b.Score = score; b.Flagged = flgRatio;
            b.Usable = b.Physical && ncc is not null && cnt >= 1 && score >= 0.7
                       && (flgRatio <= 0.5 || flg < 2);
        }

        // Same construction as the physical mask, now from Usable; the gap marking, hole search
        // and fractions below all read it.
        var usable = new bool[n];
        Array.Fill(usable, true);
        foreach (var b in blocks)
            if (!b.Usable)
                for (int i = b.Start; i < Math.Min(n, b.Start + SignalQuality.Block); i++) usable[i] = false;

        // NN interval bez signálu nelze rytmus hodnotit → nenese kvalitu (nefiktivní pauza)
        foreach (var o in nn)
            if (!usable[Math.Min(n - 1, (int)(o.Pos + o.Len / 2))])
                o.Flag = NnFlag.Gap;

        // Keeps intervals of 300–2000 ms (30–200 bpm); these alone drive RR variability,
        // measurable time and HRV.
        var good = nn.Where(k => k.Flag != NnFlag.Gap && k.Len >= 300 && k.Len <= 2000).ToList();

        // Guarding against zero blocks keeps the fractions finite; usableFrac is then 0.
        int nBlocks = Math.Max(1, blocks.Count);
        double usableFrac = (double)blocks.Count(b => b.Usable) / nBlocks;

        int numRaw = detection.Pt.Length;
        // A raw detection counts as rejected when it lies more than 60 samples from every accepted
        // beat. With no accepted beats, all raw detections count, and the count is 0 when there
        // are none.
        int beatsRejCount = (detection.Accepted.Length > 0 && numRaw > 0)
            ? detection.Pt.Count(p => detection.Accepted.Min(a => Math.Abs(a - p)) > 60)
            : numRaw;
        double rejectedFrac = (double)beatsRejCount / Math.Max(1, numRaw);
        // Any flag other than the default or Gap counts as corrected, over non-gap intervals.
        // Example: 100 intervals with 10 gaps and 9 flagged give 9/90 = 10 %, which adds the
        // milder reason.
        int correctedCount = nn.Count(k => k.Flag != default(NnFlag) && k.Flag != NnFlag.Gap);
        int nonGapCount = nn.Count(k => k.Flag != NnFlag.Gap);
        double correctedFrac = (double)correctedCount / Math.Max(1, nonGapCount);

        var reasons = new List<string>();
        double railFrac = (double)blocks.Count(b => b.Rail >= 0.01) / nBlocks;
        double mainsFrac = (double)blocks.Count(b => b.Mains >= 0.6) / nBlocks;
        // Physical blocks that still failed usability point to missing QRS or muscle noise rather
        // than electrode problems.
        double noQrsFrac = (double)blocks.Count(b => !b.Usable && b.Physical) / nBlocks;
        double physBadFrac = (double)blocks.Count(b => !b.Physical) / nBlocks;
        if (railFrac > HoleFrac) reasons.Add("saturace ADC");
        if (mainsFrac > 0.2) reasons.Add("síťový brum 50 Hz (kontakt elektrod)");
        if (noQrsFrac > 0.2) reasons.Add("bez zřetelných QRS / svalový šum");
        // Skipped when nothing was accepted, since every raw detection then counts as rejected.
        if (rejectedFrac > 0.2 && detection.Accepted.Length > 0)
            reasons.Add("mnoho zamítnutých detekcí");
        if (correctedFrac > 0.15)
            reasons.Add($"nepravidelný rytmus / časté extrasystoly " +
                        $"(korigováno {Math.Round(100 * correctedFrac)} % intervalů)");
        else if (correctedFrac > 0.05)
            reasons.Add($"korigované intervaly ({Math.Round(100 * correctedFrac)} %)");

        var goodNn = good.Select(k => k.Len).ToArray();
        // With fewer than 6 good intervals rrCv is set to 1.0. That blocks the Ok verdict without
        // adding the variance reason below.
        double rrCv = goodNn.Length >= 6
            ? EcgMath.Std(goodNn) / goodNn.Average() : 1.0;
        if (goodNn.Length >= 6 && rrCv > 0.25)
            reasons.Add("velký rozptyl RR (CV > 25 %)");

        int maxHole = 0, cur = 0;
        // Longest run of consecutive unusable samples between the margins. Math.Max leaves the
        // loop empty when the margins overlap.
        for (int i = margin; i < Math.Max(margin, n - margin); i++)
        { cur = usable[i] ? 0 : cur + 1; if (cur > maxHole) maxHole = cur; }
        double holeSec = maxHole / Fs;
        double holeLimSec = Math.Max(HoleMinS, HoleFrac * n / Fs);
        if (holeSec > holeLimSec) reasons.Add($"výpadek hodnotitelného signálu ({Math.Round(holeSec)} s)");

        // Degraded accepts either enough good intervals or enough measurable seconds, e.g. 25
        // intervals of 1000 ms give 25 s ≥ 20 in Ewing mode.
        int minGood = ewing ? 20 : 30;
        double measurable = goodNn.Length > 0 ? goodNn.Sum() / Fs : 0;
        EcgVerdict verdict;
        // Ok requires every criterion at once; anything below half usable blocks ends as Unusable.
        if (usableFrac >= 0.9 && rejectedFrac < 0.15 && correctedFrac < 0.05
            && good.Count >= 6 && rrCv <= 0.25 && holeSec <= holeLimSec)
            verdict = EcgVerdict.Ok;
        else if (usableFrac >= 0.5 && (good.Count >= minGood || measurable >= minGood))
            verdict = EcgVerdict.Degraded;
        else
            verdict = EcgVerdict.Unusable;

        var quality = new EcgQuality
        {
            Verdict = verdict, Reasons = reasons, UsableFrac = usableFrac,
            RejectedFrac = rejectedFrac, CorrectedFrac = correctedFrac,
            RrCv = rrCv, MainsHz = mainsHz, LongestHoleS = holeSec,
            DurationS = n / Fs, PhysicalBadFrac = physBadFrac,
            BeatsTotal = allCands.Length, BeatsRejected = beatsRejCount,
            BeatsCorrected = correctedCount, NnCount = good.Count,
        };

        var result = new EcgAnalysisResult
        {
            Raw = raw, Disp = disp, Det = det, MainsHz = mainsHz, Blocks = blocks,
            Detection = detection, Beats = allCands, BeatsUsed = physCands, Nn = nn,
            Good = good, Quality = quality,
        };
        // Differences are taken between neighbours in the good list, after gaps and out-of-range
        // intervals are removed.
        if (goodNn.Length >= 2)
        {
            var diff = new double[goodNn.Length - 1];
            for (int i = 0; i < diff.Length; i++) diff[i] = goodNn[i + 1] - goodNn[i];
            // Example: a mean NN of 800 ms gives 60000 / 800 = 75 bpm; SDNN uses the sample
            // deviation (ddof 1).
            result.HR = 60000.0 / goodNn.Average();
            result.SDNN = EcgMath.Std(goodNn, ddof: 1);
            result.RMSSD = Math.Sqrt(diff.Select(v => v * v).Sum() / diff.Length);
        }
        return result;
    }

    /// <summary>
    /// Returns negative infinity for an empty range; the caller checks hi2 &gt; lo2 before calling.
    /// </summary>
    private static double Max(double[] x, int lo, int hi)
    {
        double m = double.NegativeInfinity;
        for (int i = lo; i < hi; i++) if (x[i] > m) m = x[i];
        return m;
    }

    /// <summary>Živé posouzení signálu pro náhled záznamu.
    /// Vrací, zda je signál použitelný, a stručný důvod pro obsluhu.</summary>
    public static (bool Ok, string Why) LiveEvaluate(double[] raw)
    {
        // Needs at least 4 s (4000 samples); Ewing mode trims only 0.5 s at each end, so short
        // buffers still keep most beats.
        if (raw is null || raw.Length < 4 * (int)Fs) return (false, "čekám na signál");
        try
        {
            var r = Analyze(raw, ewing: true);
            var q = r.Quality;
            int goodN = r.Good.Count;
            bool ok = q.UsableFrac >= 0.6
                      && goodN >= 3
                      && (goodN < 6 || q.RrCv <= 0.35)              // rozptyl RR se hodnotí až od 6 intervalů
                      && q.RejectedFrac <= 0.5;                     // masivní detekční chyby = vadný signál
            // Contact problems take priority, then mains noise. Mains noise is found by matching
            // the reason text Analyze adds, so that string must stay in sync.
            string why = ok ? "signál v pořádku"
                : q.PhysicalBadFrac >= 0.4 ? "elektrody nemají dobrý kontakt"
                : q.Reasons.Any(x => x.StartsWith("síťový brum")) ? "síťové rušení — zkontrolujte kontakt elektrod"
                : "nezřetelné srdeční stahy — klid, uvolněné ruce";
            return (ok, why);
        }
        catch
        {
            // Any exception from the analysis becomes a not-ok result instead of propagating to
            // the live preview.
            return (false, "chyba analýzy signálu");
        }
    }

}


internal static class EcgMath
{
    /// <summary>
    /// Linear interpolation between ranks with q in 0–100, e.g. [1,2,3,4] at q=50 gives index 1.5
    /// and value 2.5; empty input gives NaN.
    /// </summary>
    public static double Percentile(IEnumerable<double> values, double q)
    {
        var arr = values.ToArray();
        if (arr.Length == 0) return double.NaN;
        Array.Sort(arr);
        double idx = (arr.Length - 1) * q / 100.0;
        int lo = (int)Math.Floor(idx);
        int hi = Math.Min(lo + 1, arr.Length - 1);
        double frac = idx - lo;
        return arr[lo] + frac * (arr[hi] - arr[lo]);
    }

    public static double Median(IEnumerable<double> values) => Percentile(values, 50);
    public static double Median(IEnumerable<int> values) => Percentile(values.Select(x => (double)x), 50);

    public static double Mean(double[] v) => v.Length == 0 ? 0 : v.Average();

    /// <summary>
    /// Population deviation by default; returns 0 when there are no more values than ddof.
    /// </summary>
    public static double Std(double[] v, int ddof = 0)
    {
        if (v.Length <= ddof) return 0;
        double m = v.Average();
        return Math.Sqrt(v.Sum(x => (x - m) * (x - m)) / (v.Length - ddof));
    }

    /// <summary>Index maxima v intervalu [lo,hi) (první maximum při shodě, jako numpy argmax).</summary>
    public static int ArgMax(double[] x, int lo, int hi)
    {
        // Returns lo for an empty range.
        int best = lo;
        double m = double.NegativeInfinity;
        for (int i = lo; i < hi; i++)
            if (x[i] > m) { m = x[i]; best = i; }
        return best;
    }

    public static double MaxAbs(double[] x, int lo, int hi)
    {
        // Starts at 0, so an empty range returns 0.
        double m = 0;
        for (int i = lo; i < hi; i++)
        {
            double a = Math.Abs(x[i]);
            if (a > m) m = a;
        }
        return m;
    }

    /// <summary>
    /// Lokální maxima (obdoba scipy.signal.find_peaks s parametry
    /// height a volitelně distance; konstantní vrchol dává jeho střed).
    /// </summary>
    public static int[] FindPeaks(double[] x, double? height, int distance)
    {
        var peaks = new List<int>();
        int n = x.Length;
        // The first and last samples are never peaks.
        int i = 1;
        while (i < n - 1)
        {
            if (x[i - 1] < x[i])
            {
                // A plateau counts as a peak only if it rose before and falls strictly after; the
                // reported index is its middle, e.g. a plateau over 10..13 gives 11. Scanning then
                // resumes after the plateau.
                int j = i;
                while (j + 1 < n && x[j + 1] == x[i]) j++;
                if (j + 1 < n && x[j + 1] < x[i])
                    peaks.Add((i + j) / 2);
                i = j + 1;
            }
            else i++;
        }
        if (height is double h)
            peaks = peaks.Where(p => x[p] >= h).ToList();
        // Greedy suppression from the highest peak, ties broken by earlier index. Each kept peak
        // suppresses every other peak closer than distance.
        if (distance > 1 && peaks.Count > 1)
        {
            // prioritizace podle výšky (od nejvyšších)
            var order = peaks.OrderByDescending(p => x[p]).ThenBy(p => p).ToArray();
            var keep = new HashSet<int>();
            var suppressed = new bool[n];
            foreach (int p in order)
            {
                if (suppressed[p]) continue;
                keep.Add(p);
                foreach (int q in peaks)
                    if (q != p && Math.Abs(q - p) < distance) suppressed[q] = true;
            }
            peaks = keep.OrderBy(p => p).ToList();
        }
        return peaks.ToArray();
    }

    /// <summary>Periodické Hannovo okno (jako scipy.signal.windows.hann s fftbins=True).</summary>
    public static double[] HannPeriodic(int n)
    {
        var w = new double[n];
        for (int k = 0; k < n; k++)
            w[k] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * k / n);
        return w;
    }

    /// <summary>Symetrické Hannovo okno (jako np.hanning).</summary>
    public static double[] HannSymmetric(int n)
    {
        var w = new double[n];
        for (int k = 0; k < n; k++)
            w[k] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * k / (n - 1));
        return w;
    }

    /// <summary>
    /// Výkonové spektrum |FFT(x)|² bez normování,
    /// výstup o délce n/2+1. FFT přes MathNet.Numerics.
    /// </summary>
    public static double[] PowerSpectrum(double[] x)
    {
        int n = x.Length;
        var buf = new System.Numerics.Complex[n];
        // The real input fills the real parts. Without scaling, values are raw DFT sums, and only
        // bins 0..n/2 are kept for real input.
        for (int i = 0; i < n; i++) buf[i] = x[i];
        MathNet.Numerics.IntegralTransforms.Fourier.Forward(
            buf, MathNet.Numerics.IntegralTransforms.FourierOptions.NoScaling);
        var power = new double[n / 2 + 1];
        for (int k = 0; k < power.Length; k++)
        {
            var c = buf[k];
            power[k] = c.Magnitude * c.Magnitude;
        }
        return power;
    }

    /// <summary>
    /// Welchova metoda spektra: segmenty s 50 % překryvem, odečtení střední
    /// hodnoty v každém segmentu, periodické Hannovo okno, průměr výkonu segmentů.
    /// </summary>
    public static (double[] Freqs, double[] Pxx) Welch(double[] x, double fs, int nperseg)
    {
        int n = x.Length;
        // A short signal becomes one segment of its full length; segments then step by half a
        // segment.
        if (n < nperseg) nperseg = n;
        int noverlap = nperseg / 2;
        var win = HannPeriodic(nperseg);
        // Inkrementální agregace po segmentech.
        var acc = new double[nperseg / 2 + 1];
        int segments = 0;
        var seg = new double[nperseg];
        for (int start = 0; start + nperseg <= n; start += noverlap)
        {
            double mean = 0;
            for (int i = 0; i < nperseg; i++) mean += x[start + i];
            mean /= nperseg;
            for (int i = 0; i < nperseg; i++) seg[i] = (x[start + i] - mean) * win[i];
            var pow = PowerSpectrum(seg);
            for (int i = 0; i < acc.Length; i++) acc[i] += pow[i];
            segments++;
        }
        // Guards the division when no segment was processed.
        if (segments == 0) segments = 1;
        var freqs = new double[acc.Length];
        for (int i = 0; i < freqs.Length; i++)
        {
            // Bin spacing is fs / nperseg, e.g. 1000 / 4000 = 0.25 Hz; Pxx is the mean
            // unnormalised power, not a density.
            freqs[i] = i * fs / nperseg;
            acc[i] /= segments;
        }
        return (freqs, acc);
    }

    /// <summary>
    /// Autokorelace přes nenormovanou FFT: corr = IFFT(FFT(x)·conj(FFT(x))),
    /// normováno hodnotou na lagu 0; výstup délky len(x).
    /// </summary>
    public static double[] AutoCorrelation(double[] x)
    {
        int n = x.Length;
        // délka pro lineární korelaci: mocnina 2 větší než 2n-1
        long target = 2L * n - 1;
        // m is the bit length of 2n−1, so nfft is the next power of two above it. Example: n=1000
        // gives target 1999, m=11, nfft 2048. The zero padding prevents circular wrap-around.
        int m = 0;
        while ((target >> m) != 0) m++;
        int nfft = 1 << m;
        var buf = new System.Numerics.Complex[nfft];
        for (int i = 0; i < n; i++) buf[i] = x[i];
        MathNet.Numerics.IntegralTransforms.Fourier.Forward(
            buf, MathNet.Numerics.IntegralTransforms.FourierOptions.NoScaling);
        for (int i = 0; i < nfft; i++) buf[i] = buf[i] * System.Numerics.Complex.Conjugate(buf[i]);
        // The inverse is also unscaled, but dividing by the lag-0 value cancels the nfft factor.
        MathNet.Numerics.IntegralTransforms.Fourier.Inverse(
            buf, MathNet.Numerics.IntegralTransforms.FourierOptions.NoScaling);
        var result = new double[n];
        // The tiny offset keeps an all-zero input from dividing by zero; lag 0 of the result is
        // then about 1.
        double norm = buf[0].Real + 1e-12;
        for (int i = 0; i < n; i++) result[i] = buf[i].Real / norm;
        return result;
    }
}
