using System;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// The analysis of one well at one time point has finished.
    /// </summary>
    public class WellTableUpdateEventArg : EventArgs
    {
        public int RowIndex { get; set; }

        public int ColIndex { get; set; }

        public int TimePoint { get; set; }
    }
}
