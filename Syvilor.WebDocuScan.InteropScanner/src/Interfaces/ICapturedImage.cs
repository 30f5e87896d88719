/*
 * Exposes a captured image's width, height and format, with its data as Base64 and as a data URL.
 */
namespace Syvilor.WebDocuScan.InteropScanner.Interfaces
{
    using Objects;

    public interface ICapturedImage
    {
        float Width { get; }
        float Height { get; }

        string DataURL { get; }

        string Base64Data { get; }

        ImgFormat Format { get; }
    }
}
