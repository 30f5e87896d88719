/*
 * Names Jpeg, Bmp and Tiff image codes, with Unknown as default zero.
 */
namespace Syvilor.WebDocuScan.InteropScanner.Objects
{
    public enum SsiImageTypes
    {
      Unknown = 0,
      Jpeg = 1,
      Bmp = 3,
      Tiff = 4
    }
}
