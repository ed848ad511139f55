/*
 * Defines an exception that can carry a retry flag and count, and a single-shot capture that
 * forwards each step to the shared ImageAcquisition object along with the mode fixed at
 * construction. EndSetCameraParameter, ExposureStart and TransferStart each pass straight through
 * to the matching method on that object. Exposure failures are caught and logged, while transfer
 * failures reach the caller.
 */
using System;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.Model.Models.R104
{
    public class ImageAcquisitionException : Exception
    {
        public ImageAcquisitionException() { }

        /// <summary>
        /// Retry and RetryCount stay false and 0 when omitted; the other two constructors always
        /// leave them at those values.
        /// </summary>
        public ImageAcquisitionException(string message, bool retry = false, int retryCount = 0 ) : base(message)
        {
            Retry = retry;
            RetryCount = retryCount;
        }

        public ImageAcquisitionException(string message, Exception inner) : base(message, inner) { }

        public bool Retry { get; set; }

        public int RetryCount { get; set; }
    }

    /// <summary>
    /// 連続取得を伴わない撮像処理を行います。
    /// </summary>
    internal class SingleAcquisition : IAcquisitionControllable
    {
        ImageAcquisition aquisitionBase;

        EAcquisitionMode mode;

        public SingleAcquisition(ImageAcquisition aquisitionBase,EAcquisitionMode mode)
        {
            this.aquisitionBase = aquisitionBase;
            this.mode = mode;
        }

        public void EndSetCameraParameter(Channel ch)
        {
            aquisitionBase.EndSetCameraParameterOrg(ch);
        }

        public void ExposureStart(Channel ch,int retryCount)
        {
            // retryCount is not passed on for exposure; only the transfer step receives it.
            try
            {
                aquisitionBase.ExposureStartOrg(ch,mode);
            }
            catch (Exception ex)
            {

                // The failure is logged through the framework provider as a handled exception and
                // not rethrown, so the caller sees exposure as finished.
                Provider.Current.WriteLog(new HandledException()
                {
                    Information = "SingleAcquisition ExposureStart",
                    InnerException = ex,
                });
            }
        }

        public void TransferStart(Channel ch,int retryCount)
        {
           // No catch here, so any exception from the transfer propagates to the caller.
           aquisitionBase.TransferStartOrg(ch,mode,retryCount);
        }
    }
}
