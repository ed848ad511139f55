/*
 * Holds the emulator's live state: the command table keyed by MatchStr, simulated device values,
 * and recorded AF queries shown in the editor windows. Values with a private field exist only
 * while this view model lives, while those that read and write Model (the command list, selectable
 * types and laser states) are what gets saved. Every property setter raises PropertyChanged under
 * its own name, so bound windows refresh. Clearing IsDisConnected signals an AutoResetEvent that
 * releases one waiting thread, and AF records are added on the window's dispatcher thread. The ICM
 * subclass adds attachment and laser state backed by ICMEmurateParams.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Threading;

namespace Welbetor.LS.ICM.Devices.DevicesCommunication
{
  /// <summary>
  /// 通信エミュレーターの状態。コマンド表の動作が読み書きし、パラメータ編集画面が表示する。
  /// </summary>
  public class EmurateParamsViewModel : IEmurateParamsViewModelAccessable, INotifyPropertyChanged
  {
    /// <summary>
    /// These start at the literals shown and are not copied into Model, so a new view model starts
    /// from them again.
    /// </summary>
    private bool isDisConnected;
    private int zPosition_pulse;
    private string stagePositionStrX = "630000";
    private string stagePositionStrY = "490000";
    private int msRevolverPos = 2;
    private int waterLevel_mv = 200;
    private bool isAttachmentUnloaded;
    private int siTypeNum;
    private bool isDoorOpened;
    private bool isInterlocked;
    private decimal siOffset = 0.5m;
    private int siTblType = 3;
    private decimal co2Concentration_pct = 5.1m;

    /// <summary>
    /// 保存するパラメータを指定して初期化する。
    /// </summary>
    public EmurateParamsViewModel(EmurateParams model)
    {
      // Model must not be null: Commands, SiTypes and RegisterCommands all dereference it.
      Model = model;
    }

    /// <summary>
    /// 保存するパラメータ。
    /// </summary>
    public EmurateParams Model { get; }

    public event PropertyChangedEventHandler PropertyChanged;

    #region IEmurateParamsViewModelAccessable
    /// <summary>
    /// When null, AF records are added directly on the calling thread.
    /// </summary>
    public Dispatcher BindingWindowsDispatcher { get; set; }

    public bool IsDisConnected
    {
      get { return isDisConnected; }
      set
      {
        // The field changes before Set, so a thread released by the event already reads false;
        // setting true leaves the event as it is.
        isDisConnected = value;
        // 切断解除で、応答を待っている読み込みを再開させる。
        if (!value)
          DisConnectionClearEvent.Set();
        OnPropertyChanged();
      }
    }

    /// <summary>
    /// Starts unsignaled; each Set releases one waiting thread, or stays signaled until the next
    /// wait if none is waiting.
    /// </summary>
    public AutoResetEvent DisConnectionClearEvent { get; set; } = new AutoResetEvent(false);

    /// <summary>
    /// Rebuilt by RegisterCommands, which casts each value back to CmdResAct when copying into
    /// Model.
    /// </summary>
    public Dictionary<string, ICmdResAct> CommandDictionary { get; } = new Dictionary<string, ICmdResAct>();

    public Func<int, int> GetAFPeakPosition { get; set; }

    public Func<int, int> GetAFPeakIntensity { get; set; }
    #endregion

    /// <summary>
    /// コマンド表を登録する。同じコマンドは後のものが有効になる。
    /// </summary>
    public void RegisterCommands(List<CmdResAct> commands)
    {
      // Clearing first leaves no entry from an earlier table.
      CommandDictionary.Clear();
      foreach (var command in commands)
      {
        // The indexer overwrites, so with MatchStr values "A,1", "B,1", "A,1" the dictionary keeps
        // two entries and "A,1" maps to the third; a null MatchStr throws ArgumentNullException.
        CommandDictionary[command.MatchStr] = command;
      }
      // Model gets a fresh deduplicated list in the order Dictionary.Values yields, so the saved
      // table drops the overwritten duplicates.
      Model.Commands = new List<CmdResAct>();
      foreach (var command in CommandDictionary.Values)
      {
        Model.Commands.Add((CmdResAct)command);
      }
      // Named explicitly because CallerMemberName would supply "RegisterCommands" here.
      OnPropertyChanged(nameof(Commands));
    }

    /// <summary>
    /// コマンド表（編集画面用）。
    /// </summary>
    public List<CmdResAct> Commands
    {
      // Returns Model's own list, so edits made through the window change what is saved.
      get { return Model.Commands; }
    }

    /// <summary>AF で問い合わせた位置と結果（ピーク位置）</summary>
    public ObservableCollection<KeyValuePair<int, int>> AFPositions { get; } = new ObservableCollection<KeyValuePair<int, int>>();

    /// <summary>AF で問い合わせた位置と結果（ピーク強度）</summary>
    public ObservableCollection<KeyValuePair<int, int>> AFIntensities { get; } = new ObservableCollection<KeyValuePair<int, int>>();

    /// <summary>
    /// AF のピーク位置の問い合わせを記録する。
    /// </summary>
    public void AddAFPos(int pos, int result)
    {
      AddOnWindowThread(AFPositions, new KeyValuePair<int, int>(pos, result));
    }

    /// <summary>
    /// AF のピーク強度の問い合わせを記録する。
    /// </summary>
    public void AddAFInt(int pos, int result)
    {
      AddOnWindowThread(AFIntensities, new KeyValuePair<int, int>(pos, result));
    }

    // 画面に結び付いた一覧は画面のスレッドで変更する。
    private void AddOnWindowThread<T>(ObservableCollection<T> list, T item)
    {
      // CheckAccess is true on the dispatcher's thread, so the add is immediate; otherwise
      // BeginInvoke queues it and the item appears after this call returns.
      if (BindingWindowsDispatcher == null || BindingWindowsDispatcher.CheckAccess())
        list.Add(item);
      else
        BindingWindowsDispatcher.BeginInvoke(new Action(() => list.Add(item)));
    }

    /// <summary>Z 位置 [pulse]</summary>
    public int ZPosition_pulse
    {
      get { return zPosition_pulse; }
      set { zPosition_pulse = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Z を絶対位置に移動する。
    /// </summary>
    public void ZMMove(string pulse)
    {
      // int.Parse uses the current culture and throws FormatException or OverflowException on text
      // that is not an int.
      ZPosition_pulse = int.Parse(pulse);
    }

    /// <summary>
    /// Z を相対移動する。
    /// </summary>
    public void ZMMoveRel(string pulse)
    {
      // Goes through the setter so a relative move also notifies; from 100, "-30" gives 70.
      ZPosition_pulse += int.Parse(pulse);
    }

    /// <summary>ステージ X 位置</summary>
    public string StagePositionStrX
    {
      // Kept as text and never parsed here.
      get { return stagePositionStrX; }
      set { stagePositionStrX = value; OnPropertyChanged(); }
    }

    /// <summary>ステージ Y 位置</summary>
    public string StagePositionStrY
    {
      get { return stagePositionStrY; }
      set { stagePositionStrY = value; OnPropertyChanged(); }
    }

    /// <summary>レボルバー位置</summary>
    public int MSRevolverPos
    {
      get { return msRevolverPos; }
      set { msRevolverPos = value; OnPropertyChanged(); }
    }

    /// <summary>水位 [mV]</summary>
    public int WaterLevel_mv
    {
      get { return waterLevel_mv; }
      set { waterLevel_mv = value; OnPropertyChanged(); }
    }

    /// <summary>アタッチメントが外されているかどうか</summary>
    public bool IsAttachmentUnloaded
    {
      get { return isAttachmentUnloaded; }
      set { isAttachmentUnloaded = value; OnPropertyChanged(); }
    }

    /// <summary>装着しているステージインキュベーター種別</summary>
    public int SITypeNum
    {
      get { return siTypeNum; }
      set { siTypeNum = value; OnPropertyChanged(); }
    }

    /// <summary>選択できるステージインキュベーター種別</summary>
    public List<int> SiTypes
    {
      // EmurateParams gives SiTypes no initial value, so this is null until assigned, for example
      // with GenDefSiTypes.
      get { return Model.SiTypes; }
      set { Model.SiTypes = value; OnPropertyChanged(); }
    }

    /// <summary>扉が開いているかどうか</summary>
    public bool IsDoorOpened
    {
      get { return isDoorOpened; }
      set { isDoorOpened = value; OnPropertyChanged(); }
    }

    /// <summary>インターロック中かどうか</summary>
    public bool IsInterlocked
    {
      get { return isInterlocked; }
      set { isInterlocked = value; OnPropertyChanged(); }
    }

    /// <summary>ステージインキュベーターの温度オフセット</summary>
    public decimal SIOffset
    {
      get { return siOffset; }
      set { siOffset = value; OnPropertyChanged(); }
    }

    /// <summary>ステージインキュベーターのテーブル種別</summary>
    public int SITblType
    {
      get { return siTblType; }
      set { siTblType = value; OnPropertyChanged(); }
    }

    /// <summary>CO2 濃度 [%]</summary>
    public decimal Co2Concentration_pct
    {
      get { return co2Concentration_pct; }
      set { co2Concentration_pct = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so setters pass nothing.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string name = null)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
  }

  /// <summary>
  /// ICM 通信エミュレーターの状態。
  /// </summary>
  public class ICMEmurateParamsViewModel : EmurateParamsViewModel
  {
    /// <summary>
    /// The defaults equal the first entries of GenDefAttachmentTypes and
    /// GenDefAdditionalAttachmentTypes; none of these three fields is saved.
    /// </summary>
    private int attachmentTypeNum = 3000;
    private string additionalAttachmentTypeNum = "000000";
    private bool isAdditionalAttachmentUnloaded;

    /// <summary>
    /// 保存するパラメータを指定して初期化する。
    /// </summary>
    public ICMEmurateParamsViewModel(ICMEmurateParams model)
      : base(model)
    {
    }

    /// <summary>
    /// 保存するパラメータ。
    /// </summary>
    public new ICMEmurateParams Model
    {
      // The constructor accepts only ICMEmurateParams, so this cast holds; code typed as the base
      // class sees the base Model instead.
      get { return (ICMEmurateParams)base.Model; }
    }

    /// <summary>装着しているアタッチメント種別</summary>
    public int AttachmentTypeNum
    {
      get { return attachmentTypeNum; }
      set { attachmentTypeNum = value; OnPropertyChanged(); }
    }

    /// <summary>選択できるアタッチメント種別</summary>
    public List<int> AttachmentTypes
    {
      get { return Model.AttachmentTypes; }
      set { Model.AttachmentTypes = value; OnPropertyChanged(); }
    }

    /// <summary>装着している付加アタッチメント ID</summary>
    public string AdditionalAttachmentTypeNum
    {
      get { return additionalAttachmentTypeNum; }
      set { additionalAttachmentTypeNum = value; OnPropertyChanged(); }
    }

    /// <summary>選択できる付加アタッチメント ID</summary>
    public List<string> AdditionalAttachmentTypes
    {
      get { return Model.AdditionalAttachmentTypes; }
      set { Model.AdditionalAttachmentTypes = value; OnPropertyChanged(); }
    }

    /// <summary>付加アタッチメントが外されているかどうか</summary>
    public bool IsAdditionalAttachmentUnloaded
    {
      get { return isAdditionalAttachmentUnloaded; }
      set { isAdditionalAttachmentUnloaded = value; OnPropertyChanged(); }
    }

    /// <summary>レーザーの各チャンネルの状態</summary>
    public List<LaserState> LaserState
    {
      // Backed by Model, so laser states are saved; null until assigned, for example with
      // GenDefLaserStates.
      get { return Model.LaserState; }
      set { Model.LaserState = value; OnPropertyChanged(); }
    }
  }
}
