/*
 * Turns the numeric datatype code of a decoded barcode into a readable symbology name through one
 * fixed lookup table. Any code the table lacks, such as 0, 40 to 43, 46, 47 or anything above 50,
 * comes back as "Unknown" instead of failing.
 */
namespace Syvilor.WebDocuScan.InteropScanner.Services
{
    using System.Collections.Generic;

    /// <summary>
    /// Names of the symbologies that a barcode event's datatype codes stand for.
    /// </summary>
    public static class Definitions
    {
        /// <summary>
        /// The keys are not contiguous, so a plain array indexed by code could not replace this
        /// table.
        /// </summary>
        private static readonly Dictionary<int, string> Symbologies = new Dictionary<int, string>
        {
            { 1, "Code 39" }, { 2, "Codabar" }, { 3, "Code 128" }, { 4, "Discrete 2 of 5" }, { 5, "IATA" },
            { 6, "Interleaved 2 of 5" }, { 7, "Code 93" }, { 8, "UPC-A" }, { 9, "UPC-E0" }, { 10, "EAN-8" },
            { 11, "EAN-13" }, { 12, "Code 11" }, { 13, "Code 49" }, { 14, "MSI" }, { 15, "EAN-128" },
            { 16, "UPC-E1" }, { 17, "PDF-417" }, { 18, "Code 16K" }, { 19, "Code 39 Full ASCII" }, { 20, "UPC-D" },
            { 21, "Code 39 Trioptic" }, { 22, "Bookland" }, { 23, "Coupon" }, { 24, "NW-7" }, { 25, "ISBT-128" },
            { 26, "Micro PDF" }, { 27, "DataMatrix" }, { 28, "QR Code" }, { 29, "Micro PDF CCA" }, { 30, "PostNet US" },
            { 31, "Planet" }, { 32, "Code 32" }, { 33, "ISBT-128 Concat" }, { 34, "Japan Postal" },
            { 35, "Australian Postal" }, { 36, "Dutch Postal" }, { 37, "MaxiCode" }, { 38, "Canadian Postal" },
            { 39, "UK Postal" }, { 44, "Micro QR" }, { 45, "Aztec" }, { 48, "GS1 DataBar" },
            { 49, "GS1 DataBar Limited" }, { 50, "GS1 DataBar Expanded" }
        };

        public static string GetSymbology(int code)
        {
            string name;
            // TryGetValue avoids an exception on a missing key: 28 gives "QR Code", while 99 gives
            // "Unknown".
            return Symbologies.TryGetValue(code, out name) ? name : "Unknown";
        }
    }
}
