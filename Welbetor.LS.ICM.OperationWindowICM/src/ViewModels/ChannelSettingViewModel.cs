/*
 * Backs the channel-setting dialog. It edits a working list of R104.ChannelViewModel wrappers
 * built from the shared ChannelAcquisitionSettingViewModel.AllChannels, and only CopySave writes
 * that list back into the imaging protocol, the shared channel view model and the acquisition
 * setting. Add, remove and move rebuild the order and renumber it with UpdateChannelNumberAndName.
 * Each wrapper stays subscribed to ChannelViewModelPropetyChanged, which re-raises ChannelsWork.
 * Every nested command class listens to this view model's PropertyChanged and raises
 * CanExecuteChanged, so any edit re-evaluates limits such as MaxChannelCount and CanSave. Presets
 * are written as XML in the user preset folder and loaded through a modal ChannelPresetWindow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Models.ModelData.Schema.R104;
using System.Windows.Input;
using GalaSoft.MvvmLight.CommandWpf;
using Welbetor.LS.ICM.Model.Models;
using System.IO;
using System.Windows;
using System.ComponentModel;
using R104 = Welbetor.LS.ICM.Model.Models.R104;
using EmissionInfo = Welbetor.LS.ICM.CalibrationProtocolUpdater.EmissionInfo;
using Welbetor.LS.ICM.Util;
using Welbetor.LS.ICM.OperationWindowICM.Views;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
  /// <summary>
  /// Holds the dialog state and its commands; the shared state it reads and writes lives on
  /// MainViewModel.Current and on the ImagingProtocolProvider given to the constructor.
  /// </summary>
  public class ChannelSettingViewModel : GalaSoft.MvvmLight.ViewModelBase
  {
    #region メンバ変数

    private ImagingProtocolProvider imagingProtocolProvider;
    private EquipmentProvider equipmentProvider;
    /// <summary>
    /// Called from CopySave after the new channel list is set on the provider, unless the caller
    /// passes doCameraReAssign = false.
    /// </summary>
    private Action reAssignCameraToEachChannels;
    /// <summary>
    /// Called from CopySave before the protocol's channels are replaced, and only when some camera
    /// key of the current protocol channels no longer appears among the working channels.
    /// </summary>
    private Action closeCameraInEachChannels;
    public Action DeleteAllWellAllArea;

    #endregion

    #region 公開プロパティ
    /// <summary>プロトコルを提供するクラスのプロパティです。</summary>
    public ImagingProtocolProvider ImagingProtocolProvider
    {
      get { return imagingProtocolProvider; }
      set { imagingProtocolProvider = value; }
    }

    /// <summary>プロトコルのプロパティです。</summary>
    public ImagingProtocol ImagingProtocol
    {
      // Read through the provider on every access, so after CopySave calls SetNewChannels this
      // returns whatever protocol the provider then holds.
      get { return this.ImagingProtocolProvider.Protocol; }
    }

    /// <summary>機器を提供するクラスです。</summary>
    public EquipmentProvider EquipmentProvider
    {
      get { return equipmentProvider; }
      set { equipmentProvider = value; }
    }

    /// <summary>ユーザ設定のプロパティです。</summary>
    public UserSetting UserSetting { get; }

    /// <summary>計測条件設定のプロパティです。</summary>
    public AcquisitionSetting AcqSetting { get; }

    /// <summary>
    /// Raised after the working list changes structure (add, remove, move, default), without a null
    /// check.
    /// </summary>
    public event EventHandler RefleshEventHandler;

    /// <summary>
    /// Raised last in CopySave, after RegistEventHandler, so listeners see the registration before
    /// the close.
    /// </summary>
    public event EventHandler CloseEventHandler;

    public event EventHandler RegistEventHandler;

    /// <summary>
    /// Backing field for SelectedChannel; the Move and Remove commands act on this wrapper, and
    /// RemoveCommand is disabled while it is null.
    /// </summary>
    private R104.ChannelViewModel _selectedChannel;

    /// <summary>選択チャンネルを表すプロパティ</summary>
    public R104.ChannelViewModel SelectedChannel
    {
      get
      {
        return _selectedChannel;
      }
      set
      {
        _selectedChannel = value;
        this.RaisePropertyChanged(nameof(this.SelectedChannel));
      }
    }

    /// <summary>
    /// The editable working list; it is replaced wholesale by GetDefaultSetting and
    /// ChannelPresetWindow_RegistChannel, and mutated in place by add, remove and move.
    /// </summary>
    private List<R104.ChannelViewModel> _channelsWork;
    public List<R104.ChannelViewModel> ChannelsWork
    {
      get
      {
        return _channelsWork;
      }
      set
      {
        _channelsWork = value;
        // Raising ChannelsWork here is what makes the nested commands re-check CanExecute when the
        // list object is swapped.
        this.RaisePropertyChanged(nameof(this.ChannelsWork));
      }
    }

    /// <summary>
    /// Copied from the shared ChannelAcquisitionSettingViewModel in the constructor and written
    /// back to it by CopySave, or stored in a preset by SavePresetChannels.
    /// </summary>
    public bool DoShutterManagement { get; set; } = false;

    /// <summary>
    /// Handled the same way as DoShutterManagement: seeded in the constructor, written back in
    /// CopySave, saved with presets and replaced when a preset is registered.
    /// </summary>
    public bool DoLaserEnhancement { get; set; } = false;

    #endregion

    /// <summary>「>」ボタンのためのコマンドのプロパティです。</summary>
    public ICommand AddSelected
    {
      get
      {
        // Each command object is created lazily on first access and then reused, so its
        // PropertyChanged subscription is made only once per view model.
        if (_addSelectedCommand == null)
        {
          _addSelectedCommand = new AddSelectedCommand(this);
        }
        return _addSelectedCommand;
      }
    }

    /// <summary>+ボタンのためのコマンドのプロパティです。</summary>
    public ICommand OpenAddButton
    {
      get
      {
        if (_openAddButtonCommand == null)
        {
          _openAddButtonCommand = new OpenAddButtonCommand(this);
        }
        return _openAddButtonCommand;
      }
    }

    /// <summary>-ボタンのためのコマンドのプロパティです。</summary>
    public ICommand Remove
    {
      get
      {
        if (_removeCommand == null)
        {
          _removeCommand = new RemoveCommand(this);
        }
        return _removeCommand;
      }
    }

    /// <summary>OKボタンのためのコマンドのプロパティです。</summary>
    public ICommand Save
    {
      get
      {
        if (_saveCommand == null)
        {
          _saveCommand = new SaveCommand(this);
        }
        return _saveCommand;
      }
    }

    /// <summary>保存して同時撮影設定を開くためのコマンド</summary>
    public ICommand SaveAndOpenNext
    {
      get
      {
        if (_saveAndOpenNextCommand == null)
        {
          _saveAndOpenNextCommand = new SaveAndOpenNextCommand(this);
        }
        return _saveAndOpenNextCommand;
      }
    }

    /// <summary>Defaultボタンのコマンドのプロパティです。</summary>
    public ICommand Default
    {
      get
      {
        if (_defaultCommand == null)
        {
          _defaultCommand = new DefaultCommand(this);
        }
        return _defaultCommand;
      }
    }

    /// <summary>Presetのコマンドを表すプロパティ</summary>
    public ICommand LoadPreset
    {
      get
      {
        if (_loadPresetCommand == null)
        {
          _loadPresetCommand = new LoadPresetCommand(this);
        }
        return _loadPresetCommand;
      }
    }

    /// <summary>Savetのコマンドを表すプロパティ</summary>
    public ICommand SavePreset
    {
      get
      {
        if (_savePresetCommand == null)
        {
          _savePresetCommand = new SavePresetCommand(this);
        }
        return _savePresetCommand;
      }
    }

    /// <summary>循環上下移動ボタンのためのコマンドのプロパティです。</summary>
    public GalaSoft.MvvmLight.Command.RelayCommand<MoveDirection> Move
    {
      get
      {
        // Moves SelectedChannel one slot up or down. The target index is computed before Remove,
        // so with [A,B,C,D] and B selected, Down gives index 2; after removing B the list is
        // [A,C,D], and inserting at 2 yields [A,C,B,D].
        return _Move ?? (_Move = new GalaSoft.MvvmLight.Command.RelayCommand<MoveDirection>(p =>
        {
          int index = ChannelsWork.IndexOf(SelectedChannel) + (p == MoveDirection.Up ? -1 : 1);
          ChannelsWork.Remove(SelectedChannel);
          ChannelsWork.Insert(index, SelectedChannel);
          // Renumbering after the move keeps Number equal to the 1-based list position, and the
          // names are rebuilt from it.
          UpdateChannelNumberAndName(ChannelsWork);
          RefleshEventHandler(this, null);
        }, p =>
        {
          // Fewer than two channels leaves nothing to reorder, so both directions are disabled.
          if (ChannelsWork?.Count < 2)
          {
            return false;
          }
          var itemIndex = ChannelsWork.IndexOf(SelectedChannel);
          var edgeIndex = (p == MoveDirection.Up) ? 0 : (ChannelsWork.Count - 1);
          // The selection must be in the list and not already at the edge it would move past; with
          // four channels, Up is disabled at index 0 and Down at index 3.
          return 0 <= itemIndex && itemIndex != edgeIndex;
        }));
      }
    }

    private GalaSoft.MvvmLight.Command.RelayCommand<MoveDirection> _Move = null;

    /// <summary>登録可能な最大チャンネル数を示すプロパティ。</summary>
    public int MaxChannelCount { get; set; }

    /// <summary>
    /// Returns NaN when PriorityMode equals the enum value 0, and 0.0 for any other mode; a WPF
    /// width of NaN sizes to content, while 0 shows nothing.
    /// </summary>
    public Double ZOffsetSettingWidth
    {
      get
      {
        return ImagingProtocol.ImagingOption.PriorityMode == (EPriorityMode)0 ? Double.NaN : 0.0;
      }
    }

    /// <summary>
    /// Candidate channels offered for adding, built once in the constructor from the equipment
    /// configuration and user settings.
    /// </summary>
    public ChannelList MenuItemChannels { get; }

    public ChannelSettingViewModel(ImagingProtocolProvider imagingProtocolProvider, EquipmentProvider equipment, UserSetting setting, Action reAssignCameraToEachChannels, Action closeCameraInEachChannels, Action deleteAllWellAllArea)
    {
      // The provider must be set before any other step, because AcqSetting and MaxChannelCount
      // read the protocol through it.
      this.imagingProtocolProvider = imagingProtocolProvider;

      this.equipmentProvider = equipment;
      this.reAssignCameraToEachChannels = reAssignCameraToEachChannels;
      this.closeCameraInEachChannels = closeCameraInEachChannels;
      this.DeleteAllWellAllArea = deleteAllWellAllArea;
      this.UserSetting = setting;
      AcqSetting = imagingProtocolProvider.Protocol.AcquisitionSetting;

      // The two feature flags start from the shared settings so the dialog opens showing the
      // current state.
      DoShutterManagement = MainViewModel.Current.ChannelAcquisitionSettingViewModel.DoShutterManagement;

      DoLaserEnhancement = MainViewModel.Current.ChannelAcquisitionSettingViewModel.DoLaserEnhancement;

      ChannelsWork = new List<R104.ChannelViewModel>();
      // Each shared channel is wrapped around the result of its Clone(), so edits in the dialog
      // act on those objects until CopySave writes the list back.
      foreach (var item in MainViewModel.Current.ChannelAcquisitionSettingViewModel.AllChannels)
      {
        var ch = new R104.ChannelViewModel((Channel)item.Clone(), equipment, setting);
        ChannelsWork.Add(ch);
        ch.PropertyChanged += ChannelViewModelPropetyChanged;
      }
      // The loaded list is renumbered 1..n in order, so Number and Name match positions from the
      // start.
      UpdateChannelNumberAndName(ChannelsWork);

        // 最大チャンネル数
        MaxChannelCount = ImagingProtocol.TimelapsSetting.TimelapseSelectType == ETimelapseSelectType.Normal ? 10: EquipmentProvider.Config.CameraPortInfos.Count;
      MenuItemChannels = CreateMenuItemChannels(equipment, setting);
    }

    /// <summary>
    /// Assigns Number 1, 2, 3, and so on in list order, then rebuilds each source channel's Name
    /// from ToString() once that Number is set.
    /// </summary>
    internal static void UpdateChannelNumberAndName(List<R104.ChannelViewModel> channels)
    {
      int number = 1;
      foreach (var ch in channels)
      {
        ch.Number = number;
        ch.SourceChannel.Name = ch.SourceChannel.ToString();
        number++;
      }
    }

    /// <summary>
    /// Same renumbering for plain Channel lists, used on the lists CopySave and SavePresetChannels
    /// build.
    /// </summary>
    internal static void UpdateChannelNumberAndName(List<Channel> channels)
    {
      int number = 1;
      foreach (var ch in channels)
      {
        ch.Number = number;
        ch.Name = ch.ToString();
        number++;
      }
    }

    /// <summary>
    /// Builds the add menu: one entry per (method, light source, CSU flag) tuple, each turned into
    /// a fully populated Channel with emission, color, gain and camera.
    /// </summary>
    private ChannelList CreateMenuItemChannels(EquipmentProvider equipment, UserSetting setting)
    {
      ChannelList channels = new ChannelList()
      {
        DoShutterManagement = false,
      };
      EquipmentConfiguration config = equipmentProvider.Config;
      ChannelUtil util = new ChannelUtil(config);
      EmissionInfo emissionInfo = util.GetEmissionInfo();
      List<(MethodType, ILightSource, bool)> methods = new List<(MethodType, ILightSource, bool)>();
      // Every laser yields a confocal entry that uses the CSU.
      foreach (ILightSource l in equipment.Config.LightSourceList.Where(src => src is Laser))
      {
        methods.Add((MethodType.ConfocalFluorescence, l, true));
      }
      // With the uniformizer option, every laser also yields an epifluorescence entry without the
      // CSU; a null option counts as absent.
      if (equipment.Config.OptionUnitsICM.IsUniformizer ?? false)
      {
        foreach (ILightSource l in equipment.Config.LightSourceList.Where(src => src is Laser))
        {
          methods.Add((MethodType.EpiFluorescence, l, false));
        }
      }
      // Bright-field and DPC entries use the first Lamp in the light-source list and are added
      // only when the bright-field lamp unit is present.
      ILightSource brightFieldLamp = equipment.Config.LightSourceList.FirstOrDefault(src => src is Lamp);
      if (equipment.OptionUnits.IsBrightFieldLampUnit && brightFieldLamp != null)
      {
        methods.Add((MethodType.BrightField, brightFieldLamp, true));
        if (equipment.Config.OptionUnitsICM.IsUniformizer ?? false)
        {
          methods.Add((MethodType.BrightField, brightFieldLamp, false));
        }
        // With the CE bright-field setting on, DPC is added with the CSU, and also without it when
        // the uniformizer is present. For example, two lasers with both options on give 2 + 2 + 2
        // + 2 = 8 menu entries.
        if (setting.OtherUserParameters.IsUsingCEBrightFieldEnabled)
        {
          methods.Add((MethodType.DPC, brightFieldLamp, true));
        }
        if (setting.OtherUserParameters.IsUsingCEBrightFieldEnabled)
        {
          if (equipment.Config.OptionUnitsICM.IsUniformizer ?? false)
          {
            methods.Add((MethodType.DPC, brightFieldLamp, false));
          }
        }
      }
      foreach (var m in methods)
      {
        MethodType method = m.Item1;
        ILightSource l = m.Item2;
        bool useCSU = m.Item3;
        // Each menu channel starts on objective index 0 with a centred three-slice Z stack and no
        // Z offset.
        Channel ch = new Channel
        {
          Method = method,
          UseCSU = useCSU,
          LightSource = l.ToLightSourceParameter(),
          ObjectiveIndex = 0,
          ZParameter = new ZParameter
          {
            ZStackMode = EChannelZStackMode.Center1,
            ZSliceNumber = 3,
            ZOffset = 0,
          },
        };
        // The emission filter is chosen from the channel's settings and the emission info read
        // once above, and it must be set before the color and camera steps, which read it.
        ch.Emission = util.GetEmissionFilterSetting(ch, emissionInfo);
        ch.ViewSetting = new ViewSetting
        {
          Color = ch.Emission.WaveLength == 0 ? System.Windows.Media.Colors.White : WaveLengthToColor.GetColorFromWavelengthLimit(ch.Emission.WaveLength),
          IsAuto = true,
        };
        // Gain defaults to selection index 0; on R104 machines it is replaced by a numeric gain
        // value of 20.
        IGainParameter gain = new GainSelectParameter
        {
          Index = 0,
        };
        if (equipmentProvider.MachineType == EMachineType.R104)
        {
          gain = new GainValueParameter
          {
            Value = 20,
          };
        }
        // Picks the camera whose position equals the emission filter-wheel position. First throws
        // InvalidOperationException when no camera matches.
        int cameraNum = config.CameraPortInfos.First(cam => cam.CameraParameter.CameraPosition.Position == ch.Emission.FilterWheelPosition.Value).Number;
        // Binning follows the provider's currently selected channel, or 1 when none is selected.
        int binning = imagingProtocolProvider.SelectedChannel?.CameraSetting.Binning ?? 1;
        ch.CameraSetting = new CameraSetting
        {
          Number = cameraNum,
          Name = "",
          Caption = "",
          Binning = binning,
          Gain = gain,
          Key = config.CameraPortInfos[cameraNum - 1].CameraParameterKey,
        };
        ch.Name = ch.ToString();
        channels.Add(ch);
      }
      return channels;
    }

    #region ファイル保存関連
    /// <summary>
    /// Passed as PreviewOKFunc to the save dialog. It returns true when no preset file with that
    /// name exists, and otherwise only if the user confirms the overwrite with OK.
    /// </summary>
    private bool NameAndDescriptionViewModelPreviewOK(NameAndDescriptionViewModel vm)
    {
      bool OK = true;
      if (File.Exists(Path.Combine(FolderUtil.GetUserPresetChannel(), vm.Name + ".xml")))
      {
        OK = MessageBox.Show(vm.Owner, vm.Name + Welbetor.LS.ICM.LocalizeResource.Properties.Resources.MSG_ChannelSetting_AlreadyExists, MessageBoxImage.Exclamation.ToString(), MessageBoxButton.OKCancel, MessageBoxImage.Exclamation) == MessageBoxResult.OK;
      }
      return OK;
    }
    #endregion

    #region R104
    #region コマンドの宣言
    /// <summary>
    /// Lazily created command instances backing the ICommand properties above.
    /// </summary>
    private SaveCommand _saveCommand = null;
    private SaveAndOpenNextCommand _saveAndOpenNextCommand = null;
    private AddSelectedCommand _addSelectedCommand = null;
    private OpenAddButtonCommand _openAddButtonCommand = null;
    private DefaultCommand _defaultCommand = null;
    private RemoveCommand _removeCommand = null;
    private LoadPresetCommand _loadPresetCommand = null;
    private SavePresetCommand _savePresetCommand = null;
    #endregion

    /// <summary>選択したチャンネルをAddするメソッドです。</summary>
    /// <param name="selectedCh">AddしたいChannelを表すオブジェクトのプロパティです。</param>
    public void AddSelectedChannel(Channel selectedCh)
    {
      // SelectedChannelがnullならシカトする
      if (selectedCh == null)
      {
        return;
      }
      Channel work = new Channel();
      // The chosen menu channel is cloned so the menu entry itself is never edited, and its view
      // color is reset from the emission wavelength.
      work = (Channel)selectedCh.Clone();
      work.ViewSetting = new ViewSetting { Color = work.Emission.WaveLength == 0 ? System.Windows.Media.Colors.White : WaveLengthToColor.GetColorFromWavelengthLimit(work.Emission.WaveLength), IsAuto = true };
      R104.ChannelViewModel channelViewModel = new R104.ChannelViewModel(work, EquipmentProvider, UserSetting);
      // IsNewAdd marks wrappers created in this dialog, as opposed to ones loaded from the
      // existing channel list.
      channelViewModel.IsNewAdd = true;
      ChannelsWork.Add(channelViewModel);
      // The new wrapper is subscribed like every other one, so its edits re-raise ChannelsWork and
      // refresh the command states.
      channelViewModel.PropertyChanged += ChannelViewModelPropetyChanged;
      UpdateChannelNumberAndName(ChannelsWork);
      // The new channel becomes the selection, so Move and Remove act on it next.
      SelectedChannel = channelViewModel;
      RefleshEventHandler(this, null);
    }

    /// <summary>チャンネルをAddするメソッドです。</summary>
    public void AddChannel()
    {
      Channel work = new Channel();
      // Duplicates the last working channel, so ChannelsWork must hold at least one channel here;
      // indexing Count - 1 of an empty list throws.
      work = (Channel)ChannelsWork[ChannelsWork.Count - 1].SourceChannel.Clone();
      work.ViewSetting = new ViewSetting { Color = work.Emission.WaveLength == 0 ? System.Windows.Media.Colors.White : WaveLengthToColor.GetColorFromWavelengthLimit(work.Emission.WaveLength), IsAuto = true };
      R104.ChannelViewModel channelViewModel = new R104.ChannelViewModel(work, EquipmentProvider, UserSetting);
      channelViewModel.IsNewAdd = true;
      ChannelsWork.Add(channelViewModel);
      channelViewModel.PropertyChanged += ChannelViewModelPropetyChanged;
      UpdateChannelNumberAndName(ChannelsWork);
      SelectedChannel = channelViewModel;
      RefleshEventHandler(this, null);
    }

    /// <summary>選択したチャンネルをRemoveするメソッドです。</summary>
    public void RemoveChannel()
    {
      // SelectedChannelがnullならシカトする
      if (SelectedChannel == null)
      {
        return;
      }

      //Eventを削除
      SelectedChannel.PropertyChanged -= ChannelViewModelPropetyChanged;

      // Channel削除
      var sel = ChannelsWork.IndexOf(SelectedChannel);
      ChannelsWork.Remove(SelectedChannel);
      UpdateChannelNumberAndName(ChannelsWork);
      // 選択を残す
      var ch = (sel < ChannelsWork.Count) ? ChannelsWork[sel] : ChannelsWork.LastOrDefault();
      SelectedChannel = ch;
      RefleshEventHandler(this, null);
    }

    /// <summary>保存処理を行うメソッドです。</summary>
    public void CopySave(bool doCameraReAssign = true)
    {
      // The method and light-source check can be declined by the user, which abandons the save
      // with nothing changed.
      if (!CheckChannelSetting())
      {
        return;
      }

      // Except compares the two key sequences as sets. If any camera key in use now is not used by
      // the new list, cameras are closed before the protocol's channels are replaced.
      var oldCameraKeys = ImagingProtocolProvider.Protocol.ChannelList.Select(a => a.CameraSetting.Key);
      var newCameraKeys = ChannelsWork.Select(a => a.CameraParameterKey);
      if (oldCameraKeys.Except(newCameraKeys).Count() > 0)
      {
        closeCameraInEachChannels();
      }
      var chList = new List<Channel>();
      foreach (var data in ChannelsWork)
      {
        Channel add = new Channel();
        // Every channel's view color is reassigned from its emission wavelength at save time.
        data.SourceChannel.ViewSetting.Color = AppModel.CurrentInstance.SelectSpecialColor(data.SourceChannel.Emission.WaveLength);
        if (data.SourceChannel.Method == MethodType.DPC)
        {
          // DPC channels always leave with a DPCParameter, created empty when missing, while every
          // other method has it cleared.
          if (data.SourceChannel.DPCParameter == null)
          {
            data.SourceChannel.DPCParameter = new DPCParameter();
          }
        }
        else
        {
          data.DPCParameter = null;
        }
        // The protocol receives clones of the working channels, not the working objects
        // themselves.
        add = (Channel)data.SourceChannel.Clone();
        chList.Add(add);
      }

      // Numbers and names are rebuilt on the saved list before it is handed to the provider.
      UpdateChannelNumberAndName(chList);
      // The full list is set once so that camera reassignment and the selected-channel lookup
      // below run against the new channels.
      ImagingProtocolProvider.SetNewChannels(chList);
      if (doCameraReAssign)
      {
        reAssignCameraToEachChannels();
      }

      // All saved channels take the binning of the provider's selected channel, or 1 when there is
      // none.
      int currentBin = ImagingProtocolProvider.SelectedChannel?.CameraSetting.Binning ?? 1;
      chList.ForEach(ch => ch.CameraSetting.Binning = currentBin);

      // The shared view model keeps the unfiltered list, while the protocol is given only the
      // channels that pass GetFilteredChannels.
      MainViewModel.Current.ChannelAcquisitionSettingViewModel.AllChannels = chList;
      chList = MainViewModel.Current.ChannelAcquisitionSettingViewModel.GetFilteredChannels(chList, EquipmentProvider, UserSetting, null);
      ImagingProtocolProvider.SetNewChannels(chList);

      // 機能の設定を反映
      MainViewModel.Current.ChannelAcquisitionSettingViewModel.DoShutterManagement = DoShutterManagement;
      MainViewModel.Current.ChannelAcquisitionSettingViewModel.DoLaserEnhancement = DoLaserEnhancement;

      // In Live mode, every protocol channel's exposure is derived from the current FPS before the
      // acquisition setting is regenerated, since regeneration uses the channel list.
      if (ImagingProtocol.TimelapsSetting.TimelapseSelectType == ETimelapseSelectType.Live)
      {
        decimal fps = MainViewModel.Current.TimelapsConditionViewModel.FPS;
        ImagingProtocolProvider.Protocol.ChannelList.ForEach(ch => ch.LightSource.Exposure = Welbetor.LS.ICM.Model.ViewModels.R104.TimelapseConditionViewModel.GetExposureTime(fps));
        // The mode is captured before regeneration because the special cases below depend on what
        // the mode was, not on what regeneration produced.
        var backup = ImagingProtocolProvider.Protocol.AcquisitionSetting.AcquisitionMode;
        ImagingProtocolProvider.Protocol.AcquisitionSetting = AcquisitionSetting.RegenerateSetting(ImagingProtocolProvider.Protocol.AcquisitionSetting, ImagingProtocolProvider.Protocol.ChannelList, MainViewModel.Current.EquipmentProvider.Config.CameraPortInfos.Count);

        // A Z-series setting is regenerated as multi-frame, and the mode is then restored to
        // ZSeriesAcquisition.
        if (backup == AcquisitionMode.ZSeriesAcquisition)
        {
          ImagingProtocolProvider.Protocol.AcquisitionSetting.AcquisitionMode = AcquisitionMode.MultiFrameAcquisition;
          ImagingProtocolProvider.Protocol.AcquisitionSetting = AcquisitionSetting.RegenerateSetting(ImagingProtocolProvider.Protocol.AcquisitionSetting, ImagingProtocolProvider.Protocol.ChannelList, MainViewModel.Current.EquipmentProvider.Config.CameraPortInfos.Count);
          ImagingProtocolProvider.Protocol.AcquisitionSetting.AcquisitionMode = AcquisitionMode.ZSeriesAcquisition;
        }
        else if (backup == AcquisitionMode.WellChanger)
        {
          // A well-changer setting falls back to multi-frame, regenerated again, whenever the
          // regenerated list does not hold exactly one acquisition.
          if (ImagingProtocolProvider.Protocol.AcquisitionSetting.AcquisitionList.Count != 1)
          {
            ImagingProtocolProvider.Protocol.AcquisitionSetting.AcquisitionMode = AcquisitionMode.MultiFrameAcquisition;
            ImagingProtocolProvider.Protocol.AcquisitionSetting = AcquisitionSetting.RegenerateSetting(ImagingProtocolProvider.Protocol.AcquisitionSetting, ImagingProtocolProvider.Protocol.ChannelList, MainViewModel.Current.EquipmentProvider.Config.CameraPortInfos.Count);
          }
        }
      }
      else
      {
        ImagingProtocolProvider.Protocol.AcquisitionSetting = AcquisitionSetting.RegenerateSetting(ImagingProtocolProvider.Protocol.AcquisitionSetting, ImagingProtocolProvider.Protocol.ChannelList, MainViewModel.Current.EquipmentProvider.Config.CameraPortInfos.Count);
      }
      // The map's imaging area is refreshed after the acquisition setting changes and before the
      // dialog is told to register and close.
      MainViewModel.Current.MapViewModel.UpdateImagingArea();

      RegistEventHandler?.Invoke(this, null);
      CloseEventHandler?.Invoke(this, null);
    }

    /// <summary>OKボタンのコマンドで使用するメソッドです。</summary>
    /// <returns></returns>
    public bool CanSave()
    {
      // Save needs three things: at least one channel survives filtering, the count does not
      // exceed MaxChannelCount, and in Live mode a multi-frame regeneration on a clone of
      // AcqSetting yields exactly one acquisition.
      List<Channel> work = ChannelsWork.Select(x => x.SourceChannel).ToList();
      var filteredNum = MainViewModel.Current.ChannelAcquisitionSettingViewModel.GetFilteredChannelsNumber(work, EquipmentProvider, UserSetting, null);
      bool over = ChannelsWork.Count > MaxChannelCount;

      bool isValidChannelsCount = true;
      if (ImagingProtocol.TimelapsSetting.TimelapseSelectType == ETimelapseSelectType.Live)
      {
        // The regeneration runs on a clone so this check leaves the real acquisition setting
        // untouched.
        var hypoteticalAcqSetting = AcqSetting.Clone() as AcquisitionSetting;
        hypoteticalAcqSetting.AcquisitionMode = AcquisitionMode.MultiFrameAcquisition;
        var tmp = AcquisitionSetting.RegenerateSetting(hypoteticalAcqSetting, work, MainViewModel.Current.EquipmentProvider.Config.CameraPortInfos.Count);
        if (tmp.AcquisitionList.Count() != 1)
        {
          isValidChannelsCount = false;
        }
      }

      // For example, 11 channels in Normal mode (limit 10) set over to true and disable saving
      // even when all of them pass filtering.
      return !(filteredNum == 0 || over) && isValidChannelsCount;
    }

    /// <summary>デフォルト設定を取得する時に使用するメソッドです。</summary>
    public void GetDefaultSetting()
    {
      // Old wrappers are unsubscribed before the list is replaced, so discarded ones no longer
      // raise change notifications.
      ClearChannelsWorkEvent();
      ChannelsWork = new List<R104.ChannelViewModel>();
      var defaultList = AppModel.CurrentInstance.CreateDefaultChannelList(EquipmentProvider);
      foreach (var item in defaultList)
      {
        var ch = new R104.ChannelViewModel((Channel)item.Clone(), EquipmentProvider, UserSetting);
        ChannelsWork.Add(ch);
        ch.PropertyChanged += ChannelViewModelPropetyChanged;
        // Stops once MaxChannelCount wrappers are added; with a limit of 2 and four defaults, only
        // the first two are kept.
        if (ChannelsWork.Count() >= MaxChannelCount)
        {
          break;
        }
      }
      // Called directly because the wrappers were added after the ChannelsWork setter had already
      // raised its notification.
      ChannelViewModelPropetyChanged(this, null);
      RefleshEventHandler(this, null);
    }

    /// <summary>Loadメニュー押下時のメソッドです。</summary>
    public void LoadPresetChannels()
    {
      // The preset window gets this view model and is shown modally under the application's main
      // window.
      ChannelPresetWindow cpwindow = new ChannelPresetWindow(this);
      Window mainWindow = Application.Current.MainWindow;
      cpwindow.Owner = mainWindow; // 保険
      cpwindow.ShowDialog();
    }

    /// <summary>Saveメニュー押下時のメソッドです。</summary>
    public void SavePresetChannels()
    {
      NameAndDescriptionViewModel vm = new NameAndDescriptionViewModel
      {
        Header = Welbetor.LS.ICM.LocalizeResource.Properties.Resources.ChannelSettingViewModel_Title_SaveChannelPreset,
        Name = DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_ChannelPreset",
        Description = string.Empty,
        PreviewOKFunc = this.NameAndDescriptionViewModelPreviewOK,
      };

      NameAndDescriptionDialog window = new NameAndDescriptionDialog
      {
        Owner = Application.Current.MainWindow,
        DataContext = vm,
        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
      };

      bool? result = window.ShowDialog();
      if (result.HasValue && result.Value)
      {
        ChannelList channels = new ChannelList();
        // Select returns the working SourceChannel objects themselves, so the renumbering below
        // also updates the Number and Name of the channels being edited.
        channels.AddRange(ChannelsWork.Select(item => item.SourceChannel));
        UpdateChannelNumberAndName(channels);
        channels.DoShutterManagement = this.DoShutterManagement;
        channels.DoLaserEnhancement = this.DoLaserEnhancement;

        FileInformation info = new FileInformation
        {
          Name = window.ViewModel.Name,
          Description = window.ViewModel.Description,
        };
        info.Version = "1.0";
        info.CreateTime = DateTimeOffset.Now;
        info.CreateUser = System.Environment.UserName;

        // The file is named after the dialog's name, with the extension taken from
        // Path.GetExtension, which yields .xml.
        PresetChannelList list = new PresetChannelList(Path.Combine(FolderUtil.GetUserPresetChannel(), window.ViewModel.Name + Path.GetExtension(@"MeasurementProtocol.xml")), false)
        {
          Channels = channels,
          FileInformation = info
        };

        list.Save();
      }
    }
    #endregion

    #region 共通処理

    #region ChannelListPropetyChanged
    /// <summary>
    /// Handler shared by every wrapper and by GetDefaultSetting. Re-raising ChannelsWork is what
    /// makes each nested command raise CanExecuteChanged.
    /// </summary>
    public void ChannelViewModelPropetyChanged(object sender, EventArgs e)
    {
      this.RaisePropertyChanged(nameof(this.ChannelsWork));
    }
    #endregion

    #region 内部メソッド
    /// <summary>コマンドに付随するメソッドです。</summary>
    private bool CheckChannelSetting()
    {
      // Collects one warning line per channel whose light source does not fit its method, then
      // asks once for all of them.
      StringBuilder sb = new StringBuilder();

      foreach (var item in ChannelsWork)
      {
        // Lamp excitation is flagged when the method does not use a lamp.
        if (item.Excitation.Type == LightSourceType.Lamp && !item.SourceChannel.Method.UsesLamp())
        {
          string s = string.Format(Welbetor.LS.ICM.LocalizeResource.Properties.Resources.MSG_ChannelSetting_CheckLamp, item.Number, item.SourceChannel.Method);
          sb.AppendLine(s);
        }
        else if (item.Excitation.Type == LightSourceType.Laser && !(item.SourceChannel.Method == MethodType.ConfocalFluorescence || item.SourceChannel.Method == MethodType.EpiFluorescence))
        {
          string s = string.Format(Welbetor.LS.ICM.LocalizeResource.Properties.Resources.MSG_ChannelSetting_CheckLaser, item.Number, item.SourceChannel.Method);
          sb.AppendLine(s);
        }
      }

      bool ok = true;
      if (sb.Length > 0)
      {
        string text = Welbetor.LS.ICM.LocalizeResource.Properties.Resources.MSG_ChannelSetting_WarnImageMethod;
        sb.Append(Environment.NewLine + Welbetor.LS.ICM.LocalizeResource.Properties.Resources.MSG_ChannelSetting_WarnImageMethodMSG);
        // Returns true when there are no warnings or the user answers Yes; No makes CopySave
        // return without saving.
        ok = MessageBox.Show(ControlUtil.GetTargetWindow(this), sb.ToString(), text, MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes;
      }
      return ok;
    }

    public void ClearChannelsWork()
    {
      ClearChannelsWorkEvent();
      // Clears the current list object in place after its handlers are removed.
      ChannelsWork.Clear();
    }

    public void ClearChannelsWorkEvent()
    {
      ChannelsWork.ForEach(ch => ch.PropertyChanged -= ChannelViewModelPropetyChanged);
    }

    /// <summary>ChannelsWorkを指定値に作り変えるメソッドです。</summary>
    internal void ChannelPresetWindow_RegistChannel(object sender, EventArgs arg)
    {
      // The old list is unsubscribed and emptied before being replaced by the preset view model's
      // own Channels list, so sender must be a ChannelPresetViewModel.
      ClearChannelsWork();
      ChannelsWork = (sender as ChannelPresetViewModel).Channels;
      // The incoming wrappers are subscribed so that later edits keep the commands' CanExecute
      // states current.
      ChannelsWork.ForEach(ch => ch.PropertyChanged += ChannelViewModelPropetyChanged);
      DoShutterManagement = (sender as ChannelPresetViewModel).DoShutterManagement;
      DoLaserEnhancement = (sender as ChannelPresetViewModel).DoLaserEnhancement;
    }
    #endregion

    public class SaveCommand : ICommand
    {
      private ChannelSettingViewModel _viewModel;
      public event EventHandler CanExecuteChanged = delegate { };

      public Action DeleteAllWellAllAreaFromRecSetViewModel;

      public SaveCommand(ChannelSettingViewModel viewModel)
      {
        _viewModel = viewModel;
        // Subscribing to the view model's PropertyChanged makes every property change, including
        // the re-raised ChannelsWork, trigger a CanExecute re-check.
        _viewModel.PropertyChanged += this.ViewModel_Changed;
      }

      /// <summary>
      /// Enabled only when CanSave passes and no wrapper reports a non-empty Error.
      /// </summary>
      public bool CanExecute(object parameter)
      {
        if (!_viewModel.CanSave())
        {
          return false;
        }

        foreach (R104.ChannelViewModel ch in _viewModel.ChannelsWork)
        {
          if (!string.IsNullOrEmpty(ch.Error))
          {
            return false;
          }
        }
        return true;
      }

      private void ViewModel_Changed(object sender, EventArgs e)
      {
        this.OnCanExecuteChanged();
      }

      public void Execute(object parameter)
      {
        // Uses CopySave's default, so cameras are reassigned after the save.
        _viewModel.CopySave();
      }

      private void OnCanExecuteChanged()
      {
        if (this.CanExecuteChanged != null)
        {
          this.CanExecuteChanged(this, EventArgs.Empty);
        }
      }
    }

    public class SaveAndOpenNextCommand : ICommand
    {
      private ChannelSettingViewModel _viewModel;
      public event EventHandler CanExecuteChanged = delegate { };

      public SaveAndOpenNextCommand(ChannelSettingViewModel viewModel)
      {
        _viewModel = viewModel;
        _viewModel.PropertyChanged += this.ViewModel_Changed;
      }

      /// <summary>
      /// Same enabling rule as SaveCommand: CanSave must pass and no wrapper may report an Error.
      /// </summary>
      public bool CanExecute(object parameter)
      {
        if (!_viewModel.CanSave())
        {
          return false;
        }

        foreach (R104.ChannelViewModel ch in _viewModel.ChannelsWork)
        {
          if (!string.IsNullOrEmpty(ch.Error))
          {
            return false;
          }
        }
        return true;
      }

      private void ViewModel_Changed(object sender, EventArgs e)
      {
        this.OnCanExecuteChanged();
      }

      public void Execute(object parameter)
      {
        // After CopySave, opens the simultaneous-setting window through the main menu command, but
        // only if that command can execute.
        _viewModel.CopySave();
        {
          var command = MainViewModel.Current.MenuCommands.ShowSimultaneousSettingWindowCommand;
          if (command.CanExecute(null)) command.Execute(null);
        }
      }

      private void OnCanExecuteChanged()
      {
        if (this.CanExecuteChanged != null)
        {
          this.CanExecuteChanged(this, EventArgs.Empty);
        }
      }
    }

    private class AddSelectedCommand : ICommand
    {
      private ChannelSettingViewModel _viewModel;
      public event EventHandler CanExecuteChanged = delegate { };

      public AddSelectedCommand(ChannelSettingViewModel viewModel)
      {
        _viewModel = viewModel;
        _viewModel.PropertyChanged += this.ViewModel_Changed;
      }


      /// <summary>
      /// Disabled once the working list has reached MaxChannelCount.
      /// </summary>
      public bool CanExecute(object parameter)
      {
        if (_viewModel.ChannelsWork.Count >= _viewModel.MaxChannelCount)
        {
          return false;
        }
        return true;
      }

      private void ViewModel_Changed(object sender, EventArgs e)
      {
        this.OnCanExecuteChanged();
      }

      public void Execute(object parameter)
      {
        // A parameter that is not a Channel becomes null, and AddSelectedChannel ignores null.
        _viewModel.AddSelectedChannel(parameter as Channel);
      }

      private void OnCanExecuteChanged()
      {
        if (this.CanExecuteChanged != null)
        {
          this.CanExecuteChanged(this, EventArgs.Empty);
        }
      }
    }

    private class OpenAddButtonCommand : ICommand
    {
      private ChannelSettingViewModel _viewModel;
      public event EventHandler CanExecuteChanged = delegate { };

      public OpenAddButtonCommand(ChannelSettingViewModel viewModel)
      {
        _viewModel = viewModel;
        _viewModel.PropertyChanged += this.ViewModel_Changed;
      }


      /// <summary>
      /// Enabled only while the working list is below MaxChannelCount, the same limit AddSelected
      /// uses.
      /// </summary>
      public bool CanExecute(object parameter)
      {
        return _viewModel.ChannelsWork.Count < _viewModel.MaxChannelCount;
      }

      private void ViewModel_Changed(object sender, EventArgs e)
      {
        this.OnCanExecuteChanged();
      }

      public void Execute(object parameter)
      {
      }

      private void OnCanExecuteChanged()
      {
        if (this.CanExecuteChanged != null)
        {
          this.CanExecuteChanged(this, EventArgs.Empty);
        }
      }
    }

    private class RemoveCommand : ICommand
    {
      private ChannelSettingViewModel _viewModel;
      public event EventHandler CanExecuteChanged = delegate { };

      public RemoveCommand(ChannelSettingViewModel viewModel)
      {
        _viewModel = viewModel;
        _viewModel.PropertyChanged += this.ViewModel_Changed;
      }

      public bool CanExecute(object parameter)
      {
        // ◀–ボタン　選択無しなら押せない
        if (_viewModel.SelectedChannel == null)
        {
          return false;
        }
        // 最低1Channelは残す。
        if (_viewModel.ChannelsWork.Count < 2)
        {
          return false;
        }

        return true;
      }

      private void ViewModel_Changed(object sender, EventArgs e)
      {
        this.OnCanExecuteChanged();
      }

      public void Execute(object parameter)
      {
        _viewModel.RemoveChannel();
      }

      private void OnCanExecuteChanged()
      {
        if (this.CanExecuteChanged != null)
        {
          this.CanExecuteChanged(this, EventArgs.Empty);
        }
      }
    }

    private class DefaultCommand : ICommand
    {
      private ChannelSettingViewModel _viewModel;
      public event EventHandler CanExecuteChanged = delegate { };

      public DefaultCommand(ChannelSettingViewModel viewModel)
      {
        _viewModel = viewModel;
        _viewModel.PropertyChanged += this.ViewModel_Changed;
      }

      /// <summary>
      /// Always enabled; GetDefaultSetting itself caps the list at MaxChannelCount.
      /// </summary>
      public bool CanExecute(object parameter)
      {
        return true;
      }

      private void ViewModel_Changed(object sender, EventArgs e)
      {
        this.OnCanExecuteChanged();
      }

      public void Execute(object parameter)
      {
        _viewModel.GetDefaultSetting();
      }

      private void OnCanExecuteChanged()
      {
        if (this.CanExecuteChanged != null)
        {
          this.CanExecuteChanged(this, EventArgs.Empty);
        }
      }
    }

    /// <summary>Loadメニュー押下時のコマンドを表すクラスです。</summary>
    private class LoadPresetCommand : ICommand
    {
      private ChannelSettingViewModel _viewModel;
      public event EventHandler CanExecuteChanged = delegate { };

      public LoadPresetCommand(ChannelSettingViewModel viewModel)
      {
        _viewModel = viewModel;
        _viewModel.PropertyChanged += this.ViewModel_Changed;
      }

      /// <summary>
      /// Always enabled; the preset window opens modally regardless of the current list.
      /// </summary>
      public bool CanExecute(object parameter)
      {
        return true;
      }

      private void ViewModel_Changed(object sender, EventArgs e)
      {
        this.OnCanExecuteChanged();
      }

      public void Execute(object parameter)
      {
        _viewModel.LoadPresetChannels();
      }

      private void OnCanExecuteChanged()
      {
        if (this.CanExecuteChanged != null)
        {
          this.CanExecuteChanged(this, EventArgs.Empty);
        }
      }
    }

    /// <summary>Saveメニュー押下時のコマンドを表すクラスです。</summary>
    private class SavePresetCommand : ICommand
    {
      private ChannelSettingViewModel _viewModel;
      public event EventHandler CanExecuteChanged = delegate { };

      public SavePresetCommand(ChannelSettingViewModel viewModel)
      {
        _viewModel = viewModel;
        _viewModel.PropertyChanged += this.ViewModel_Changed;
      }

      /// <summary>
      /// Always enabled; overwriting an existing preset is confirmed through
      /// NameAndDescriptionViewModelPreviewOK.
      /// </summary>
      public bool CanExecute(object parameter)
      {
        return true;
      }

      private void ViewModel_Changed(object sender, EventArgs e)
      {
        this.OnCanExecuteChanged();
      }

      public void Execute(object parameter)
      {
        _viewModel.SavePresetChannels();
      }

      private void OnCanExecuteChanged()
      {
        if (this.CanExecuteChanged != null)
        {
          this.CanExecuteChanged(this, EventArgs.Empty);
        }
      }
    }
    #endregion
  }
}
