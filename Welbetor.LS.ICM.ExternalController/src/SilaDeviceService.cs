/*
 * Implements the outside command contracts by forwarding each command to the internal device
 * through the shared manager's InternalDeviceControl proxy. LockDevice and Reset first connect the
 * outside event receiver given by the caller and then pass the internal pipe host's address along,
 * so device events reach EventReceiverService2 and are relayed outward. Reset, and RestartSoftware
 * without condition, can shut down the parent process, launch the resume executable with the
 * current process id and internal address, and reconnect the proxy, setting IsResumeMode so
 * Program waits on the new process. Failures in LockDevice and Reset come back as a return value
 * with code ReturnCodes.Other instead of an exception.
 */
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Welbetor.LS.ICM.IRobotService;
using Welbetor.LS.ICM.Model.Models.Robot;
using Welbetor.LS.ICM.Util.IPC;
using Welbetor.LS.ICM.Util.Service;

namespace Welbetor.LS.ICM.ExternalController
{
    public class SilaDeviceService : ICommandService, ICommandServiceV2, ICommandServiceV1
    {
        /// <summary>
        /// Sent as deviceClass in every return value this class builds itself.
        /// </summary>
        private const int DeviceClassID = 4;

        public IInternalCommandService DeviceControler
        {
            get
            {
                // Read on each call, so commands follow the proxy that
                // ConnectToInternalDeviceControl last built.
                return ConnectionManagerHolder.Instance.InternalDeviceControl.ServiceProxy;
            }
        }

        /// <summary>
        /// Wraps a value in double quotes with Windows command-line escaping; null becomes "".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            // Backslashes directly before a quote are doubled and the quote escaped: a\"b becomes
            // a\\\"b, and a"b becomes a\"b.
            var escaped = Regex.Replace(value ?? string.Empty, @"(\\*)""", @"$1$1\""");
            // Trailing backslashes are doubled so they do not escape the closing quote: C:\dir\
            // becomes "C:\dir\\".
            escaped = Regex.Replace(escaped, @"(\\+)$", @"$1$1");
            return "\"" + escaped + "\"";
        }

        public SiLAReturnValue Abort(int requestID, string lockID)
        {
            return DeviceControler.Abort(requestID, lockID);
        }

        public SiLAReturnValue DoContinue(int requestID, string lockID)
        {
            return DeviceControler.DoContinue(requestID, lockID);
        }

        public SiLAReturnValue GetDeviceIdentification(int requestID, out SiLA_DeviceIdentification deviceDescription)
        {
            return DeviceControler.GetDeviceIdentification(requestID, out deviceDescription);
        }

        public SiLAReturnValue GetStatus(int requestID, out string deviceId, out State state, out CommandDescription[] subStates, out bool locked, out string PMSId, out DateTime currentTime)
        {
            return DeviceControler.GetStatus(requestID, out deviceId, out state, out subStates, out locked, out PMSId, out currentTime);
        }

        public SiLAReturnValue Initialize(int requestID, string lockID)
        {
            return DeviceControler.Initialize(requestID, lockID);
        }

        public SiLAReturnValue LockDevice(int requestID, string lockID, string lockTimeout, string eventReceiverURI, string PMSId)
        {
            // The work runs on a pool thread and the caller blocks on Result for its value.
            return Task.Run(() =>
            {
                try
                {
                    var result = DeviceControler.CheckURI(eventReceiverURI);
                    // Any code other than 1 from CheckURI is returned as is, and no connection is
                    // made.
                    if (result.returnCode != 1)
                    {
                        return result;
                    }

                    // The error action rethrows, so a connect failure lands in the catch below.
                    ConnectionManagerHolder.Instance.ConnectToExternalEventReceiver(eventReceiverURI, ex => { throw ex; });
                    // The internal device gets the address of our pipe host as its event target,
                    // plus the outside URI.
                    return DeviceControler.InternalLockDevice(requestID, lockID, lockTimeout, ConnectionManagerHolder.Instance.InternalEventReceiverHost.Address, eventReceiverURI, PMSId);
                }
                catch (Exception ex)
                {
                    // The exception and its inner exceptions become the message of a
                    // ReturnCodes.Other value.
                    return new ReturnValueMaker() { DeviceClassID = DeviceClassID }.MakeReturnValue(ReturnCodes.Other, ExceptionUtil.MakeExceptionAndInnerExceptionMessage(ex).ToString(), TimeSpan.Zero);
                }
            }).Result;
        }

        public SiLAReturnValue Pause(int requestID, string lockID)
        {
            return DeviceControler.Pause(requestID, lockID);
        }

