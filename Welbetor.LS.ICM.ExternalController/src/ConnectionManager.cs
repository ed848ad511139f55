/*
 * Holds the program's service connections: a pipe host that receives events from the internal
 * device, a proxy that sends commands to that device, a host that accepts commands from outside,
 * and a proxy that forwards events to an outside receiver. Each outside endpoint comes in a V1 and
 * a V2 form, and Version decides which one the Run and Connect methods build, so Version must be
 * set before those calls. Each Run or Connect method first tears down the connection it replaces,
 * so calling it again swaps that connection instead of adding another. Outside endpoints get their
 * binding from the address scheme, while the internal endpoints use named pipes.
 */
using System;
using System.Diagnostics;
using Welbetor.LS.ICM.IRobotService;
using Welbetor.LS.ICM.Model.Models.Robot;
using Welbetor.LS.ICM.Util.Service;

namespace Welbetor.LS.ICM.ExternalController
{
    /// <summary>
    /// One instance is shared through ConnectionManagerHolder.Instance, so the service classes and
    /// the startup code all act on the same connections.
    /// </summary>
    class ConnectionManager : IDisposable
    {
        /// <summary>
        /// Its pipe address is handed to the internal device by LockDevice and Reset, so the device
        /// sends its events here and EventReceiverService2 passes them on.
        /// </summary>
        public ServiceHostManager<EventReceiverService2, IEventService> InternalEventReceiverHost { get; private set; }
        /// <summary>
        /// SilaDeviceService forwards incoming commands through ServiceProxy of this manager; it is
        /// null between DisposeInternalDeviceControl and the next ConnectToInternalDeviceControl.
        /// </summary>
        public ServeceProxyManager<IInternalCommandService> InternalDeviceControl { get; private set; }
        /// <summary>
        /// Only one of the two host properties is filled by RunExternalDeviceControlHost, the V1
        /// one when IsV2Version is false.
        /// </summary>
        public ServiceHostManager<SilaDeviceService, ICommandServiceV1> ExternalDeviceControlHostV1 { get; private set; }
        public ServiceHostManager<SilaDeviceService, ICommandServiceV2> ExternalDeviceControlHostV2 { get; private set; }
        /// <summary>
        /// As with the hosts, only the V1 or the V2 receiver is built per connect; the other stays
        /// null, which EventReceiverService2 relies on through its null-conditional reads.
        /// </summary>
        public ServeceProxyManager<IEventServiceV1> ExternalEventReceiverV1 { get; private set; }
        public ServeceProxyManager<IEventServiceV2> ExternalEventReceiverV2 { get; private set; }
        /// <summary>
        /// Program clears this at the start of each wait; Reset and RestartSoftware set it so that
        /// the wait loop keeps running after the parent process is gone.
        /// </summary>
        public bool IsResumeMode { get; set; }
        public string ResumeFilePath { get; set; }
        /// <summary>
        /// Process started by the last restart; later restarts kill it instead of the original
        /// parent, and Program waits on it.
        /// </summary>
        public Process ResumedProcess { get; set; }
        public string Version { get; set; }
        private const string V2 = "V2";
        public bool IsV2Version
        {
            get
            {
                // Exact, case-sensitive match: "V2" selects V2, while "v2", null or any other text
                // falls through to V1.
                return Version == V2;
            }
        }

