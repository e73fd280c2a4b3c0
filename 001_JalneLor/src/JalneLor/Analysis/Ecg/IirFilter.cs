/*
 * Designs Butterworth low-pass, high-pass and band-pass filters and a second-order notch, then
 * applies them with zero phase. Butter places analog prototype poles on the unit circle, rescales
 * or maps them for the requested band, moves them to the z-plane by a bilinear transform, and
 * expands the roots into b/a coefficients with Poly. FiltFilt extends the signal by odd reflection
 * and computes steady-state initial conditions through Zi and Solve. It then runs Filter forward,
 * reverses the output, runs Filter again, reverses back and trims the padding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace JalneLor.Analysis.Ecg;

/// <summary>
/// IIR filter with Butterworth / notch designs and a forward-backward
/// filtfilt (b/a normalised, zero phase).
/// </summary>
public sealed class IirFilter
{
    public double[] B { get; }
    public double[] A { get; }

    /// <summary>
    /// Dividing both vectors by a[0] leaves A[0] equal to 1, and Filter relies on this because it
    /// never divides by a[0].
    /// </summary>
    public IirFilter(double[] b, double[] a)
    {
        double a0 = a[0];
        B = b.Select(v => v / a0).ToArray();
        A = a.Select(v => v / a0).ToArray();
    }

    // ---- Design (mirrors MATLAB butter) -------------------------------------

    /// <summary>butter(order, w, 'low'), w = cutoff/(fs/2).</summary>
    public static IirFilter ButterLow(int order, double cutoffHz, double fs)
        => Butter(order, new[] { cutoffHz / (fs / 2) }, "low");

    /// <summary>butter(order, w, 'high').</summary>
    public static IirFilter ButterHigh(int order, double cutoffHz, double fs)
        => Butter(order, new[] { cutoffHz / (fs / 2) }, "high");

    /// <summary>butter(order, [lo hi], 'bandpass') (low-order bandpass).</summary>
    public static IirFilter ButterBand(int order, double loHz, double hiHz, double fs)
        => Butter(order, new[] { loHz / (fs / 2), hiHz / (fs / 2) }, "band");

    /// <summary>Second-order notch at f0Hz with quality factor q.</summary>
    public static IirFilter Notch(double f0Hz, double q, double fs)
    {
        // The notch frequency is converted to radians per sample, for example 50 Hz at fs 500
        // gives 0.2π. A larger q shrinks bw, pushes gain toward 1 and narrows the notch.
        double w = f0Hz / (fs / 2) * Math.PI;
        double bw = Math.Tan(w / q / 2);
        double gain = 1 / (1 + bw);
        var b = new[] { gain, -2 * gain * Math.Cos(w), gain };
        var a = new[] { 1, -2 * gain * Math.Cos(w), 2 * gain - 1 };
        return new IirFilter(b, a);
    }

    // ---- Butterworth via analog prototype + bilinear (actual analog, like MATLAB) -

    private static IirFilter Butter(int n, double[] wn, string btype)
    {
        var z = new List<Complex>();
        var p = new List<Complex>();
        // With i stepping by 2 from -n+1 to n-1 this yields exactly n left-half-plane poles, for
        // example n = 2 gives -exp(∓jπ/4).
        for (int i = -n + 1; i < n; i += 2)
            p.Add(-Complex.Exp(new Complex(0, Math.PI * i / (2.0 * n))));
        double k = 1;
        // pre-warp (fs=2)
        var wd = wn.Select(w => 4 * Math.Tan(Math.PI * w / 2)).ToArray();

        if (btype == "low")
        {
            double wo = wd[0];
            p = p.Select(v => v * wo).ToList();
            // The low-pass prototype has no finite zeros, so scaling the n poles by wo multiplies
            // the gain by wo^n.
            k = k * Math.Pow(wo, p.Count - z.Count);
        }
        else if (btype == "high")
        {
            double wo = wd[0];
            // The high-pass mapping sends every root r to wo/r, and each zero at infinity becomes
            // a zero at the origin.
            int degree = p.Count - z.Count;
            var numP = z.Select(v => wo / v).ToList();
            for (int i = 0; i < degree; i++) numP.Add(Complex.Zero);
            var denP = p.Select(v => wo / v).ToList();
            Complex prodCz = Complex.One, prodPole = Complex.One;
            foreach (var c in z) prodCz *= -c;
            foreach (var pl in p) prodPole *= -pl;
            k = k * (prodCz / prodPole).Real;
            p = denP;
            z = numP;
        }
        else // bandpass
        {
            // Wo is the geometric centre and bw the width of the pre-warped band. Each prototype
            // pole splits into two, so an order-n design ends with 2n poles.
            double Wo = Math.Sqrt(wd[0] * wd[1]);
            double bw = wd[1] - wd[0];
            int degree = p.Count - z.Count;
            var z0 = z.Select(v => v * bw / 2).ToList();
            var p0 = p.Select(v => v * bw / 2).ToList();
            var numP = new List<Complex>();
            var denP = new List<Complex>();
            foreach (var zz in z0)
            {
                var d = Complex.Sqrt(zz * zz - Wo * Wo);
                numP.Add(zz + d);
                numP.Add(zz - d);
            }
            foreach (var pp in p0)
            {
                var d = Complex.Sqrt(pp * pp - Wo * Wo);
                denP.Add(pp + d);
                denP.Add(pp - d);
            }
            // The prototype's zeros at infinity become zeros at the origin, and the gain is scaled
            // by bw^degree.
            for (int i = 0; i < degree; i++) numP.Add(Complex.Zero);
            k = k * Math.Pow(bw, degree);
            p = denP;
            z = numP;
        }

        // bilinear transform (fs = 2)
        {
            // Each s-plane root r maps to (4+r)/(4−r). Zeros at infinity land at −1, the Nyquist
            // point, and the gain is corrected by ∏(4−z)/∏(4−p).
            double fs = 4;
            int degree = p.Count - z.Count;
            Complex prodCz = Complex.One, prodPole = Complex.One;
            foreach (var c in z) prodCz *= (fs - c);
            foreach (var pl in p) prodPole *= (fs - pl);
            var contPole = p.Select(v => (fs + v) / (fs - v)).ToList();
            var contZero = z.Select(v => (fs + v) / (fs - v)).ToList();
            for (int i = 0; i < degree; i++)
                contZero.Add(new Complex(-1, 0));
            k = k * (prodCz / prodPole).Real;
            p = contPole;
            z = contZero;
        }

        // Roots come in conjugate pairs, so the coefficients are real up to rounding and only the
        // real parts are kept.
        var b = Poly(z).Select(c => c.Real * k).ToArray();
        var a = Poly(p).Select(c => c.Real).ToArray();
        return new IirFilter(b, a);
    }

    /// <summary>Expand ∏(x − r) for MATLAB-style `poly(r)`.</summary>
    private static Complex[] Poly(List<Complex> roots)
    {
        // This starts from the polynomial 1 and multiplies by (x − r) for each root, so roots {2}
        // give [1, −2].
        var c = new List<Complex> { Complex.One };
        foreach (var r in roots)
        {
            var next = new Complex[c.Count + 1];
            for (int i = 0; i < c.Count; i++)
            {
                next[i] += c[i];
                next[i + 1] -= c[i] * r;
            }
            c = next.ToList();
        }
        return c.ToArray();
    }

    // ---- filtfilt -----------------------------------------------------------

    /// <summary>Estimate filter initial conditions zi such that a (ramped edge) signal stays in steady state.</summary>
    public double[] Zi()
    {
        // Both vectors are padded to N, and an (N−1)×(N−1) system is solved for the delay states
        // that give a constant output under a constant unit input from the very first sample.
        int N = Math.Max(A.Length, B.Length);
        double[] a = Pad(A, N);
        double[] b = Pad(B, N);
        int M = N - 1;
        var Mmat = new double[M, M];
        var rhs = new double[M];
        for (int m = 0; m < M; m++)
        {
            Mmat[m, 0] += a[m + 1];     // a(2:N) goes into column 0
            Mmat[m, m] += 1;            // diagonal
            if (m + 1 < M) Mmat[m, m + 1] -= 1;
            rhs[m] = b[m + 1] - a[m + 1] * b[0];
        }
        return Solve(Mmat, rhs);
    }

    private static double[] Pad(double[] v, int n)
    {
        var r = new double[n];
        Array.Copy(v, r, v.Length);
        return r;
    }

    /// <summary>
    /// This is Gaussian elimination with partial pivoting on copies of M and rhs, followed by back
    /// substitution. The caller's arrays are left unchanged.
    /// </summary>
    private static double[] Solve(double[,] M, double[] rhs)
    {
        int n = rhs.Length;
        var A = (double[,])M.Clone();
        var b = (double[])rhs.Clone();
        for (int col = 0; col < n; col++)
        {
            // pivot
            int pivot = col;
            for (int r = col + 1; r < n; r++)
                if (Math.Abs(A[r, col]) > Math.Abs(A[pivot, col])) pivot = r;
            if (pivot != col)
            {
                for (int c = 0; c < n; c++) (A[col, c], A[pivot, c]) = (A[pivot, c], A[col, c]);
                (b[col], b[pivot]) = (b[pivot], b[col]);
            }
            for (int r = col + 1; r < n; r++)
            {
                double f = A[r, col] / A[col, col];
                for (int c = col; c < n; c++) A[r, c] -= f * A[col, c];
                b[r] -= f * b[col];
            }
        }
        var x = new double[n];
        for (int r = n - 1; r >= 0; r--)
        {
            double s = b[r];
            for (int c = r + 1; c < n; c++) s -= A[r, c] * x[c];
            x[r] = s / A[r, r];
        }
        return x;
    }

    /// <summary>Transposed direct form II filter honouring the given zi — used inside filtfilt.</summary>
    public double[] Filter(double[] x, double[] state)
    {
        int N = Math.Max(A.Length, B.Length);
        var a = Pad(A, N);
        var b = Pad(B, N);
        var y = new double[x.Length];
        // state[0..N-2], matches MATLAB's zi layout as used by its filter()
        var z = state;
        for (int n = 0; n < x.Length; n++)
        {
            var xn = x[n];
            // Each output is b0·x plus the first delay, and every delay then shifts up one slot
            // while adding its own b and a terms.
            var yn = b[0] * xn + z[0];
            for (int i = 0; i < N - 2; i++)
                z[i] = b[i + 1] * xn + z[i + 1] - a[i + 1] * yn;
            z[N - 2] = b[N - 1] * xn - a[N - 1] * yn;
            y[n] = yn;
        }
        return y;
    }

    /// <summary>Forward-backward, zero-phase filtering with odd-reflection edge handling (== MATLAB filtfilt).</summary>
    public double[] FiltFilt(double[] x)
    {
        int L = x.Length;
        // The padding is three times the longer coefficient vector but never more than L−1, so the
        // reflection indices stay inside x.
        int nfact = Math.Min(3 * Math.Max(A.Length, B.Length), L - 1);
        if (L <= 1) return (double[])x.Clone();

        // odd reflection
        var ext = new double[L + 2 * nfact];
        // Odd reflection about the first sample: with nfact = 3 this gives 2x0−x3, 2x0−x2, 2x0−x1.
        // The tail mirrors about x[L−1] in the same way.
        for (int i = 0; i < nfact; i++) ext[i] = 2 * x[0] - x[nfact - i];
        Array.Copy(x, 0, ext, nfact, L);
        for (int i = 0; i < nfact; i++) ext[nfact + L + i] = 2 * x[L - 1] - x[L - 2 - i];

        var zi = Zi();
        // Scaling zi by the first padded sample starts the filter as if that level had always been
        // present, which limits the start-up transient.
        var zs = zi.Select(v => v * ext[0]).ToArray();
        var y = Filter(ext, zs);
        // reverse
        Array.Reverse(y);
        // After the reversal y[0] is the last forward output, so the backward pass is seeded at
        // that level.
        zs = zi.Select(v => v * y[0]).ToArray();
        y = Filter(y, zs);
        Array.Reverse(y);

        var outA = new double[L];
        // Dropping nfact samples from each end returns exactly L samples aligned with x.
        Array.Copy(y, nfact, outA, 0, L);
        return outA;
    }
}
