using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Welbetor.LS.ICM.Devices.DevicesCommunication;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Commands
{
    /// <summary>
    /// Makes the system profile of this instrument and computer (the system analysis report and
    /// the alarm dialog's log output carry it).
    /// </summary>
    public static class CQ1SystemProfileMaker
    {
        /// <summary>
        /// Collects the profile, writes it into folder as "CVSystemProf_&lt;name&gt;.xml" (shown with
        /// CVSystemProf.xslt) and adds that file to contents. The device values and firmware
        /// answers are read only while the equipment is connected; a failed query is logged and
        /// the rest of the profile is still written.
        /// </summary>
        public static CVSystemProf MakeCQ1SystemProf(string folder, List<PackContent> contents, string name)
        {
            var main = MainViewModel.Current;
            var deploySetting = main.AppModel.SettingProvider.System.DeploySetting;
            var computer = new Microsoft.VisualBasic.Devices.ComputerInfo();
            var prof = new CVSystemProf
            {
                Company = deploySetting.Manufacturer,
                ProductName = deploySetting.ProductName,
                SoftVersion = typeof(CQ1SystemProfileMaker).Assembly.GetName().Version.ToString(),
                ComputerName = Environment.MachineName,
                DiskFree = string.Join(", ", DriveInfo.GetDrives().Where(drive => drive.IsReady).Select(drive => drive.Name + " " + drive.AvailableFreeSpace / (1024 * 1024) + "MB")),
                OSVersion = Environment.OSVersion.ToString(),
                ProcessorCount = Environment.ProcessorCount,
                FrameworkVer = Environment.Version.ToString(),
                ComputerPowerOnTime = TimeSpan.FromMilliseconds(Environment.TickCount & int.MaxValue).ToString(),
                Is64BitOperatingSystem = Environment.Is64BitOperatingSystem,
                Is64BitProcess = Environment.Is64BitProcess,
                UserName = Environment.UserName,
                UserDomainName = Environment.UserDomainName,
                Workingset_mb = Environment.WorkingSet / (1024.0 * 1024.0),
                TotalPhysicalMem_mb = computer.TotalPhysicalMemory / (1024.0 * 1024.0),
                AvailPhysicalMem_mb = computer.AvailablePhysicalMemory / (1024.0 * 1024.0),
                Created = DateTime.Now,
                EcquipmentStatus = main.MeasurementContextViewModel.EcquipmentStatus.Status,
                SystemSetting = main.AppModel.SettingProvider.System,
            };

            if (prof.EcquipmentStatus == EEcquipmentStatus.Connected)
            {
                try
                {
                    var utility = main.DeviceManager.DeviceUtility;
                    prof.ProductID = utility.GetProductID();
                    prof.SerialNumber = utility.GetSn();
                    prof.FirmVersion = utility.GetSystemVersion();
                    // Motor 1 / 2 position 1 is the stage center in X / Y.
                    prof.StageCenterX_pulse = utility.GetMotorPosPulse(1, 1);
                    prof.StageCenterY_pulse = utility.GetMotorPosPulse(2, 1);
                    foreach (var item in prof.FirmVersions.Concat(prof.FirmQueryItems).Concat(prof.FirmQueryItemsSI))
                    {
                        QueryFirmItem(main.DeviceManager.RemoteDevice, item);
                    }
                }
                catch (Exception ex)
                {
                    Provider.Current.WriteLog(new HandledException { Information = "MakeCQ1SystemProf: device query", InnerException = ex });
                }
            }

            string fileName = nameof(CVSystemProf) + "_" + name + ".xml";
            string path = Path.Combine(folder, fileName);
            // The settings and the measurement context are packed as their own files.
            var overrides = new XmlAttributeOverrides();
            overrides.Add(typeof(CVSystemProf), nameof(CVSystemProf.SystemSetting), new XmlAttributes { XmlIgnore = true });
            overrides.Add(typeof(CVSystemProf), nameof(CVSystemProf.MeasurementContext), new XmlAttributes { XmlIgnore = true });
            using (var writer = XmlWriter.Create(path, new XmlWriterSettings { Indent = true }))
            {
                writer.WriteProcessingInstruction("xml-stylesheet", "type=\"text/xsl\" href=\"" + nameof(CVSystemProf) + ".xslt\"");
                new XmlSerializer(typeof(CVSystemProf), overrides).Serialize(writer, prof);
            }
            contents.Add(new PackContent { SourceFileNameAbs = path, PackageFileNameRelative = fileName, MediaTypeName = "text/xml" });
            return prof;
        }

        /// <summary>
        /// Asks the board each channel of the item ("HEADER,ch,?", or "HEADER,?" for channel 0)
        /// and keeps the first answer value; a channel the board rejects keeps no value.
        /// </summary>
        private static void QueryFirmItem(RemoteDeviceSerial remote, FirmQueryItem item)
        {
            foreach (var chVal in item.ChVals)
            {
                object[] args = chVal.Ch == 0 ? new object[] { "?" } : new object[] { chVal.Ch, "?" };
                if (remote.TrySendBaseCommand(out RemoteDeviceBaseCommandResult result, item.CmdHeader, args) && result != null)
                {
                    chVal.Value = result.Value(0);
                }
            }
        }
    }
}
