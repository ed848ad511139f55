/*
 * Contract for a device that is driven from outside through SiLA-style calls. Nearly every
 * operation reports its outcome as a SiLAReturnValue, and a settable ReturnValueMaker is exposed
 * alongside them. Methods are addressed by name, and both names and parameters have checking calls
 * next to the calls that execute or set them.
 */
using Welbetor.LS.ICM.IRobotService;

namespace Welbetor.LS.ICM.Model.Models.Robot
{
    public interface IExternalDeviceControlable
    {
        SiLAReturnValue Abort();
        SiLAReturnValue DoContinue();
        SiLAReturnValue Pause();
        SiLAReturnValue CloseDoor();

        ReturnValueMaker ReturnValueMaker { get; set; }

        SiLAReturnValue CheckMethodName(string methodName); 

        SiLAReturnValue CheckMethodParameter(string methodName);

        /// <summary>
        /// data is passed by reference, so the callee can replace the caller's string as output.
        /// </summary>
        SiLAReturnValue ExecuteMethod(string methodName,ref string data);

        SiLAReturnValue GetParameters(ref string data);

        SiLAReturnValue OpenDoor(); 

        SiLAReturnValue CheckParameter(ParameterSet paramset);

        void ResetHoldingParamerter();

        SiLAReturnValue SetParameters(ParameterSet param);

        bool IsInterLocked { get;set; }

        bool CanExecuteDevice();

        void ApplicationExit();

        string GetExternalControlArguments();

        string DeviceManufacturer { get; }
        string DeviceName { get; }
        string DeviceSerialNumber { get; }
        string DeviceFirmwareVersion { get; }

    }
}
