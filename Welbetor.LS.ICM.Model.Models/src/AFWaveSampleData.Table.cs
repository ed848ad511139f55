using System.Collections.Generic;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// The AF waveform table the emulated AF answers from when the program runs with dummy serial
    /// devices. AFPeaks.MakeConstructString writes entries of this form from recorded waveform files;
    /// none ships with the program, so the table holds one plain waveform: a well-formed sample on a
    /// cover glass (its lower and upper surfaces) under medium, for any lens and sample.
    /// </summary>
    public partial class AFWaveSampleData
    {
        public static List<AFWavePeakPattern> GenAFWavePeakTable_FromRealData()
        {
            return new List<AFWavePeakPattern>
            {
                new AFWavePeakPattern(
                    new PeakInfo { N = 1, P = 210000, I = 9000, Surface = ESurface.GlassLower },
                    new PeakInfo { N = 2, P = 211700, I = 3000, Surface = ESurface.GlassUpper })
                { WaveCSV = "Fine", Pattern = EPattern.Fine, AF_GETRESULT_0 = new PeakInfo(210000, 0) },
            };
        }
    }
}
