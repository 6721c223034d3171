/*
 * Converts an image on a pool thread. The file is decoded, cancellation is checked once after the
 * decode, the image is rotated upright from its orientation data, and then it is written with the
 * given quality as PNG or JPEG.
 */
using System.Threading;
using System.Threading.Tasks;
using ImageMagick;

namespace PhoneCommander.Desktop.Services;

/// <summary>HEIC/HEIF to JPG or PNG via ImageMagick (Magick.NET).</summary>
public static class HeicConverter
{
    public static Task ConvertAsync(string input, string dest, ImageOutputFormat format, uint quality, CancellationToken ct) =>
        Task.Run(() =>
        {
            using var image = new MagickImage(input);
            ct.ThrowIfCancellationRequested();
            image.AutoOrient();
            image.Quality = quality;
            image.Write(dest, format == ImageOutputFormat.Png ? MagickFormat.Png : MagickFormat.Jpeg);
        }, ct);
}
