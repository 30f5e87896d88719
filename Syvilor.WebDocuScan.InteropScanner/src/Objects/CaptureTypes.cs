/*
 * Names capture kinds: document capture as 0, and signature types by numeric code.
 */
namespace Syvilor.WebDocuScan.InteropScanner.Objects
{
    public enum CaptureTypes
    {
        DocCap = 0,
        SigCap_Type2 = 2,
        SigCap_Type5 = 5,
        SigCap_Type7 = 7,
        SigCap_Type8 = 8,
        SigCap_Type9 = 9,
    }
}
