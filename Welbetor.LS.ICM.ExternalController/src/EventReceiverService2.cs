/*
 * Receives events that the internal device sends to the pipe host and relays each one to the
 * outside event receiver, choosing the V1 or V2 proxy by the shared manager's Version. The proxies
 * are read on every call from ConnectionManagerHolder.Instance, so events go to whichever receiver
 * LockDevice or Reset last connected. Each method returns the outside receiver's answer unchanged.
 */
using Welbetor.LS.ICM.IRobotService;

namespace Welbetor.LS.ICM.ExternalController
{
    public class EventReceiverService2 : IEventService, IEventServiceV2, IEventServiceBase
    {
        /// <summary>
        /// Null until ConnectToExternalEventReceiver has built a V1 receiver; the null-conditional
        /// only guards the manager property, not the later call through the proxy.
        /// </summary>
        public static IEventServiceV1 ProxyV1 { get { return ConnectionManagerHolder.Instance.ExternalEventReceiverV1?.ServiceProxy; } }
        public static IEventServiceV2 ProxyV2 { get { return ConnectionManagerHolder.Instance.ExternalEventReceiverV2?.ServiceProxy; } }

        public static bool IsV2Version { get { return ConnectionManagerHolder.Instance.IsV2Version; } }

        public SiLAReturnValue DataEvent(int requestID, string datavalue)
        {
            if (!IsV2Version)
            {
                return ProxyV1.DataEvent(requestID, datavalue);
            }
            return ProxyV2.DataEvent(requestID, datavalue);
        }

        public SiLAReturnValue StatusEvent(string deviceID, SiLAReturnValue returnValue, string eventDescription)
        {
            if (!IsV2Version)
            {
                return ProxyV1.StatusEvent(deviceID,returnValue, eventDescription);
            }
            return ProxyV2.StatusEvent(deviceID, returnValue, eventDescription);
        }

        public SiLAReturnValue ResponseEvent(int requestID, SiLAReturnValue returnValue, string responseData)
        {
            if (!IsV2Version)
            {
                return ProxyV1.ResponseEvent(requestID, returnValue, responseData);
            }
            return ProxyV2.ResponseEvent(requestID, returnValue, responseData);
        }

        public SiLAReturnValue ErrorEvent(int requestID, SiLAReturnValue returnValue, ref string continuationTask)
        {
            if (!IsV2Version)
            {
                // The V1 contract takes continuationTask as out, so on the V1 path the caller's
                // incoming value is replaced by whatever the outside receiver returns.
                return ProxyV1.ErrorEvent(requestID, returnValue, out continuationTask);
            }
            return ProxyV2.ErrorEvent(requestID, returnValue, ref continuationTask);
        }
    }
}
