using System.Buffers.Binary;
using System.Text;
using JALVOTRO.Blinker.PC.Services;

namespace SubInspector.Tests;

public class ImageLoaderTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("subinspector-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>A FITS file: the cards, END, padding to 2880-byte blocks, then the data.</summary>
    private string WriteFits(string name, IEnumerable<string> cards, byte[] data)
    {
        var header = string.Concat(cards.Append("END").Select(c => c.PadRight(80)));
        var bytes = new List<byte>(Encoding.ASCII.GetBytes(header.PadRight((header.Length + 2879) / 2880 * 2880)));
        bytes.AddRange(data);
        bytes.AddRange(new byte[(2880 - data.Length % 2880) % 2880]);
        var path = Path.Combine(_dir, name);
        File.WriteAllBytes(path, bytes.ToArray());
        return path;
    }

    private string WriteXisf(string name, string imageAttributes, string keywords, byte[] data)
    {
        const int position = 4096;
        var xml = Encoding.UTF8.GetBytes(
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?><xisf version=\"1.0\" xmlns=\"http://www.pixinsight.com/xisf\">" +
            $"<Image {imageAttributes} location=\"attachment:{position}:{data.Length}\">{keywords}</Image></xisf>");
        var file = new byte[position + data.Length];
        Encoding.ASCII.GetBytes("XISF0100").CopyTo(file, 0);
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(8), (uint)xml.Length);
        xml.CopyTo(file, 16);
        data.CopyTo(file, position);
        var path = Path.Combine(_dir, name);
        File.WriteAllBytes(path, file);
        return path;
    }

    [Fact]
    public void Fits16BitWithBzeroReadsPhysicalValuesAndUnquotedHeaders()
    {
        float[] physical = { 0, 1000, 32768, 40000, 65535, 12345 };
        var data = new byte[physical.Length * 2];
        for (int i = 0; i < physical.Length; i++)
            BinaryPrimitives.WriteInt16BigEndian(data.AsSpan(i * 2), (short)(physical[i] - 32768));
        var path = WriteFits("light.fits", new[]
        {
            "SIMPLE  =                    T", "BITPIX  =                   16", "NAXIS   =                    2",
            "NAXIS1  =                    3", "NAXIS2  =                    2", "BZERO   =                32768",
            "BSCALE  =                    1", "FILTER  = 'Ha      '           / filter name",
            "EXPTIME =                300.0 / seconds", "DATE-OBS= '2024-03-01T22:15:00'",
            "OBJECT  = 'M 42''s / core'", "HISTORY no value here",
        }, data);

        var image = ImageLoader.LoadImageData(path, 500);

        Assert.NotNull(image);
        Assert.Equal(physical, image.Pixels);
        Assert.Equal((3, 2, 3, 2), (image.Width, image.Height, image.OriginalWidth, image.OriginalHeight));
        Assert.Equal("Ha", image.Headers["FILTER"]);
        Assert.Equal("300.0", image.Headers["EXPTIME"]);
        Assert.Equal("2024-03-01T22:15:00", image.Headers["DATE-OBS"]);
        Assert.Equal("M 42's / core", image.Headers["OBJECT"]);
    }

    [Fact]
    public void FrameLargerThanMaxSizeIsBinnedByTheIntegerFactor()
    {
        // 5 x 4 with maxSize 2: factor 5 / 2 = 2, so 2 x 2 blocks of 2 x 2 and the fifth column dropped.
        var data = new byte[20 * 4];
        for (int i = 0; i < 20; i++)
            BinaryPrimitives.WriteSingleBigEndian(data.AsSpan(i * 4), i);
        var path = WriteFits("big.fit", new[]
        {
            "SIMPLE  =                    T", "BITPIX  =                  -32", "NAXIS   =                    2",
            "NAXIS1  =                    5", "NAXIS2  =                    4",
        }, data);

        var image = ImageLoader.LoadImageData(path, 2);

        Assert.NotNull(image);
        Assert.Equal((2, 2, 5, 4), (image.Width, image.Height, image.OriginalWidth, image.OriginalHeight));
        Assert.Equal(new float[] { 3, 5, 13, 15 }, image.Pixels);
    }

    [Fact]
    public void XisfReadsTheFirstChannelAndItsFitsKeywords()
    {
        ushort[] samples = { 10, 20, 30, 40, 50, 60, 999, 999, 999, 999, 999, 999 };
        var data = new byte[samples.Length * 2];
        for (int i = 0; i < samples.Length; i++)
            BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(i * 2), samples[i]);
        var path = WriteXisf("light.XISF", "geometry=\"3:2:2\" sampleFormat=\"UInt16\"",
            "<FITSKeyword name=\"FILTER\" value=\"'OIII'\" comment=\"filter\"/><FITSKeyword name=\"EXPTIME\" value=\"120\" comment=\"\"/>",
            data);

        var image = ImageLoader.LoadImageData(path, 500);

        Assert.NotNull(image);
        Assert.Equal(new float[] { 10, 20, 30, 40, 50, 60 }, image.Pixels);
        Assert.Equal((3, 2), (image.Width, image.Height));
        Assert.Equal("OIII", image.Headers["FILTER"]);
        Assert.Equal("120", image.Headers["EXPTIME"]);
    }

    [Fact]
    public void UnreadableFilesGiveNullWithoutThrowing()
    {
        var text = Path.Combine(_dir, "notes.fits");
        File.WriteAllText(text, "This is not a FITS file.");
        var truncated = WriteFits("short.fits", new[]
        {
            "SIMPLE  =                    T", "BITPIX  =                   16", "NAXIS   =                    2",
            "NAXIS1  =                 4000", "NAXIS2  =                 3000",
        }, new byte[100]);
        var compressed = WriteXisf("packed.xisf", "geometry=\"2:1:1\" sampleFormat=\"UInt8\" compression=\"zlib:2\"", "", new byte[2]);

        Assert.Null(ImageLoader.LoadImageData(text, 500));
        Assert.Null(ImageLoader.LoadImageData(truncated, 500));
        Assert.Null(ImageLoader.LoadImageData(compressed, 500));
        Assert.Null(ImageLoader.LoadImageData(Path.Combine(_dir, "missing.fits"), 500));
    }
}
