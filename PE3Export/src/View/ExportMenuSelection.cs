/*
 * Export format choices; FormatNoSelection is the zero default.
 */
namespace PE3Export.View
{
    enum ExportMenuSelection
    {
        FormatNoSelection,
        FormatMC,
        FormatPPro,
        FormatAudioFiles,
        FormatVideoFiles,
    }
}
