/*
 * Hosts a named-pipe WCF service that takes external-control commands and hands each one to a
 * device object, reporting how each call went as a SiLA return value. Quick queries and settings
 * answer at once. Device commands run in the background through Accept: they reply
 * AsynchronousCommandAccepted immediately, and later send the result and any data to the connected
 * event receiver proxy. A single host instance is shared by concurrent calls, so the call counter
 * is updated with Interlocked. The state, lock and PMS fields are shared the same way. The
 * expected order is construct, Open, CreateFep and SetDelig, with Close or Dispose at the end;
 * until SetDelig runs, every operation that touches the device blocks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.IRobotService;
using Welbetor.LS.ICM.Model.Models.Robot;
using Welbetor.LS.ICM.Util;
using Welbetor.LS.ICM.Util.IPC;
using Welbetor.LS.ICM.Util.Service;

namespace Welbetor.LS.ICM.OperationWindowICM.Commands.Robot
{
    /// <summary>
    /// The main program's side of external control. The ExternalController (009) relays a
    /// scheduler's SiLA commands to this host over a named pipe; each operation is handed to the
    /// device (RobotCommand). Device commands answer at once with AsynchronousCommandAccepted and
    /// send their result, with the data they make, as a ResponseEvent to the ExternalController's
    /// event receiver (its pipe address comes with LockDevice and Reset), which passes it on to the
    /// scheduler.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class RobotServiceHost : IInternalCommandService, IDisposable
    {
        /// <summary>The ExternalController, in the program folder.</summary>
        public const string EXTERNAL_CONTROLLER_FILE_NAME = "Welbetor.LS.ICM.ExternalController.exe";

        /// <summary>The SiLA device class of this device (the ExternalController's own answers carry it too).</summary>
        public const int DEVICE_CLASS_ID = 4;

        /// <summary>
        /// Device commands receive data by ref so they can return a data string; Accept starts it
        /// as empty and forwards whatever the command leaves in it with the ResponseEvent.
        /// </summary>
        private delegate SiLAReturnValue DeviceCommand(ref string data);

        /// <summary>
        /// The same maker is handed to the device in SetDelig, so answers built here and by the
        /// device carry the same device class id.
        /// </summary>
        private readonly ReturnValueMaker returnValueMaker = new ReturnValueMaker { DeviceClassID = DEVICE_CLASS_ID };
        /// <summary>
        /// Starts unset; the Device getter blocks on it until SetDelig, or Close, sets it.
        /// </summary>
        private readonly ManualResetEventSlim deviceSet = new ManualResetEventSlim(false);
        private IExternalDeviceControlable device;
        private ServiceHost serviceHost;
        private ServeceProxyManager<IEventService> eventReceiver;
        private Process externalController;
        private bool isApplicationExit;
        /// <summary>
        /// Changed only with Interlocked in Accept, because calls run concurrently; GetStatus
        /// reports busy while it is above zero.
        /// </summary>
        private int runningCommandCount;
        /// <summary>
        /// Set by Initialize, InternalReset and successful Accept commands; GetStatus reports it
        /// only when the device is neither interlocked nor busy.
        /// </summary>
        private State state = State.startup;
        private string deviceId;
        /// <summary>
        /// Non-null means locked; set by InternalLockDevice and cleared by UnlockDevice.
        /// </summary>
        private string lockId;
        private string pmsId;

        /// <summary>
        /// pipeAddress: the one the /EXTCTRL switch gave (the ExternalController that started this
        /// program calls it again); none makes a new one.
        /// </summary>
        public RobotServiceHost(string pipeAddress)
        {
            Address = string.IsNullOrEmpty(pipeAddress) ? "net.pipe://localhost/" + Guid.NewGuid().ToString() : pipeAddress;
        }

        /// <summary>The pipe address this host answers on.</summary>
        public string Address { get; }

        /// <summary>Operations wait until the device is handed in (SetDelig).</summary>
        private IExternalDeviceControlable Device
        {
            get
            {
                // Wait has no timeout, so an operation called before SetDelig waits indefinitely.
                deviceSet.Wait();
                return device;
            }
        }

        public void Open()
        {
            // The host is given this instance, which fits InstanceContextMode.Single: every call
            // on the endpoint reaches this one object.
            serviceHost = new ServiceHost(this);
            serviceHost.AddServiceEndpoint(typeof(IInternalCommandService), BindingCreator.CreateBinding(BindingCreator.BindingMode.Pipe), Address);
            serviceHost.Open();
        }

        /// <summary>
        /// Joins the ExternalController: the one whose process id came with /EXTCTRL, else a new one
        /// started with this host's address, the address it hosts for the scheduler, this program
        /// (which it starts again when the program can't serve), the event receiver's certificate
        /// serial number and the interface version (V1 or V2).
        /// </summary>
        public void CreateFep(Uri serviceUri, int? processId, string crlSerialNumberOfEventReceiver, string version)
        {
            // A lifted comparison with a null processId is false, so null, zero or a negative id
            // all fall through and start a new process.
            if (processId > 0)
            {
                // Process.GetProcessById throws ArgumentException if no process has that id.
                externalController = Process.GetProcessById(processId.Value);
                return;
            }
            var arguments = new[] { Address, serviceUri.OriginalString, Assembly.GetEntryAssembly().Location, crlSerialNumberOfEventReceiver ?? string.Empty, version };
            var launcher = new ProcessLauncher { ErrorAct = ex => Provider.Current.WriteLog(new HandledException { InnerException = ex }) };
            if (!launcher.TryLaunch(Path.Combine(FolderUtil.GetAppStartupFolder(), EXTERNAL_CONTROLLER_FILE_NAME), string.Join(" ", arguments.Select(a => "\"" + a + "\""))))
            {
                throw new InvalidOperationException(EXTERNAL_CONTROLLER_FILE_NAME + " could not be started.");
            }
            externalController = launcher.Process;
        }

        /// <summary>Hands in the device the operations go to.</summary>
        public void SetDelig(IExternalDeviceControlable device)
        {
            // The maker is assigned before the device is stored and the event is set, so any call
            // that Wait releases finds a device that already has it.
            device.ReturnValueMaker = returnValueMaker;
            this.device = device;
            deviceSet.Set();
        }

        /// <summary>
        /// Ends the hosting. The ExternalController ends with it, unless the program exits at its
        /// request (ApplicationExit): then it starts the program again.
        /// </summary>
        public void Close()
        {
            // Set first so that calls blocked in the Device getter are released rather than left
            // waiting while the host shuts down.
            deviceSet.Set();
            if (serviceHost != null)
            {
                try
                {
                    // Close can throw CommunicationException when the host is faulted; Abort then
                    // tears it down without a graceful close.
                    serviceHost.Close();
                }
                catch (CommunicationException)
                {
                    serviceHost.Abort();
                }
                serviceHost = null;
            }
            eventReceiver?.Dispose();
            eventReceiver = null;
            if (externalController != null)
            {
                // The Process object is disposed in every case. The process itself is killed only
                // when ApplicationExit was not called and it is still running.
                using (externalController)
                {
                    if (!isApplicationExit && !externalController.HasExited)
                    {
                        externalController.Kill();
                    }
                }
                externalController = null;
            }
        }

        public void Dispose()
        {
            Close();
        }

        #region ICommandService

        public SiLAReturnValue Abort(int requestID, string lockID)
        {
            // The state moves to idle only when the device returns Ok, and that happens later, in
            // the background task.
            return Accept(requestID, (ref string data) => Device.Abort(), State.idle);
        }

        public SiLAReturnValue DoContinue(int requestID, string lockID)
        {
            return Accept(requestID, (ref string data) => Device.DoContinue(), State.idle);
        }

        public SiLAReturnValue GetDeviceIdentification(int requestID, out SiLA_DeviceIdentification deviceDescription)
        {
            // Read once so the call waits on deviceSet once and all four values come from the same
            // device.
            var target = Device;
            deviceDescription = new SiLA_DeviceIdentification
            {
                DeviceManufacturer = target.DeviceManufacturer,
                DeviceName = target.DeviceName,
                DeviceSerialNumber = target.DeviceSerialNumber,
                DeviceFirmwareVersion = target.DeviceFirmwareVersion,
            };
            return returnValueMaker.MakeReturnValue(ReturnCodes.Ok, nameof(GetDeviceIdentification));
        }

        /// <summary>
        /// The state: in error while the device is interlocked, busy while a device command runs,
        /// else the one the last Reset, Initialize, Pause, DoContinue or Abort left.
        /// </summary>
        public SiLAReturnValue GetStatus(int requestID, out string deviceId, out State state, out CommandDescription[] subStates, out bool locked, out string PMSId, out DateTime currentTime)
        {
            deviceId = this.deviceId;
            // Interlock takes precedence over busy, and busy over the stored state. For example,
            // with one command running and no interlock, the result is busy whatever state holds.
            state = Device.IsInterLocked ? State.inError : runningCommandCount > 0 ? State.busy : this.state;
            subStates = new CommandDescription[0];
            locked = lockId != null;
            PMSId = pmsId;
            // Local time, not UTC.
            currentTime = DateTime.Now;
            return returnValueMaker.MakeReturnValue(ReturnCodes.Ok, nameof(GetStatus));
        }

        public SiLAReturnValue Initialize(int requestID, string lockID)
        {
            // Only the reported state changes; the device is not called.
            state = State.idle;
            return returnValueMaker.MakeReturnValue(ReturnCodes.Ok, nameof(Initialize));
        }

        public SiLAReturnValue LockDevice(int requestID, string lockID, string lockTimeout, string eventReceiverURI, string PMSId)
        {
            // The null internal address makes ConnectEventReceiver return at once, so any receiver
            // already connected is kept.
            return InternalLockDevice(requestID, lockID, lockTimeout, null, eventReceiverURI, PMSId);
        }

        public SiLAReturnValue Pause(int requestID, string lockID)
        {
            return Accept(requestID, (ref string data) => Device.Pause(), State.paused);
        }

        public SiLAReturnValue Reset(int requestID, string lockID, string deviceId, string eventReceiverURI, string PMSId, string errorHandlingTimeout, bool simulationMode)
        {
            // As with LockDevice, the null address keeps the current event receiver.
            return InternalReset(requestID, lockID, deviceId, null, eventReceiverURI, PMSId, errorHandlingTimeout, simulationMode);
        }

        public SiLAReturnValue UnlockDevice(int requestID, string lockID)
        {
            // Cleared whatever lockID is passed.
            lockId = null;
            return returnValueMaker.MakeReturnValue(ReturnCodes.Ok, nameof(UnlockDevice));
        }

        #endregion

        #region ICommandServiceV1, V2

        public SiLAReturnValue CloseDoor(int requestID, string lockID)
        {
            // No stateOnSuccess, so the stored state is unchanged; GetStatus shows busy only while
            // the command runs.
            return Accept(requestID, (ref string data) => Device.CloseDoor());
        }

        public SiLAReturnValue ExecuteMethod(int requestID, string lockID, string methodName, int? priority)
        {
            // The parameters are checked only when the name is Ok; either failure is returned
            // synchronously and no background command starts.
            var check = Device.CheckMethodName(methodName);
            if (check.returnCode == (int)ReturnCodes.Ok)
            {
                check = Device.CheckMethodParameter(methodName);
            }
            if (check.returnCode != (int)ReturnCodes.Ok)
            {
                return check;
            }
            return Accept(requestID, (ref string data) => Device.ExecuteMethod(methodName, ref data));
        }

        public SiLAReturnValue GetParameters(int requestID, string lockID)
        {
            return Accept(requestID, (ref string data) => Device.GetParameters(ref data));
        }

        public SiLAReturnValue OpenDoor(int requestID, string lockID)
        {
            return Accept(requestID, (ref string data) => Device.OpenDoor());
        }

        public SiLAReturnValue PrepareForInput(int requestID, string lockID, int? position)
        {
            // Answered synchronously with ReturnCodes.Other through NotSupported.
            return NotSupported(nameof(PrepareForInput));
        }

        public SiLAReturnValue PrepareForOutput(int requestID, string lockID, int? position)
        {
            return NotSupported(nameof(PrepareForOutput));
        }

        public SiLAReturnValue SetParameters(int requestID, string lockID, string paramsXML)
        {
            ParameterSet parameters;
            try
            {
                // Only an InvalidOperationException from deserialization is turned into an
                // InvalidData answer carrying its message.
                parameters = (ParameterSet)IRobotService.Util.DeserializeXML(paramsXML, typeof(ParameterSet));
            }
            catch (InvalidOperationException ex)
            {
                return returnValueMaker.MakeReturnValue(ReturnCodes.InvalidData, nameof(SetParameters) + ": " + ex.Message);
            }
            // Parameters are validated synchronously, so a rejected set never reaches Accept.
            var check = Device.CheckParameter(parameters);
            if (check.returnCode != (int)ReturnCodes.Ok)
            {
                return check;
            }
            return Accept(requestID, (ref string data) => Device.SetParameters(parameters));
        }

        /// <summary>The ExternalController restarts the program itself; it never asks here.</summary>
        public SiLAReturnValue RestartSoftware()
        {
            return NotSupported(nameof(RestartSoftware));
        }

        #endregion

        #region IInternalCommandService

        public SiLAReturnValue InternalLockDevice(int requestID, string lockID, string lockTimeout, string internalAddr, string eventReceiverURI, string PMSId)
        {
            // The receiver is connected before the lock is recorded, and only when an internal
            // address is given.
            ConnectEventReceiver(internalAddr);
            lockId = lockID;
            pmsId = PMSId;
            // The reply is named after LockDevice so it reads the same as the public operation.
            return returnValueMaker.MakeReturnValue(ReturnCodes.Ok, nameof(LockDevice));
        }

        /// <summary>The held parameters are dropped; a simulation has no device here.</summary>
        public SiLAReturnValue InternalReset(int requestID, string lockID, string deviceId, string internalAddr, string eventReceiverURI, string PMSId, string errorHandlingTimeout, bool simulationMode)
        {
            // Rejected before any field or device state changes.
            if (simulationMode)
            {
                return NotSupported("simulationMode");
            }
            ConnectEventReceiver(internalAddr);
            this.deviceId = deviceId;
            pmsId = PMSId;
            // The device's held parameters are reset before the state becomes standby.
            Device.ResetHoldingParamerter();
            state = State.standby;
            return returnValueMaker.MakeReturnValue(ReturnCodes.Ok, nameof(Reset));
        }

        public SiLAReturnValue ServiceCanExecute(ref bool canexecute)
        {
            canexecute = Device.CanExecuteDevice();
            return returnValueMaker.MakeReturnValue(ReturnCodes.Ok, nameof(ServiceCanExecute));
        }

        public SiLAReturnValue ApplicationExit()
        {
            // The flag is set before the device is told to exit, so a later Close leaves the
            // controller process running.
            isApplicationExit = true;
            Device.ApplicationExit();
            return returnValueMaker.MakeReturnValue(ReturnCodes.Ok, nameof(ApplicationExit));
        }

        public SiLAReturnValue GetExternalControlArguments(ref string args)
        {
            args = Device.GetExternalControlArguments();
            return returnValueMaker.MakeReturnValue(ReturnCodes.Ok, nameof(GetExternalControlArguments));
        }

        public SiLAReturnValue CheckURI(string uri)
        {
            return Uri.TryCreate(uri, UriKind.Absolute, out _)
                ? returnValueMaker.MakeReturnValue(ReturnCodes.Ok, nameof(CheckURI))
                : returnValueMaker.MakeReturnValue(ReturnCodes.InvalidData, nameof(CheckURI) + ": not an absolute URI: " + uri);
        }

        public bool KeepAlive()
        {
            // A call that returns at all shows the host is reachable; the value is constant.
            return true;
        }

        #endregion

        /// <summary>
        /// Runs a device command in the background and answers at once. Its result goes to the
        /// event receiver as the response to requestID; a successful one leaves stateOnSuccess.
        /// </summary>
        private SiLAReturnValue Accept(int requestID, DeviceCommand command, State? stateOnSuccess = null)
        {
            // The counter is incremented before Task.Run, so a GetStatus arriving right after the
            // accepted reply already sees busy.
            Interlocked.Increment(ref runningCommandCount);
            Task.Run(() =>
            {
                var data = string.Empty;
                SiLAReturnValue result;
                try
                {
                    // Any exception from the command is turned into a ReturnCodes.Other result
                    // that carries its messages, and that result is still sent as the response.
                    result = command(ref data);
                    if (result.returnCode == (int)ReturnCodes.Ok && stateOnSuccess.HasValue)
                    {
                        state = stateOnSuccess.Value;
                    }
                }
                catch (Exception ex)
                {
                    result = returnValueMaker.MakeReturnValue(ReturnCodes.Other, ExceptionUtil.MakeExceptionAndInnerExceptionMessage(ex).ToString());
                }
                finally
                {
                    // The counter is decremented in finally, before the response is sent, so
                    // status is no longer busy when the event receiver gets the result.
                    Interlocked.Decrement(ref runningCommandCount);
                }
                try
                {
                    // With no receiver connected, or no proxy, the result is not sent anywhere.
                    // Communication failures are logged rather than rethrown.
                    eventReceiver?.ServiceProxy?.ResponseEvent(requestID, result, data);
                }
                catch (CommunicationException ex)
                {
                    Provider.Current.WriteLog(new HandledException { InnerException = ex });
                }
            });
            // This reply is the same whatever the command later returns; the real outcome arrives
            // only through the ResponseEvent.
            return returnValueMaker.MakeReturnValue(ReturnCodes.AsynchronousCommandAccepted, "accepted");
        }

        private void ConnectEventReceiver(string address)
        {
            // A null or empty address leaves the current connection, if any, in place.
            if (string.IsNullOrEmpty(address))
            {
                return;
            }
            // Only one receiver is kept: the previous one is disposed before the replacement
            // connects.
            eventReceiver?.Dispose();
            eventReceiver = new ServeceProxyManager<IEventService>
            {
                Address = address,
                BindingMode = BindingCreator.BindingMode.Pipe,
                ErrorAct = ex => Provider.Current.WriteLog(new HandledException { InnerException = ex }),
            };
            eventReceiver.Connect();
        }

        private SiLAReturnValue NotSupported(string name)
        {
            return returnValueMaker.MakeReturnValue(ReturnCodes.Other, name + " is not supported by this device.");
        }
    }
}
