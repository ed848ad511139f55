/*
 * Declares the enums that choose what the log viewer graphs, the chart type, and the signal and Z
 * units, plus a struct of three peak points.
 */
using System.Windows.Controls;
using System.Windows;
using System;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    public enum LogViewerGraphAFData
    {
        AFGetResult, //!< １回目と２回目の不揃い補正後のAF信号マップ
        Stage, //!< ステージのｘｙｚ軸
        AFRetryLog //!< AFリトライのログ全て
    }

    public enum LogViewerGraphData
    {
        Chamber,
        Memory,
        Camera,
        CO2,
        HDD
    }

    /// <summary>
    /// Point is 0 and Line is 3; the values 1 and 2 have no name.
    /// </summary>
    public enum LogViewerChartType
    {
        Point = 0,
        Line = 3
    }

    public enum SignalUnit
    {
        ADU,
        Volt
    }

    public enum ZMoterUnit
    {
        Pulse,
        MicroMeter
    }

    internal struct PeakParameter
    {
        public PeakParameterData Point0;
        public PeakParameterData Point1;
        public PeakParameterData Point2;
    }
}
