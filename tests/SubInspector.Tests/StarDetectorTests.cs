using JALVOTRO.Blinker.PC.Services;

namespace SubInspector.Tests;

public class StarDetectorTests
{
    private const int Size = 200;

    /// <summary>
    /// Background 1000 with seeded Gaussian noise of sigma 10, and Gaussian stars of peak 3000 on
    /// a 3 x 3 grid, centred off the pixel grid.
    /// </summary>
    private static ImageData Frame(double sigmaX, double sigmaY, bool withStars = true)
    {
        var random = new Random(7);
        var pixels = new float[Size * Size];
        for (int y = 0; y < Size; y++)
        {
            for (int x = 0; x < Size; x++)
            {
                double noise = Math.Sqrt(-2 * Math.Log(1 - random.NextDouble())) * Math.Cos(2 * Math.PI * random.NextDouble());
                double value = 1000 + 10 * noise;
                for (int sy = 40; withStars && sy <= 160; sy += 60)
                    for (int sx = 40; sx <= 160; sx += 60)
                        value += 3000 * Math.Exp(-Math.Pow(x - sx - 0.3, 2) / (2 * sigmaX * sigmaX)
                                                 - Math.Pow(y - sy - 0.6, 2) / (2 * sigmaY * sigmaY));
                pixels[y * Size + x] = (float)value;
            }
        }
        return new ImageData { Pixels = pixels, Width = Size, Height = Size, OriginalWidth = Size, OriginalHeight = Size };
    }

    [Fact]
    public void RoundStarsGiveTheirCountSizeAndLowEccentricity()
    {
        var result = StarDetector.Detect(Frame(2, 2), 1);

        Assert.Equal(9, result.StarCount);
        Assert.InRange(result.MedianFWHM, 2.3548 * 2 * 0.95, 2.3548 * 2 * 1.05);
        // The flux-weighted mean radius of a Gaussian is sigma * sqrt(pi / 2).
        Assert.InRange(result.MedianHFR, 2 * Math.Sqrt(Math.PI / 2) * 0.95, 2 * Math.Sqrt(Math.PI / 2) * 1.05);
        Assert.InRange(result.MedianEccentricity, 0, 0.2);
    }

    [Fact]
    public void ElongatedStarsGiveHighEccentricity()
    {
        // Axes of sigma 3 and 1.5: sqrt(1 - 1.5^2 / 3^2) = 0.87.
        var result = StarDetector.Detect(Frame(3, 1.5), 1);

        Assert.Equal(9, result.StarCount);
        Assert.InRange(result.MedianEccentricity, 0.8, 0.92);
    }

    [Fact]
    public void DownsampleScalesHfrAndFwhmToTheFilesPixels()
    {
        var frame = Frame(2, 2);
        var binned = StarDetector.Detect(frame, 1);
        var scaled = StarDetector.Detect(frame, 2);

        Assert.Equal(binned.StarCount, scaled.StarCount);
        Assert.Equal(2 * binned.MedianHFR, scaled.MedianHFR, 9);
        Assert.Equal(2 * binned.MedianFWHM, scaled.MedianFWHM, 9);
        Assert.Equal(binned.MedianEccentricity, scaled.MedianEccentricity, 9);
    }

    [Fact]
    public void NoiseAndAHotPixelGiveNoStar()
    {
        var frame = Frame(2, 2, withStars: false);
        frame.Pixels[100 * Size + 100] = 60000;

        var result = StarDetector.Detect(frame, 1);

        Assert.Equal((0, 0.0, 0.0, 0.0), (result.StarCount, result.MedianHFR, result.MedianFWHM, result.MedianEccentricity));
    }
}
