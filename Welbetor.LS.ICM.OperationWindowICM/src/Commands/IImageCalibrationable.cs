/*
 * Declares the status and mode enums for image calibration and a batch contract whose implementers
 * expose an AutoResetEvent, a callback taking a CalibrationResult, a status and a way to build
 * tiling fields from a protocol provider.
 */
using System.Collections.Generic;
using Welbetor.LS.ICM.Model.Models;
using System.Threading;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Correction;
using Welbetor.LS.ICM.Util;
using System;

namespace Welbetor.LS.ICM.OperationWindowICM.Commands
{
    public enum EImageCalibrationStatus
    {
        Idle,
        Busy,
        Error
    }

    public enum EImageCalibrationMode
    {
        Normal,
        Batch
    }

    public interface IBatchExecutabule
    {
        AutoResetEvent WaitHandleForBatch { get; set; }
        Action<CalibrationResult> BatchFinished { get; set; }

        void BatchExecute();
        EImageCalibrationStatus Status { get; set; }

        /// <summary>
        /// Returns the list of fields built from the given imaging protocol provider.
        /// </summary>
        List<Field> MakeTilingFields(ImagingProtocolProvider provider);
    }
}
