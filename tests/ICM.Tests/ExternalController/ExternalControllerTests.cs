/*
 * Hosts the external device control service and scheduler event receivers over BasicHttpBinding on
 * free local ports, and calls them through WCF proxies or the service classes directly. The
 * service classes, created here with no arguments, reach the ConnectionManager placed in
 * ConnectionManagerHolder, and the Version set before connecting picks the V1 or V2 event
 * contract. Without an internal controller, commands come back with the Other return code; the
 * tests check how that result, error events and continuation tasks reach the scheduler. A last
 * test checks the certificate policy that matches an event receiver by serial.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using Welbetor.LS.ICM.ExternalController;
using Welbetor.LS.ICM.IRobotService;
using Welbetor.LS.ICM.Util.Service;
using Xunit;

namespace ICM.Tests.ExternalController
{
    /// <summary>
    /// The helper's hosts and proxies over HTTP on this machine (Mono has no named-pipe channels,
    /// so the internal controller, always reached over a pipe, is absent here).
    /// </summary>
    public class ExternalControllerTests : IDisposable
    {
        /// <summary>
        /// A new manager for each test; the constructor makes it the holder's instance.
        /// </summary>
        private readonly ConnectionManager manager = new ConnectionManager();
        /// <summary>
        /// Set only by ConnectScheduler, so Dispose checks it for null.
        /// </summary>
        private ServiceHost receiverHost;

        public ExternalControllerTests()
        {
            ConnectionManagerHolder.Instance = manager;
        }

        public void Dispose()
        {
            // The holder is reset last so no later test finds this disposed manager.
            manager.Abort();
            manager.Dispose();
            manager.ExternalDeviceControlHostV2?.Dispose();
            receiverHost?.Abort();
            ConnectionManagerHolder.Instance = null;
        }

        /// <summary>
        /// Binding to port 0 lets the system choose a free port; stopping the listener frees it for
        /// the service host that takes the address next.
        /// </summary>
        private static string LocalAddress(string path)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "http://localhost:" + port + "/" + path;
        }

        /// <summary>Hosts a scheduler's event receiver and connects the manager to it.</summary>
        private void ConnectScheduler<TContract>(object receiver)
        {
            var address = LocalAddress("events");
            // Hosting an existing instance needs the service class marked
            // InstanceContextMode.Single, as both schedulers are, and lets the test read the
            // fields that the calls set.
            receiverHost = new ServiceHost(receiver);
            receiverHost.AddServiceEndpoint(typeof(TContract), new BasicHttpBinding(), address);
            receiverHost.Open();
            // The error callback rethrows so a failed connection fails the test.
            manager.ConnectToExternalEventReceiver(address, ex => throw ex);
        }

        [Fact]
        public void LockDevice_ThroughTheExternalHost_WithoutInternalController_ReturnsOtherError()
        {
            // Set before hosting, as it is before connecting the schedulers below.
            manager.Version = "V2";
            var address = LocalAddress("sila");
            manager.RunExternalDeviceControlHost(address, ex => throw ex);
            var client = ChannelFactory<ICommandServiceV2>.CreateChannel(new BasicHttpBinding(), new EndpointAddress(address));
            try
            {
                var ret = client.LockDevice(1, "lock", "PT1M", "http://localhost/receiver", "PMS");

                Assert.Equal((int)ReturnCodes.Other, ret.returnCode);
                // The reply still carries device class 4, a zero duration of PT0S, and the
                // exception named in its message.
                Assert.Equal(4, ret.deviceClass);
                Assert.Equal("PT0S", ret.duration);
                Assert.Contains("Exception", ret.message);
            }
            finally
            {
                ((ICommunicationObject)client).Abort();
            }
        }

        [Fact]
        public void ErrorEvent_ToAV1Scheduler_ReturnsItsSelectedTask()
        {
            manager.Version = "V1";
            var scheduler = new SchedulerV1();
            ConnectScheduler<IEventServiceV1>(scheduler);
            var task = "<ContinuationTask />";

            // Request 7 with an Other error; the V1 contract returns its task as an out value,
            // which comes back into task.
            var ret = new EventReceiverService2().ErrorEvent(7, new SiLAReturnValue { returnCode = (int)ReturnCodes.Other }, ref task);

            Assert.Equal(7, scheduler.LastRequestID);
            Assert.Equal("<SelectedTask>RETRY</SelectedTask>", task);
            Assert.Equal((int)ReturnCodes.Ok, ret.returnCode);
        }

        [Fact]
        public void ErrorEvent_ToAV2Scheduler_PassesTheContinuationTaskBothWays()
        {
            // The V2 contract takes the task by ref, so the scheduler sees the task sent and
            // appends request ID 8 to it, and the result returns to the caller.
            manager.Version = "V2";
            ConnectScheduler<IEventServiceV2>(new SchedulerV2());
            var task = "<ContinuationTask />";

            new EventReceiverService2().ErrorEvent(8, new SiLAReturnValue(), ref task);

            Assert.Equal("<ContinuationTask />8", task);
        }

        [Fact]
        public void Reset_WithoutInternalController_ReportsTheErrorToTheConnectedScheduler()
        {
            manager.Version = "V2";
            var scheduler = new SchedulerV2();
            ConnectScheduler<IEventServiceV2>(scheduler);

            // Reset fails without an internal controller, and the failure is also sent to the
            // scheduler as a status event, with the device ID given in the call and the same
            // message.
            var ret = new SilaDeviceService().Reset(3, "lock", "ICM", "http://localhost/receiver", "PMS", "PT10S", false);

            Assert.Equal((int)ReturnCodes.Other, ret.returnCode);
            Assert.Equal("ICM", scheduler.StatusDeviceID);
            Assert.Equal(ret.message, scheduler.StatusMessage);
        }

        /// <summary>A self-signed certificate of an HTTPS event receiver, serial 1A2B3C4D.</summary>
        private const string ReceiverCertificate =
            "MIIBajCCARGgAwIBAgIEGis8TTAKBggqhkjOPQQDAjATMREwDwYDVQQDDAhyZWNlaXZlcjAeFw0yNjEyMTMyMDAwMDhaFw0zNjEy" +
            "MTAyMDAwMDhaMBMxETAPBgNVBAMMCHJlY2VpdmVyMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEBLsklkKFwD1OOqErYuQorjE/" +
            "WHIbCo5Fd/h9Mdn5I6T35VPU12tt9UT4a0DShHWsG4C2ntQ1ZcTftPRXbfC0XaNTMFEwHQYDVR0OBBYEFO3QBOUcQJJDq3yCwBI3" +
            "zZA05M6RMB8GA1UdIwQYMBaAFO3QBOUcQJJDq3yCwBI3zZA05M6RMA8GA1UdEwEB/wQFMAMBAf8wCgYIKoZIzj0EAwIDRwAwRAIg" +
            "SlWRaIFaN6pKCb860bn6OKpsKudozdHiy67Xkmn8BHACIEjVxwfHv0GbUMJhFZVMQ1em/7E2uxyuisJAI+tSPTew";

        [Fact]
        public void CertificatePolicy_AcceptsOnlyTheReceiverWithTheGivenSerial()
        {
            // The certificate is parsed from its base64 DER bytes.
            var certificate = new X509Certificate(Convert.FromBase64String(ReceiverCertificate));
            // Chain errors, as a self-signed certificate gives, are passed to the first check.
            var untrusted = SslPolicyErrors.RemoteCertificateChainErrors;

            // A serial given in lower case with spaces still matches and is accepted despite the
            // chain errors; a different serial is refused even with no policy errors.
            Assert.True(new ConfirmCertificatePolicy { Serial = "1a 2b 3c 4d" }.Validate(null, certificate, null, untrusted));
            Assert.False(new ConfirmCertificatePolicy { Serial = "1A2B3C4E" }.Validate(null, certificate, null, SslPolicyErrors.None));
        }

        [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
        private class SchedulerV1 : IEventServiceV1
        {
            /// <summary>
            /// Public so the test reads the request ID back from the single hosted instance.
            /// </summary>
            public int LastRequestID;
            public SiLAReturnValue DataEvent(int requestID, string datavalue) => null;
            public SiLAReturnValue StatusEvent(string deviceID, SiLAReturnValue returnValue, string eventDescription) => null;
            public SiLAReturnValue ResponseEvent(int requestID, SiLAReturnValue returnValue, string responseData) => null;
            public SiLAReturnValue ErrorEvent(int requestID, SiLAReturnValue returnValue, out string continuationTask)
            {
                LastRequestID = requestID;
                continuationTask = "<SelectedTask>RETRY</SelectedTask>";
                return new SiLAReturnValue { returnCode = (int)ReturnCodes.Ok };
            }
        }

        [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
        private class SchedulerV2 : IEventServiceV2
        {
            public string StatusDeviceID;
            public string StatusMessage;
            public SiLAReturnValue DataEvent(int requestID, string datavalue) => null;
            public SiLAReturnValue StatusEvent(string deviceID, SiLAReturnValue returnValue, string eventDescription)
            {
                StatusDeviceID = deviceID;
                StatusMessage = returnValue.message;
                return new SiLAReturnValue { returnCode = (int)ReturnCodes.Ok };
            }
            public SiLAReturnValue ResponseEvent(int requestID, SiLAReturnValue returnValue, string responseData) => null;
            public SiLAReturnValue ErrorEvent(int requestID, SiLAReturnValue returnValue, ref string continuationTask)
            {
                // Appending the ID makes the round trip of the ref value visible.
                continuationTask += requestID;
                return new SiLAReturnValue { returnCode = (int)ReturnCodes.Ok };
            }
        }
    }
}
