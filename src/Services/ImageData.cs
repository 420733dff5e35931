namespace JALVOTRO.Blinker.PC.Services;

/// <summary>
/// One frame as loaded: the first channel's pixels row by row, and the header's keyword values
/// with quotes and comments stripped.
/// </summary>
public class ImageData
{
    public float[] Pixels { get; set; } = Array.Empty<float>();
    public int Width { get; set; }
    public int Height { get; set; }
    public int OriginalWidth { get; set; }
    public int OriginalHeight { get; set; }
    public Dictionary<string, string> Headers { get; set; } = new();
}
