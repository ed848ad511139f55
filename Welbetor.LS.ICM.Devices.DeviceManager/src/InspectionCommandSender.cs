/*
 * Sends a fixed list of commands to the remote device at most once per interval. The constructor
 * reads the command file from the given folder, takes the Interval_min and IsEnabled settings from
 * it, and hands the command lines to a CommandListSender. Callers then call QueryCommands as often
 * as they like. It forwards to CommandListSender only while enabled and only once the interval has
 * passed since the last send. A command that fails with a remote-device exception is logged, and
 * the remaining commands still run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Welbetor.LS.ICM.Devices.DevicesCommunication;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Devices.DeviceManager
{
    public class InspectionCommandSender
    {
        private CommandListSender commandListSender;

        public static readonly string DefCommandFileName = "InspectionCommands.txt";

        public static readonly TimeSpan DefQueryInterval = TimeSpan.FromMinutes(1.0);

        /// <summary>
        /// If the file is missing, the loader returns no lines and no settings, so the interval
        /// stays one minute and IsEnabled stays true.
        /// </summary>
        public InspectionCommandSender(string path, RemoteDeviceSerial remoteDevice)
        {
            string filePath = Path.Combine(path, DefCommandFileName);
            ManualCommandsLoader loader = new ManualCommandsLoader();

            var lines = loader.LoadCommandsFromTextFile(filePath);
            // Example: a line "#Interval_min = 0.5" gives a 30-second interval.
            QueryInterval = TimeSpan.FromMinutes(loader.ReadDoubleItem("Interval_min") ?? DefQueryInterval.TotalMinutes);
            // This assignment must go through the property, because the setter is what sets
            // QueryCommandsAction. Without it, QueryCommands would invoke a null delegate.
            IsEnabled = loader.ReadBoolItem("IsEnabled") ?? true;
            commandListSender = new CommandListSender(lines, remoteDevice, ShowErrMsg);
        }

        /// <summary>
        /// Callback for CommandListSender: logs the device exception as a handled exception.
        /// </summary>
        private void ShowErrMsg(string cmd, Exception ex)
        {
            Provider.Current.WriteLog(new HandledException() { InnerException = ex, Information = "Command error returned" });
            MakeErrMsg(cmd);
        }

        /// <summary>
        /// Builds the message from the user setting folder, not from the folder passed to the
        /// constructor.
        /// </summary>
        private string MakeErrMsg(string cmd)
        {
            string filepath = Path.Combine(Util.FolderUtil.GetUserSettingFolder(), DefCommandFileName);
            string errMsg = "Error returned. " + Environment.NewLine + "Command [" + cmd + "]" + Environment.NewLine +
              "Check the file '" + filepath + "'";
            return errMsg;
        }

        /// <summary>
        /// MinValue makes the first enabled call send at once.
        /// </summary>
        private DateTime lastQueriedTime = DateTime.MinValue;
        private TimeSpan queryInterval = DefQueryInterval;

        public TimeSpan QueryInterval
        {
            get { return queryInterval; }
            set { this.queryInterval = value; }
        }

        private bool isEnabled = true;

        public bool IsEnabled
        {
            get { return isEnabled; }
            // Enabling or disabling swaps the delegate, so QueryCommands does not check a flag on
            // each call.
            set
            {
                isEnabled = value;
                if (isEnabled)
                {
                    QueryCommandsAction = QueryCommands_;
                }
                else
                {
                    QueryCommandsAction = NOP;
                }
            }
        }
        public void QueryCommands()
        {
            QueryCommandsAction();
        }

        private Action QueryCommandsAction { get; set; }
        private void NOP()//Dummy method
        {
        }
        private void QueryCommands_()
        {
            DateTime current = DateTime.Now;
            // The comparison is strict. With a one-minute interval and a last send at 10:00:00, a
            // call at 10:00:30 or exactly 10:01:00 does nothing, and one just after 10:01:00
            // sends.
            if (current - lastQueriedTime > queryInterval)
            {
                // The time is recorded before sending, so a slow or failing run still waits a full
                // interval before the next one.
                lastQueriedTime = current;
                commandListSender.QueryCommands();
            }
        }
    }

    /// <summary>
    /// Sends every command in list order through a DeviceXXX that it builds from the given remote
    /// device.
    /// </summary>
    public class CommandListSender
    {
        private DeviceXXX deviceXXX;

        private List<string> commands;

        public CommandListSender(List<string> commands, RemoteDeviceSerial remoteDevice, Action<string, Exception> showErrMsg)
        {
            this.commands = commands;
            this.deviceXXX = new DeviceXXX(remoteDevice);
            ShowErrMsg = showErrMsg;
        }

        public List<string> Commands
        {
            get { return commands; }
            set { commands = value; }
        }

        /// <summary>
        /// The two remote-device exception types go to ShowErrMsg and the loop moves on to the next
        /// command. Any other exception leaves the loop and reaches the caller.
        /// </summary>
        public void QueryCommands()
        {
            foreach (var item in Commands)
            {
                try
                {
                    deviceXXX.SendAndReceiveCommand(item, null);
                }
                catch (RemoteDeviceBaseCommandException ex)
                {
                    ShowErrMsg(item, ex);
                }
                catch (RemoteDeviceException ex2)
                {
                    ShowErrMsg(item, ex2);
                }
            }
        }

        /// <summary>
        /// Must be set before a command fails, since both catch blocks invoke it directly.
        /// </summary>
        public Action<string, Exception> ShowErrMsg { get; set; }
    }

}
