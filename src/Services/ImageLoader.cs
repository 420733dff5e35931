using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using System.Xml.Linq;

namespace JALVOTRO.Blinker.PC.Services;

/// <summary>
/// Reads FITS and monolithic XISF frames: the first channel, binned down to about maxSize pixels
/// on its longer side, with the header's keywords.
/// </summary>
public static class ImageLoader
{
    private static readonly string[] Extensions = { ".fits", ".fit", ".fts", ".xisf" };

    public static bool IsSupportedFile(string path) =>
        Extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns null for a file it cannot read. The frame is binned by the integer factor
    /// max(1, max(w, h) / maxSize), each output pixel the mean of its block.
    /// </summary>
    public static ImageData? LoadImageData(string path, int maxSize)
    {
        try
        {
            using var stream = File.OpenRead(path);
            var data = Path.GetExtension(path).Equals(".xisf", StringComparison.OrdinalIgnoreCase)
                ? ReadXisf(stream)
                : ReadFits(stream);
            if (data != null)
                Bin(data, maxSize);
            return data;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static ImageData? ReadFits(Stream stream)
    {
        var headers = new Dictionary<string, string>();
        var block = new byte[2880];
        bool end = false;
        while (!end)
        {
            stream.ReadExactly(block);
            for (int i = 0; i < block.Length && !end; i += 80)
            {
                var card = Encoding.ASCII.GetString(block, i, 80);
                var key = card[..8].Trim();
                if (headers.Count == 0 && key != "SIMPLE")
                    return null;
                end = key == "END";
                if (card[8..10] == "= ")
                    headers[key] = CardValue(card[10..]);
            }
        }

        int Number(string key) => int.Parse(headers[key], CultureInfo.InvariantCulture);
        double Real(string key, double missing) => headers.TryGetValue(key, out var v)
            ? double.Parse(v, NumberStyles.Float, CultureInfo.InvariantCulture)
            : missing;

        // Data starts at the block after END and is big-endian; the first plane comes first.
        int bitpix = Number("BITPIX"), width = Number("NAXIS1"), height = Number("NAXIS2");
        Func<byte[], int, double>? sample = bitpix switch
        {
            8 => (b, o) => b[o],
            16 => (b, o) => BinaryPrimitives.ReadInt16BigEndian(b.AsSpan(o)),
            32 => (b, o) => BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(o)),
            64 => (b, o) => BinaryPrimitives.ReadInt64BigEndian(b.AsSpan(o)),
            -32 => (b, o) => BinaryPrimitives.ReadSingleBigEndian(b.AsSpan(o)),
            -64 => (b, o) => BinaryPrimitives.ReadDoubleBigEndian(b.AsSpan(o)),
            _ => null
        };
        if (sample == null)
            return null;

        var pixels = ReadSamples(stream, width * height, Math.Abs(bitpix) / 8, sample,
            Real("BZERO", 0), Real("BSCALE", 1));
        return new ImageData { Pixels = pixels, Width = width, Height = height, Headers = headers };
    }

    private static ImageData? ReadXisf(Stream stream)
    {
        // Signature, header length (uint32 little-endian), 4 reserved bytes, then the XML header.
        var lead = new byte[16];
        stream.ReadExactly(lead);
        if (Encoding.ASCII.GetString(lead, 0, 8) != "XISF0100")
            return null;
        var xml = new byte[BinaryPrimitives.ReadUInt32LittleEndian(lead.AsSpan(8))];
        stream.ReadExactly(xml);

        XNamespace ns = "http://www.pixinsight.com/xisf";
        var image = XDocument.Parse(Encoding.UTF8.GetString(xml)).Root?.Element(ns + "Image");
        // Compressed data is not read.
        if (image == null || image.Attribute("compression") != null)
            return null;
        var geometry = ((string?)image.Attribute("geometry") ?? "").Split(':');
        var location = ((string?)image.Attribute("location") ?? "").Split(':');
        if (geometry.Length < 2 || location.Length != 3 || location[0] != "attachment")
            return null;

        var format = (string?)image.Attribute("sampleFormat");
        Func<byte[], int, double>? sample = format switch
        {
            "UInt8" => (b, o) => b[o],
            "UInt16" => (b, o) => BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(o)),
            "UInt32" => (b, o) => BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(o)),
            "Float32" => (b, o) => BinaryPrimitives.ReadSingleLittleEndian(b.AsSpan(o)),
            "Float64" => (b, o) => BinaryPrimitives.ReadDoubleLittleEndian(b.AsSpan(o)),
            _ => null
        };
        if (sample == null)
            return null;
        int size = format switch { "UInt8" => 1, "UInt16" => 2, "Float64" => 8, _ => 4 };

        var headers = new Dictionary<string, string>();
        foreach (var keyword in image.Elements(ns + "FITSKeyword"))
            headers[(string?)keyword.Attribute("name") ?? ""] = CardValue((string?)keyword.Attribute("value") ?? "");

        // Channels are planar, so the first channel is the first width x height samples.
        int width = int.Parse(geometry[0], CultureInfo.InvariantCulture);
        int height = int.Parse(geometry[1], CultureInfo.InvariantCulture);
        stream.Position = long.Parse(location[1], CultureInfo.InvariantCulture);
        var pixels = ReadSamples(stream, width * height, size, sample, 0, 1);
        return new ImageData { Pixels = pixels, Width = width, Height = height, Headers = headers };
    }

    /// <summary>
    /// A quoted string up to its closing quote ('' stands for one quote), trimmed; any other value
    /// up to its comment, trimmed.
    /// </summary>
    private static string CardValue(string field)
    {
        field = field.Trim();
        if (!field.StartsWith('\''))
        {
            int slash = field.IndexOf('/');
            return (slash >= 0 ? field[..slash] : field).Trim();
        }

        var text = new StringBuilder();
        for (int i = 1; i < field.Length; i++)
        {
            if (field[i] != '\'')
                text.Append(field[i]);
            else if (i + 1 < field.Length && field[i + 1] == '\'')
                text.Append(field[++i]);
            else
                break;
        }
        return text.ToString().Trim();
    }

    private static float[] ReadSamples(Stream stream, int count, int size,
        Func<byte[], int, double> sample, double zero, double scale)
    {
        var raw = new byte[count * size];
        stream.ReadExactly(raw);
        var pixels = new float[count];
        for (int i = 0; i < count; i++)
            pixels[i] = (float)(zero + scale * sample(raw, i * size));
        return pixels;
    }

    private static void Bin(ImageData data, int maxSize)
    {
        data.OriginalWidth = data.Width;
        data.OriginalHeight = data.Height;
        int factor = Math.Max(1, Math.Max(data.Width, data.Height) / maxSize);
        if (factor == 1)
            return;

        int width = data.Width / factor, height = data.Height / factor;
        var binned = new float[width * height];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                double sum = 0;
                for (int dy = 0; dy < factor; dy++)
                    for (int dx = 0; dx < factor; dx++)
                        sum += data.Pixels[(y * factor + dy) * data.Width + x * factor + dx];
                binned[y * width + x] = (float)(sum / (factor * factor));
            }
        }
        data.Pixels = binned;
        data.Width = width;
        data.Height = height;
    }
}
