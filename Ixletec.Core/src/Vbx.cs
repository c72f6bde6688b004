/*
 * Refines a hard clustering of PLDA-projected vectors into soft per-frame responsibilities (gamma)
 * and speaker weights (pi). Run starts gamma close to one-hot on the initial labels and pi
 * uniform. Each pass forms per-speaker alpha and invLW terms from the current gamma and recomputes
 * gamma as a softmax of Fa-scaled scores plus ln pi. It then renormalizes pi from the new gamma
 * and evaluates a bound. Passes stop when that bound moves by less than Tolerance or after
 * MaxIterations. The initial labels fix the speaker count.
 */
namespace Ixletec.Core;

// Variational Bayes refinement of the cluster assignment under the PLDA model. Given the
// per-embedding PLDA projections and the initial hard assignment from clustering, it
// returns soft responsibilities and the prior weight of each cluster.
public static class Vbx
{
    public const double Fa = 0.07;
    public const double Fb = 0.8;
    public const double InitSmoothing = 7.0;
    public const double Tolerance = 1e-4;
    public const double ActivePrior = 1e-7;
    public const int MaxIterations = 20;

    /// <summary>
    /// The caller uses this as the centroid-linkage cut distance; Run never reads it.
    /// </summary>
    public const double AhcThreshold = 0.6;

    public static (double[,] Gamma, double[] Pi) Run(
        IReadOnlyList<double[]> rho,
        IReadOnlyList<double> phi,
        int[] initial)
    {
        int frames = rho.Count;
        int dims = phi.Count;
        // There is one speaker per label up to the largest label, and initial needs an entry for
        // every frame.
        int speakers = Math.Max(1, initial.Length == 0 ? 1 : initial.Max() + 1);

        var gamma = new double[frames, speakers];
        for (int t = 0; t < frames; t++)
        {
            double off = 1.0;
            // With 3 speakers, on is about 1096.6 and norm 1098.6. The labelled speaker therefore
            // starts near 0.998 and each other speaker near 0.0009.
            double on = Math.Exp(InitSmoothing);
            double norm = on + off * (speakers - 1);
            for (int s = 0; s < speakers; s++)
                gamma[t, s] = (s == initial[t] ? on : off) / norm;
        }

        var pi = Enumerable.Repeat(1.0 / speakers, speakers).ToArray();
        var invL = phi.Select(p => Math.Max(p, 1e-12)).ToArray();
        const double variance = Fa / Fb;

        var rhoPhi = new double[frames, dims];
        var lnPdf2 = new double[frames];
        for (int t = 0; t < frames; t++)
        {
            double sumSq = 0;
            for (int d = 0; d < dims; d++)
            {
                sumSq += rho[t][d] * rho[t][d];
                // Scaling by sqrt(phi) lets the later dot products with alpha carry the phi
                // weighting.
                rhoPhi[t, d] = rho[t][d] * Math.Sqrt(invL[d]);
            }
            lnPdf2[t] = -0.5 * (sumSq + dims * Math.Log(2 * Math.PI));
        }

        double? previousElbo = null;
        for (int iter = 0; iter < MaxIterations; iter++)
        {
            var invLW = new double[speakers, dims];
            var alpha = new double[speakers, dims];
            var rowSum = new double[speakers];
            for (int s = 0; s < speakers; s++)
            {
                double nSum = 0;
                for (int t = 0; t < frames; t++) nSum += gamma[t, s];
                for (int d = 0; d < dims; d++)
                {
                    // This grows with the speaker's soft frame count nSum, so invLW shrinks as a
                    // speaker gathers frames. For example, nSum = 10 and phi = 2 give 1/(1 +
                    // 0.0875·20) ≈ 0.364.
                    invLW[s, d] = 1.0 / Math.Max(1.0 + variance * nSum * invL[d], 1e-12);
                    double wx = 0;
                    for (int t = 0; t < frames; t++) wx += gamma[t, s] * rhoPhi[t, d];
                    alpha[s, d] = variance * wx * invLW[s, d];
                    rowSum[s] += (alpha[s, d] * alpha[s, d] + invLW[s, d]) * invL[d];
                }
            }

            double elbo = 0;
            var lnPi = pi.Select(p => Math.Log(Math.Max(p, 1e-8))).ToArray();
            var log = new double[speakers];
            for (int t = 0; t < frames; t++)
            {
                // Subtracting the per-frame maximum before exp keeps the softmax from overflowing.
                // max plus log(total) is then the frame's log-sum-exp.
                double max = double.MinValue;
                for (int s = 0; s < speakers; s++)
                {
                    double dot = 0;
                    for (int d = 0; d < dims; d++) dot += rhoPhi[t, d] * alpha[s, d];
                    log[s] = Fa * (dot - 0.5 * rowSum[s] + lnPdf2[t]) + lnPi[s];
                    max = Math.Max(max, log[s]);
                }
                double total = 0;
                for (int s = 0; s < speakers; s++) total += Math.Exp(log[s] - max);
                for (int s = 0; s < speakers; s++)
                    gamma[t, s] = Math.Exp(log[s] - max) / total;
                elbo += max + Math.Log(total);
            }

            for (int s = 0; s < speakers; s++)
            {
                pi[s] = 0;
                for (int t = 0; t < frames; t++) pi[s] += gamma[t, s];
            }
            double piSum = pi.Sum();
            // pi becomes each speaker's share of the gamma mass just updated, and falls back to
            // uniform if that mass is zero.
            for (int s = 0; s < speakers; s++) pi[s] = piSum > 0 ? pi[s] / piSum : 1.0 / speakers;

            double lnD = 0, entropy = 0, trace = 0;
            for (int s = 0; s < speakers; s++)
                for (int d = 0; d < dims; d++)
                {
                    lnD += Math.Log(invLW[s, d]);
                    entropy += invLW[s, d];
                    trace += alpha[s, d] * alpha[s, d];
                }
            double value = elbo + Fb * 0.5 * (lnD - entropy - trace + speakers * dims);

            // At least two passes run, since the first has no earlier value to compare with.
            if (previousElbo is { } before && Math.Abs(value - before) < Tolerance) break;
            previousElbo = value;
        }

        return (gamma, pi);
    }
}
