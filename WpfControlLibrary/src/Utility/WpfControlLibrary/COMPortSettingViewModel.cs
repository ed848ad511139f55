/*
 * Builds the list of serial ports offered for selection and tracks which one is selected.
 * GetComPortList pairs each port name reported by SerialPort with the first Plug and Play device
 * name that contains it, read through WMI. UpdateComPortList rebuilds the bound collection from
 * that list, keeping a given item at the top and selecting it. The constructor runs the update
 * once, and UpdatedComPortList fires after every rebuild.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Linq;
using System.Management;
using GalaSoft.MvvmLight;

namespace Welbetor.LS.ICM.Utility.WpfControlLibrary
{
    public class COMPortSettingViewModel : ViewModelBase
    {
        /// <summary>
        /// Initialized with an empty delegate so it can be invoked without a null check.
        /// </summary>
        public event System.Action UpdatedComPortList = delegate { };

        private COMPort selectComPort;
        private ObservableCollection<COMPort> comPortList = new ObservableCollection<COMPort>();

        public COMPortSettingViewModel(COMPort selectItem)
        {
            UpdateComPortList(selectItem);
        }

        public ObservableCollection<COMPort> ComPortList
        {
            get => comPortList;
            set
            {
                comPortList = value;
                RaisePropertyChanged(nameof(ComPortList));
            }
        }

        public COMPort SelectComPort
        {
            get => selectComPort;
            set
            {
                selectComPort = value;
                RaisePropertyChanged(nameof(SelectComPort));
            }
        }

        public void UpdateComPortList()
        {
            UpdateComPortList(SelectComPort);
        }

        /// <summary>
        /// Clears and refills the existing collection in place instead of replacing it, so bindings
        /// to ComPortList see the changes. Ports without a caption are skipped. Other ports are
        /// added only when their caption contains "Serial Port". The exception is the port whose
        /// name matches selectItem: it is not added again, and its caption is copied onto the entry
        /// already at index 0.
        /// </summary>
        public void UpdateComPortList(COMPort selectItem)
        {
            ComPortList.Clear();

            // 最初に選択項目を入れておく
            if (selectItem != null)
                ComPortList.Add(selectItem);

            foreach (COMPort port in GetComPortList())
            {
                if (port.Caption == null)
                    continue;

                if (selectItem == null || selectItem.Name != port.Name)
                {
                    // システムのデバイスマネージャ上でCOMポートとして認識しているデバイスのみを追加します
                    if (port.Caption.Contains("Serial Port"))
                        ComPortList.Add(port);
                }
                else
                {
                    if (ComPortList.Count > 0)
                        ComPortList[0].Caption = port.Caption;
                }
            }

            // 前回の選択項目
            if (selectItem != null)
                SelectComPort = selectItem;
            else if (ComPortList.Count > 0)
                SelectComPort = ComPortList.First();
            else
                SelectComPort = null;

            UpdatedComPortList();
        }

        public static IEnumerable<COMPort> GetComPortList()
        {
            List<string> allDeviceName = new List<string>();
            var deviceList = new ManagementClass("Win32_PnPEntity");
            foreach (var device in deviceList.GetInstances())
            {
                string name = (string)((ManagementObject)device).GetPropertyValue("Name");
                if (name != null)
                    allDeviceName.Add(name);
            }

            foreach (string name in SerialPort.GetPortNames())
            {
                string caption = null;
                // Takes the first device name that contains the port name as a substring, for
                // example COM3 inside "USB Serial Port (COM3)".
                foreach (string d in allDeviceName)
                {
                    if (d != null && d.Contains(name))
                    {
                        caption = d;
                        break;
                    }
                }

                var port = new COMPort
                {
                    Name = name,
                    Caption = caption,
                };
                yield return port;
            }
        }
    }
}
