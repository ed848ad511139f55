/*
 * Opens a dialog for choosing a serial port and baud rate, then applies the choice to whichever
 * view model is the data context. The port list comes from the ports on the machine, and the baud
 * list offers 57600 and 115200. Clicking the button replaces the numbered serial connection or
 * passes the settings on, and then always closes the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using Welbetor.LS.ICM.AdjustmentTool.ViewModel;
using Welbetor.LS.ICM.Devices.DevicesCommunication;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Welbetor.LS.ICM.AdjustmentTool.View
{
    /// <summary>
    /// PortSettingView.xaml の相互作用ロジック
    /// </summary>
    public partial class PortSettingView : Window
    {
        public RemoteDeviceSerial Remoto;
        public int Number;

        public PortSettingView(int number,string port,int baudRate, RemoteDeviceSerial remoto)
        {
            InitializeComponent();
            // The number appears in the title and later decides which connection slot the button
            // replaces.
            this.Title = "Port Setting " + number.ToString();
            this.Number = number;

            List<string> portNames = new List<string>();
            string[] list = SerialPort.GetPortNames();
            portNames.AddRange(list);

            List<int> baudRateNumbers = new List<int>();
            baudRateNumbers.Add(57600);
            baudRateNumbers.Add(115200);

            //ポートの情報を初期化
            this.CBPort.Items.Clear();
            this.CBPort.ItemsSource = portNames;

            this.CBBaudRate.Items.Clear();
            this.CBBaudRate.ItemsSource = baudRateNumbers;

            // The first port found is preselected; the port argument does not affect the
            // selection.
            if (portNames.Count > 0)
            {
                if (portNames.Contains(portNames[0]))
                {
                    this.CBPort.SelectedItem = portNames[0];
                }
            }
            // The incoming baud rate is preselected only if it is one of the listed values;
            // otherwise no rate is selected.
            if (baudRateNumbers.Contains(baudRate))
            {
                this.CBBaudRate.SelectedItem = baudRate;
            }
        }

        /// <summary>
        /// final port 設定button
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (this.DataContext is SerialComToolViewModel)
                {
                    SerialComToolViewModel vm = this.DataContext as SerialComToolViewModel;
                    if (this.Number == 1)
                    {
                        if (vm.Remoto1 != null)
                        {
                            // The old connection is closed and cleared before the new one is
                            // built, so if opening fails the slot stays null instead of holding a
                            // closed connection.
                            vm.Remoto1.Close();
                            vm.Remoto1 = null;

                        }
                        vm.Remoto1 = new RemoteDeviceSerial(CBPort.SelectedItem as string, (int)CBBaudRate.SelectedItem);
                        // The new connection takes the view model's current trace setting.
                        vm.Remoto1.SerialClient.propIsTraceable = vm.IsTraceable;


                    }
                    else if (this.Number == 2)
                    {
                        if (vm.Remoto2 != null)
                        {
                            vm.Remoto2.Close();
                            vm.Remoto2 = null;

                        }
                        vm.Remoto2 = new RemoteDeviceSerial(CBPort.SelectedItem as string, (int)CBBaudRate.SelectedItem);
                        vm.Remoto2.SerialClient.propIsTraceable = vm.IsTraceable;
                        // Only the second connection gets this peer label.
                        vm.Remoto2.SerialClient.Peer = "PEER";
                    }
                }
                else if (this.DataContext is EnvironmentInspectionViewModel)
                {
                    (this.DataContext as EnvironmentInspectionViewModel).SetComInfo(CBPort.SelectedItem as string, (int)CBBaudRate.SelectedItem);
                }
            }
            catch
            {
                // This also catches a missing selection, because unboxing a null baud rate to int
                // throws.
                MessageBox.Show("it doesn't open port");
            }
            finally
            {
                this.Close();
            }
        }
    }
}