        public void RunInternalEventReceiverHost(Action<Exception> errorAct)
        {
            DisposeInternalEventReceiverHost();

            InternalEventReceiverHost = new ServiceHostManager<EventReceiverService2, IEventService>()
            {
                Address = "net.pipe://localhost/" + Guid.NewGuid().ToString(),
                BindingMode = BindingCreator.BindingMode.Pipe,
                ErrorAct = errorAct
            };
            InternalEventReceiverHost.Run();
        }
        public void ConnectToInternalDeviceControl(string address, Action<Exception> errorAct)
        {
            // Aborting before disposing drops the old proxy's channel at once before the
            // replacement is built.
            AbortInternalDeviceControl();
            DisposeInternalDeviceControl();

            InternalDeviceControl = new ServeceProxyManager<IInternalCommandService>()
            {
                Address = address,
                BindingMode = BindingCreator.BindingMode.Pipe,
                ErrorAct = errorAct
            };
            InternalDeviceControl.Connect();
            // The lambda reads the InternalDeviceControl property each time it runs, so a
            // keep-alive calls KeepAlive on whichever proxy is current at that moment.
            InternalDeviceControl.KeepAliveAct = () =>
            {
                InternalDeviceControl.ServiceProxy.KeepAlive();
            };
        }
        public void RunExternalDeviceControlHost(string address, Action<Exception> errorAct)
        {
            DisposeExternalDeviceControlHost();

            // Branch on Version; both branches pass errorAct straight through, so failures inside
            // the host reach the caller's handler.
            if (IsV2Version)
            {
                ExternalDeviceControlHostV2 = new ServiceHostManager<SilaDeviceService, ICommandServiceV2>()
                {
                    Address = address,
                    BindingMode = GetBindingMode(address),
                    ErrorAct = errorAct
                };
                ExternalDeviceControlHostV2.Run();
            }
            else
            {
                ExternalDeviceControlHostV1 = new ServiceHostManager<SilaDeviceService, ICommandServiceV1>()
                {
                    Address = address,
                    BindingMode = GetBindingMode(address),
                    ErrorAct = errorAct
                };
                ExternalDeviceControlHostV1.Run();
            }
        }
        /// <summary>
        /// Called on every LockDevice and Reset with the caller's event URI, so the newest request
        /// decides where events are forwarded.
        /// </summary>
        public void ConnectToExternalEventReceiver(string address, Action<Exception> errorAct)
        {
            AbortExternalEventReceiver();
            DisposeExternalEventReceiver();

            if (IsV2Version)
            {
                ExternalEventReceiverV2 = new ServeceProxyManager<IEventServiceV2>()
                {
                    Address = address,
                    BindingMode = GetBindingMode(address),
                    ErrorAct = errorAct
                };
                ExternalEventReceiverV2.Connect();
            }
            else
            {
                ExternalEventReceiverV1 = new ServeceProxyManager<IEventServiceV1>()
                {
                    Address = address,
                    BindingMode = GetBindingMode(address),
                    ErrorAct = errorAct
                };
                ExternalEventReceiverV1.Connect();
            }
        }

        /// <summary>
        /// Chooses the binding by scheme: "http" gives basic HTTP, "https" gives basic HTTPS, and
        /// anything else, including an unparsable address, gives a named pipe.
        /// </summary>
        private BindingCreator.BindingMode GetBindingMode(string addr)
        {
            var ret = BindingCreator.BindingMode.Pipe;
            Uri uri = null;
            if (Uri.TryCreate(addr, UriKind.Absolute, out uri))
            {
                if (uri.Scheme == "http")
                {
                    ret = BindingCreator.BindingMode.Http;
                }
                else if (uri.Scheme == "https")
                {
                    ret = BindingCreator.BindingMode.Https;
                }
            }
            return ret;
        }

        /// <summary>
        /// Each helper nulls what it disposed, so a second call finds nothing left to dispose.
        /// </summary>
        public void Dispose()
        {
            DisposeInternalDeviceControl();
            DisposeExternalEventReceiver();
            DisposeInternalEventReceiverHost();
        }
        /// <summary>
        /// Abort only cuts the proxies; Program calls it before the using block runs Dispose.
        /// </summary>
        public void Abort()
        {
            AbortInternalDeviceControl();
            AbortExternalEventReceiver();
        }

        public void AbortInternalDeviceControl()
        {
            if (InternalDeviceControl != null)
            {
                InternalDeviceControl.AbortServiceProxy();
            }
        }
        private void AbortExternalEventReceiver()
        {
            if (ExternalEventReceiverV1 != null)
            {
                ExternalEventReceiverV1.AbortServiceProxy();
            }
            if (ExternalEventReceiverV2 != null)
            {
                ExternalEventReceiverV2.AbortServiceProxy();
            }
        }

        public void DisposeInternalDeviceControl()
        {
            if (InternalDeviceControl != null)
            {
                // The empty using block disposes the manager at once; nulling it afterwards keeps
                // later null checks from touching the disposed object.
                using (InternalDeviceControl) { }
                InternalDeviceControl = null;
            }
        }
        private void DisposeExternalEventReceiver()
        {
            if (ExternalEventReceiverV1 != null)
            {
                using (ExternalEventReceiverV1) { }
                ExternalEventReceiverV1 = null;
            }
            if (ExternalEventReceiverV2 != null)
            {
                using (ExternalEventReceiverV2) { }
                ExternalEventReceiverV2 = null;
            }
        }
        private void DisposeInternalEventReceiverHost()
        {
            if (InternalEventReceiverHost != null)
            {
                using (InternalEventReceiverHost) { }
                InternalEventReceiverHost = null;
            }
        }
        private void DisposeExternalDeviceControlHost()
        {
            // Both versions are checked because a Version change between calls could leave either
            // one filled.
            if (ExternalDeviceControlHostV1 != null)
            {
                using (ExternalDeviceControlHostV1) { }
                ExternalDeviceControlHostV1 = null;
            }
            if (ExternalDeviceControlHostV2 != null)
            {
                using (ExternalDeviceControlHostV2) { }
                ExternalDeviceControlHostV2 = null;
            }
        }
    }
}
