/*
 * Declares the WCF service contracts, in the SiLA namespace, for the commands a scheduler sends to
 * the device. They are layered so each version adds operations: the common set, then V1 with door,
 * method and parameter commands, then V2 with RestartSoftware. A host implementing V2 therefore
 * exposes all three sets. Every operation answers with a SiLAReturnValue, and most take a
 * requestID and a lockID.
 */
using System;
using System.ServiceModel;

namespace Welbetor.LS.ICM.IRobotService
{
    /// <summary>
    /// SiLA デバイスのコマンドサービス (共通コマンド)。
    /// </summary>
    [ServiceContract(Namespace = "http://sila.coop")]
    public interface ICommandService
    {
        [OperationContract]
        SiLAReturnValue Abort(int requestID, string lockID);

        [OperationContract]
        SiLAReturnValue DoContinue(int requestID, string lockID);

        [OperationContract]
        SiLAReturnValue GetDeviceIdentification(int requestID, out SiLA_DeviceIdentification deviceDescription);

        /// <summary>
        /// Everything beyond the return value comes back through out parameters, which WCF carries
        /// as extra parts of the response message.
        /// </summary>
        [OperationContract]
        SiLAReturnValue GetStatus(int requestID, out string deviceId, out State state, out CommandDescription[] subStates, out bool locked, out string PMSId, out DateTime currentTime);

        [OperationContract]
        SiLAReturnValue Initialize(int requestID, string lockID);

        /// <summary>
        /// eventReceiverURI はイベントを受け取るスケジューラーのアドレス
        /// </summary>
        [OperationContract]
        SiLAReturnValue LockDevice(int requestID, string lockID, string lockTimeout, string eventReceiverURI, string PMSId);

        [OperationContract]
        SiLAReturnValue Pause(int requestID, string lockID);

        [OperationContract]
        SiLAReturnValue Reset(int requestID, string lockID, string deviceId, string eventReceiverURI, string PMSId, string errorHandlingTimeout, bool simulationMode);

        [OperationContract]
        SiLAReturnValue UnlockDevice(int requestID, string lockID);
    }

    /// <summary>
    /// SiLA コマンドサービス V1 (エラー時の継続タスクを受け取るだけのスケジューラー向け)。
    /// 扉・メソッド・パラメーターの装置コマンドを持つ。
    /// </summary>
    [ServiceContract(Namespace = "http://sila.coop")]
    public interface ICommandServiceV1 : ICommandService
    {
        [OperationContract]
        SiLAReturnValue CloseDoor(int requestID, string lockID);

        /// <summary>
        /// priority here and position below are nullable, so a caller can leave them out.
        /// </summary>
        [OperationContract]
        SiLAReturnValue ExecuteMethod(int requestID, string lockID, string methodName, int? priority);

        [OperationContract]
        SiLAReturnValue GetParameters(int requestID, string lockID);

        [OperationContract]
        SiLAReturnValue OpenDoor(int requestID, string lockID);

        [OperationContract]
        SiLAReturnValue PrepareForInput(int requestID, string lockID, int? position);

        [OperationContract]
        SiLAReturnValue PrepareForOutput(int requestID, string lockID, int? position);

        /// <summary>
        /// paramsXML は ParameterSet の XML
        /// </summary>
        [OperationContract]
        SiLAReturnValue SetParameters(int requestID, string lockID, string paramsXML);
    }

    /// <summary>
    /// SiLA コマンドサービス V2 (継続タスクをやり取りするスケジューラー向け)。
    /// V1 のコマンドに加え、制御するアプリケーションの再起動を持つ。
    /// </summary>
    [ServiceContract(Namespace = "http://sila.coop")]
    public interface ICommandServiceV2 : ICommandServiceV1
    {
        /// <summary>
        /// The only operation that takes no requestID.
        /// </summary>
        [OperationContract]
        SiLAReturnValue RestartSoftware();
    }
}
