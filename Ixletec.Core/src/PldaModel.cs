/*
 * Turns a speaker embedding into a PLDA-space vector and exposes the matching psi diagonal. Load
 * reads six tensors from two JSON files, each stored as base64 float32 bytes, and checks their
 * sizes. From builds a model from arrays without any checks. Rho applies a fixed chain: it
 * centres, length-normalizes, projects and re-centres, length-normalizes again, then shifts by mu
 * and applies tr.
 */
namespace Ixletec.Core;

using System.Text.Json;

// PLDA projection of speaker embeddings: centring, LDA projection and length normalization,
// followed by the PLDA transform. Parameters are read from JSON tensor files.
public sealed class PldaModel
{
    public const int EmbeddingDimension = 256;
    public const int Dimension = 128;

    private readonly double[] _mean1;
    private readonly double[] _mean2;
    private readonly double[] _mu;
    private readonly double[] _psi;
    private readonly double[,] _lda;
    private readonly double[,] _tr;

    private PldaModel(double[] mean1, double[] mean2, double[,] lda,
        double[] mu, double[,] tr, double[] psi)
    {
        _mean1 = mean1;
        _mean2 = mean2;
        _lda = lda;
        _mu = mu;
        _tr = tr;
        _psi = psi;
    }

    /// <summary>
    /// Exposes psi under the name Phi. The clustering passes it to Vbx.Run as the per-dimension
    /// weights.
    /// </summary>
    public IReadOnlyList<double> Phi => _psi;

    public static PldaModel Load(string xvectorTransformPath, string pldaParametersPath)
    {
        var xform = Tensors(xvectorTransformPath);
        var plda = Tensors(pldaParametersPath);
        return new PldaModel(
            Vector(xform, "mean1", EmbeddingDimension),
            Vector(xform, "mean2", Dimension),
            Matrix(xform, "lda", EmbeddingDimension, Dimension),
            Vector(plda, "mu", Dimension),
            Matrix(plda, "tr", Dimension, Dimension),
            Vector(plda, "psi", Dimension));
    }

    public static PldaModel From(double[] mean1, double[] mean2, double[,] lda,
        double[] mu, double[,] tr, double[] psi) => new(mean1, mean2, lda, mu, tr, psi);

    public double[] Rho(float[] embedding)
    {
        // Sizes come from the stored means, so embedding must hold at least _mean1.Length values.
        int n = _mean1.Length;
        int d = _mean2.Length;

        var centered = new double[n];
        for (int i = 0; i < n; i++)
            centered[i] = embedding[i] - _mean1[i];
        // Rescales to norm sqrt(n), for example 16 when n = 256, rather than to unit length.
        Scale(centered, Math.Sqrt(n) / Norm(centered));

        var projected = new double[d];
        for (int j = 0; j < d; j++)
        {
            double sum = 0;
            for (int i = 0; i < n; i++)
                sum += _lda[i, j] * centered[i];
            projected[j] = sum - _mean2[j];
        }
        Scale(projected, Math.Sqrt(d) / Norm(projected));

        var rho = new double[d];
        for (int j = 0; j < d; j++)
        {
            double sum = 0;
            for (int k = 0; k < d; k++)
                sum += (projected[k] - _mu[k]) * _tr[j, k];
            rho[j] = sum;
        }
        return rho;
    }

    private static double Norm(double[] v)
    {
        double sum = 0;
        foreach (double value in v) sum += value * value;
        // The floor stops a zero vector from dividing by zero, so it stays zero after scaling.
        return Math.Max(Math.Sqrt(sum), 1e-12);
    }

    private static void Scale(double[] v, double by)
    {
        for (int i = 0; i < v.Length; i++) v[i] *= by;
    }

    private static JsonElement Tensors(string path)
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        // Clone detaches the element from the document, which the using disposes on return.
        return doc.RootElement.GetProperty("tensors").Clone();
    }

    private static float[] Floats(JsonElement tensors, string name, int count)
    {
        var encoded = tensors.GetProperty(name).GetProperty("data_base64").GetString()!;
        var bytes = Convert.FromBase64String(encoded);
        // Rejects any tensor whose byte count disagrees with the expected shape.
        if (bytes.Length != count * sizeof(float))
            throw new InvalidDataException(
                $"{name} holds {bytes.Length / sizeof(float)} values, not {count}.");
        var values = new float[count];
        // Copies raw bytes, so the data must be float32 in the machine's byte order.
        Buffer.BlockCopy(bytes, 0, values, 0, bytes.Length);
        return values;
    }

    private static double[] Vector(JsonElement t, string name, int n) =>
        Floats(t, name, n).Select(f => (double)f).ToArray();

    private static double[,] Matrix(JsonElement t, string name, int rows, int columns)
    {
        var values = Floats(t, name, rows * columns);
        var m = new double[rows, columns];
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < columns; c++)
                m[r, c] = values[r * columns + c];
        return m;
    }
}
