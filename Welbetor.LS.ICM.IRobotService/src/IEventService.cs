/*
 * Declares the event callbacks that the device side raises toward a scheduler. The shared events
 * sit in the base contract. The two ErrorEvent variants differ in how continuationTask travels: V1
 * only receives it, while V2 sends one and receives the reply. IEventService adds nothing to V2,
 * so code holding it calls the V2 form.
 */
using System.ServiceModel;

namespace Welbetor.LS.ICM.IRobotService
{
    /// <summary>
    /// スケジューラーが受け取る SiLA イベント (V1/V2 共通)。
    /// </summary>
    [ServiceContract(Namespace = "http://sila.coop")]
    public interface IEventServiceBase
    {
        [OperationContract]
        SiLAReturnValue DataEvent(int requestID, string datavalue);

        [OperationContract]
        SiLAReturnValue StatusEvent(string deviceID, SiLAReturnValue returnValue, string eventDescription);

        [OperationContract]
        SiLAReturnValue ResponseEvent(int requestID, SiLAReturnValue returnValue, string responseData);
    }

    /// <summary>
    /// V1 のイベント受信側: エラー時は選択された継続タスクだけを返す。
    /// </summary>
    [ServiceContract(Namespace = "http://sila.coop")]
    public interface IEventServiceV1 : IEventServiceBase
    {
        /// <summary>
        /// The out parameter means nothing is sent in; the scheduler supplies the value in its
        /// reply.
        /// </summary>
        [OperationContract]
        SiLAReturnValue ErrorEvent(int requestID, SiLAReturnValue returnValue, out string continuationTask);
    }

    /// <summary>
    /// V2 のイベント受信側: エラー時は継続タスク (ContinuationTask の XML) を渡し、選択されたものを受け取る。
    /// </summary>
    [ServiceContract(Namespace = "http://sila.coop")]
    public interface IEventServiceV2 : IEventServiceBase
    {
        /// <summary>
        /// The ref parameter means the string goes out as ContinuationTask XML and is replaced by
        /// the scheduler's reply.
        /// </summary>
        [OperationContract]
        SiLAReturnValue ErrorEvent(int requestID, SiLAReturnValue returnValue, ref string continuationTask);
    }

    /// <summary>
    /// 内部の制御側 (アプリケーション) から外部制御プロセスへ送るイベント。V2 の形で受け、スケジューラーの版に合わせて転送する。
    /// </summary>
    [ServiceContract(Namespace = "http://sila.coop")]
    public interface IEventService : IEventServiceV2
    {
    }
}
