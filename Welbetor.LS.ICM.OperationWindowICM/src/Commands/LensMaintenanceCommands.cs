/*
 * Declares the cell search status, the AFExecMode values, and a plain struct of three public
 * strings pairing a caption with two camera names.
 */
namespace Welbetor.LS.ICM.OperationWindowICM.Commands
{
    public enum CellSearchStatus
    {
        Idle,
        Busy,
        Error
    }

    public enum AFExecMode
    {
        SendParams,
        CurrentField,
        CurrentArea,
        CurrentWell,
        AFZero,
        WellCenter,
        CheckSampleHolder,
    }

    public struct CameraShiftDiagnosisCorrespondingNames
    {
        public string caption;
        public string firstCameraName;
        public string secondCameraName;
    }
}
