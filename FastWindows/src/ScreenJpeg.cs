using System.Drawing;
using System.Drawing.Imaging;
using Fast.Core.Support;

namespace Fast.Windows;

/// <summary>
/// The screen scaled down so its longest side fits, then encoded as JPEG at falling quality until it fits the byte limit.
/// </summary>
internal static class ScreenJpeg
{
    private static readonly long[] Qualities = [70, 55, 40, 28];

    private static readonly ImageCodecInfo Codec =
        ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);

    /// <summary>Null when even the lowest quality is over the limit.</summary>
    public static ScreenFrame? Encode(Image source, int maxEdge, int maxBytes)
    {
        // The scale is capped at 1, so small screens are never enlarged. For example, 2560×1440
        // with a maxEdge of 1280 gives 0.5, which is 1280×720.
        var scale = Math.Min(1.0, (double)maxEdge / Math.Max(source.Width, source.Height));
        // Max(1, …) keeps a very thin image from rounding down to a zero-pixel side, which Bitmap
        // rejects.
        var width = Math.Max(1, (int)Math.Round(source.Width * scale));
        var height = Math.Max(1, (int)Math.Round(source.Height * scale));

        using var canvas = new Bitmap(width, height);
        using (var draw = Graphics.FromImage(canvas))
        {
            draw.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            draw.DrawImage(source, 0, 0, width, height);
        }

        // Qualities are tried from highest to lowest, and the first encoding within maxBytes is
        // returned.
        foreach (var quality in Qualities)
        {
            using var stream = new MemoryStream();
            using var parameters = new EncoderParameters(1);
            parameters.Param[0] = new EncoderParameter(Encoder.Quality, quality);
            canvas.Save(stream, Codec, parameters);
            if (stream.Length <= maxBytes) return new ScreenFrame(stream.ToArray(), width, height);
        }
        return null;
    }
}
