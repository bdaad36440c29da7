/*
 * Bit flags for server file kinds, combinable with bitwise OR.
 */
namespace EvmeDex
{
    public enum HDServerFileType
    {
        HDServerFilesNone = 0x0,
        HDServerFilesTemplate = 0x1,
        HDServerFilesJavaScript = 0x2,
        HDServerFilesSilverlight = 0x4,
    }
}
