/*
 * Writes a 1600-sample sine wave at half amplitude through WavWriter, reads it back with
 * WavFile.ReadAll, and requires the same count and every sample within 0.001.
 */
using Ixletec.Audio;
using Xunit;

namespace Ixletec.Tests;

public class AudioTests
{
    [Fact]
    public void WavWriterOutputReadsBackAsTheSamples()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "local.wav");
        var samples = Enumerable.Range(0, 1600).Select(i => (float)Math.Sin(i / 10.0) * 0.5f).ToArray();
        using (var writer = new WavWriter(path)) writer.Write(samples);

        var read = WavFile.ReadAll(path);

        Assert.Equal(samples.Length, read.Length);
        Assert.All(samples.Zip(read), p => Assert.Equal(p.First, p.Second, 0.001f));
    }
}
