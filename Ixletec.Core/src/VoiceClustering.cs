/*
 * Labels each embedding with a speaker index and keeps one unit-length centroid per speaker found.
 * Cluster seeds with centroid linkage on unit vectors and refines with Vbx over the PLDA
 * projections. It then builds centroids from the soft result and reassigns every embedding to its
 * highest-dot-product centroid. Nearest uses the Centroids left by the last Cluster call.
 */
namespace Ixletec.Core;

// Voices of a conversation, by centroid clustering of the embeddings followed by
// Variational Bayes refinement under the PLDA model.
public sealed class VoiceClustering
{
    private readonly PldaModel _plda;

    public List<float[]> Centroids { get; private set; } = new();

    public VoiceClustering(PldaModel plda) => _plda = plda;

    public int[] Cluster(IReadOnlyList<float[]> embeddings)
    {
        Centroids = new List<float[]>();
        if (embeddings.Count == 0) return Array.Empty<int>();

        var unit = embeddings.Select(Unit).ToList();
        if (embeddings.Count == 1)
        {
            Centroids.Add(unit[0].Select(v => (float)v).ToArray());
            return new[] { 0 };
        }

        // Centroid agglomerative clustering gives the initial hard assignment for VBx.
        var initial = CentroidLinkage.Cluster(unit, Vbx.AhcThreshold);
        var rho = embeddings.Select(_plda.Rho).ToList();
        var (gamma, pi) = Vbx.Run(rho, _plda.Phi, initial);

        int dim = embeddings[0].Length;
        for (int s = 0; s < pi.Length; s++)
        {
            if (pi[s] <= Vbx.ActivePrior) continue;
            var sum = new double[dim];
            double weight = 0;
            for (int i = 0; i < embeddings.Count; i++)
            {
                if (gamma[i, s] <= 0) continue;
                weight += gamma[i, s];
                for (int d = 0; d < dim; d++) sum[d] += gamma[i, s] * embeddings[i][d];
            }
            if (weight <= 0) continue;
            // Takes the gamma-weighted mean of the raw embeddings and unit-normalizes it, so
            // Nearest can use a plain dot product.
            Centroids.Add(Unit(sum.Select(v => (float)(v / weight)).ToArray())
                .Select(v => (float)v).ToArray());
        }

        // This keeps at least one centroid when no speaker passed the prior and weight checks.
        if (Centroids.Count == 0)
            Centroids.Add(Unit(embeddings[0]).Select(v => (float)v).ToArray());

        var labels = embeddings.Select(Nearest).ToArray();
        var remap = new Dictionary<int, int>();
        foreach (var l in labels) if (!remap.ContainsKey(l)) remap[l] = remap.Count;
        // Centroids that no embedding picked are dropped, and the rest are reordered so index i
        // matches label i.
        Centroids = remap.OrderBy(o => o.Value).Select(o => Centroids[o.Key]).ToList();
        return labels.Select(l => remap[l]).ToArray();
    }

    public int Nearest(float[] embedding)
    {
        var u = Unit(embedding);
        int best = 0;
        double bestScore = double.MinValue;
        for (int s = 0; s < Centroids.Count; s++)
        {
            double dot = 0;
            for (int d = 0; d < u.Length; d++) dot += u[d] * Centroids[s][d];
            // The strict comparison keeps the lowest index on ties, and with no centroids the
            // result is 0.
            if (dot > bestScore) { bestScore = dot; best = s; }
        }
        return best;
    }

    private static double[] Unit(float[] v)
    {
        double n = Math.Sqrt(v.Sum(x => (double)(x * x)));
        // A vector whose norm is at or below 1e-12 maps to all zeros instead of being divided.
        return v.Select(x => n > 1e-12 ? x / n : 0).ToArray();
    }
}