        private SiLAReturnValue ResetInternal(int requestID, string lockID, string deviceId, string eventReceiverURI, string PMSId, string errorHandlingTimeout, bool simulationMode, bool force = false)
        {
            return Task.Run(() =>
            {
                try
                {
                    var result = DeviceControler.CheckURI(eventReceiverURI);
                    if (result.returnCode != 1)
                    {
                        return result;
                    }

                    ConnectionManagerHolder.Instance.ConnectToExternalEventReceiver(eventReceiverURI, ex => { throw ex; });

                    // One 30-second limit is used for the capability query, the ApplicationExit
                    // call and the wait for the parent.
                    var timeout = TimeSpan.FromSeconds(30);
                    var isExectuableBySilaContoller = false;
                    var modeArg = string.Empty;

                    // Exceptions are swallowed so a failed query reads as canExecute false with
                    // empty arguments.
                    var task = Task.Run(() =>
                    {
                        var canExecute = false;
                        var arguments = string.Empty;
                        try
                        {
                            DeviceControler.ServiceCanExecute(ref canExecute);
                            DeviceControler.GetExternalControlArguments(ref arguments);
                        }
                        catch
                        { }
                        return Tuple.Create(canExecute, arguments);
                    });
                    {
                        // A timeout leaves isExectuableBySilaContoller false, which takes the
                        // restart path below.
                        if (task.Wait(timeout))
                        {
                            isExectuableBySilaContoller = task.Result.Item1;
                            modeArg = task.Result.Item2;
                        }
                    }

                    if (!isExectuableBySilaContoller)
                    {
                        // Set before the parent is stopped, so Program's loop goes on to wait for
                        // the relaunched process.
                        ConnectionManagerHolder.Instance.IsResumeMode = true;
                        // After an earlier restart the relaunched process is stopped instead of
                        // the original parent.
                        using (var parent = ConnectionManagerHolder.Instance.ResumedProcess ?? ParentProcessWaiter.GetParentProcess())
                        {
                            using (var me = Process.GetCurrentProcess())
                            {
                                // Set to Normal before reading, so curPriority is always Normal;
                                // AboveNormal lasts only through the shutdown.
                                me.PriorityClass = ProcessPriorityClass.Normal;
                                var curPriority = me.PriorityClass;
                                me.PriorityClass = ProcessPriorityClass.AboveNormal;
                                // Address and error action are copied before the proxy is
                                // disposed, since they are needed to reconnect.
                                var internalAddr = ConnectionManagerHolder.Instance.InternalDeviceControl.Address;
                                var errorAct = ConnectionManagerHolder.Instance.InternalDeviceControl.ErrorAct;

                                var exitTask = Task.Run(() =>
                                {
                                    try
                                    {
                                        DeviceControler.ApplicationExit();
                                    }
                                    catch
                                    { }
                                });
                                {
                                    // Abort and dispose happen whether or not ApplicationExit
                                    // finished in time.
                                    var isShutdownSucceed = exitTask.Wait(timeout);
                                    ConnectionManagerHolder.Instance.AbortInternalDeviceControl();
                                    ConnectionManagerHolder.Instance.DisposeInternalDeviceControl();
                                    if (isShutdownSucceed)
                                    {
                                        // The parent gets 30000 ms to exit by itself before it is
                                        // killed.
                                        if (!parent.WaitForExit((int)timeout.TotalMilliseconds))
                                        {
                                            parent.Kill();
                                            parent.WaitForExit();
                                        }
                                    }
                                    else
                                    {
                                        // ApplicationExit did not complete within the limit, so
                                        // the parent is killed without a grace period.
                                        parent.Kill();
                                        parent.WaitForExit();
                                    }
                                }
                                me.PriorityClass = curPriority;
                                var p = new ProcessLauncher();
                                // Arguments are the mode argument, this process's id and the
                                // internal address, each quoted.
                                var param = QuoteArgument(modeArg) + " " + QuoteArgument(me.Id.ToString()) + " " + QuoteArgument(internalAddr);
                                p.TryLaunch(ConnectionManagerHolder.Instance.ResumeFilePath, param, ProcessPriorityClass.Normal);
                                // Stored so Program's loop and later restarts use the new process.
                                ConnectionManagerHolder.Instance.ResumedProcess = p.Process;
                                // Reconnects to the same internal address with the original error
                                // action.
                                ConnectionManagerHolder.Instance.ConnectToInternalDeviceControl(internalAddr, errorAct);
                            }
                        }
                    }

                    // Runs on both paths, through the proxy rebuilt above when a restart happened.
                    return DeviceControler.InternalReset(requestID, lockID, deviceId, ConnectionManagerHolder.Instance.InternalEventReceiverHost.Address, eventReceiverURI, PMSId, errorHandlingTimeout, simulationMode);
                }
                catch (Exception ex)
                {
                    var retMaker = new ReturnValueMaker() { DeviceClassID = DeviceClassID };
                    var msg = ExceptionUtil.MakeExceptionAndInnerExceptionMessage(ex);
                    // The error is also pushed as a status event to the connected outside
                    // receiver, if there is one.
                    if (EventReceiverService2.IsV2Version)
                    {
                        if (EventReceiverService2.ProxyV2 != null)
                        {
                            EventReceiverService2.ProxyV2.StatusEvent(deviceId, retMaker.MakeReturnValue(ReturnCodes.Other, msg.ToString(), TimeSpan.Zero), string.Empty);

                        }
                    }
                    else
                    {
                        if (EventReceiverService2.ProxyV1 != null)
                        {
                            EventReceiverService2.ProxyV1.StatusEvent(deviceId, retMaker.MakeReturnValue(ReturnCodes.Other, msg.ToString(), TimeSpan.Zero), string.Empty);
                        }
                    }
                    // The caller gets the same ReturnCodes.Other value that was sent in the status
                    // event.
                    return retMaker.MakeReturnValue(ReturnCodes.Other, msg.ToString(), TimeSpan.Zero);
                }
            }).Result;
        }

