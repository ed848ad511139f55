/*
 * Keeps the list of measurement sub-items in the per-well special setting window in step with the
 * imaging protocol. Each rebuild starts the collection with a blank entry at index 0, followed by
 * the protocol's sub-items. The add, delete and clear commands change the view-model collection
 * and the protocol list together. The current selection lives on WellPlateViewModel, so the well
 * plate control and this list share it. A reload event from the measurement view model rebuilds
 * the list from the protocol.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Welbetor.LS.ICM.Model.Commands;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.Controls;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM
{
    public class SpecialSettingByWellViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        /// <summary>
        /// WellPlateViewModel must be assigned before ClearSubItemViewModels runs, because
        /// selecting the blank entry writes through to it.
        /// </summary>
        public SpecialSettingByWellViewModel(WellSelecterViewModel wellSelectorVM,WellPlateViewModel wellPlateVM,MeasurementViewModel measurementViewModel)
        {
            WellPlateViewModel = wellPlateVM;
            WellSelecterViewModel = wellSelectorVM;
            MeasurementViewModel = measurementViewModel;
            ClearSubItemViewModels();
        }

        public WellPlateViewModel WellPlateViewModel { get; set; }

        public WellSelecterViewModel WellSelecterViewModel { get; set; }

        MeasurementViewModel measurementViewModel;

        public MeasurementViewModel MeasurementViewModel
        {
            get
            {
                return measurementViewModel;
            }
            set
            {
                measurementViewModel = value;
                // Subscribing here means every later reload of the measurement settings rebuilds
                // SubItemViewModels.
                measurementViewModel.MeasurementSettingReloaded += measurementViewModel_MeasurementSettingReloaded;
            }
        }

        /// <summary>
        /// This is read through the whole chain on each access, so it follows whatever protocol the
        /// measurement view model currently targets.
        /// </summary>
        public ImagingProtocol MeasurementSetting => MeasurementViewModel.SourceMesurementSettingArias.Target.Imaging.Protocol;

        /// <summary>
        /// Rebuilds the list with the blank entry first. One view model per sub-item is added only
        /// when the protocol is in SubItemList mode; in any other mode just the blank entry
        /// remains.
        /// </summary>
        void measurementViewModel_MeasurementSettingReloaded(object sender, EventArgs e)
        {
            ClearSubItemViewModels();
            if (MeasurementSetting.SubItemKeyMode == ESubItemKeyMode.SubItemList)
            {
                foreach (var item in MeasurementSetting.MeasurementSettingSubItems)
                {
                    var _subItemVm = new SubItemViewModel();
                    _subItemVm.Source = item;
                    // ListNumber is the count before adding, so with the blank entry at 0, two
                    // protocol sub-items get 1 and 2.
                    _subItemVm.ListNumber = SubItemViewModels.Count;
                    SubItemViewModels.Add(_subItemVm);
                }
            }
        }

        private ObservableCollection<SubItemViewModel> subItemViewModels = new ObservableCollection<SubItemViewModel>();

        public ObservableCollection<SubItemViewModel> SubItemViewModels
        {
            get { return subItemViewModels; }
            set { subItemViewModels = value; }
        }

        /// <summary>
        /// The selection is stored on WellPlateViewModel, not here, so the well plate and this list
        /// see the same value.
        /// </summary>
        public SubItemViewModel SelectedSubItemViewModel
        {
            get
            {
                return WellPlateViewModel.SlectedSubItemViewModel;
            }
            set
            {
                // A null value, or one without a Source, falls back to the first entry when the
                // list has any entries. Only with an empty list is such a value stored as given.
                if (value == null || value.Source == null)
                {
                    if (SubItemViewModels.Count != 0)
                    {
                        WellPlateViewModel.SlectedSubItemViewModel = SubItemViewModels[0];
                        RaisePropertyChanged("SelectedSubItemViewModel");
                        return;
                    }
                }
                WellPlateViewModel.SlectedSubItemViewModel = value;  
                RaisePropertyChanged("SelectedSubItemViewModel");
            }

        }

        /// <summary>
        /// Clears through the backing field and leaves exactly one blank entry, which is selected.
        /// The protocol's sub-items are not touched, so ClearSubItemExcute clears them separately.
        /// </summary>
        public void ClearSubItemViewModels()
        {
            subItemViewModels.Clear();
            var _blankVm = new SubItemViewModel();
            SubItemViewModels.Add(_blankVm);
            SelectedSubItemViewModel = _blankVm;
        }

        #region  Add SubItem Command

        private DelegateCommand addSubItemCommand;

        public ICommand AddSubItemCommand
        {
            get
            {
                if (this.addSubItemCommand == null)
                {
                    this.addSubItemCommand = new DelegateCommand(AddSubItemExcute, SubItemAddCommandCanExcute);
                }

                return this.addSubItemCommand;
            }
        }


        /// <summary>
        /// True while the list holds at most 9 entries, so adding stops at 10 entries including the
        /// blank one: at 9 entries an add makes 10, and the command is then disabled.
        /// </summary>
        public bool SubItemAddCommandCanExcute()
        {
            return SubItemViewModels.Count <= 9;
        }

        /// <summary>
        /// The new view model's ListNumber is the count before the add, which matches its index.
        /// The sub-item is then appended to the protocol list as well.
        /// </summary>
        public void AddSubItemExcute()
        {
            var _newSubItem = MeasurementSetting.CreateSubItem();
            var _subItemVm = new SubItemViewModel(_newSubItem, SubItemViewModels.Count);
            SubItemViewModels.Add(_subItemVm);
            MeasurementSetting.AddSubItemToList(_newSubItem);
        }

        #endregion

        #region  Delete SubItem Command

        private DelegateCommand deleteSubItemCommand;

        public ICommand DeleteSubItemCommand
        {
            get
            {
                if (this.deleteSubItemCommand == null)
                {
                    this.deleteSubItemCommand = new DelegateCommand(DeleteSubItemExcute, SubItemDeleteCommandCanExcute);
                }

                return this.deleteSubItemCommand;
            }
        }


        /// <summary>
        /// Entries without a Source, such as the fallback selection, cannot be deleted.
        /// </summary>
        public bool SubItemDeleteCommandCanExcute()
        {
            return (SelectedSubItemViewModel != null && SelectedSubItemViewModel.Source != null);
        }

        /// <summary>
        /// Order matters here. The protocol and well plate are updated while the entry is still
        /// selected and in the list, with SubItemViewModels[0] as the replacement.
        /// DeleteSubItemViewModels then removes whatever is selected at that moment.
        /// </summary>
        public void DeleteSubItemExcute()
        {
            MeasurementSetting.DeleteSubItemFromList(SelectedSubItemViewModel.Source);
            WellPlateViewModel.ReSettingSubItemByDeleteSubItemCommand(SelectedSubItemViewModel, SubItemViewModels[0]);
            DeleteSubItemViewModels();
        }

        public void DeleteSubItemViewModels()
        {
            var _deleteSubItem = SelectedSubItemViewModel;
            SubItemViewModels.Remove(_deleteSubItem);
            // Renumbers so that ListNumber equals the index again: removing index 1 from blank, A,
            // B, C leaves B at 1 and C at 2.
            for (int i = 0; i < SubItemViewModels.Count; i++)
            {
                SubItemViewModels[i].ListNumber = i;
            }
        }
        #endregion

        #region Clear SubItemViewModels Command
        private DelegateCommand clearSubItemCommand;

        public ICommand ClearSubItemCommand
        {
            get
            {
                if (this.clearSubItemCommand == null)
                {
                    this.clearSubItemCommand = new DelegateCommand(ClearSubItemExcute);
                }

                return this.clearSubItemCommand;
            }
        }

        /// <summary>
        /// Resets the well plate state first, then rebuilds the list with only the blank entry, and
        /// finally clears the protocol's sub-items.
        /// </summary>
        public void ClearSubItemExcute()
        {
            WellPlateViewModel.ResetIsEnabled(); // WellPlateの影響する範囲を破棄
            ClearSubItemViewModels();
            MeasurementSetting.ClearSubItem();
        }
        #endregion
    }
}
