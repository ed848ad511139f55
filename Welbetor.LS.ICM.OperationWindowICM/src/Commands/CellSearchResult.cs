using System;

namespace Welbetor.LS.ICM.OperationWindowICM.Commands
{
    /// <summary>
    /// How the analysis after a cell search acquisition ended.
    /// </summary>
    public class CellSearchResult
    {
        public enum ResultPattern
        {
            Succeed,
            Error,
            Cancel,
        }

        public ResultPattern Status { get; set; }

        /// <summary>The error of an Error result (null otherwise).</summary>
        public Exception Exception { get; set; }
    }
}
