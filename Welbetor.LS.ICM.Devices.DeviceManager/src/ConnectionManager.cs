using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Devices.DevicesCommunication;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.Devices.DeviceManager
{
    public class ConnectionManager
    {
        /// <summary>
        /// Subscribers can be called from worker threads, one call per device whose state changed
        /// during a reconnect pass; the empty delegate lets it be raised without a null check.
        /// </summary>
        public event Action<ISerialDevice> OtherDeviceConnectionChanged=delegate {};
        /// <summary>
        /// Starts signaled; a reconnect or disconnect pass resets it while running and sets it
        /// again when done, so only one pass runs at a time.
        /// </summary>
        protected internal readonly ManualResetEvent otherDevicesProcessing = new ManualResetEvent(true);
        private readonly object otherDevicesGate = new object();

        public ConnectionManager(IDeviceManageable mgr)
        {
            DeviceManager = mgr;
        }

        public IDeviceManageable DeviceManager { get; set; }

        /// <summary>The device manager with the CQV's extended devices (null: the manager has none).</summary>
        public IExtendedDeviceManageable ExtendedDeviceManager => DeviceManager as IExtendedDeviceManageable;

        /// <summary>
        /// The handling unit's device manager. No file of this program drives a handling unit, so
        /// it is null (not mounted) unless one is handed in.
        /// </summary>
        public IHandlingDeviceManageable HandlingDeviceManager { get; set; }

        private RemoteDeviceSerial remoteDevice;

        private IEnumerable<SerialDeviceStatus> _otherDevices;
        protected internal IEnumerable<SerialDeviceStatus> OtherDevices
        {
            get
            {
                // Built once from the manager's device list and cached; devices added to the
                // manager later are not picked up.
                if (_otherDevices == null)
                {
                    var list = new List<SerialDeviceStatus>();
                    foreach (var dev in DeviceManager.GetOtherDevices())
                    {
                        list.Add(new SerialDeviceStatus(dev));
                    }
                    _otherDevices = list;
                }
                return _otherDevices;
            }
        }

        protected internal class SerialDeviceStatus
        {
            public ISerialDevice Device { get; }
            public bool LastOpened { get; set; }

            public SerialDeviceStatus(ISerialDevice device)
            {
                Device = device;
                // A null device counts as not opened.
                LastOpened = device?.IsOpen ?? false;
            }
        }
        public void InitSerialDevice(bool useDummySerialDevice, string portName, int baudRate, EquipmentProvider provider)
        {
            
            // The port name passed in is replaced by an emulator name, chosen by machine type.
            if (useDummySerialDevice)
            {
                Provider.Current.WriteLog(new TraceLog(){Information = "DummySerialDevicesの使用モードで起動されました。"}) ;
                if (provider.MachineType == EMachineType.CV1000)
                {
                    portName = "Emulater";
                }
                else
                {
                    portName = "ICM_Emulater";
                }
            }
            
            InitMeasurementSite(portName, baudRate, useDummySerialDevice);
        }

        public RemoteDeviceSerial InitMeasurementSite(string comPortName, int baudRate, bool isDummyDevice)
        {
            IDeviceManageable device = this.DeviceManager;
            RemoteDeviceSerial remote = new RemoteDeviceSerial(comPortName, baudRate);
            // Fixed peer name set before device objects are created from this link.
            remote.SerialClient.Peer = "CQ1";
            device.CreateDeviceObjects(remote, isDummyDevice);

            // Stored only after CreateDeviceObjects returns, so IsIntialized stays false if that
            // call throws.
            remoteDevice = remote;

            return remote;
        }

        public bool IsIntialized => remoteDevice != null;

        public void PortClose()
        {
            if (remoteDevice!=null) remoteDevice.Close();
        }
        public void PortOpen()
        {
            if (remoteDevice!=null) remoteDevice.ReOpen();
        }
        /// <summary>
        /// The same value is applied to the link timeout and to both serial read and write
        /// timeouts; does nothing before initialization.
        /// </summary>
        public void SetTimeout(int timeout_ms)
        {
            if (remoteDevice!=null)
            {
                remoteDevice.Timeout = timeout_ms ;
                remoteDevice.SerialClient.PropReadTimeout = timeout_ms;
                remoteDevice.SerialClient.PropWriteTimeout = timeout_ms;
            }

        }

        /// <summary>
        /// Throws if read or set before InitMeasurementSite has run.
        /// </summary>
        public bool IsTraceable
        {
            get { return remoteDevice.SerialClient.propIsTraceable; }
            set { remoteDevice.SerialClient.propIsTraceable = value; }
        }

        public bool IsOpened
        {
            get { return remoteDevice.IsOpened; }
        }

        public string IconSource
        {
            set { TestSiteEmulatedSerialPort.IconSource = value; }
        }

        private EFirmStatus firmstatus;

        public EFirmStatus FirmStatus
        {
            get { return firmstatus; }
        }

        /// <summary>
        /// Returns false without doing anything if another pass does not finish within wait_ms; 0
        /// means try once without waiting.
        /// </summary>
        public bool ReconnectOtherDevices(int wait_ms = 0)
        {
            lock (otherDevicesGate)
            {
                if (!otherDevicesProcessing.WaitOne(wait_ms)) return false;
                otherDevicesProcessing.Reset();
            }
            try
            {
            // Only closed devices are tried, each in its own task, and the call blocks until all
            // of them finish.
            Task.WaitAll(OtherDevices.Where(x => x.Device != null && !x.Device.IsOpen).Select(status => Task.Run(() =>
            {
                var dev = status.Device;
                try
                {
                    dev.Connect(null);
                    status.LastOpened = true;
                    OtherDeviceConnectionChanged(dev);
                    Provider.Current.WriteLog(new OperationLog() {Information = $"{dev.GetType().Name}: reconnected."});
                }
                catch
                {
                    // A failure is reported only on the change from opened to closed, so a device
                    // that stays unreachable does not raise the event or log on every pass.
                    if (status.LastOpened)
                    {
                        status.LastOpened = false;
                        OtherDeviceConnectionChanged(dev);
                        Provider.Current.WriteLog(new OperationLog() {Information = $"{dev.GetType().Name}: disconnected."});
                    }
                }
            })).ToArray());
            }
            finally
            {
                // Also reached if a handler of OtherDeviceConnectionChanged throws and WaitAll
                // rethrows, so later passes are not left waiting on a reset event.
                otherDevicesProcessing.Set();
            }
            return true;
        }

        public bool DisconnectOtherDevices(int wait_ms = 0)
        {
            lock (otherDevicesGate)
            {
                if (!otherDevicesProcessing.WaitOne(wait_ms)) return false;
                otherDevicesProcessing.Reset();
            }
            // Only open devices are disconnected; the failure of one is logged and does not stop
            // the others.
            Task.WaitAll(OtherDevices.Where(x => x.Device?.IsOpen ?? false).Select(status => Task.Run(() =>
            {
                var dev = status.Device;
                try
                {
                    dev?.Disconnect();
                }
                catch (Exception e)
                {
                    Provider.Current.WriteLog(new HandledException() { InnerException = e });
                }
            })).ToArray());
            otherDevicesProcessing.Set();
            return true;
        }

        /// <summary>
        /// Reads the firmware status (FirmStatus) and returns the system state it stands for: the
        /// interlock timer this program sets once connected (PROTECTED) is a board that is initialized
        /// and idle; the flag cleared (NORMAL) is a board that has restarted and is not initialized;
        /// null when the status could not be read.
        /// </summary>
        public SystemState? CheckFirmStatus()
        {
            // Stays NOT_ACCESS when the read throws or returns a value other than 0 or 1.
            firmstatus = EFirmStatus.NOT_ACCESS;

            try
            {
                var recValue = this.DeviceManager.DeviceUtility.GetINT(1000); //0:通常 1:プロテクト
                switch (recValue)
                {
                    case 0:
                        firmstatus = EFirmStatus.NORMAL;
                        break;
                    case 1:
                        firmstatus = EFirmStatus.PROTECTED;
                        break;
                }
            }
            catch
            {
            }
            switch (firmstatus)
            {
                case EFirmStatus.PROTECTED:
                    return SystemState.Idle;
                case EFirmStatus.NORMAL:
                    return SystemState.NotInitialized;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Before the devices are initialized: sets the link's timeout and reads the firmware status
        /// into systemState. False when the board gave no status (the caller tries again).
        /// </summary>
        public bool CheckPreCondition(ref SystemState? systemState, int timeout_ms)
        {
            SetTimeout(timeout_ms);
            systemState = CheckFirmStatus();
            return systemState.HasValue;
        }

        /// <summary>
        /// Reads the firmware status with the link's timeouts set to timeout_ms for this read only and
        /// returns the system state it stands for (see CheckFirmStatus); null before initialization.
        /// </summary>
        public SystemState? GetSystemStatus(int timeout_ms)
        {
            if (remoteDevice == null)
            {
                return null;
            }
            int timeout = remoteDevice.Timeout;
            int readTimeout = remoteDevice.SerialClient.PropReadTimeout;
            int writeTimeout = remoteDevice.SerialClient.PropWriteTimeout;
            SetTimeout(timeout_ms);
            try
            {
                return CheckFirmStatus();
            }
            finally
            {
                remoteDevice.Timeout = timeout;
                remoteDevice.SerialClient.PropReadTimeout = readTimeout;
                remoteDevice.SerialClient.PropWriteTimeout = writeTimeout;
            }
        }
    }

}
