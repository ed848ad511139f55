/*
 * Drives one FTDI USB device, always opened as index 0, to switch a main board and a utility board
 * between a normal mode and firmware boot modes by writing pin masks with SetBitMode. The mode
 * commands only record a choice in movingModeMain or movingModeUtil. No hardware is touched until
 * UpdateMode or UpdateModeUB runs: it opens the device, writes two masks, closes it and, for a
 * boot mode, shows a blocking message asking the user to write firmware with the tool named there.
 * Each step's FT_STATUS goes into the shared status field, and a failure appends a timestamped
 * line to ErrorTextMB or ErrorTextUB. Those properties raise PropertyChanged so bound views
 * refresh, and every command can always execute.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Welbetor.LS.ICM.Model;
using Welbetor.LS.ICM.Model.Commands;
using FTD2XX_NET;
using System.Windows.Input;
using System.Windows;
using System.Windows.Forms;

namespace Welbetor.LS.ICM.AdjustmentTool.ViewModel
{
    public class FirmWritingToolViewModel : INotifyPropertyChanged, IComPortChangable
    {
        // define
        private FTDI deviceObj;
        /// <summary>
        /// Shared by all hardware methods and overwritten by each driver call; it only matters for
        /// the check that follows the call.
        /// </summary>
        private FTDI.FT_STATUS status;
        /// <summary>
        /// Lazily creates the FTDI object on first access, then briefly opens device 0 and sets
        /// 9600 baud before closing it again. Later accesses return the same instance, so each
        /// operation below must do its own open and close.
        /// </summary>
        private FTDI FTDev
        {
            get
            {
                if(deviceObj == null)
                {
                    deviceObj = new FTDI();
                    deviceObj.OpenByIndex(0);
                    deviceObj.SetBaudRate(9600);
                    deviceObj.Close();
                }
                return deviceObj;
            }
            set
            {
                deviceObj = value;
            }
        }

        /// <summary>
        /// Both fields below start at NORMALMODE because it is 0 and enum fields default to 0. The
        /// main board uses NORMALMODE, M1, S1 and S2, while the utility board uses NORMALMODE and
        /// M2.
        /// </summary>
        enum MovingMode
        {
            NORMALMODE = 0,
            M1BOOTMODE = 1,
            S1BOOTMODE = 2,
            S2BOOTMODE = 3,
            M2BOOTMODE = 4
        }

        /// <summary>
        /// Selection for the main board, set by the mode commands and read only by
        /// SetCmdUpdateMode.
        /// </summary>
        private MovingMode movingModeMain;
        /// <summary>
        /// Selection for the utility board, set by the utility mode commands and read only by
        /// SetCmdUpdateModeUtil.
        /// </summary>
        private MovingMode movingModeUtil;
        /// <summary>
        /// Accumulated log text that is null until the first failure or after a clear. Appending
        /// with += to null gives just the new line, because C# concatenation treats null as empty.
        /// </summary>
        private string errorTextMB;
        private string errorTextUB;

        #region Properties Accesser
        /// <summary>
        /// Every write raises PropertyChanged, including each appended error line and the reset to
        /// null.
        /// </summary>
        public string ErrorTextMB
        {
            get
            {
                return errorTextMB;
            }

            set
            {
                errorTextMB = value;
                OnPropertyChanged("ErrorTextMB");
            }
        }
        public string ErrorTextUB
        {
            get
            {
                return errorTextUB;
            }

            set
            {
                errorTextUB = value;
                OnPropertyChanged("ErrorTextUB");
            }
        }
        #endregion


        #region Methods
        /// <summary>
        /// Opens device 0, writes mask 0xF7 then 0xFF, and closes it. The first non-OK status is
        /// logged to ErrorTextMB and ends the method, so the later steps are skipped.
        /// </summary>
        public void SetNormalModeMain()
        {
            status = FTDev.OpenByIndex(0);
            if(status != FTDI.FT_STATUS.FT_OK)
            {
                ErrorTextMB += (System.DateTime.Now.ToString() + " --> " + status.ToString() + "\r\n");
                return;
            }
            // The second mask differs from this one only in bit 0x08. Every mask pair in this
            // class follows that rule: 0xF7/0xFF, 0xF1/0xF9, 0xF3/0xFB, 0xF2/0xFA, 0xF0/0xF8.
            status = FTDev.SetBitMode(0xF7, 32);
            if(status != FTDI.FT_STATUS.FT_OK)
            {
                ErrorTextMB += (System.DateTime.Now.ToString() + " --> " + status.ToString() + "\r\n");
                return;
            }
            status = FTDev.SetBitMode(0xFF, 32);
            if(status != FTDI.FT_STATUS.FT_OK)
            {
                ErrorTextMB += (System.DateTime.Now.ToString() + " --> " + status.ToString() + "\r\n");
                return;
            }
            // Closing keeps each operation self-contained, since every method starts with its own
            // OpenByIndex(0) on the same instance.
            status = FTDev.Close();
            if(status != FTDI.FT_STATUS.FT_OK)
            {
                ErrorTextMB += (System.DateTime.Now.ToString() + " --> " + status.ToString() + "\r\n");
                return;
            }
        }

        /// <summary>
        /// Same open, two masks, close sequence for the utility board, but logging to ErrorTextUB.
        /// It writes 0xF1 then 0xF9, the same pair that S2BOOTMODE writes for the main board
        /// through the same device 0.
        /// </summary>
        public void SetNormalModeUtil()
        {
            status = FTDev.OpenByIndex(0);
            if(status != FTDI.FT_STATUS.FT_OK)
            {
                ErrorTextUB += (System.DateTime.Now.ToString() + " --> " + status.ToString() + "\r\n");
                return;
            }
            status = FTDev.SetBitMode(0xF1, 32);
            if(status != FTDI.FT_STATUS.FT_OK)
            {
                ErrorTextUB += (System.DateTime.Now.ToString() + " --> " + status.ToString() + "\r\n");
                return;
            }
            status = FTDev.SetBitMode(0xF9, 32);
            if(status != FTDI.FT_STATUS.FT_OK)
            {
                ErrorTextUB += (System.DateTime.Now.ToString() + " --> " + status.ToString() + "\r\n");
                return;
            }
            status = FTDev.Close();
            if(status != FTDI.FT_STATUS.FT_OK)
            {
                ErrorTextUB += (System.DateTime.Now.ToString() + " --> " + status.ToString() + "\r\n");
                return;
            }
        }
       
        #endregion
        

        #region Commands
               
        private ICommand setCommandNormalMode;
        /// <summary>
        /// All command properties follow this pattern: the backing field stays null until the first
        /// get, which wraps the execute and can-execute methods in a DelegateCommand and caches it.
        /// Bindings therefore always receive the same instance.
        /// </summary>
        public ICommand SetCommandNormalMode
        {
            get
            {
                if (setCommandNormalMode == null)
                {
                    setCommandNormalMode = new DelegateCommand(SetCmdNormalMode, CanSetCmdNormalMode);
                }
                return setCommandNormalMode;
            }
        }

        /// <summary>
        /// Only records the choice; the device changes when UpdateMode executes.
        /// </summary>
        void SetCmdNormalMode() { movingModeMain = MovingMode.NORMALMODE; }
        /// <summary>
        /// Always true, so the bound control is never disabled by this command.
        /// </summary>
        private bool CanSetCmdNormalMode() { return true; }


        private ICommand setCommandM1BootMode;
        public ICommand SetCommandM1BootMode
        {
            get
            {
                if(setCommandM1BootMode == null)
                {
                    setCommandM1BootMode = new DelegateCommand(SetCmdM1BootMode, CanSetCmdM1BootMode);
                }
                return setCommandM1BootMode;
            }
        }

        /// <summary>
        /// Records M1 for the main board; UpdateMode will then write 0xF3 and 0xFB.
        /// </summary>
        void SetCmdM1BootMode() { movingModeMain = MovingMode.M1BOOTMODE; }
        private bool CanSetCmdM1BootMode() { return true; }

        private ICommand setCommandS1BootMode;
        public ICommand SetCommandS1BootMode
        {
            get
            {
                if (setCommandS1BootMode == null)
                {
                    setCommandS1BootMode = new DelegateCommand(SetCmdS1BootMode, CanSetCmdS1BootMode);
                }
                return setCommandS1BootMode;
            }
        }

        /// <summary>
        /// Records S1 for the main board; UpdateMode will then write 0xF2 and 0xFA.
        /// </summary>
        void SetCmdS1BootMode() { movingModeMain = MovingMode.S1BOOTMODE; }
        private bool CanSetCmdS1BootMode() { return true; }

        private ICommand setCommandS2BootMode;
        public ICommand SetCommandS2BootMode
        {
            get
            {
                if (setCommandS2BootMode == null)
                {
                    setCommandS2BootMode = new DelegateCommand(SetCmdS2BootMode, CanSetCmdS2BootMode);
                }
                return setCommandS2BootMode;
            }
        }

        /// <summary>
        /// Records S2 for the main board; UpdateMode will then write 0xF1 and 0xF9.
        /// </summary>
        void SetCmdS2BootMode() { movingModeMain = MovingMode.S2BOOTMODE; }
        private bool CanSetCmdS2BootMode() { return true; }

        private ICommand setCommandNormalModeUtil;
        public ICommand SetCommandNormalModeUtil
        {
            get
            {
                if (setCommandNormalModeUtil == null)
                {
                    setCommandNormalModeUtil = new DelegateCommand(SetCmdNormalModeUtil, CanSetCmdNormalModeUtil);
                }
                return setCommandNormalModeUtil;
            }
        }

        /// <summary>
        /// Writes to movingModeUtil, not movingModeMain, so it affects only UpdateModeUB.
        /// </summary>
        void SetCmdNormalModeUtil() { movingModeUtil = MovingMode.NORMALMODE; }
        private bool CanSetCmdNormalModeUtil() { return true; }


        private ICommand setCommandM2BootMode;
        public ICommand SetCommandM2BootMode
        {
            get
            {
                if (setCommandM2BootMode == null)
                {
                    setCommandM2BootMode = new DelegateCommand(SetCmdM2BootMode, CanSetCmdM2BootMode);
                }
                return setCommandM2BootMode;
            }
        }

        /// <summary>
        /// Records M2 for the utility board; UpdateModeUB will then write 0xF0 and 0xF8.
        /// </summary>
        void SetCmdM2BootMode() { movingModeUtil = MovingMode.M2BOOTMODE; }
        private bool CanSetCmdM2BootMode() { return true; }

        private ICommand updateMode;
        public ICommand UpdateMode
        {
            get
            {
                if(updateMode == null)
                {
                    updateMode = new DelegateCommand(SetCmdUpdateMode, CanSetCmdUpdateMode);
                }
                return updateMode;
            }
        }

        /// <summary>
        /// Dispatches on movingModeMain. NORMALMODE delegates to SetNormalModeMain, while M1, S1
        /// and S2 each run an inline open, two masks, close sequence with their own masks. Any
        /// other value, such as M2BOOTMODE (which the main commands never set), falls through and
        /// does nothing.
        /// </summary>
        void SetCmdUpdateMode()
        {
            if(movingModeMain == MovingMode.NORMALMODE)
            {
                SetNormalModeMain();
                return;
            }
            else if (movingModeMain == MovingMode.M1BOOTMODE)
            {
                status = FTDev.OpenByIndex(0);
                if (status != FTDI.FT_STATUS.FT_OK)
                {
                    ErrorTextMB += (System.DateTime.Now.ToString() + " --> " + status.ToString() + "\r\n");
                    return;
                }
                // Example: after SetCommandM1BootMode, this branch writes 0xF3 and then 0xFB.
                status = FTDev.SetBitMode(0xF3, 32);
                if (status != FTDI.FT_STATUS.FT_OK)
                {
                    ErrorTextMB += (System.DateTime.Now.ToString() + " --> " + status.ToString() + "\r\n");
                    return;
                }
                status = FTDev.SetBitMode(0xFB, 32);
                if (status != FTDI.FT_STATUS.FT_OK)
                {
                    ErrorTextMB += (System.DateTime.Now.ToString() + " --> " + status.ToString() + "\r\n");
                    return;
                }
                status = FTDev.Close();
                if (status != FTDI.FT_STATUS.FT_OK)
                {
                    ErrorTextMB += (System.DateTime.Now.ToString() + " --> " + status.ToString() + "\r\n");
                    return;
                }
                // Reached only if every step succeeded, after the device is already closed.
                // MessageBox.Show blocks until OK is pressed, and nothing afterwards restores
                // normal mode; that takes another UpdateMode with NORMALMODE selected.
                System.Windows.Forms.MessageBox.Show("Please Write in Master1 using FDT. \r\n Please push OK button if over. ");
                return;
            }
            else if (movingModeMain == MovingMode.S1BOOTMODE)
            {
                status = FTDev.OpenByIndex(0);
                if (status != FTDI.FT_STATUS.FT_OK)
                {
                    ErrorTextMB += (System.DateTime.Now.ToString() + " --> " + status.ToString() + "\r\n");
                    return;
                }
                // Failures in this branch also log to ErrorTextMB, the same log as the other
                // main-board branches.
                status = FTDev.SetBitMode(0xF2, 32);
                if (status != FTDI.FT_STATUS.FT_OK)
                {
                    ErrorTextMB += (System.DateTime.Now.ToString() + " --> " + status.ToString() + "\r\n");
                    return;
                }
                status = FTDev.SetBitMode(0xFA, 32);
                if (status != FTDI.FT_STATUS.FT_OK)
                {
                    ErrorTextMB += (System.DateTime.Now.ToString() + " --> " + status.ToString() + "\r\n");
                    return;
                }
                status = FTDev.Close();
                if (status != FTDI.FT_STATUS.FT_OK)
                {
                    ErrorTextMB += (System.DateTime.Now.ToString() + " --> " + status.ToString() + "\r\n");
                    return;
                }
                // Shown only after a successful close, and it blocks the calling thread until
                // dismissed.
                System.Windows.Forms.MessageBox.Show("Please Write in Slave1 using FDT. \r\n Please push OK button if over. ");
                return;
            }
            else if (movingModeMain == MovingMode.S2BOOTMODE)
            {               
                status = FTDev.OpenByIndex(0);
                if (status != FTDI.FT_STATUS.FT_OK)
                {
                    ErrorTextMB += (System.DateTime.Now.ToString() + " --> " + status.ToString() + "\r\n");
                    return;
                }
                // Same mask pair as SetNormalModeUtil, since both boards share device 0.
                status = FTDev.SetBitMode(0xF1, 32);
                if (status != FTDI.FT_STATUS.FT_OK)
                {
                    ErrorTextMB += (System.DateTime.Now.ToString() + " --> " + status.ToString() + "\r\n");
                    return;
                }
                status = FTDev.SetBitMode(0xF9, 32);
                if (status != FTDI.FT_STATUS.FT_OK)
                {
                    ErrorTextMB += (System.DateTime.Now.ToString() + " --> " + status.ToString() + "\r\n");
                    return;
                }
                status = FTDev.Close();
                if (status != FTDI.FT_STATUS.FT_OK)
                {
                    ErrorTextMB += (System.DateTime.Now.ToString() + " --> " + status.ToString() + "\r\n");
                    return;
                }
                System.Windows.Forms.MessageBox.Show("Please Write in Slave2 using FDT. \r\n Please push OK button if over. ");
                return;
            }
        }
        /// <summary>
        /// Always executable; an unchanged selection simply repeats the last sequence.
        /// </summary>
        private bool CanSetCmdUpdateMode() { return true; }

        private ICommand updateModeUB;
        public ICommand UpdateModeUB
        {
            get
            {
                if (updateModeUB == null)
                {
                    updateModeUB = new DelegateCommand(SetCmdUpdateModeUtil, CanSetCmdUpdateModeUtil);
                }
                return updateModeUB;
            }
        }

        /// <summary>
        /// Dispatches on movingModeUtil. NORMALMODE delegates to SetNormalModeUtil and M2BOOTMODE
        /// runs the inline sequence; any other value does nothing.
        /// </summary>
        void SetCmdUpdateModeUtil()
        {
            if (movingModeUtil == MovingMode.NORMALMODE)
            {
                SetNormalModeUtil();
                return;
            }
            else if (movingModeUtil == MovingMode.M2BOOTMODE)
            {
                status = FTDev.OpenByIndex(0);
                if (status != FTDI.FT_STATUS.FT_OK)
                {
                    ErrorTextUB += (System.DateTime.Now.ToString() + " --> " + status.ToString() + "\r\n");
                    return;
                }
                // Failures here log to ErrorTextUB, keeping utility-board errors separate from
                // main-board ones.
                status = FTDev.SetBitMode(0xF0, 32);
                if (status != FTDI.FT_STATUS.FT_OK)
                {
                    ErrorTextUB += (System.DateTime.Now.ToString() + " --> " + status.ToString() + "\r\n");
                    return;
                }
                status = FTDev.SetBitMode(0xF8, 32);
                if (status != FTDI.FT_STATUS.FT_OK)
                {
                    ErrorTextUB += (System.DateTime.Now.ToString() + " --> " + status.ToString() + "\r\n");
                    return;
                }
                status = FTDev.Close();
                if (status != FTDI.FT_STATUS.FT_OK)
                {
                    ErrorTextUB += (System.DateTime.Now.ToString() + " --> " + status.ToString() + "\r\n");
                    return;
                }
                // As with the main board, normal mode is not restored after OK; UpdateModeUB must
                // be run again with NORMALMODE selected.
                System.Windows.Forms.MessageBox.Show("Please Write in Master2 using FDT. \r\n Please push OK button if over. ");
                return;
            }
        }
        private bool CanSetCmdUpdateModeUtil() { return true; }
        
        private ICommand clearErrorTextMB;
        public ICommand ClearErrorTextMB
        {
            get
            {
                if (clearErrorTextMB == null)
                {
                    clearErrorTextMB = new DelegateCommand(SetCmdClearErrorTextMB, CanSetCmdClearErrorTextMB);
                }
                return clearErrorTextMB;
            }
        }

        /// <summary>
        /// Goes through the setter, so PropertyChanged fires and bound text clears. The next error
        /// then starts a fresh log.
        /// </summary>
        void SetCmdClearErrorTextMB() { ErrorTextMB = null; }
        private bool CanSetCmdClearErrorTextMB() { return true; }

        private ICommand clearErrorTextUB;
        public ICommand ClearErrorTextUB
        {
            get
            {
                if (clearErrorTextUB == null)
                {
                    clearErrorTextUB = new DelegateCommand(SetCmdClearErrorTextUB, CanSetCmdClearErrorTextUB);
                }
                return clearErrorTextUB;
            }
        }

        /// <summary>
        /// Clears only the utility-board log; ErrorTextMB is untouched.
        /// </summary>
        void SetCmdClearErrorTextUB() { ErrorTextUB = null; }
        private bool CanSetCmdClearErrorTextUB() { return true; }       
        #endregion


        #region Event
        public event PropertyChangedEventHandler PropertyChanged;
        
        protected void OnPropertyChanged(string name)
        {
            // The local copy keeps the handler fixed even if another thread unsubscribes between
            // the null check and the call.
            var handler = PropertyChanged;
            if (handler != null)
            {
                if (Thread.CurrentThread.IsBackground)
                { //If called from non UI thread dispatch it to the UI thread to ensure the binding gets notified in the UI thread.
                    //Otherwise it may cause arbitrary issues in the UI.
                    Action ac = delegate () { handler(this, new PropertyChangedEventArgs(name)); }; //prepare a delegate to call the handler with a respective PropertyChangedEventArgs instance.
                    // BeginInvoke queues the call and returns without waiting, so listeners may be
                    // notified after OnPropertyChanged has returned. It relies on
                    // Application.Current being a running WPF application.
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(ac); //Call the UI thread and ask it to call the delegate with the PropertyChangedEventArgs.
                }
                else
                { //We are already in the UI thread, fire the event.
                    handler(this, new PropertyChangedEventArgs(name));
                }
            }
        }
        #endregion
        

        #region IComPortChangeable

        /// <summary>
        /// Contains no code; each hardware method opens device 0 itself.
        /// </summary>
        public void Open()
        {            
        }

        /// <summary>
        /// Reading FTDev here constructs the device on first use (with its own open and close)
        /// before IsOpen is checked. The device is still open here only when an operation returned
        /// early on a failed step after opening it.
        /// </summary>
        public void Close()
        {
            if (FTDev.IsOpen == true)
            {
                FTDev.Close();
            }
        }

        /// <summary>
        /// Returns true without querying the device.
        /// </summary>
        public bool CheckConnection()
        {
        	return true;
        }
        #endregion
    }
}
