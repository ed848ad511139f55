/*
 * Runs a looped or live capture through a shared ImageAcquisition object, choosing the start call
 * by the acquisition mode fixed at construction. ExposureStart begins a snap-loop or live
 * sequence, TransferStart ends the sequence only in Live mode, and EndSetCameraParameter does
 * nothing here.
 */
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.Model.Models.R104
{
    /// <summary>
    /// 連続取得を伴う撮像処理を行います。
    /// </summary>
    internal class SequentialAcquisition : IAcquisitionControllable
    {
        ImageAcquisition aquisitionBase;

        EAcquisitionMode mode;

        public SequentialAcquisition(ImageAcquisition aquisitionBase, EAcquisitionMode mode)
        {
            this.aquisitionBase = aquisitionBase;
            this.mode = mode;
        }
                
        public void EndSetCameraParameter(Channel ch)
        {
            
        }

        public void ExposureStart(Channel ch, int retryCount)
        {
            switch (mode)
            {
                case EAcquisitionMode.SnapLoop:
                    aquisitionBase.SeqAcqisitionStart(ch,mode, retryCount);
                    break;
                case EAcquisitionMode.Live:
                    aquisitionBase.LiveAcqisitionStart(ch, mode, retryCount);
                    break;
                // Any other mode starts nothing, so the same call can be made for every mode.
                default:
                    break;
            }
        }

        public void TransferStart(Channel ch, int retryCount)
        {
            // A snap-loop sequence is not ended by the transfer step; only Live mode is stopped
            // here.
            if (mode == EAcquisitionMode.Live)
            {
                aquisitionBase.LiveAcqisitionEnd();
            }
        }
    }
}
