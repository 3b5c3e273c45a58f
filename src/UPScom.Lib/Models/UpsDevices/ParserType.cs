/*
 * Byte-backed parser kinds numbered from 1, so 0 names no member.
 */
namespace UPScom.Lib.Models.UpsDevices
{
    public enum ParserType : byte
    {
        BINARY_GEN2 = 1,
        STRING_CRLF = 2,
        STRING_CR = 3
    }
}
