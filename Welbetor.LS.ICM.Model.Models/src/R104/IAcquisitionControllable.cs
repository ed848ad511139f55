/*
 * Internal per-channel acquisition steps: finish setting camera parameters, start the exposure and
 * start the transfer, with the last two taking a retry count.
 */
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.Model.Models.R104
{
    internal interface IAcquisitionControllable
    {
        void EndSetCameraParameter(Channel ch); 
        
        void ExposureStart(Channel ch, int retryCount);
        
        void TransferStart(Channel ch, int retryCount);
    }
}
