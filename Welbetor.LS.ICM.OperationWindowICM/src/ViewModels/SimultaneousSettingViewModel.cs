/*
 * Drives a window for choosing which channels are acquired together. The constructor loads the
 * filtered channels and the protocol's acquisition setting, and regenerates that setting when it
 * is missing or does not fit those channels. Each channel is wrapped in a WrapedChannel, which
 * reads the shared AcquisitionSetting to decide whether its row shows, which partner is selected
 * and which channels may be offered as partners. Switching modes or changing a partner rewrites
 * the setting, rebuilds every wrapper and raises change notifications so the grouped lists
 * refresh. Saving raises the register event and then the close event.
 */
using GalaSoft.MvvmLight;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Models.ModelData.Schema.R104;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// 同時取得設定ウィンドウのViewModel
    /// </summary>
    public class SimultaneousSettingViewModel : ViewModelBase
    {
        /// <summary>
        /// One row per channel. All of its state is computed in the constructor, so later edits
        /// replace the wrappers rather than updating them.
        /// </summary>
        public class WrapedChannel
        {
            public Channel Current { get; set; }

            /// <summary>
            /// The setter casts with 'as', so assigning the ChannelNotSelected string, or any other
            /// non-Channel value, stores null.
            /// </summary>
            private Channel selected;
            public object Selected
            {
                // When no partner is stored, the getter returns the "None" sentinel, which is also
                // the first entry in Targets, so the selector can show it.
                get
                {
                    if (selected != null)
                    {
                        return selected;
                    }
                    else
                    {
                        return ChannelNotSelected;
                    }
                }

                set
                {
                    selected = value as Channel;
                }
            }

            /// <summary>
            /// Mixes the string sentinel with Channel objects. It stays empty for linked channels
            /// because the constructor returns before filling it.
            /// </summary>
            public CompositeCollection Targets { get; set; } = new CompositeCollection();

            /// <summary>
            /// False when this channel is a partner inside another channel's item, which hides the
            /// row from the confocal and epi lists.
            /// </summary>
            public bool Visibility { get; set; }

            public MethodType Method { get { return Current.Method; } }
            public bool UseCSU { get { return Current.UseCSU; } }

            public WrapedChannel(Channel channel, List<Channel> channels, AcquisitionSetting setting)
            {
                Current = channel;
                Visibility = !IsLinked(Current.Number, setting);
                if (IsLinked(Current.Number, setting))
                {
                    return;
                }

                // Finds the item led by this channel and takes the first number in its list other
                // than its own. For example, an item led by 2 with list {2,5} gives 5. A result of
                // 0 is read as no partner.
                int pairNumber = setting.AcquisitionList
                    .FirstOrDefault(acqCh => acqCh.CurrentNumber == Current.Number)
                    .ChannelNumberList
                    .FirstOrDefault(num => num != Current.Number);
                if (pairNumber != 0)
                {
                    Selected = channels.First(ch => ch.Number == pairNumber);
                }
                else
                {
                    Selected = null;
                }

                // The sentinel goes first so "None" heads the choices.
                Targets.Add(ChannelNotSelected);
                foreach (Channel ch in channels)
                {
                    // The current partner is always offered, even though being linked would
                    // otherwise exclude it; reference equality works because Selected came from
                    // the same list. Other channels are offered only when they lead no
                    // multi-channel item, are not linked elsewhere, and AvailableSimultaneous
                    // accepts them with this channel.
                    if (ch == Selected)
                    {
                        Targets.Add(Selected);
                    }
                    else if (!setting.AcquisitionList.Where(item => item.CurrentNumber == ch.Number).Any(item => item.ChannelNumberList.Count() > 1)
                        && !IsLinked(ch.Number, setting)
                        && AcquisitionSetting.AvailableSimultaneous(ch, channel))
                    {
                        Targets.Add(ch);
                    }
                }
            }

            /// <summary>
            /// Produces text of the form current,selected,&lt;targets&gt;,visibility.
            /// </summary>
            public override string ToString()
            {
                return string.Format("{0},{1},<{2}>,{3}",
                    Current,
                    Selected,
                    string.Join(",", Targets),
                    Visibility
                );
            }


        }

        /// <summary>
        /// 指定チャンネルが他のチャンネルの同時取得設定に組み込まれている場合はtrue
        /// 組み込まれていない場合はfalse です
        /// </summary>
        /// <param name="chIndex">チャンネル番号</param>
        /// <param name="setting">同時取得設定</param>
        /// <returns>他のチャンネルと組み合わされているかどうか</returns>
        private static bool IsLinked(int chIndex, AcquisitionSetting setting)
        {
            // Only items led by other channels are scanned, so a channel is never linked just by
            // appearing in its own list. With items {1:[1,3]} and {2:[2]}, IsLinked(3) is true and
            // IsLinked(1) is false.
            foreach (AcquisitionItem item in setting.AcquisitionList.Where(i => i.CurrentNumber != chIndex))
            {
                if (item.ChannelNumberList.Any(chNum => chNum == chIndex))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Sentinel shown as the no-partner choice and returned by WrapedChannel.Selected when
        /// nothing is stored.
        /// </summary>
        public const string ChannelNotSelected = "None";

        private SaveAcquisitionCommand _saveAcquisitionCommand;

        public event EventHandler CloseEventHandler;

        public event EventHandler RegistEventHandler;

        private AcquisitionSetting acqSetting;

        /// <summary>
        /// The filtered channels. They are also passed to every wrapper as the candidate list, so
        /// candidates remain these instances even when wrappers hold clones.
        /// </summary>
        private List<Channel> originalChannels;

        /// <summary>
        /// Rebuilt wholesale after each mode or partner change.
        /// </summary>
        private List<WrapedChannel> channels;

        /// <summary>
        /// The group flags test all wrappers regardless of their Visibility, while only the
        /// confocal and epi lists below also filter on it.
        /// </summary>
        public bool VisiblityConfocal { get { return channels.Any(ch => ch.Method == MethodType.ConfocalFluorescence); } }

        public bool VisiblityEpi { get { return channels.Any(ch => ch.Method == MethodType.EpiFluorescence); } }

        public bool VisiblityBFCSU { get { return channels.Any(ch => ch.Method == MethodType.BrightField && ch.UseCSU); } }

        public bool VisiblityBF { get { return channels.Any(ch => ch.Method == MethodType.BrightField && !ch.UseCSU); } }

        public bool VisiblityCEBFCSU { get { return channels.Any(ch => ch.Method == MethodType.DPC && ch.UseCSU); } }

        public bool VisiblityCEBF { get { return channels.Any(ch => ch.Method == MethodType.DPC && !ch.UseCSU); } }

        public List<WrapedChannel> ConfocalFluoreChannels { get { return channels.Where(ch => ch.Method == MethodType.ConfocalFluorescence && ch.Visibility).ToList(); } }

        public List<WrapedChannel> EpiFluoreChannels { get { return channels.Where(ch => ch.Method == MethodType.EpiFluorescence && ch.Visibility).ToList(); } }

        public List<WrapedChannel> BFCSUChannels { get { return channels.Where(ch => ch.Method == MethodType.BrightField && ch.UseCSU).ToList(); } }

        public List<WrapedChannel> BFChannels { get { return channels.Where(ch => ch.Method == MethodType.BrightField && !ch.UseCSU).ToList(); } }

        public List<WrapedChannel> CEBFCSUChannels { get { return channels.Where(ch => ch.Method == MethodType.DPC && ch.UseCSU).ToList(); } }

        public List<WrapedChannel> CEBFChannels { get { return channels.Where(ch => ch.Method == MethodType.DPC && !ch.UseCSU).ToList(); } }





        /// <summary>
        /// 同時取得設定データ
        /// </summary>
        /// <returns>同時取得設定バインディング用プロパティ</returns>
        public AcquisitionSetting AcqSetting
        {
            get { return acqSetting; }
            set
            {
                acqSetting = value;
                RaisePropertyChanged(() => AcqSetting);
            }
        }


        public SimultaneousSettingViewModel()
        {
            channels = new List<WrapedChannel>();

            originalChannels = MainViewModel.Current.ChannelAcquisitionSettingViewModel
                .GetFilteredChannels
                   (
                     MainViewModel.Current.ChannelAcquisitionSettingViewModel.AllChannels,
                     MainViewModel.Current.EquipmentProvider,
                     MainViewModel.Current.UserSetting
                   );

            // The null-conditional leaves AcqSetting null when the protocol has none; the check
            // below then regenerates it.
            AcqSetting = MainViewModel.Current.ProtocolProvider.Imaging.Protocol.AcquisitionSetting?.Clone() as AcquisitionSetting;

            // The channels must be loaded first, because validity and regeneration are judged
            // against them, and the wrappers are built last because they read AcqSetting.
            if (AcqSetting == null || !AcqSetting.IsValid(originalChannels))
            {
                // Regeneration is given the current setting, which may be null, along with the
                // channels and the number of camera ports.
                AcqSetting = AcquisitionSetting.RegenerateSetting(AcqSetting, originalChannels, MainViewModel.Current.EquipmentProvider.Config.CameraPortInfos.Count);
            }

            originalChannels.ForEach(ch => channels.Add(new WrapedChannel(ch, originalChannels, AcqSetting)));
        }

        public System.Windows.Input.ICommand SaveAcquisition
        {
            get
            {
                // Created lazily on first binding. Its constructor subscribes to this view model's
                // PropertyChanged.
                if (_saveAcquisitionCommand == null)
                {
                    _saveAcquisitionCommand = new SaveAcquisitionCommand(this);
                }
                return _saveAcquisitionCommand;
            }
        }

        /// <summary>
        /// 同時取得設定保存処理
        /// </summary>
        public void SaveAcquisitionSetting()
        {
            // Registration is raised before the window is asked to close.
            RegistEventHandler(this, null);
            CloseEventHandler(this, null);
        }

        public void UpdateAcquisition(string modeStr)
        {
            // Enum.Parse is case-sensitive here and throws on an unknown name. A parsed value with
            // no case below, such as CUSTOM, changes nothing but still raises the final
            // notification.
            AcquisitionMode mode = (AcquisitionMode)Enum.Parse(typeof(AcquisitionMode), modeStr);
            switch (mode)
            {
                case AcquisitionMode.SEQUENTIAL:
                    // Builds a fresh setting for the mode and keeps the camera count from the
                    // previous one. Setting AcqSetting also re-queries the save command.
                    AcqSetting = new AcquisitionSetting(AcquisitionMode.SEQUENTIAL, originalChannels, AcqSetting.CameraCount);
                    channels.Clear();
                    // The wrappers hold clones, but partner lookup still uses originalChannels, so
                    // the reference comparison in WrapedChannel keeps matching.
                    originalChannels.ForEach(ch => channels.Add(new WrapedChannel(ch.Clone() as Channel, originalChannels, AcqSetting)));
                    // Only the confocal and epi lists are re-notified.
                    RaisePropertyChanged(() => ConfocalFluoreChannels);
                    RaisePropertyChanged(() => EpiFluoreChannels);
                    break;
                case AcquisitionMode.SIMULTANEOUS:
                    AcqSetting = new AcquisitionSetting(AcquisitionMode.SIMULTANEOUS, originalChannels, AcqSetting.CameraCount);
                    channels.Clear();
                    originalChannels.ForEach(ch => channels.Add(new WrapedChannel(ch.Clone() as Channel, originalChannels, AcqSetting)));
                    RaisePropertyChanged(() => ConfocalFluoreChannels);
                    RaisePropertyChanged(() => EpiFluoreChannels);
                    break;
            }
            RaisePropertyChanged("AcquisitionMode");
        }


        /// <summary>
        /// チャンネルの同時取得組み合わせ変更
        /// </summary>
        /// <param name="changedChannel">移動対象となるチャンネル</param>
        /// <param name="oldValue">変更前に組み合わされていたチャンネル</param>
        /// <param name="newValue">新たに組み合わせるチャンネル</param>
        public void ChannelSelectionChanged(int changedChannel, Channel oldValue, Channel newValue)
        {
            // Any manual pairing turns the mode into CUSTOM. Raising AcqSetting also makes the
            // save command re-evaluate.
            AcqSetting.AcquisitionMode = AcquisitionMode.CUSTOM;
            RaisePropertyChanged(() => AcqSetting);
            if (oldValue != null)
            {
                // Removes the old partner from the changed channel's item and gives that partner
                // its own single-channel item again. For example, {1:[1,3]} with old partner 3
                // becomes {1:[1]} and {3:[3]}.
                AcqSetting.AcquisitionList.First(item => item.CurrentNumber == changedChannel).ChannelNumberList.Remove(oldValue.Number);
                AcqSetting.AcquisitionList.Add(new AcquisitionItem()
                {
                    CurrentNumber = oldValue.Number,
                    ChannelNumberList = new List<int>() { oldValue.Number },
                });
            }
            if (newValue != null)
            {
                // Adds the new partner, removes the changed channel from every other item's list
                // and drops the item led by the new partner. For example, {1:[1]} and {4:[4]},
                // choosing 4 for 1, becomes {1:[1,4]}. First throws if no item is led by the
                // changed channel.
                AcqSetting.AcquisitionList.First(item => item.CurrentNumber == changedChannel).ChannelNumberList.Add(newValue.Number);
                AcqSetting.AcquisitionList.Where(item => item.CurrentNumber != changedChannel).ToList()
                    .ForEach(item => item.ChannelNumberList.Remove(changedChannel));
                AcqSetting.AcquisitionList.RemoveAll(item => item.CurrentNumber == newValue.Number);
            }

            // 照射順序の更新
            AcqSetting.Sort(originalChannels);

            // The wrappers are rebuilt because visibility, selection and targets depend on the
            // whole setting.
            channels.Clear();
            originalChannels.ForEach(ch => channels.Add(new WrapedChannel(ch.Clone() as Channel, originalChannels, AcqSetting)));

            RaisePropertyChanged(() => ConfocalFluoreChannels);
            RaisePropertyChanged(() => EpiFluoreChannels);
        }

        public class SaveAcquisitionCommand : System.Windows.Input.ICommand
        {
            private readonly SimultaneousSettingViewModel _viewModel;

            /// <summary>
            /// Starts with an empty handler, so the event always has at least one subscriber.
            /// </summary>
            public event EventHandler CanExecuteChanged = (sender, arg) => { };

            public SaveAcquisitionCommand(SimultaneousSettingViewModel viewModel)
            {
                _viewModel = viewModel;
                // Every property change on the view model re-raises CanExecuteChanged.
                _viewModel.PropertyChanged += ViewModel_Changed;
            }

            public bool CanExecute(object parameter)
            {                
                // In live timelapse mode, saving is allowed only while the setting holds exactly
                // one acquisition item, meaning all channels are in one group. Other modes always
                // allow saving.
                if (MainViewModel.Current.MeasurementSetting.Protocol.TimelapsSetting.TimelapseSelectType == ETimelapseSelectType.Live)
                {
                    if(_viewModel.AcqSetting.AcquisitionList.Count != 1)
                    {
                        return false;
                    }
                }

                return true;
            }

            private void ViewModel_Changed(object sender, EventArgs e)
            {
                OnCanExecuteChanged();
            }

            /// <summary>
            /// Delegates to the view model, which raises the register event and then the close
            /// event.
            /// </summary>
            public void Execute(object parameter)
            {
                _viewModel.SaveAcquisitionSetting();
            }

            private void OnCanExecuteChanged()
            {
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