        public SiLAReturnValue Reset(int requestID, string lockID, string deviceId, string eventReceiverURI, string PMSId, string errorHandlingTimeout, bool simulationMode)
        {
            return ResetInternal(requestID, lockID, deviceId, eventReceiverURI, PMSId, errorHandlingTimeout, simulationMode);
        }

        public SiLAReturnValue UnlockDevice(int requestID, string lockID)
        {
            return DeviceControler.UnlockDevice(requestID, lockID);
        }

        #region V1 Command
        public SiLAReturnValue CloseDoor(int requestID, string lockID)
        {
            return DeviceControler.CloseDoor(requestID, lockID);
        }

        public SiLAReturnValue ExecuteMethod(int requestID, string lockID, string methodName, int? priority)
        {
            return DeviceControler.ExecuteMethod(requestID, lockID, methodName, priority);
        }

        public SiLAReturnValue GetParameters(int requestID, string lockID)
        {
            return DeviceControler.GetParameters(requestID, lockID);
        }

        public SiLAReturnValue OpenDoor(int requestID, string lockID)
        {
            return DeviceControler.OpenDoor(requestID, lockID);
        }

        public SiLAReturnValue PrepareForInput(int requestID, string lockID, int? position)
        {
            return DeviceControler.PrepareForInput(requestID, lockID, position);
        }

        public SiLAReturnValue PrepareForOutput(int requestID, string lockID, int? position)
        {
            return DeviceControler.PrepareForOutput(requestID, lockID, position);
        }

        public SiLAReturnValue SetParameters(int requestID, string lockID, string paramsXML)
        {
            return DeviceControler.SetParameters(requestID, lockID, paramsXML);

        }
        #endregion

        /// <summary>
        /// Always stops the parent, or the last relaunched process, with no ApplicationExit or
        /// grace period, then relaunches the resume executable.
        /// </summary>
        public SiLAReturnValue RestartSoftware()
        {
            var timeout = TimeSpan.FromSeconds(30);
            var modeArg = string.Empty;

            var task = Task.Run(() =>
            {
                var ret = string.Empty;
                try
                {
                    // Exceptions are swallowed, and a timeout leaves modeArg empty too.
                    DeviceControler.GetExternalControlArguments(ref ret);
                }
                catch
                { }
                return ret;
            });
            {
                if (task.Wait(timeout))
                {
                    modeArg = task.Result;
                }
            }
            // Set before the kill so Program's wait loop keeps going once the parent is gone.
            ConnectionManagerHolder.Instance.IsResumeMode = true;
            using (var parent = ConnectionManagerHolder.Instance.ResumedProcess ?? ParentProcessWaiter.GetParentProcess())
            {
                using (var me = Process.GetCurrentProcess())
                {
                    me.PriorityClass = ProcessPriorityClass.Normal;
                    var curPriority = me.PriorityClass;
                    me.PriorityClass = ProcessPriorityClass.AboveNormal;
                    var internalAddr = ConnectionManagerHolder.Instance.InternalDeviceControl.Address;
                    var errorAct = ConnectionManagerHolder.Instance.InternalDeviceControl.ErrorAct;

                    // The proxy is torn down before the kill; address and error action were copied
                    // just above.
                    ConnectionManagerHolder.Instance.AbortInternalDeviceControl();
                    ConnectionManagerHolder.Instance.DisposeInternalDeviceControl();
                    parent.Kill();
                    parent.WaitForExit();

                    me.PriorityClass = curPriority;
                    // By this point the parent is killed and the proxy disposed, and this branch
                    // returns 2001 without relaunching or reconnecting.
                    if (string.IsNullOrEmpty(modeArg))
                    {
                        return new SiLAReturnValue() { returnCode = 2001, message = "modeArg is an empty string", duration = IRobotService.Util.ConvertToDuraionString(TimeSpan.Zero), deviceClass = DeviceClassID };
                    }
                    var p = new ProcessLauncher();
                    var param = QuoteArgument(modeArg) + " " + QuoteArgument(me.Id.ToString()) + " " + QuoteArgument(internalAddr);
                    p.TryLaunch(ConnectionManagerHolder.Instance.ResumeFilePath, param, ProcessPriorityClass.Normal);
                    ConnectionManagerHolder.Instance.ResumedProcess = p.Process;
                    ConnectionManagerHolder.Instance.ConnectToInternalDeviceControl(internalAddr, errorAct);
                    // Code 1 with a zero duration is returned once the relaunch and reconnect have
                    // been started.
                    return new SiLAReturnValue() { returnCode = 1, message = string.Empty, duration = IRobotService.Util.ConvertToDuraionString(TimeSpan.Zero), deviceClass = DeviceClassID };
                }
            }
        }
    }
}
