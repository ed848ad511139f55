/*
 * Declares calibration mode and status enums and IBatchExecutabule. An implementer of that
 * interface exposes a status, a wait handle, a completion callback taking a CalibrationResult, and
 * BatchExecute for running in batch.
 */
using Microsoft.Practices.ServiceLocation;
using System;
using System.Threading;
using Welbetor.LS.ICM.CoreEngine;
using Welbetor.LS.ICM.OperationWindowICM.Views.Dialog;
using Welbetor.LS.ICM.Service.Log;

namespace Welbetor.LS.ICM.OperationWindowICM.Commands
{
    public enum EImageCalibrationMode
    {
        Normal,
        Batch
    }

    public enum EImageCalibrationStatus
    {
        Idle,
        Busy,
        Error
    }

    public interface IBatchExecutabule
    {
        /// <summary>
        /// An AutoResetEvent releases a single waiter for each Set and then returns to unsignaled
        /// by itself.
        /// </summary>
        AutoResetEvent WaitHandleForBatch { get; set; }
        Action<CalibrationResult> BatchFinished { get; set; }

        void BatchExecute();
        EImageCalibrationStatus Status { get; set; }
    }
}
