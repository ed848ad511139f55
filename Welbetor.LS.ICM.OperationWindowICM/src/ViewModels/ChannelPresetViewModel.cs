/*
 * Loads channel presets from system and user folders, checks and numbers them, and exposes the
 * selected preset's channels as ChannelViewModels built on cloned channels. The constructor loads
 * the presets, runs the equipment and setting checks, and selects the first one. The load command
 * sets ApplyPreset and raises the register event and then the close event. The delete command asks
 * for confirmation, deletes the preset, removes it from the list, renumbers the rest and picks a
 * new selection. Both nested commands re-raise CanExecuteChanged on every property change of this
 * view model.
 */
using System;
using System.Collections.Generic;
using GalaSoft.MvvmLight;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Welbetor.LS.ICM.LocalizeResource.Properties;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Models.R104;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public class ChannelPresetViewModel : ViewModelBase
    {
        private LoadPresetCommand _loadPresetCommand;
        private DeletePresetCommand _deletePresetCommand;
        public ImagingProtocolProvider ImagingProtocolProvider { get; set; }
        /// <summary>
        /// Reads through ImagingProtocolProvider on each access, so the provider must be set first.
        /// </summary>
        public ImagingProtocol ImagingProtocol { get => this.ImagingProtocolProvider.Protocol; }
        public EquipmentProvider EquipmentProvider { get; set; }
        public UserSetting UserSetting { get; }
        public AcquisitionSetting AcqSetting { get; }

        /// <summary>
        /// These events are raised with Invoke without a null check, so each needs a subscriber
        /// before LoadPresetChannels or DeleteChannelPreset runs, or a NullReferenceException
        /// follows.
        /// </summary>
        public event EventHandler RefleshEventHandler;
        public event EventHandler CloseEventHandler;
        public event EventHandler RegistEventHandler;

        /// <summary>
        /// Set to true only in LoadPresetChannels, before the register and close events are raised.
        /// </summary>
        public bool ApplyPreset = false;

        private List<PresetChannelList> presets;
        /// <summary>
        /// プリセット一覧
        /// </summary>
        public List<PresetChannelList> Presets
        {
            get { return presets; }
            set
            {
                presets = value;
                RaisePropertyChanged(nameof(Presets));
            }
        }

        private PresetChannelList _selectedPreset;
        /// <summary>
        /// 選択中プリセット
        /// </summary>
        public PresetChannelList SelectedPreset
        {
            get { return _selectedPreset; }
            // Rebuilds Channels and copies the two flags from the new preset. A null preset gives
            // null Channels and both flags false.
            set
            {
                _selectedPreset = value;
                RaisePropertyChanged(nameof(SelectedPreset));
                Channels = CreateChannelVMFromPreset(SelectedPreset);
                DoShutterManagement = SelectedPreset?.Channels.DoShutterManagement ?? false;
                DoLaserEnhancement = SelectedPreset?.Channels.DoLaserEnhancement ?? false;
            }
        }

        public bool DoShutterManagement { get; set; }

        public bool DoLaserEnhancement { get; set; }

        private List<ChannelViewModel> _channels;
        /// <summary>
        /// プリセットに含まれているチャネル
        /// </summary>
        public List<ChannelViewModel> Channels
        {
            get { return _channels; }
            set
            {
                _channels = value;
                RaisePropertyChanged(nameof(Channels));
            }
        }

        public string LoadButtonToolTip { get; set; }

        public ICommand Delete
        {
            get
            {
                if (_deletePresetCommand == null)
                {
                    _deletePresetCommand = new DeletePresetCommand(this);
                }
                return _deletePresetCommand;
            }
        }

        /// <summary>
        /// Returns 0 when the priority mode differs from the enum's default value, otherwise NaN. A
        /// WPF width of NaN means automatic sizing.
        /// </summary>
        public double ZOffsetSettingWidth
        {
            get
            {
                if (this.ImagingProtocol.ImagingOption.PriorityMode != default(EPriorityMode))
                {
                    return 0;
                }
                else
                {
                    return double.NaN;
                }
            }
        }

        public ChannelPresetViewModel(ImagingProtocolProvider imagingProtocolProvider, EquipmentProvider equipment, UserSetting setting)
        {
            this.ImagingProtocolProvider = imagingProtocolProvider;
            this.EquipmentProvider = equipment;
            this.UserSetting = setting;

            // プリセット一覧
            this.Presets = LoadPresetsFromXML();
            // CheckAndUpdatePresetChannels edits and filters the list in place, so its return
            // value is not needed here.
            CheckAndUpdatePresetChannels(Presets, EquipmentProvider, UserSetting);
            // 選択中プリセット(とりあえず先頭を選択しておく)
            this.SelectedPreset = (Presets.Count == 0) ? null : Presets.First();
        }

        /// <summary>
        /// System presets come before user presets. Within each folder, files are ordered oldest
        /// write time first. A file whose Load result or Channels is null is skipped. The second
        /// Load argument marks system presets.
        /// </summary>
        private List<PresetChannelList> LoadPresetsFromXML()
        {
            var system = LookupPresetFile(FolderUtil.GetSystemPresetChannel());
            var user = LookupPresetFile(FolderUtil.GetUserPresetChannel());
            List<PresetChannelList> _presets = new List<PresetChannelList>();

            // system領域
            foreach (var f in system)
            {
                var preset = PresetChannelList.Load(f, true);
                if (preset?.Channels != null)
                {
                    ChannelUtil.UpdateChannelsNumber(preset.Channels);
                    _presets.Add(preset);
                }
            }

            // user領域
            foreach (var f in user)
            {
                var preset = PresetChannelList.Load(f, false);
                if (preset?.Channels != null)
                {
                    ChannelUtil.UpdateChannelsNumber(preset.Channels);
                    _presets.Add(preset);
                }
            }
            return _presets;
        }

        //画像形式で受け入れられない状態のchannelかどうか
        private static List<PresetChannelList> CheckAndUpdatePresetChannels(List<PresetChannelList> _presets, EquipmentProvider equip, UserSetting setting)
        {
            foreach (var item in _presets)
            {
                // Each preset's channels are replaced by the checked list. In AutoFocus priority
                // mode, every channel's Z offset is then forced to 0.
                item.Channels = ChannelUtil.CheckAndUpdateChannels(item.Channels, equip, setting);
                if (MainViewModel.Current.MeasurementViewModel.PriorityMode == EPriorityMode.AutoFocus)
                {
                    item.Channels.ForEach(ch => ch.ZParameter.ZOffset = 0);
                }
            }
            // Keeps only presets with 1 to 10 channels, so a preset with 0 or 11 channels is
            // dropped. The survivors are then renumbered 1..n.
            _presets.RemoveAll(preset => preset.Channels.Count() < 1 || preset.Channels.Count > 10);
            UpdatePresetNumber(_presets);
            return _presets;
        }

        private IEnumerable<string> LookupPresetFile(string path)
        {
            // Only *.xml files directly in the folder are read, sorted by ascending last write
            // time.
            return Directory.EnumerateFiles(path, "*.xml", SearchOption.TopDirectoryOnly).OrderBy(f => File.GetLastWriteTime(f));
        }

        /// <summary>
        /// プリセット#を規定の順に振る
        /// </summary>
        private static void UpdatePresetNumber(List<PresetChannelList> presets)
        {
            int index = 1;
            // Numbers follow list order: three presets get 1, 2 and 3, and after the second is
            // deleted the remaining two get 1 and 2.
            presets.ForEach(item => item.Number = index++);
        }

        public void LoadPresetChannels()
        {
            ApplyPreset = true;
            // Register is raised before close.
            RegistEventHandler.Invoke(this, null);
            CloseEventHandler.Invoke(this, null);
        }

        public void DeleteChannelPreset()
        {
            // delete
            try
            {
                // Any failure while deleting is rethrown as a localized exception before the list
                // is touched.
                SelectedPreset.Delete();
            }
            catch
            {
                throw new Exception(Resources.EXEC_ChannelPreset_FailedToDeleteFile);
            }

            // #リナンバー
            int selectedIndex = Presets.IndexOf(SelectedPreset);
            // For example, with [A,B,C], deleting B (index 1) selects C, which moves into index 1.
            // Deleting C, the last item, selects B, the new last item.
            bool last = (Presets.Last() == SelectedPreset);
            // The list is changed in place, so no Presets notification is raised.
            // RefleshEventHandler is raised at the end instead.
            Presets.Remove(SelectedPreset);
            UpdatePresetNumber(Presets);

            // update
            if (Presets.Count > 0)
            {
                SelectedPreset = (last) ? Presets.Last() : Presets.ElementAt(selectedIndex);
            }
            else
            {
                SelectedPreset = null;
            }
            RaisePropertyChanged(nameof(LoadButtonToolTip));
            RefleshEventHandler.Invoke(this, null);
        }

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

        public List<ChannelViewModel> CreateChannelVMFromPreset(PresetChannelList preset)
        {
            if (preset == null)
            {
                return null;
            }

            var channelViewModels = new List<ChannelViewModel>();
            foreach (var channel in preset.Channels)
            {
                var vm = new ChannelViewModel((Channel)channel.Clone(), EquipmentProvider, UserSetting);
                channelViewModels.Add(vm);
            }
            return channelViewModels;
        }

        /// <summary>
        /// Subscribes to every PropertyChanged of the view model and forwards it as
        /// CanExecuteChanged.
        /// </summary>
        public class LoadPresetCommand : ICommand
        {
            private readonly ChannelPresetViewModel _viewModel;
            public event EventHandler CanExecuteChanged = (sender, arg) => { };

            public LoadPresetCommand(ChannelPresetViewModel viewModel)
            {
                _viewModel = viewModel;
                _viewModel.PropertyChanged += this.ViewModel_Changed;
            }

            public bool CanExecute(object parameter)
            {
                // 初期化
                _viewModel.LoadButtonToolTip = null;

                if (_viewModel.Presets.Count == 0)
                {
                    _viewModel.LoadButtonToolTip = Resources.ChannelPreset_ThereIsNoPreset_ToolTip;
                    return false;
                }

                if (_viewModel.SelectedPreset == null)
                {
                    _viewModel.LoadButtonToolTip = Resources.ChannelPreset_NoPresetSelected_ToolTip;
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
                _viewModel.LoadPresetChannels();
            }

            private void OnCanExecuteChanged()
            {
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public class DeletePresetCommand : ICommand
        {
            private readonly ChannelPresetViewModel _viewModel;
            /// <summary>
            /// Starts with an empty handler, so the event is never null.
            /// </summary>
            public event EventHandler CanExecuteChanged = (sender, arg) => { };

            public DeletePresetCommand(ChannelPresetViewModel viewModel)
            {
                _viewModel = viewModel;
                _viewModel.PropertyChanged += this.ViewModel_Changed;
            }

            /// <summary>
            /// Deletion is allowed only when a preset is selected and it is not a system preset.
            /// </summary>
            public bool CanExecute(object parameter)
            {
                if (_viewModel.Presets.Count == 0)
                {
                    return false;
                }

                if (_viewModel.SelectedPreset == null)
                {
                    return false;
                }

                if (_viewModel.SelectedPreset.IsSystemPreset)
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
                var file = _viewModel.SelectedPreset.FileNameFullPath;
                // The default button is No. Only a Yes (or OK) answer deletes the preset.
                var ans = MessageBox.Show(Resources.MSG_ChannelPreset_DeletePresetFileMSG + Environment.NewLine + "[" + file + "]",
                                Resources.MSG_ChannelPreset_DeletePresetFile,
                                MessageBoxButton.YesNo,
                                MessageBoxImage.Question,
                                MessageBoxResult.No);
                switch (ans)
                {
                    case MessageBoxResult.Yes:
                    case MessageBoxResult.OK:
                        _viewModel.DeleteChannelPreset();
                        break;
                }
            }

            private void OnCanExecuteChanged()
            {
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
