/*
 * Extends the SiLA command service contracts with WCF operations of its own. Internal lock and
 * reset take the requester's internal address, event receiver URI and PMS id. Other operations
 * query can-execute, exit the application, fetch external control arguments, check a URI and keep
 * the connection alive.
 */
using System.ServiceModel;
using Welbetor.LS.ICM.IRobotService;

namespace Welbetor.LS.ICM.Model.Models.Robot
{
    /// <summary>
    /// Welbetor SiLAに対する独自拡張。別のプロジェクトだとコンパイルが通らない。
    /// </summary>
    [ServiceContract]
    public interface IInternalCommandService : ICommandService, ICommandServiceV1, ICommandServiceV2
    {
        [OperationContract]
        SiLAReturnValue InternalLockDevice(int requestID, string lockID, string lockTimeout, string internalAddr, string eventReceiverURI, string PMSId);
        [OperationContract]
        SiLAReturnValue InternalReset(int requestID, string lockID, string deviceId, string internalAddr, string eventReceiverURI, string PMSId, string errorHandlingTimeout, bool simulationMode);

        /// <summary>
        /// canexecute is a ref parameter, so the flag travels back to the caller in addition to the
        /// SiLAReturnValue.
        /// </summary>
        [OperationContract]
        SiLAReturnValue ServiceCanExecute(ref bool canexecute);

        [OperationContract]
        SiLAReturnValue ApplicationExit();

        [OperationContract]
        SiLAReturnValue GetExternalControlArguments(ref string args);

        [OperationContract]
        SiLAReturnValue CheckURI(string uri);

        /// <summary>
        /// Unlike the other operations, KeepAlive returns a plain bool rather than a
        /// SiLAReturnValue.
        /// </summary>
        [OperationContract]
        bool KeepAlive();
    }

}
