/*
 * Declares the enums for log viewer charts and graph data, signal and Z motor units, and a copy of
 * MessageDialogLevel, plus the PeakParameter struct, which holds three points.
 */
namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    public enum LogViewerChartType
    {
        FLine = 6,
        FPoint = 1,
        Line = 3,
        Point = 0,
    }

    public enum LogViewrGraphAFData
    {
        AFGetResult = 0,
        Stage = 1,
        AFRetryLog = 2,
    }

    public enum LogViewrGraphData
    {
        Chamber = 0,
        Memory = 1,
        Camera = 2,
        CO2 = 3,
        HDD = 4,
    }

    public enum MessageDialogLevel
    {
        Information = 0,
        Question = 1,
        Worning = 2,
        Error = 3,
        FileCopy = 4,
        FolderDeleting = 5,
    }

    /// <summary>
    /// As a struct, PeakParameter is copied by value whenever it is assigned or passed.
    /// </summary>
    internal struct PeakParameter
    {
        public PeakParameterData Point0;
        public PeakParameterData Point1;
        public PeakParameterData Point2;
    }

    public enum SignalUnit
    {
        ADU = 0,
        Volt = 1,
    }

    public enum ZMoterUnit
    {
        Pulse = 0,
        MicroMeter = 1,
    }
}
