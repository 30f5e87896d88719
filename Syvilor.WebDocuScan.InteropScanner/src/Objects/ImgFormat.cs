/*
 * Image format a caller requests, used to label captured bytes.
 */
namespace Syvilor.WebDocuScan.InteropScanner.Objects
{
    public enum ImgFormat
    {
        PNG = 0,
        JPG = 1,
        BMP = 2
    }
}
