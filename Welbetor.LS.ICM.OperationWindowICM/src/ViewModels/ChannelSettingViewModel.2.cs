/*
 * Backs a channel-setting editor that works on clones of the imaging protocol's channels, so
 * nothing reaches the protocol until CopySave runs. Each working channel view model's
 * PropertyChanged is relayed as a ChannelsWork change. The four nested commands listen to this
 * view model's PropertyChanged to re-query CanExecute, which lets Add stop at MaxChannelCount and
 * keeps Remove from emptying the list. Saving warns about lamp or laser method mismatches, closes
 * cameras if a saved camera key is no longer used, and clones the working channels back with fresh
 * numbers. It then raises the register event and then the close event.
 */
namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Media;
    using GalaSoft.MvvmLight;
    using Welbetor.LS.ICM.Model.Models;
    using Welbetor.LS.ICM.Model.Models.R104;
    using Welbetor.LS.ICM.Models.ModelData.Schema;
    using Welbetor.LS.ICM.Models.ModelData.Schema.R104;
    using Welbetor.LS.ICM.Util;

    public class ChannelSettingViewModel : ViewModelBase
    {
        private SaveCommand _saveCommand;
        private AddCommand _addCommand;
        private DefaultCommand _defaultCommand;
        private RemoveCommand _removeCommand;
        private ImagingProtocolProvider imagingProtocolProvider;
        private EquipmentProvider equipmentProvider;
        /// <summary>
        /// Owner-supplied callbacks; CopySave calls the close one when camera keys drop out, and
        /// the reassign one unless told not to.
        /// </summary>
        private Action reAssignCameraToEachChannels;
        private Action closeCameraInEachChannels;
        public Action DeleteAllWellAllArea;
        private ChannelViewModel _selectedChannel;
        /// <summary>
        /// Working copies that the editor changes; the protocol's own list is only replaced on
        /// save.
        /// </summary>
        private List<ChannelViewModel> _channelsWork;

        public ImagingProtocolProvider ImagingProtocolProvider
        {
            get
            {
                return this.imagingProtocolProvider;
            }

            set
            {
                this.imagingProtocolProvider = value;
            }
        }

        public ImagingProtocol ImagingProtocol
        {
            get
            {
                return this.ImagingProtocolProvider.Protocol;
            }
        }

        public EquipmentProvider EquipmentProvider
        {
            get
            {
                return this.equipmentProvider;
            }

            set
            {
                this.equipmentProvider = value;
            }
        }

        /// <summary>
        /// Raised after an add, a remove or a reset to defaults; a save raises the register event
        /// and then the close event instead.
        /// </summary>
        public event EventHandler RefleshEventHandler;

        public event EventHandler CloseEventHandler;

        public event EventHandler RegistEventHandler;

        public ChannelViewModel SelectedChannel
        {
            get
            {
                return this._selectedChannel;
            }

            set
            {
                this._selectedChannel = value;
                this.RaisePropertyChanged("SelectedChannel");
            }
        }

        public List<ChannelViewModel> ChannelsWork
        {
            get
            {
                return this._channelsWork;
            }

            set
            {
                this._channelsWork = value;
                this.RaisePropertyChanged("ChannelsWork");
            }
        }

        public ICommand Add
        {
            get
            {
                if (this._addCommand == null)
                {
                    this._addCommand = new AddCommand(this);
                }

                return this._addCommand;
            }
        }

        public ICommand Remove
        {
            get
            {
                if (this._removeCommand == null)
                {
                    this._removeCommand = new RemoveCommand(this);
                }

                return this._removeCommand;
            }
        }

        public ICommand Save
        {
            get
            {
                if (this._saveCommand == null)
                {
                    this._saveCommand = new SaveCommand(this);
                }

                return this._saveCommand;
            }
        }

        public ICommand Default
        {
            get
            {
                if (this._defaultCommand == null)
                {
                    this._defaultCommand = new DefaultCommand(this);
                }

                return this._defaultCommand;
            }
        }

        /// <summary>
        /// Set in the constructor to 10 for a multi-site timelapse, otherwise to 1.
        /// </summary>
        public int MaxChannelCount { get; set; }
        
        public double ZOffsetSettingWidth
        {
            get
            {
                // Zero hides the Z offset setting when the priority mode is not Normal; NaN leaves
                // the width unset, which WPF treats as automatic sizing when bound to a Width.
                if (this.ImagingProtocol.ImagingOption.PriorityMode != EPriorityMode.Normal)
                {
                    return 0;
                }
                else
                {
                    return double.NaN;
                }
            }
        }
        
        public ChannelSettingViewModel(
            ImagingProtocolProvider imagingProtocolProvider,
            EquipmentProvider equipment,
            Action reAssignCameraToEachChannels, Action closeCameraInEachChannels,
            Action deleteAllWellAllArea)
        {
            this.imagingProtocolProvider = imagingProtocolProvider;
            this.equipmentProvider = equipment;
            this.reAssignCameraToEachChannels = reAssignCameraToEachChannels;
            this.closeCameraInEachChannels = closeCameraInEachChannels;
            this.DeleteAllWellAllArea = deleteAllWellAllArea;
            
            ////WorkChannel作成、CHNo登録
            this.ChannelsWork = new List<ChannelViewModel>();
            // Each channel is cloned so edits in the editor leave the protocol untouched before
            // saving.
            foreach (Channel channel in this.ImagingProtocol.ChannelList)
            {
                var vm = new ChannelViewModel((Channel)channel.Clone(), equipment);
                this.ChannelsWork.Add(vm);
                
                vm.PropertyChanged += this.ChannelViewModelPropetyChanged;
            }

            this.MaxChannelCount = this.ImagingProtocol.TimelapsSetting.TimelapseSelectType == ETimelapseSelectType.MultipleSite ? 10 : 1;
        }
        
        private void CollectChannelsNumber(List<ChannelViewModel> channels)
        {
            // Renumbers from 1 in list order, so numbers stay contiguous after an add or remove.
            int num = 1;
            foreach (ChannelViewModel channel in channels)
            {
                channel.Number = num;
                num++;
            }
        }
        
        private void CollectChannelsNumber(List<Channel> channels)
        {
            int num = 1;
            foreach (Channel channel in channels)
            {
                // Name is rebuilt from ToString after the new number is assigned.
                channel.Number = num;
                channel.Name = channel.ToString();
                num++;
            }
        }

        private static bool CheckChannel(Channel ch)
        {
            return true;
        }

        /// <summary>
        /// ChVMコレクションにチャンネル追加
        /// ChVMに引数でCloneのチャンネルを渡してその値でチャンネル設定する。PropertyChanged系で編集されてもSourceだけで編集したくないので。
        /// </summary>
        public void AddChannel()
        {
            Channel ch = new Channel();
            // Requires at least one working channel, because the new one starts as a clone of the
            // last; it then gets a fresh view setting with auto contrast on, in place of the
            // copied one.
            ch = (Channel)this.ChannelsWork[this.ChannelsWork.Count - 1].SourceChannel.Clone();
            
            //////波長が０ならチャンネルの表示色を白色、以外ならスペクトラム表示させる。※遠赤外非対応だがざっくり無視
            ch.ViewSetting = new ViewSetting()
            {
                // チャンネル追加時のViewの色
                Color = ch.Emission.WaveLength == 0 ? Colors.White : WaveLengthToColor.GetColorFromWavelength(ch.Emission.WaveLength),
                IsAuto = true,
            };
            // Flagged as newly added and hooked up so that its edits re-query the commands.
            var vm = new ChannelViewModel(ch, this.EquipmentProvider);
            vm.IsNewAdd = true;
            this.ChannelsWork.Add(vm);
            
            vm.PropertyChanged += this.ChannelViewModelPropetyChanged;

            // Renumbering gives it the next number, and selecting it shows it in the editor.
            this.CollectChannelsNumber(this.ChannelsWork);
            this.SelectedChannel = vm;

            // 同期
            this.RefleshEventHandler(this, null);
        }

        /// <summary>
        /// 選択中のChVMをChコレクションから削除
        /// </summary>
        public void RemoveChannel()
        {
            // Nothing is removed without a selection.
            if (this.SelectedChannel == null)
            {
                return;
            }

            // Unhooked first, so the removed view model no longer notifies this one.
            this.SelectedChannel.PropertyChanged -= this.ChannelViewModelPropetyChanged;

            var index = this.ChannelsWork.IndexOf(this.SelectedChannel);
            this.ChannelsWork.Remove(this.SelectedChannel);
            this.CollectChannelsNumber(this.ChannelsWork);

            // Selection moves to the item that slid into the removed slot, or to the new last
            // item: removing index 2 of 3 selects index 1, and removing index 0 selects the former
            // second item.
            var next = index < this.ChannelsWork.Count ? this.ChannelsWork[index] : this.ChannelsWork.LastOrDefault();
            this.SelectedChannel = next;
            
            // 同期
            this.RefleshEventHandler(this, null);
        }

        public void CopySave(bool doCameraReAssign = true)
        {
            // Stops without changes if the user declines the method warning.
            if (!this.CheckChannelSetting())
            {
                return;
            }
            
            // Cameras are closed when a camera key in the saved protocol no longer appears among
            // the working channels. For example, saved keys A and B with working key A only leaves
            // B unused, so they close. New keys alone do not trigger this.
            if (this.imagingProtocolProvider.Protocol.ChannelList.Select(a => a.CameraSetting.Key).Except(this.ChannelsWork.Select(a => a.CameraParameterKey)).Count() > 0)
            {
                // camera関係の変更が生じた場合にはCloseしておく事でQP/SP/2.aclを削除しReload時に回して実際の座標値にPlateのZを設定する
                this.closeCameraInEachChannels();
            }
            
            var channels = new List<Channel>();
            foreach (var chVM in this.ChannelsWork)
            {
                Channel channel = new Channel();
                
                // The working channel's color is replaced from its emission wavelength before
                // cloning, so the working copy changes as well.
                chVM.SourceChannel.ViewSetting.Color = AppModel.CurrentInstance.SelectSpecialColor(chVM.SourceChannel.Emission.WaveLength);
                
                channel = (Channel)chVM.SourceChannel.Clone();
                channels.Add(channel);
            }

            // Saved clones are renumbered from 1 and renamed.
            this.CollectChannelsNumber(channels);
            
            this.imagingProtocolProvider.SetNewChannels(channels);
            
            // Cameras are reassigned only after the provider holds the new channels; the register
            // event then precedes the close event.
            if (doCameraReAssign)
            {
                this.reAssignCameraToEachChannels();
            }
            
            // 登録・クローズイベントハンドラを呼び出す
            this.RegistEventHandler(this, null);
            this.CloseEventHandler(this, null);
        }

        public void GetDefaultSetting()
        {
            // Work
            this.ChannelsWork = new List<ChannelViewModel>();
            // The working list is replaced with clones of the default channels, stopping once
            // MaxChannelCount are taken: with a limit of 1, only the first default is kept.
            foreach (Channel channel in AppModel.CurrentInstance.CreateDefaultChannelList(this.EquipmentProvider))
            {
                var viewmodel = new ChannelViewModel((Channel)channel.Clone(), this.EquipmentProvider);
                this.ChannelsWork.Add(viewmodel);

                viewmodel.PropertyChanged += this.ChannelViewModelPropetyChanged;

                if (this.ChannelsWork.Count() >= this.MaxChannelCount)
                {
                    break;
                }
            }

            // Raises ChannelsWork again after all handlers are attached, so the commands re-query.
            this.ChannelViewModelPropetyChanged(this, null);

            // 同期
            this.RefleshEventHandler(this, null);
        }

        public void ChannelViewModelPropetyChanged(object sender, EventArgs e)
        {
            // Any channel edit is reported as a ChannelsWork change, which each command answers by
            // raising CanExecuteChanged.
            this.RaisePropertyChanged("ChannelsWork");
        }

        //////lamp laser check
        private bool CheckChannelSetting()
        {
            // Collects one line for each lamp channel whose method is not BandPassFilter0 or
            // BandPassFilter1, and for each laser channel whose method is not BrightField or
            // PhaceContrast. Other light source types are not checked.
            StringBuilder sbMsg = new StringBuilder();
            foreach (ChannelViewModel ch in this.ChannelsWork)
            {
                if (ch.Excitation.Type == LightSourceType.Lamp)
                {
                    if (ch.SourceChannel.Method != MethodType.BandPassFilter0 && ch.SourceChannel.Method != MethodType.BandPassFilter1)
                    {
                        sbMsg.AppendLine("Ch " + ch.Number + ": Lamp setting is not " + ch.SourceChannel.Method + ".");
                    }
                }
                else if (ch.Excitation.Type == LightSourceType.Laser)
                {
                    if (ch.SourceChannel.Method != MethodType.BrightField && ch.SourceChannel.Method != MethodType.PhaceContrast)
                    {
                        sbMsg.AppendLine("Ch " + ch.Number + ": Laser setting is not " + ch.SourceChannel.Method + ".");
                    }
                }
            }

            // With no warnings, the result is true without a prompt; otherwise a Yes/No box owned
            // by the window found for this view model decides.
            var ret = true; // default yes
            if (sbMsg.Length > 0)
            {
                var msgTitle = "Warning Imaging Method";
                sbMsg.Append(Environment.NewLine + "Could you commit the settings?");
                ret = MessageBox.Show(ControlUtil.GetTargetWindow(this), sbMsg.ToString(), msgTitle, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
            }

            return ret;
        }

        /// <summary>コマンド:Save</summary>
        public class SaveCommand : ICommand
        {
            private ChannelSettingViewModel _viewModel;

            public Action DeleteAllWellAllAreaFromRecSetViewModel;
            
            /// <summary>
            /// Starts with an empty handler, so it is never null when raised.
            /// </summary>
            public event EventHandler CanExecuteChanged = (sender, arg) => { };

            public SaveCommand(ChannelSettingViewModel viewModel)
            {
                this._viewModel = viewModel;
                // Every property change on the outer view model re-queries this command.
                this._viewModel.PropertyChanged += this.ViewModel_Changed;
            }

            public bool CanExecute(object parameter)
            {
                // Disabled while any working channel reports a non-empty error text.
                foreach (ChannelViewModel chVM in this._viewModel.ChannelsWork)
                {
                    if (!string.IsNullOrEmpty(chVM.Error))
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
                this._viewModel.CopySave(true);
            }

            private void OnCanExecuteChanged()
            {
                if (this.CanExecuteChanged != null)
                {
                    this.CanExecuteChanged(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>コマンド:Add</summary>
        private class AddCommand : ICommand
        {
            private ChannelSettingViewModel _viewModel;

            public event EventHandler CanExecuteChanged = (sender, arg) => { };

            public AddCommand(ChannelSettingViewModel viewModel)
            {
                this._viewModel = viewModel;
                this._viewModel.PropertyChanged += this.ViewModel_Changed;
            }

            public bool CanExecute(object parameter)
            {
                // Disabled once the list reaches MaxChannelCount; with a limit of 1, Add stays off
                // while one channel exists.
                if (this._viewModel.ChannelsWork.Count >= this._viewModel.MaxChannelCount)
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
                this._viewModel.AddChannel();
            }

            private void OnCanExecuteChanged()
            {
                if (this.CanExecuteChanged != null)
                {
                    this.CanExecuteChanged(this, EventArgs.Empty);
                }
            }
        }
        
        /// <summary>コマンド:Remove</summary>
        private class RemoveCommand : ICommand
        {
            private ChannelSettingViewModel _viewModel;

            public event EventHandler CanExecuteChanged = (sender, arg) => { };

            public RemoveCommand(ChannelSettingViewModel viewModel)
            {
                this._viewModel = viewModel;
                this._viewModel.PropertyChanged += this.ViewModel_Changed;
            }

            public bool CanExecute(object parameter)
            {
                if (this._viewModel.SelectedChannel == null)
                {
                    return false;
                }

                // At least two channels are needed, so removal never empties the list that
                // AddChannel clones from.
                if (this._viewModel.ChannelsWork.Count < 2)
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
                this._viewModel.RemoveChannel();
            }

            private void OnCanExecuteChanged()
            {
                if (this.CanExecuteChanged != null)
                {
                    this.CanExecuteChanged(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>コマンド:Default</summary>
        private class DefaultCommand : ICommand
        {
            private ChannelSettingViewModel _viewModel;

            public event EventHandler CanExecuteChanged = (sender, arg) => { };

            public DefaultCommand(ChannelSettingViewModel viewModel)
            {
                this._viewModel = viewModel;
                this._viewModel.PropertyChanged += this.ViewModel_Changed;
            }

            public bool CanExecute(object parameter)
            {
                // Resetting to defaults is always available.
                return true;
            }

            private void ViewModel_Changed(object sender, EventArgs e)
            {
                this.OnCanExecuteChanged();
            }

            public void Execute(object parameter)
            {
                this._viewModel.GetDefaultSetting();
            }

            private void OnCanExecuteChanged()
            {
                if (this.CanExecuteChanged != null)
                {
                    this.CanExecuteChanged(this, EventArgs.Empty);
                }
            }
        }
    }
}
