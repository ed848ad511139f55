/*
 * Stands in for a serial port when the port name is one of three emulator names. A write stores
 * the last command line, and a read answers it from a command dictionary loaded at construction. A
 * query ending in "?" returns the stored response, with OK or ERROR as decided by the entry's
 * ActQuery. Any other command stores its arguments and runs ActWrite, or adds a new entry if the
 * key is unknown. For two of the names, a background STA thread shows a minimized editor window
 * bound to the same parameters, and a disconnect flag can hold each reply until it is released.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Welbetor.LS.ICM.Devices;

namespace Welbetor.LS.ICM.Devices.DevicesCommunication
{
  public class TestSiteEmulatedSerialPort : ISerialPort
  {
    #region STATIC
    public const string SpecialPortName = "Emulater";
    public const string ICM_SpecialPortName = "ICM_Emulater";
    public const string ICM_MiscDeviceName = "ICM_MiscEmulator";
 
    /// <summary>
    /// SerialCommunication.OpenPort checks this list to decide whether to create an emulator
    /// instead of a real port.
    /// </summary>
    public static readonly List<string> PortNameList = new List<string>()
    {
      SpecialPortName,
      ICM_SpecialPortName,
      ICM_MiscDeviceName,
    };

    internal static readonly char[] DELIMITERS = new char[] { ',' };
    internal static readonly char[] RETURNCODE = new char[] { '\r' };

    private static string iconSource = null;

    #endregion

    private bool _isOpen;
    private string portName;

    // 疑似パラメータ変数
    private IEmurateParamsViewModelAccessable emurateParams;

    // エミュレーターウインドウ自動起動
    private bool isEmuParamsEditerActive = false;

    const string NAK_ERROR = "ERROR";
    const string ACK_OK = "OK";

    public TestSiteEmulatedSerialPort(string portName)
    {
      // Both ICM names load the ICM command set; any other name loads the default set.
      if (portName == ICM_SpecialPortName || portName == ICM_MiscDeviceName)
      {
        EmurateParams = ICMEmuCommandsMaker.LoadEmuCommands();
      }
      else
      {
        EmurateParams = EmuCommandsMaker.LoadEmuCommands();
      }

      if (!isEmuParamsEditerActive)
      {
        this.portName = portName;

        CreateEmuParamsEditerOnThread();
      }
    }

    #region EmurateParams
    public IEmurateParamsViewModelAccessable EmurateParams
    {
      get { return this.emurateParams; }
      set { this.emurateParams = value; }
    }

    public static string IconSource
    {
      get { return iconSource; }
      set { iconSource = value; }
    }

    private void CreateEmuParamsEditerOnThread()
    {
      var thread = new Thread(new ThreadStart(this.CreateEmuParamsEditer));
      thread.SetApartmentState(ApartmentState.STA);
      thread.IsBackground = true;
      isEmuParamsEditerActive = true;
      thread.Start();
    }

    private void CreateEmuParamsEditer()
    {
      Thread.CurrentThread.Name = "EmulaterWindow";
      // Each port's thread keeps its own editor window, so two ports opened together do not show
      // or bind each other's window.
      Window emuParamsEditer = null;

      if (this.portName == ICM_SpecialPortName)
      {
        emuParamsEditer = new ICMEmuParamsEditer(this.EmurateParams);
      }
      else if (this.portName == SpecialPortName)
      {
        emuParamsEditer = new EmuParamsEditer(this.EmurateParams);
      }
      else if (this.portName == ICM_MiscDeviceName)
      {
        // The misc-device name gets no window and no dispatcher, so its thread ends here.
        return;
      }

      this.EmurateParams.BindingWindowsDispatcher = emuParamsEditer.Dispatcher;

      // アイコン適用
      var icon = new ImageSourceConverter();
      if (iconSource != null)
      {
          emuParamsEditer.Icon = (ImageSource)icon.ConvertFromString("pack://application:,,,/OperationWindowICM;component/Resources/" + iconSource);
      }

      Thread.Sleep(1000);

      emuParamsEditer.Show();
      emuParamsEditer.WindowState = WindowState.Minimized;

      // Runs the dispatcher loop on this thread so the window stays responsive. The loop lasts
      // until the dispatcher shuts down, and because the thread is a background thread it does not
      // keep the process alive.
      Dispatcher.Run();
    }
    #endregion

    public override bool IsOpen
    {
      get { return _isOpen; }
    }

    public override void Close()
    {
      // Open and Close only flip this flag; no real resource is held, and discarding buffers does
      // nothing.
      _isOpen = false;
    }

    public override void DiscardInBuffer()
    {
    }

    public override void DiscardOutBuffer()
    {
    }

    protected override void Dispose(bool disposing)
    {
    }

    public static string[] GetPortNames()
    {
      return new string[] { SpecialPortName };
    }

    public override void Open()
    {
      _isOpen = true;
    }

    public override string ReadLine()
    {
      return EmuRead();
    }

    public override void WriteLine(string text)
    {
      EmuWrite(text);
    }

    private void EmuWrite(string text)
    {
      // Only the latest line is kept, so a second write before a read replaces the first command.
      receivedLine = text;

      Thread.Sleep(10);
    }

    private string receivedLine;

    /// <summary>
    /// 受信したコマンドに対する疑似応答を作成する。
    /// </summary>
    /// <returns>疑似応答</returns>
    private string EmuRead()
    {
      string responseLine;
      // The key is the first two fields, so "STAGE,POS,?" looks up "STAGE,POS". A command with no
      // comma throws IndexOutOfRangeException here.
      string[] strArr = receivedLine.TrimEnd(RETURNCODE).Split(DELIMITERS);
      string key = strArr[0] + DELIMITERS[0] + strArr[1];

      // query
      if ("?" == strArr[strArr.Length - 1])
      {
        if (emurateParams.CommandDictionary.ContainsKey(key))
        {
          ICmdResAct val = emurateParams.CommandDictionary[key];
          bool send = val.ActQuery(strArr, val);
          var retStr = val.ResStr;
          if (send)
          {
            responseLine = strArr[0] + DELIMITERS[0] + ACK_OK + DELIMITERS[0] + retStr;
          }
          else
          {
            responseLine = strArr[0] + DELIMITERS[0] + NAK_ERROR + DELIMITERS[0] + retStr;
          }
        }
        else 
        {
          // Unknown queries answer OK with the value 0.
          responseLine = strArr[0] + DELIMITERS[0] + ACK_OK + DELIMITERS[0] + "0";
        }
      }
      //write
      else
      {
        // write parameter
        string strVal;
        try
        {
          // Every field from the third on is joined back with commas, so "STAGE,POS,10,20" stores
          // "10,20". A two-field write stores "0".
          strVal = (strArr.Length >= 3) ? strArr[2] : "0";
        }
        catch
        {
          strVal = "0";
        }

        for (int i = 3; i < strArr.Length; i++)
        {
          strVal += DELIMITERS[0] + strArr[i];
        }
        // write value set
        if (emurateParams.CommandDictionary.ContainsKey(key))
        {
          ICmdResAct val = emurateParams.CommandDictionary[key];
          // The new value is stored before ActWrite runs, so it is kept even when ActWrite reports
          // failure.
          val.ResStr = strVal;

          if (val.ActWrite(strArr, emurateParams.CommandDictionary[key]))
          {
            responseLine = strArr[0] + DELIMITERS[0] + ACK_OK;
          }
          else
          {
            string err = val.ErrCode;
            responseLine = strArr[0] + DELIMITERS[0] + NAK_ERROR + DELIMITERS[0] + err;
          }
        }
        else
        {
          // An unknown write key is added as a new entry holding the written value.
          emurateParams.CommandDictionary[key] =
            new CmdResAct
            {
              MatchStr = key,
              ResStr = strVal,
            };

          responseLine = strArr[0] + DELIMITERS[0] + ACK_OK;
        }
      }
      if (this.EmurateParams.IsDisConnected)
      {
        // While the disconnect flag is set, the reply waits on the event; the AutoResetEvent
        // releases one waiting reply per Set.
        this.EmurateParams.DisConnectionClearEvent.WaitOne();
      }

      return responseLine;
    }
  }
}
