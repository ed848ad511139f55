/*
 * Keeps a single SilaDeviceManager for the reader device class in static state and restarts it on
 * demand. PowerON stores the service URIs and the external slave device, then calls PowerOnReset.
 * PowerOnReset disposes any existing manager, creates a new one with its own ReturnValueMaker,
 * attaches either that slave or a new Simulator, and starts the manager on the stored URIs.
 * PowerON must run first, since PowerOnReset reads the URIs it stores.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Welbetor.LS.ICM.Model.Models.Robot
{
    public static class SilaDeviceProvider
    {
        public const int READER_DEVICE_CLASS_ID = 4;
        /// <summary>
        /// Holds at most one manager, since Open adds only to an empty list. GetDevice uses Single,
        /// which throws when the list is empty, as it is before Open or after Close.
        /// </summary>
        private static List<SilaDeviceManager> DeviceList = new List<SilaDeviceManager>();

        public static void Open()
        {
            if (DeviceList.Count < 1)
            {
                DeviceList.Add(new SilaDeviceManager() { DeviceClassID = READER_DEVICE_CLASS_ID, ReturnValueMaker = new ReturnValueMaker() { DeviceClassID = READER_DEVICE_CLASS_ID } });
            }
        }

        public static System.Uri InternalServiceUri { get; private set; }
        public static System.Uri ServiceUri { get; private set; }
        public static IExternalDeviceControlable SlaveDevice { get; private set; }

        public static void PowerON(Uri internalUri, Uri serviceUri, IExternalDeviceControlable slave)
        {
            InternalServiceUri = internalUri;
            ServiceUri = serviceUri;
            SlaveDevice = slave;
            PowerOnReset(false);            
        }

        public static void Close()
        {
            foreach(var device in DeviceList)
            {
                // The empty using block only disposes each manager before the list is cleared.
                using(device)
                {
                    // nothing to do
                }
            }
            DeviceList.Clear();
        }

        public static void PowerOnReset(bool issimulate)
        {
            Close();
            Open();
            ResetSlaveDevice(issimulate);
            var device = GetDevice();
            // The chosen slave is given the manager's ReturnValueMaker here. For the external
            // slave this is the only assignment, because ResetSlaveDevice sets it only for the
            // simulator.
            device.SlaveDevice.ReturnValueMaker = device.ReturnValueMaker;
            device.StartUp(InternalServiceUri, ServiceUri);
        }

        public static void ResetSlaveDevice(bool issimulate)
        {
            var device = GetDevice();
            if (issimulate)
            {
                // A new Simulator is created on every simulated reset, so no state carries over
                // from the previous one.
                device.SlaveDevice = new Simulator();
                device.SlaveDevice.ReturnValueMaker = device.ReturnValueMaker;
            }
            else
            {
                device.SlaveDevice = SlaveDevice;
            }

            device.SlaveDevice.ResetHoldingParamerter();
        }

        public static SilaDeviceManager GetDevice()
        {
            return DeviceList.Single();
        }




    }
}
