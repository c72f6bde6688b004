/*
 * Groups points by centroid-linkage agglomerative clustering and returns one cluster index per
 * point. Cluster keeps a matrix of squared Euclidean distances and, for each active cluster, a
 * cached nearest neighbour. Each step merges the closest pair, updates distances with the centroid
 * formula and refreshes only the caches the merge can make stale. The recorded merges form a
 * binary tree that is cut top-down at the threshold.
 */
namespace Ixletec.Core;

// Centroid agglomerative clustering, cut at a distance threshold.
public static class CentroidLinkage
{
    public static int[] Cluster(IReadOnlyList<double[]> points, double threshold)
    {
        int n = points.Count;
        if (n == 0) return Array.Empty<int>();
        if (n == 1) return new int[1];

        // Squared distances are stored here. The square root is taken only when a merge is
        // recorded, so the threshold is compared against the plain Euclidean distance.
        var d = new double[n, n];
        for (int a = 0; a < n; a++)
            for (int b = a + 1; b < n; b++)
            {
                double sum = 0;
                for (int k = 0; k < points[a].Length; k++)
                {
                    double diff = points[a][k] - points[b][k];
                    sum += diff * diff;
                }
                d[a, b] = d[b, a] = sum;
            }

        var size = Enumerable.Repeat(1, n).ToArray();
        var active = Enumerable.Repeat(true, n).ToArray();

        var label = Enumerable.Range(0, n).ToArray();
        var nearest = new int[n];
        var nearestD = new double[n];

        // Finds the closest active cluster to i, and leaves -1 when none is left. The strict
        // comparison keeps the lowest index on ties.
        void Nearest(int i)
        {
            nearest[i] = -1;
            nearestD[i] = double.MaxValue;
            for (int j = 0; j < n; j++)
            {
                if (j == i || !active[j]) continue;
                if (d[i, j] < nearestD[i]) { nearestD[i] = d[i, j]; nearest[i] = j; }
            }
        }
        for (int i = 0; i < n; i++) Nearest(i);

        var merges = new List<(int c1, int c2, double dist)>();
        for (int step = 0; step < n - 1; step++)
        {
            int m = -1;
            for (int i = 0; i < n; i++)
                if (active[i] && nearest[i] >= 0 &&
                    (m < 0 || nearestD[i] < nearestD[m])) m = i;

            int n2 = nearest[m];
            int s1 = size[m], s2 = size[n2];
            double dist = d[m, n2];
            merges.Add((label[m], label[n2], Math.Sqrt(Math.Max(0, dist))));

            for (int other = 0; other < n; other++)
            {
                if (!active[other] || other == m || other == n2) continue;
                // Centroid update on squared distances. With both sizes 1, d(other,m)=4,
                // d(other,n2)=2 and dist=2, the merged value is (4+2)/2 - 2/4 = 2.5.
                double merged = (s1 * d[other, m] + s2 * d[other, n2]) / (s1 + s2)
                                - s1 * s2 * dist / ((double)(s1 + s2) * (s1 + s2));
                d[m, other] = d[other, m] = Math.Max(0, merged);
            }

            active[n2] = false;
            size[m] = s1 + s2;
            // The merged cluster keeps slot m and takes tree id n+step, so ids n..2n-2 index the
            // merges list and 2n-2 is the root.
            label[m] = n + step;
            Nearest(m);

            for (int other = 0; other < n; other++)
            {
                if (!active[other] || other == m) continue;
                // Only caches that point at the merged pair, or that the new cluster now beats,
                // can be stale.
                if (nearest[other] == m || nearest[other] == n2 || d[other, m] < nearestD[other])
                    Nearest(other);
            }
        }

        var labels = new int[n];
        int next = 0;
        void Label(int id, int value)
        {
            if (id < n) { labels[id] = value; return; }
            var (c1, c2, _) = merges[id - n];
            Label(c1, value);
            Label(c2, value);
        }
        void Cut(int id)
        {
            if (id < n) { labels[id] = next++; return; }
            var (c1, c2, dist) = merges[id - n];
            // A whole subtree becomes one cluster once its root merge is within the threshold,
            // whatever the distances of the merges below it.
            if (dist <= threshold) Label(id, next++);
            else { Cut(c1); Cut(c2); }
        }
        Cut(2 * n - 2);

        var map = new Dictionary<int, int>();
        // Renumbers by first appearance, so point 0 gets 0. For example, [2,0,2] becomes [0,1,0].
        return labels.Select(l => map.TryGetValue(l, out var v) ? v : map[l] = map.Count).ToArray();
    }
}
