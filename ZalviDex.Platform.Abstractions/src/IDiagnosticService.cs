/*
 * Declares region-capture and recording diagnostics writers; each takes a personal folder and
 * returns a string.
 */
namespace ZalviDex.Platform.Abstractions
{
    public interface IDiagnosticService
    {
        string WriteRegionCaptureDiagnostics(string personalFolder);
        string WriteRecordingDiagnostics(string personalFolder);
    }
}
