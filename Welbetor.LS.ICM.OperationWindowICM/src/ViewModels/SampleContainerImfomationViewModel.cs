using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.OperationWindowICM.Commands;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    using LocalizeResource = global::Welbetor.LS.ICM.LocalizeResource.Properties.Resources;

    /// <summary>
    /// Derives from MVVM Light's ViewModelBase, which supplies the MessengerInstance used for the
    /// delete dialogs and the base RaisePropertyChanged that this class hides with a
    /// dispatcher-aware version.
    /// </summary>
    public class SampleContainerImfomationViewModel : ViewModelBase
    {
        /// <summary>
        /// Filled lazily by the PropertyChangedNameDic getter.
        /// MeasurementContextViewModel_PropertyChanged reads this field directly, but only after
        /// calling that getter.
        /// </summary>
        private Dictionary<string, PropertyChangedAction> propertyChangedNameDic;
        /// <summary>
        /// Pairs a side effect with the property name to re-raise here. Because it is a struct,
        /// each dictionary lookup returns a copy, so changing the copy would not change the stored
        /// entry.
        /// </summary>
        private struct PropertyChangedAction
        {
            /// <summary>
            /// Runs before the re-raise. For SelectedSampleContainer it is a no-op, so that entry
            /// only forwards the notification.
            /// </summary>
            public Action Act;
            /// <summary>
            /// The name raised on this view model after Act. It can differ from the context's name:
            /// LoadedAttachment.AdditionalAttachment is re-raised as LoadedAdditionalAttachment.
            /// </summary>
            public string DistPropertyChangedName;
        }
        /// <summary>
        /// Set by the injecting constructor or by the MainViewModel property. Many members
        /// dereference it without a null check, while several others read the static
        /// MainViewModel.Current instead, so both must refer to a live object.
        /// </summary>
        private MainViewModel mainViewModel;
        /// <summary>
        /// Assigning through this property does not subscribe to any context events. Only the
        /// constructor taking a MainViewModel does that.
        /// </summary>
        public MainViewModel MainViewModel { get => mainViewModel; set => mainViewModel = value; }

        /// <summary>
        /// Must match the IsEnabledOnIdle property name, since it is raised as that property's
        /// change notification.
        /// </summary>
        private const string IS_ENABLED_ON_IDLE = "IsEnabledOnIdle";
        /// <summary>
        /// Backing field for IsSlideGlassType. It starts false, and within this class only
        /// SetOptionVisibilityCV1000 sets it to true.
        /// </summary>
        private bool isSlideGlassType = false;
        /// <summary>
        /// Backing field for IsEnabledToSelectGasket. SetOptionVisibilityCV1000 sets it true only
        /// for a plain ChamberGlass attachment and false for the other cases it handles.
        /// </summary>
        private bool isEnabledToSelectGasket = false;
        /// <summary>
        /// Backing field for IsMeasuredCoverGlassChamber. ChangeSamleContainerViewInfoCV1000 reads
        /// it to choose between the cover glass chamber list and the slides list.
        /// </summary>
        private bool isMeasuredCoverGlassChamber = false;
        /// <summary>
        /// Defaults are written to the fields so the setters' gasket and selection side effects do
        /// not run at construction.
        /// </summary>
        private bool isCoverGlassType = true;
        /// <summary>
        /// Read by the IsCoverGlassType setter. Only while this is true does choosing cover glass
        /// on a ChamberGlass attachment also switch IsMeasuredCoverGlassChamber on.
        /// </summary>
        private bool isMeasuredPreparedSlide = true;

        /// <summary>
        /// Stays null until SetChamberTitle is called with an attachment type that chamberTitleDic
        /// contains.
        /// </summary>
        private string chamberTitle = null;

        /// <summary>
        /// Backing field for IsEnabledToSelectSampleContainaer. It is written by both gasket
        /// setters and by SetOptionVisibilityCV1000, and the order of those writes decides the
        /// final value.
        /// </summary>
        private bool isEnabledToSelectSampleContainaer = false;

        /// <summary>
        /// Maps each holder type to a getter for its view model list.
        /// UpdateMessageFromContainerList uses it to test whether the list for the current
        /// HolderItemType is empty.
        /// </summary>
        private Dictionary<HolderItemType, Func<IList>> GetSampleContainerViewModelListDic;

        /// <summary>
        /// Leaves mainViewModel null and subscribes to nothing. Most members dereference it, so
        /// MainViewModel must be assigned before use.
        /// </summary>
        public SampleContainerImfomationViewModel()
        {
            // Lambdas read the collections at call time. HolderItemType.Unknown has no entry, so it
            // never produces a container message.
            this.GetSampleContainerViewModelListDic = new Dictionary<HolderItemType, Func<IList>>(){
                { HolderItemType.Dish, () => DishInfoViewModels },
                { HolderItemType.Dish60mm, () => Dish60mmInfoViewModels },
                { HolderItemType.Microplate, () => WellPlateInfoViewModels },
                { HolderItemType.CoverGlassChamber, () => CoverGlassChamberInfoViewModels },
                { HolderItemType.PreparedSlide, () => SlidesInfoViewModels }
            };
        }
        /// <summary>
        /// The empty handler lets IsEditMode invoke the event without a null check.
        /// </summary>
        public event Action<bool> IsEditModeChanged = isEditable => { };
        /// <summary>
        /// Attaches handlers once per instance. Constructing a second instance for the same context
        /// adds a second, independent set of subscriptions.
        /// </summary>
        public SampleContainerImfomationViewModel(MainViewModel mainViewModel) : this()
        {
            // Stored before any subscription, because every handler dereferences mainViewModel as
            // soon as it runs.
            this.mainViewModel = mainViewModel;
            // Feeds PropertyChangedNameDic. Selection and attachment property changes on the
            // context are mapped there and re-raised under this view model's names.
            mainViewModel.MeasurementContextViewModel.PropertyChanged += MeasurementContextViewModel_PropertyChanged;
            // A main attachment load resolves HolderItemType from the usable container types and
            // rebuilds the matching list.
            mainViewModel.MeasurementContextViewModel.AttachmentAttached += MeasurementContextViewModel_AttachmentAttached;
            // An additional attachment load takes HolderItemType from the additional attachment
            // and picks the list by its ID.
            mainViewModel.MeasurementContextViewModel.AdditionalAttachmentAttached += MeasurementContextViewModel_AdditionalAttachmentAttached;
            // The measurement, equipment and interlock status changes all re-raise
            // IsEnabledOnIdle, whose getter reads exactly these three statuses plus the objective
            // lens.
            mainViewModel.MeasurementContextViewModel.MeasurementStatus.SatusChanged += MeasurementStatus_SatusChanged;
            mainViewModel.MeasurementContextViewModel.EcquipmentStatus.SatusChanged += EquipmentStatus_SatusChanged;
            mainViewModel.MeasurementContextViewModel.InterlockStatus.SatusChanged += InterlockStatus_SatusChanged;
        }

        /// <summary>
        /// Reads through the static MainViewModel.Current, not the instance passed to the
        /// constructor.
        /// </summary>
        public MeasurementViewModel MeasurementViewModel => MainViewModel.Current.MeasurementViewModel;

        /// <summary>
        /// Hides the base method so every notification from this class reaches WPF on the
        /// dispatcher thread. Dispatcher.Invoke blocks the caller until handlers finish. Without an
        /// Application, as when no UI host exists, it raises on the current thread.
        /// </summary>
        protected new void RaisePropertyChanged(string propertyName)
        {
            // The comparison is against the dispatcher's own thread. A call already on the UI
            // thread therefore raises directly instead of issuing a blocking Invoke on itself.
            if (System.Windows.Application.Current != null && Thread.CurrentThread != System.Windows.Application.Current.Dispatcher.Thread)
            {
                // Binding the base method to a delegate means the dispatched call raises through
                // the base directly rather than re-entering this hiding method.
                Action<string> callback = base.RaisePropertyChanged;
                System.Windows.Application.Current.Dispatcher.Invoke(callback, propertyName);
            }
            else
            {
                // Reached on the UI thread, or when no Application exists; either way the
                // notification is raised synchronously.
                base.RaisePropertyChanged(propertyName);
            }
        }

        #region Commands
        /// <summary>
        /// Delegates to the shared command set. BeginEditModeCommand and CommitEditModeCommand use
        /// its RegistSampleContainer.CanExecute as part of their own enablement.
        /// </summary>
        public MainCommands MainCommands => this.mainViewModel.MainCommands;
        #endregion

        #region Handling Container Event

        /// <summary>
        /// One usable container type rebuilds just that list on the dispatcher thread. Several
        /// types on CV1000 pick the list from the attachment type. Several types on other machines
        /// leave HolderItemType as it was.
        /// </summary>
        private void MeasurementContextViewModel_AttachmentAttached(object sender, EventArgs e)
        {
            // When the context has lost its selection, the panel's generic selection is cleared
            // first, before HolderItemType and the lists change.
            if(this.mainViewModel.MeasurementContextViewModel.SelectedSampleContainer == null)
            {
                this.SelectedSampleContainerViewModel = null;
            }
            // LoadedAttachmentProvider is the context's current AttachmentProvider, read fresh on
            // each access.
            var types = this.LoadedAttachmentProvider.UsableContainerTypeList;
            if (types == null)
            {
                // With no usable type list, HolderItemType becomes Unknown.
                // GetSampleContainerViewModelListDic has no Unknown entry, so the message update
                // below clears the message.
                this.HolderItemType = HolderItemType.Unknown;
            }
            else if (types.Count == 1)
            {
                // The count is exactly 1 here, so First returns that one type.
                this.HolderItemType = types?.First() ?? HolderItemType.Unknown;
                // Wrapped in a closure so that clearing the selection and rebuilding the bound
                // ObservableCollection both happen on the UI thread.
                Action act = () =>
                {
                    // Reads HolderItemType when the dispatcher runs the closure. Invoke is
                    // synchronous, so this is the value just assigned above.
                    switch (this.HolderItemType)
                    {
                        // Each typed view model is cleared before its rebuild. The setter cancels
                        // any edit in progress, and the stale selection is not carried to the new
                        // holder.
                        case HolderItemType.Dish:
                            this.DishInfoViewModel = null;
                            UpdateDishInfoViewModels();
                            break;
                        case HolderItemType.Dish60mm:
                            this.Dish60mmInfoViewModel = null;
                            UpdateDish60mmInfoViewModels();
                            break;
                        case HolderItemType.Microplate:
                            this.WellPlateInfoViewModel = null;
                            UpdateWellPlateInfoViewModels();
                            break;
                        case HolderItemType.PreparedSlide:
                            this.SlidesInfoViewModel = null;
                            UpdateSlidesInfoViewModels();
                            break;
                        case HolderItemType.CoverGlassChamber:
                            this.CoverGlassChamberInfoViewModel = null;
                            UpdateCoverGlassChamberViewModels();
                            break;
                    }

                    // With a centre slide jig the jig replaces the selection made by the rebuild.
                    if (this.mainViewModel.MeasurementContextViewModel.AttachmentProvider.AdditionalAttachment != null &&
                        AdditionalAttachment.IsCenterSlideJigID(
                            this.mainViewModel.MeasurementContextViewModel.AttachmentProvider.AdditionalAttachment.ID))
                    {
                        UpdateJigsViewModels();
                    }
                };
                // Invoke blocks this handler until the rebuild and any jig selection finish, so
                // the message update below sees the new list and selection.
                Application.Current.Dispatcher.Invoke(act);
            }
            else if (MainViewModel.Current.EquipmentProvider.MachineType == EMachineType.CV1000)
            {
                // With several usable types on CV1000, the option flags are set first because the
                // list choice that follows reads IsMeasuredCoverGlassChamber, which
                // SetOptionVisibilityCV1000 sets.
                this.SetOptionVisibilityCV1000(this.mainViewModel.MeasurementContextViewModel.AttachmentProvider.Attachment);
                // HolderItemType is not changed on this branch, so it keeps whatever an earlier
                // load left.
                this.ChangeSamleContainerViewInfoCV1000();

            }
            // Option flags are applied on CV1000 whatever the number of usable types.
            if (MainViewModel.Current.EquipmentProvider.MachineType == EMachineType.CV1000)
            {
                this.SetOptionVisibilityCV1000(this.mainViewModel.MeasurementContextViewModel.AttachmentProvider.Attachment);
            }
            RaisePropertyChanged("LoadedAttachmentStr");
            // Runs last so that the empty-list hint is judged on the rebuilt list and the current
            // selection.
            this.UpdateMessageFromContainerList();
        }

        /// <summary>
        /// Only chamber attachment types choose a list, and others leave act a no-op.
        /// IsMeasuredCoverGlassChamber picks cover glass chambers over slides. An 8-well chamber
        /// regarded as a JIG then overrides the choice with the jig.
        /// </summary>
        private void ChangeSamleContainerViewInfoCV1000()
        {
            // Both the provider and its Attachment must be non-null, or nothing happens. The
            // AttachmentType read below depends on that check.
            AttachmentProvider chamber = this.mainViewModel.MeasurementContextViewModel.AttachmentProvider;
            if (chamber != null && chamber.Attachment != null)
            {
                // Starts as a no-op so that a non-chamber attachment still hands a valid delegate
                // to Invoke.
                Action act = () => { };
                switch (chamber.AttachmentType)
                {
                    case EAttachmentType.CoverGlassChamber:
                    case EAttachmentType.ChamberGlass:
                    case EAttachmentType.ChamberGlass_4_Wells:
                    case EAttachmentType.ChamberGlass_8_Wells:
                        // Reads the flag through mainViewModel.SampleContainerImfomationViewModel,
                        // i.e. the instance registered on MainViewModel, rather than through this.
                        if (this.mainViewModel.SampleContainerImfomationViewModel.IsMeasuredCoverGlassChamber)
                        {
                            // Cleared right away, outside act, so the setter cancels any edit
                            // before the rebuild is queued.
                            this.CoverGlassChamberInfoViewModel = null;
                            act = UpdateCoverGlassChamberViewModels;
                        }
                        else
                        {
                            this.SlidesInfoViewModel = null;
                            act = UpdateSlidesInfoViewModels;
                        }

                        break;
                }
                // Checked after the switch, so the jig overrides the list chosen there. The typed
                // view model nulled in the switch stays null, because that assignment already ran
                // outside act.
                if (chamber.AttachmentType == EAttachmentType.ChamberGlass_8_Wells && this.MainViewModel.MeasurementContextViewModel.IsRegardedJIG)
                {
                    act = UpdateJigsViewModels;
                }

                // Synchronous. The caller applies its option flags and message only after the
                // chosen rebuild finishes.
                Application.Current.Dispatcher.Invoke(act);
            }
        }

        /// <summary>
        /// HolderItemType becomes the additional attachment's first usable type, or None when the
        /// list is null or empty. Nothing changes when no additional attachment is loaded.
        /// </summary>
        private void MeasurementContextViewModel_AdditionalAttachmentAttached(object sender, EventArgs e)
        {
            AttachmentProvider chamber = this.mainViewModel.MeasurementContextViewModel.AttachmentProvider;
            if (chamber != null && chamber.AdditionalAttachment != null)
            {
                var types = chamber.AdditionalAttachment.UsableContainerTypeList;
                // For example, a usable type list of [Microplate, Dish] gives Microplate, while
                // null or [] gives Unknown.
                var type = (types == null || types.Count == 0) ? HolderItemType.Unknown : types.First();

                // Set before UpdateSampleSelectList, but that method picks the list from the
                // additional attachment's ID, not from HolderItemType.
                this.HolderItemType = type;
                UpdateSampleSelectList();
            }
            RaisePropertyChanged("LoadedAttachmentStr");
            this.UpdateMessageFromContainerList();
        }

        private void UpdateSampleSelectList()
        {
            // The provider must be non-null, because the closure reads its AdditionalAttachment
            // without a check.
            AttachmentProvider chamber = this.mainViewModel.MeasurementContextViewModel.AttachmentProvider;

            // Runs on the dispatcher thread because it changes UI-bound collections. Branches are
            // tested in order and the first match returns. An unrecognised ID changes nothing.
            // With no additional attachment the well plate list is rebuilt.
            Action act = () => {
                
                if (chamber.AdditionalAttachment == null)
                {
                    this.WellPlateInfoViewModel = null;
                    UpdateWellPlateInfoViewModels();
                    return;
                }

                // Each test below compares this ID with AdditionalAttachment's constants or its
                // Is…ID helpers. The first match wins.
                string id = chamber.AdditionalAttachment.ID;

                // Three-dish holders and left dish jigs share the plain dish list.
                if (AdditionalAttachment.Is3DishID(id) ||
                    AdditionalAttachment.IsLeftDishJigID(id))
                {
                    this.DishInfoViewModel = null;
                    UpdateDishInfoViewModels();
                    return;
                }

                // 60 mm dish holders use their own list, which also holds DishInfoViewModel
                // instances.
                if (id == AdditionalAttachment.ID_Dish60mm)
                {
                    this.Dish60mmInfoViewModel = null;
                    UpdateDish60mmInfoViewModels();
                    return;
                }

                // Four-slide holders and right slide jigs share the slides list.
                if (id == AdditionalAttachment.ID_4Slide ||
                    AdditionalAttachment.IsRightSlideJigID(id))
                {
                    this.SlidesInfoViewModel = null;
                    UpdateSlidesInfoViewModels();
                    return;
                }

                // Only the exact cover glass chamber ID selects the chamber list here. CV1000
                // chamber attachments go through ChangeSamleContainerViewInfoCV1000 instead.
                if (id == AdditionalAttachment.ID_CoverGlassChamber)
                {
                    this.CoverGlassChamberInfoViewModel = null;
                    UpdateCoverGlassChamberViewModels();
                    return;
                }
                
                // The jig is shown as the selected dish without clearing the other typed
                // selections.
                if (AdditionalAttachment.IsCenterSlideJigID(id))
                {
                    UpdateJigsViewModels();
                    return;
                }
            };
            // Blocks until the chosen list is rebuilt. SelectSampleFromProtocol relies on this
            // before it looks up view models by source.
            Application.Current.Dispatcher.Invoke(act);
        }

        /// <summary>
        /// Non-numeric, empty or null IDs map to 0. They sort before positive IDs within the same
        /// original/user group, e.g. "A1" → 0 ahead of "3".
        /// </summary>
        private int GetID_Number(string id_str)
        {
            // Parses with default integer rules, so a leading sign is accepted. For example, "-2"
            // parses to -2 and sorts even before the 0 given to "A1".
            if(!int.TryParse(id_str, out int  res))
            {
                return 0;
            }
            return res;
        }

        /// <summary>
        /// Sets the chamber option flags and the title from a CV1000 attachment type. A null
        /// attachment, or a type handled by an empty case, leaves every flag unchanged.
        /// </summary>
        public void SetOptionVisibilityCV1000(Attachment chamber)
        {
            if (chamber != null)
            {
                switch (chamber.AttachmentType)
                {
                    // None, dishes, microplates and the first JIG type all change nothing here.
                    case EAttachmentType.None:
                        break;
                    case EAttachmentType.Dish:
                        break;
                    case EAttachmentType.Dish60mm:
                        break;
                    case EAttachmentType.Microplate:
                        break;
                    case EAttachmentType.MicroplateAndPrepared:
                        break;
                    case EAttachmentType.JIG:
                        break;
                    case EAttachmentType.JIG2:
                    case EAttachmentType.JIG2P:
                    case EAttachmentType.ChamberGlass_8_Wells:
                    case EAttachmentType.CoverGlassChamber:
                        // Order matters. The IsSlideGlassType setter forces
                        // IsEnabledToSelectSampleContainaer to true and the gasket to Proper. The
                        // next line must come after it so that JIG2 and JIG2P end up with
                        // selection disabled.
                        this.IsSlideGlassType = true;
                        this.IsEnabledToSelectSampleContainaer = (chamber.AttachmentType == EAttachmentType.CoverGlassChamber || chamber.AttachmentType == EAttachmentType.ChamberGlass_8_Wells);
                        this.IsEnabledToSelectGasket = false;
                        // Picks the prepared-slide option. The next line clears the chamber
                        // option, so ChangeSamleContainerViewInfoCV1000 rebuilds the slides list
                        // unless the 8-well jig rule takes over.
                        this.IsMeasuredPreparedSlide = true;
                        this.IsMeasuredCoverGlassChamber = false;
                        // JIG2 and JIG2P have no entry in chamberTitleDic, so ChamberTitle keeps
                        // its previous value for them.
                        this.SetChamberTitle(chamber.AttachmentType);
                        break;
                    case EAttachmentType.ChamberGlass:
                    case EAttachmentType.ChamberGlass_4_Wells:
                        // The IsCoverGlassType setter sets the gasket to Small and disables
                        // container selection. The IsSlideGlassType setter sets it to Proper and
                        // enables selection. The gasket chosen here later drives the width filter
                        // in UpdateCoverGlassChamberViewModels.
                        if (chamber.AttachmentType == EAttachmentType.ChamberGlass)
                        {
                            // The IsCoverGlassType setter sets IsMeasuredCoverGlassChamber only
                            // when IsMeasuredPreparedSlide is true. The explicit write after this
                            // branch makes the result the same either way.
                            this.IsCoverGlassType = true;
                        }
                        else
                        {
                            this.IsSlideGlassType = true;
                        }
                        // Only plain ChamberGlass lets the user switch gaskets. The 4-well chamber
                        // stays fixed on the SlideGlassType gasket set just above.
                        this.IsEnabledToSelectGasket = (chamber.AttachmentType == EAttachmentType.ChamberGlass);
                        // The chamber option is chosen, so ChangeSamleContainerViewInfoCV1000
                        // rebuilds the cover glass chamber list with the width filter for this
                        // gasket.
                        this.IsMeasuredCoverGlassChamber = true;
                        this.SetChamberTitle(chamber.AttachmentType);
                        break;
                    case EAttachmentType.Experiment_100mmShallowDish:
                    case EAttachmentType.Experiment_35mmShallowDish:
                    case EAttachmentType.Experiment_S2Small:
                    case EAttachmentType.Experiment_Glass25x75mmMicroscopeSlide:
                        // Experiment holders lock both container and gasket choice. The glass-type
                        // flags and the title keep their earlier values.
                        this.IsEnabledToSelectSampleContainaer = false;
                        this.IsEnabledToSelectGasket = false;
                        break;
                    default:
                        break;
                }
            }
        }


        /// <summary>
        /// Returns true only when a protocol-supplied container could not be matched and the
        /// selection was dropped. With no selection the list is rebuilt for the loaded attachment.
        /// </summary>
        public bool UpdateSampleContainerListForSoftwareMode()
        {
            bool ret = false;

            var psel = MainViewModel.MeasurementContextViewModel.SelectedSampleContainer;
            if (psel != null)
            {
                // False means the protocol's container has no view model after the merge, so the
                // context selection and the panel selection are both dropped.
                if (!SelectSampleFromProtocol(psel))
                {
                    MainViewModel.MeasurementContextViewModel.SelectedSampleContainer = null;
                    this.SelectedSampleContainerViewModel = null;
                    ret = true;
                }
            }
            else
            {
                // With no protocol container, only the list for the loaded attachment is rebuilt
                // and ret stays false.
                this.UpdateSampleSelectList();
            }

            // Runs on both paths so the hint reflects either the dropped selection or the rebuilt
            // list.
            this.UpdateMessageFromContainerList();
            return ret;
        }

        /// <summary>
        /// Merges the protocol's container into the catalogue, then selects it. An equal record (by
        /// Equals) is replaced in place at the same index, and its existing view model is rebound
        /// to the protocol instance. This matters because the lookups below match vm.Source by
        /// reference. A record with no equal is appended. Returns true when a view model was found,
        /// or when a centre slide jig is attached.
        /// </summary>
        public bool SelectSampleFromProtocol(SampleContainer protocolSampleContainer)
        {
            // Merge step, keyed by exact runtime type. Each entry uses the catalogue list's Find
            // with Equals, so a value-equal record from an earlier load is replaced by the
            // protocol instance.
            var dic = new Dictionary<Type, Action>()
            {
                { typeof(Dish), () =>
                    {
                        // The as-cast cannot yield null, because the key matched the exact runtime
                        // type.
                        var protocol = protocolSampleContainer as Dish;
                        // A dish whose ProductID is "JIG" is left out of the catalogue merge
                        // entirely.
                        if(protocol.ProductID == "JIG")
                        {
                            //と略Jigの場合、選択項目のは必ず存在するので、ここでの処理は不必要
                            return;
                        }
                        var found = DishesInfomation.Dishes.Find(ps => ps.Equals(protocol));
                        if (found == null)
                        {
                            // Appended at the end of the catalogue. The later rebuild inserts its
                            // view model at the sorted position.
                            DishesInfomation.Dishes.Add(protocol);
                        }
                        else
                        {
                            // Rebinding keeps the existing row and its position. After this,
                            // vm.Source is the protocol object, so the reference lookups in
                            // find_dic can match it. SingleOrDefault throws if two view models
                            // share the found source.
                            var foundVm = this.dishInfoViewModels.SingleOrDefault(vm => vm.Source == found);
                            if (foundVm != null)
                            {
                                foundVm.Source = protocol;
                            }
                            // IndexOf, Remove and Insert keep the catalogue order. For example, a
                            // match at index 3 is replaced by the protocol record at index 3.
                            int index = DishesInfomation.Dishes.IndexOf(found);
                            DishesInfomation.Dishes.Remove(found);
                            DishesInfomation.Dishes.Insert(index, protocol);
                        }
                    }
                },
                { typeof(Dish60mm), () =>
                    {
                        // Same merge as the dish entry, without the JIG exception.
                        var protocol = protocolSampleContainer as Dish60mm;
                        var found = DishesInfomation.Dish60mms.Find(ps => ps.Equals(protocol));
                        if (found == null)
                        {
                            DishesInfomation.Dish60mms.Add(protocol);
                        }
                        else
                        {
                            var foundVm = this.dish60mmInfoViewModels.SingleOrDefault(vm => vm.Source == found);
                            if (foundVm != null)
                            {
                                foundVm.Source = protocol;
                            }
                            int index = DishesInfomation.Dish60mms.IndexOf(found);
                            DishesInfomation.Dish60mms.Remove(found);
                            DishesInfomation.Dish60mms.Insert(index, protocol);
                        }
                    }
                },
                { typeof(CoverGlassChamber), () =>
                    {
                        // Same merge over CoverGlassChambers. A SlideWelledChamber has no key in
                        // this dictionary, so the lookup after it throws for that type.
                        var protocol = protocolSampleContainer as CoverGlassChamber;
                        var found = DishesInfomation.CoverGlassChambers.Find(ps => ps.Equals(protocol));
                        if (found == null)
                        {
                            DishesInfomation.CoverGlassChambers.Add(protocol);
                        }
                        else
                        {
                            var foundVm = this.coverGlassChamberInfoViewModels.SingleOrDefault(vm => vm.Source == found);
                            if (foundVm != null)
                            {
                                foundVm.Source = protocol;
                            }
                            int index = DishesInfomation.CoverGlassChambers.IndexOf(found);
                            DishesInfomation.CoverGlassChambers.Remove(found);
                            DishesInfomation.CoverGlassChambers.Insert(index, protocol);
                        }
                    }
                },
                { typeof(PreparedSlide), () =>
                    {
                        // Same merge over PreparedSlides, which the slides list is filtered from.
                        var protocol = protocolSampleContainer as PreparedSlide;
                        var found = DishesInfomation.PreparedSlides.Find(ps => ps.Equals(protocol));
                        if (found == null)
                        {
                            DishesInfomation.PreparedSlides.Add(protocol);
                        }
                        else
                        {
                            var foundVm = this.slidesInfoViewModels.SingleOrDefault(vm => vm.Source == found);
                            if (foundVm != null)
                            {
                                foundVm.Source = protocol;
                            }
                            int index = DishesInfomation.PreparedSlides.IndexOf(found);
                            DishesInfomation.PreparedSlides.Remove(found);
                            DishesInfomation.PreparedSlides.Insert(index, protocol);
                        }
                    }
                },
                { typeof(Microplate), () =>
                    {
                        // Microplates merge into WellPlates, the catalogue
                        // UpdateWellPlateInfoViewModels reads.
                        var protocol = protocolSampleContainer as Microplate;
                        var found = DishesInfomation.WellPlates.Find(ps => ps.Equals(protocol));
                        if (found == null)
                        {
                            DishesInfomation.WellPlates.Add(protocol);
                        }
                        else
                        {
                            var foundVm = this.wellPlateInfoViewModels.SingleOrDefault(vm => vm.Source == found);
                            if (foundVm != null)
                            {
                                foundVm.Source = protocol;
                            }
                            int index = DishesInfomation.WellPlates.IndexOf(found);
                            DishesInfomation.WellPlates.Remove(found);
                            DishesInfomation.WellPlates.Insert(index, protocol);
                        }
                    }
                }
            };

            // Dispatch is on the exact runtime type. A type not listed, including a subclass of a
            // listed type, throws KeyNotFoundException.
            dic[protocolSampleContainer.GetType()]();
            // The list is rebuilt after the catalogue change so that an appended record gets a
            // view model before the lookup below.
            this.UpdateSampleSelectList();

            // Lookup step. Each entry assigns a typed view model property, whose setter writes the
            // view model's Source back to SelectedSampleContainer when a match is found.
            var find_dic = new Dictionary<Type, Func<bool>>()
            {
                { typeof(Dish), () =>
                    {
                        // Compares by reference against the protocol instance. A replaced record
                        // still matches, because its view model was rebound during the merge.
                        this.DishInfoViewModel = this.DishInfoViewModels.SingleOrDefault(vm => vm.Source == protocolSampleContainer as Dish);
                        return this.DishInfoViewModel != null;
                    }
                },
                { typeof(Dish60mm), () =>
                    {
                        this.Dish60mmInfoViewModel = this.Dish60mmInfoViewModels.SingleOrDefault(vm => vm.Source == protocolSampleContainer as Dish60mm);
                        return this.Dish60mmInfoViewModel != null;
                    }
                },
                { typeof(CoverGlassChamber), () =>
                    {
                        // Rebuilds the chamber list explicitly, since UpdateSampleSelectList may
                        // have rebuilt a different list for the attached holder.
                        Application.Current.Dispatcher.Invoke(new Action(this.UpdateCoverGlassChamberViewModels));
                        this.CoverGlassChamberInfoViewModel = this.CoverGlassChamberInfoViewModels.SingleOrDefault(vm => vm.Source == protocolSampleContainer as CoverGlassChamber);
                        return this.CoverGlassChamberInfoViewModel != null;
                    }

                },
                { typeof(PreparedSlide), () =>
                    {
                        // Same explicit rebuild for slides before the reference lookup.
                        Application.Current.Dispatcher.Invoke(new Action(this.UpdateSlidesInfoViewModels));
                        this.SlidesInfoViewModel = this.SlidesInfoViewModels.SingleOrDefault(vm => vm.Source == protocolSampleContainer as PreparedSlide);
                        return this.SlidesInfoViewModel != null;
                    }
                },
                { typeof(Microplate), () =>
                    {
                        // No explicit rebuild here. The well plate list is current only if
                        // UpdateSampleSelectList chose it, as it does when no additional
                        // attachment is loaded.
                        this.WellPlateInfoViewModel = this.WellPlateInfoViewModels.SingleOrDefault(vm => vm.Source == protocolSampleContainer as Microplate);
                        return this.WellPlateInfoViewModel != null;
                    }
                }
            };

            // Only used for the centre slide jig test in the return expression.
            AttachmentProvider cp = MainViewModel.MeasurementContextViewModel.AttachmentProvider;

            // The short-circuit means a centre slide jig returns true without running find_dic, so
            // no typed view model is assigned in that case.
            return (cp.AdditionalAttachment != null && AdditionalAttachment.IsCenterSlideJigID(cp.AdditionalAttachment.ID)) ||
                find_dic[protocolSampleContainer.GetType()]();
        }

        /// <summary>
        /// Brings the typed view model in line with the context's selected container and stamps the
        /// holder's lens access window size on it. Setting the backing field, not the property,
        /// skips the edit-mode cancel, the write back to SelectedSampleContainer, and that
        /// property's change notification. Only SelectedSampleContainerViewModel is raised.
        /// </summary>
        public void SampleContainerSelected()
        {
            // Must be non-null unless the jig early return fires, because its ContainerType is
            // read without a check.
            SampleContainer container = this.mainViewModel.MeasurementContextViewModel.SelectedSampleContainer;

            // HolderInfoList must hold at least one entry. First() runs before the jig early
            // return, so this applies to every call.
            var holderInfo = this.mainViewModel.MeasurementContextViewModel.AttachmentProvider.HolderInfoList.First();
            // The main attachment's type, compared with JIG below.
            var AttachTypr = this.mainViewModel.MeasurementContextViewModel.AttachmentProvider.AttachmentType;

            var chamber = this.mainViewModel.MeasurementContextViewModel.AttachmentProvider;

            // Neither a JIG attachment nor a centre slide jig maps to a catalogue list, so nothing
            // is matched for them.
            if (AttachTypr == EAttachmentType.JIG || (chamber.AdditionalAttachment != null && AdditionalAttachment.IsCenterSlideJigID(chamber.AdditionalAttachment.ID)))
            {
                return;
            }

            // These are independent ifs on ContainerType. Each looks up its own list by reference,
            // so the selected container must already have a view model there, or vmodel is null
            // when dereferenced.
            if (container.ContainerType == ESampleContainerType.PreparedSlide)
            {
                PreparedSlide cnt = container as PreparedSlide;
                SlidesInfoViewModel vmodel = this.SlidesInfoViewModels.SingleOrDefault(v => v.Source == cnt);
                this.slidesInfoViewModel = vmodel;
                vmodel.LensAccessWindowSizeX_mm = holderInfo.LensAccessWindowSize.X;
                vmodel.LensAccessWindowSizeY_mm = holderInfo.LensAccessWindowSize.Y;
                this.SelectedSampleContainerViewModel = vmodel;
            }
            if (container.ContainerType == ESampleContainerType.Dish)
            {
                Dish dish = container as Dish;
                DishInfoViewModel vmodel = this.DishInfoViewModels.SingleOrDefault(v => v.Source == dish);
                this.dishInfoViewModel = vmodel;
                // Dishes take only the X size of the lens access window. Slides, well plates and
                // chambers take both X and Y.
                vmodel.LensAccessWindowSize_mm = holderInfo.LensAccessWindowSize.X;
                this.SelectedSampleContainerViewModel = vmodel;
            }
            if (container.ContainerType == ESampleContainerType.Dish60mm)
            {
                Dish60mm dish = container as Dish60mm;
                DishInfoViewModel vmodel = this.Dish60mmInfoViewModels.SingleOrDefault(v => v.Source == dish);
                this.dish60mmInfoViewModel = vmodel;
                vmodel.LensAccessWindowSize_mm = holderInfo.LensAccessWindowSize.X;
                this.SelectedSampleContainerViewModel = vmodel;
            }
            if (container.ContainerType == ESampleContainerType.Microplate)
            {
                Microplate wellPlate = container as Microplate;
                WellPlateInfoViewModel vmodel = this.WellPlateInfoViewModels.SingleOrDefault(v => v.Source == wellPlate);
                this.wellPlateInfoViewModel = vmodel;
                vmodel.LensAccessWindowSizeX_mm = holderInfo.LensAccessWindowSize.X;
                vmodel.LensAccessWindowSizeY_mm = holderInfo.LensAccessWindowSize.Y;
                this.SelectedSampleContainerViewModel = vmodel;
            }
            if (container.ContainerType == ESampleContainerType.CoverGlassChamber)
            {
                CoverGlassChamber cgc = container as CoverGlassChamber;
                CoverGlassChamberInfoViewModel vmodel = this.CoverGlassChamberInfoViewModels.SingleOrDefault(v => v.Source == cgc);
                this.coverGlassChamberInfoViewModel = vmodel;
                vmodel.LensAccessWindowSizeX_mm = holderInfo.LensAccessWindowSize.X;
                vmodel.LensAccessWindowSizeY_mm = holderInfo.LensAccessWindowSize.Y;
                this.SelectedSampleContainerViewModel = vmodel;
            }
        }

        public void ResetSelectedSampleContainer()
        {
            // Hands the reset to UIThreadUtil.ExecInSTAThread so that the property setters and
            // their notifications run there rather than on the caller's thread.
            UIThreadUtil.ExecInSTAThread(new Action(ResetSelectedSampleContainer_Main), null, true);
        }

        /// <summary>
        /// Clears the generic selection, then the context selection, then each typed view model;
        /// each typed setter cancels edit mode if active. Exceptions are logged and swallowed, so
        /// the caller never sees a failure.
        /// </summary>
        private void ResetSelectedSampleContainer_Main()
        {
            try
            {
                this.SelectedSampleContainerViewModel = null;
                this.SelectedSampleContainer = null;

                this.DishInfoViewModel = null;
                this.Dish60mmInfoViewModel = null;
                this.WellPlateInfoViewModel = null;
                this.SlidesInfoViewModel = null;
                this.CoverGlassChamberInfoViewModel = null;
                // After clearing, the context re-registers its sample container and the command
                // set re-evaluates, so command states reflect an empty selection.
                MainViewModel.Current.MeasurementContextViewModel.RegistSampleContainer();
                MainViewModel.Current.MainCommands.UpdateCommnads();
            }
            catch (Exception ex)
            {
                // Logs the exception text with this class name. Nothing is rethrown, so later
                // steps in the try are skipped silently.
                FrameWorkService.Provider.Current.WriteLog(new TraceLog()
                {
                    ClassName = this.GetType().ToString(),
                    MethodName = "ResetSelectedSampleContainer_Main()",
                    Information = ex.ToString()
                });
            }
        }

        /// <summary>
        /// Maps a context property name to an action to run and the name to re-raise on this view
        /// model. Built lazily on first access. Keys are compared literally with
        /// PropertyChangedEventArgs.PropertyName.
        /// </summary>
        private Dictionary<string, PropertyChangedAction> PropertyChangedNameDic
        {
            get
            {
                if (propertyChangedNameDic == null)
                {
                    // Each call yields a new action. When the attachment is unloaded it leaves
                    // edit mode on the dispatcher thread and drops the selection.
                    var ufunc = new Func<Action>(() => 
                    {
                        return new Action(() =>
                        {
                            // Only an unloaded attachment triggers the reset. Loading a different
                            // attachment leaves the current selection alone.
                            if (this.LoadedAttachment == null)
                            {
                                if (IsEditMode)
                                {
                                    // CanExecute mirrors IsEditMode, so this second check only
                                    // matters if edit mode changes between the two reads.
                                    if (CancelEditModeCommand.CanExecute(null))
                                    {
                                        Action act = () =>
                                        {
                                            CancelEditModeCommand.Execute(null);
                                        };

                                        // The edit cancel is marshalled to the UI thread. The
                                        // selection reset that follows relies on
                                        // RaisePropertyChanged, which marshals by itself.
                                        Application.Current.Dispatcher.Invoke(act);
                                    }
                                }
                                SelectedSampleContainerViewModel = null;
                            }
                        });
                    });

                    propertyChangedNameDic = new Dictionary<string, PropertyChangedAction>()
                   {
                    { "SelectedSampleContainer", new PropertyChangedAction(){ DistPropertyChangedName ="SelectedSampleContainer", Act = () => { } } },
                    { "LoadedAttachmentProvider", new PropertyChangedAction(){ DistPropertyChangedName = "LoadedAttachmentProvider", Act = ufunc() } },
                    { "LoadedAttachment.AdditionalAttachment", new PropertyChangedAction(){ DistPropertyChangedName = "LoadedAdditionalAttachment", Act = ufunc() } },
                    };
                }

                return propertyChangedNameDic;
            }
        }

        private void MeasurementContextViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The property access here creates the dictionary, so the field read on the next line
            // is never null.
            if (PropertyChangedNameDic.ContainsKey(e.PropertyName))
            {
                var pd = this.propertyChangedNameDic[e.PropertyName];
                // The action runs before the re-raise, so bindings read the already-cleared
                // selection.
                pd.Act();
                // Raised through the dispatcher-aware method, so handlers on worker threads still
                // notify WPF on the UI thread.
                RaisePropertyChanged(pd.DistPropertyChangedName);
            }
        }
        #endregion
        #region Handling Event

        private void MeasurementStatus_SatusChanged(object sender, SatusChangedEventArg<EMeasurementStatus> e)
        {
            RaisePropertyChanged(IS_ENABLED_ON_IDLE);
        }

        private void EquipmentStatus_SatusChanged(object sender, SatusChangedEventArg<EEcquipmentStatus> e)
        {
            RaisePropertyChanged(IS_ENABLED_ON_IDLE);
        }
        private void InterlockStatus_SatusChanged(object sender, SatusChangedEventArg<EInterlockStatus> e)
        {
            RaisePropertyChanged(IS_ENABLED_ON_IDLE);
        }
        /// <summary>
        /// A public hook for lens changes, because the selected objective lens is not one of the
        /// three status sources this class subscribes to.
        /// </summary>
        public void ObjectiveLensChanged()
        {
            RaisePropertyChanged(IS_ENABLED_ON_IDLE);
        }
        #endregion

        /// <summary>
        /// Computed. It is re-raised by the three status handlers and ObjectiveLensChanged, which
        /// are the inputs it reads.
        /// </summary>
        public bool IsEnabledOnIdle => (MainViewModel.Current.MeasurementContextViewModel.EcquipmentStatus.Status == EEcquipmentStatus.Connected
                                      && MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Idle
                                      && MainViewModel.Current.MeasurementSetting.SelectedObjectiveLens != null
                                      && MainViewModel.Current.MeasurementContextViewModel.InterlockStatus.Status == EInterlockStatus.Cleared
                                      );


        public string ContainerSelectHeader
        {
            get
            {
                // The header wording depends on the handling machine, read through the instance
                // MainViewModel.
                if (this.MainViewModel.EquipmentProvider.HandlingMachineType.IsSS2000())
                {
                    return "Container Select";
                }
                return "Sample Vessel Type";
            }
        }

        #region SampleHoldew
        #region Dish
        /// <summary>
        /// Created once and never replaced, so bindings keep one collection instance. Every update
        /// changes it in place.
        /// </summary>
        private ObservableCollection<DishInfoViewModel> dishInfoViewModels = new ObservableCollection<DishInfoViewModel>();
        public ObservableCollection<DishInfoViewModel> DishInfoViewModels
        {
            get
            {
                return this.dishInfoViewModels;
            }
        }

        /// <summary>
        /// Incremental sync keeps existing view models, and with them the current selection. It
        /// removes those whose source left the filtered catalogue and inserts new ones at their
        /// sorted positions. Except uses the containers' Equals, so equal records collapse to one.
        /// </summary>
        public void UpdateDishInfoViewModels()
        {
            // Filters the whole catalogue for the current SS state. The sync below compares
            // against this filtered set, not the raw catalogue.
            var filtedDishes = mainViewModel.EquipmentProvider.ContainersInformation.FilterdContainer(DishesInfomation.Dishes, this.MeasurementViewModel.IsSS);

            // Sources to drop are those in the view list but no longer in the filtered set. ToList
            // fixes the set before the loop starts removing from the collection.
            var srcs = dishInfoViewModels.Select(vm => vm.Source).Except(filtedDishes.Select(source => source)).ToList();
            foreach (var rmv in srcs)
            {
                // SingleOrDefault throws if two view models share this source.
                var rm = DishInfoViewModels.SingleOrDefault(vm => vm.Source == rmv);
                DishInfoViewModels.Remove(rm);
            }
            // New sources are those in the filtered set without a view model yet.
            var addDishes = filtedDishes.Select(source => source).Except(dishInfoViewModels.Select(vm => vm.Source)).ToList();

            if (addDishes.Count() > 0)
            {
                // Tuples mark new items true and existing ones false, and both go through the same
                // sort.
                var orderd = new List<Tuple<Dish, bool>>();
                orderd.AddRange(addDishes.Select(item => new Tuple<Dish, bool>(item, true)));
                orderd.AddRange(dishInfoViewModels.Select(item => new Tuple<Dish, bool>(item.Source, false)));
                // Sort keys, in order: original data first (false sorts before true), then numeric
                // ID, then ToString. For example, originals with IDs "2" and "10" sort as 2 then
                // 10, not as text; all user records follow.
                var orderedBy = orderd.OrderBy(item => !item.Item1.IsOriginalData).ThenBy(item => GetID_Number(item.Item1.ID_Number)).ThenBy(item => item.Item1.ToString());

                // index walks the merged sorted sequence and counts kept and new items alike. This
                // places new ones correctly only while the existing view models are already in
                // this order. For example, existing [A id1, C id3] plus new B id2 gives A, then B
                // at index 1, then C, i.e. [A, B, C].
                int index = 0;
                // HolderInfoList must hold at least one entry. Only newly created view models get
                // the lens window size; existing ones keep theirs.
                var holderInfo = this.mainViewModel.MeasurementContextViewModel.AttachmentProvider.HolderInfoList.First();
                foreach (var item in orderedBy)
                {
                    if (item.Item2)
                    {
                        DishInfoViewModel vModel = new DishInfoViewModel() { Source = item.Item1 };
                        vModel.LensAccessWindowSize_mm = holderInfo.LensAccessWindowSize.X;
                        vModel.ID_Number = vModel.ID_Number;
                        vModel.IsOriginalData = vModel.IsOriginalData;
                        dishInfoViewModels.Insert(index, vModel);
                    }
                    index++;
                }
            }
            // Raised even when nothing was added or removed, so bindings re-read the same
            // collection.
            RaisePropertyChanged("DishInfoViewModels");
        }

        /// <summary>
        /// The first jig is shown as the dish selection but is never added to DishInfoViewModels.
        /// With no jigs nothing happens. When the same jig is already selected (by reference) the
        /// edit mode is left alone.
        /// </summary>
        private void UpdateJigsViewModels()
        {

            // Only the first jig in the catalogue is used.
            var jig = DishesInfomation.Jigs.FirstOrDefault();
            if (jig != null)
            {
                if(jig != this.DishInfoViewModel?.Source)
                {
                    // Clearing first cancels any edit through the setter before the new jig view
                    // model is assigned.
                    this.DishInfoViewModel = null;

                    var holderInfo = this.mainViewModel.MeasurementContextViewModel.AttachmentProvider.HolderInfoList.First();
                    DishInfoViewModel vm = new DishInfoViewModel { Source = jig };
                    vm.LensAccessWindowSize_mm = holderInfo.LensAccessWindowSize.X;
                    vm.ID_Number = vm.ID_Number;
                    vm.IsOriginalData = vm.IsOriginalData;
                    this.DishInfoViewModel = vm;
                    // The generic selection is also set, because the jig has no entry in any list
                    // for the view to select from.
                    SelectedSampleContainerViewModel = vm;
                }
            }
        }
        #endregion
        #region Dish60mm
        /// <summary>
        /// The shared catalogue. Every merge, delete and rebuild in this class reads or writes
        /// these lists.
        /// </summary>
        public ContainersInformation DishesInfomation => mainViewModel.EquipmentProvider.ContainersInformation;

        private ObservableCollection<DishInfoViewModel> dish60mmInfoViewModels = new ObservableCollection<DishInfoViewModel>();


        public ObservableCollection<DishInfoViewModel> Dish60mmInfoViewModels
        {
            get
            {
                return dish60mmInfoViewModels;
            }
        }

        /// <summary>
        /// Dish60mm records are handled as Dish because they share DishInfoViewModel.
        /// </summary>
        public void UpdateDish60mmInfoViewModels()
        {
            // Same incremental sync as UpdateDishInfoViewModels, over the Dish60mms list.
            var filtedDishes = mainViewModel.EquipmentProvider.ContainersInformation.FilterdContainer(DishesInfomation.Dish60mms, this.MeasurementViewModel.IsSS);

            // The cast to Dish lets Except compare against the Dish-typed Source of
            // DishInfoViewModel.
            var srcs = dish60mmInfoViewModels.Select(vm => vm.Source).Except(filtedDishes.Select(source => (Dish)source)).ToList();
            foreach (var rmv in srcs)
            {
                var rm = Dish60mmInfoViewModels.SingleOrDefault(vm => vm.Source == rmv);
                Dish60mmInfoViewModels.Remove(rm);
            }
            var addDishes = filtedDishes.Select(source => (Dish)source).Except(dish60mmInfoViewModels.Select(vm => vm.Source)).ToList();

            if (addDishes.Count() > 0)
            {
                var orderd = new List<Tuple<Dish, bool>>();
                orderd.AddRange(addDishes.Select(item => new Tuple<Dish, bool>(item, true)));
                orderd.AddRange(dish60mmInfoViewModels.Select(item => new Tuple<Dish, bool>(item.Source, false)));

                // Same three sort keys as dishes, without WellCount.
                var orderedBy = orderd.OrderBy(item => !item.Item1.IsOriginalData).ThenBy(item => GetID_Number(item.Item1.ID_Number)).ThenBy(item => item.Item1.ToString());
                int index = 0;
                var holderInfo = this.mainViewModel.MeasurementContextViewModel.AttachmentProvider.HolderInfoList.First();
                foreach (var item in orderedBy)
                {
                    if (item.Item2)
                    {
                        DishInfoViewModel vModel = new DishInfoViewModel() { Source = item.Item1 };
                        vModel.LensAccessWindowSize_mm = holderInfo.LensAccessWindowSize.X;
                        vModel.ID_Number = vModel.ID_Number;
                        vModel.IsOriginalData = vModel.IsOriginalData;
                        dish60mmInfoViewModels.Insert(index, vModel);
                    }
                    index++;
                }
            }
            RaisePropertyChanged("Dish60mmInfoViewModels");
        }

        #endregion
        #region WellPlate

        private ObservableCollection<WellPlateInfoViewModel> wellPlateInfoViewModels = new ObservableCollection<WellPlateInfoViewModel>();

        public ObservableCollection<WellPlateInfoViewModel> WellPlateInfoViewModels
        {
            get
            {
                return wellPlateInfoViewModels;
            }
        }

        /// <summary>
        /// A null HolderInfoList leaves the list untouched. WellCount breaks ties after the ID,
        /// e.g. two originals with ID "3" and 24 and 96 wells list 24 first.
        /// </summary>
        public void UpdateWellPlateInfoViewModels()
        {
            // Returns before filtering, so First below never sees a null list. An empty list still
            // reaches First whenever something is added.
            if(mainViewModel.MeasurementContextViewModel.AttachmentProvider.HolderInfoList == null)
            {
                return;
            }
            var filtedDishes = mainViewModel.EquipmentProvider.ContainersInformation.FilterdContainer(DishesInfomation.WellPlates, this.MeasurementViewModel.IsSS);

            var srcs = wellPlateInfoViewModels.Select(vm => vm.Source).Except(filtedDishes.Select(source => (Microplate)source)).ToList();
            foreach (var rmv in srcs)
            {
                var rm = wellPlateInfoViewModels.SingleOrDefault(vm => vm.Source == rmv);
                wellPlateInfoViewModels.Remove(rm);
            }
            var addDishes = filtedDishes.Select(source => (Microplate)source).Except(wellPlateInfoViewModels.Select(vm => vm.Source)).ToList();

            if (addDishes.Count() > 0)
            {
                var orderd = new List<Tuple<Microplate, bool>>();
                orderd.AddRange(addDishes.Select(item => new Tuple<Microplate, bool>(item, true)));
                orderd.AddRange(wellPlateInfoViewModels.Select(item => new Tuple<Microplate, bool>(item.Source, false)));

                var orderedBy = orderd.OrderBy(item => !item.Item1.IsOriginalData).ThenBy(item => GetID_Number(item.Item1.ID_Number)).ThenBy(item => item.Item1.WellCount).ThenBy(item => item.Item1.ToString());
                int index = 0;
                // Read only when there is something to add. Well plate view models take both X and
                // Y window sizes.
                var holderInfo = this.mainViewModel.MeasurementContextViewModel.AttachmentProvider.HolderInfoList.First();
                foreach (var item in orderedBy)
                {
                    if (item.Item2)
                    {
                        WellPlateInfoViewModel vModel = new WellPlateInfoViewModel() { Source = item.Item1 };
                        vModel.LensAccessWindowSizeX_mm = holderInfo.LensAccessWindowSize.X;
                        vModel.LensAccessWindowSizeY_mm = holderInfo.LensAccessWindowSize.Y;
                        vModel.ID_Number = vModel.ID_Number;
                        vModel.IsOriginalData = vModel.IsOriginalData;
                        wellPlateInfoViewModels.Insert(index, vModel);
                    }
                    index++;
                }
            }
            RaisePropertyChanged("WellPlateInfoViewModels");
        }

        #endregion
        #region Slides
        private ObservableCollection<SlidesInfoViewModel> slidesInfoViewModels = new ObservableCollection<SlidesInfoViewModel>();

        public ObservableCollection<SlidesInfoViewModel> SlidesInfoViewModels
        {
            get
            {
                return this.slidesInfoViewModels;
            }
        }

        /// <summary>
        /// New slide view models get no lens access window size here. SampleContainerSelected
        /// stamps it when one is chosen.
        /// </summary>
        public void UpdateSlidesInfoViewModels()
        {
            // Same sync against PreparedSlides. WellCount is a sort key here too, placed after the
            // numeric ID.
            var filtedDishes = mainViewModel.EquipmentProvider.ContainersInformation.FilterdContainer(DishesInfomation.PreparedSlides, this.MeasurementViewModel.IsSS);

            var srcs = slidesInfoViewModels.Select(vm => vm.Source).Except(filtedDishes.Select(source => (PreparedSlide)source)).ToList();
            foreach (var rmv in srcs)
            {
                var rm = SlidesInfoViewModels.SingleOrDefault(vm => vm.Source == rmv);
                SlidesInfoViewModels.Remove(rm);
            }
            var addDishes = filtedDishes.Select(source => (PreparedSlide)source).Except(slidesInfoViewModels.Select(vm => vm.Source)).ToList();

            if (addDishes.Count() > 0)
            {
                var orderd = new List<Tuple<PreparedSlide, bool>>();
                orderd.AddRange(addDishes.Select(item => new Tuple<PreparedSlide, bool>(item, true)));
                orderd.AddRange(slidesInfoViewModels.Select(item => new Tuple<PreparedSlide, bool>(item.Source, false)));

                var orderedBy = orderd.OrderBy(item => !item.Item1.IsOriginalData).ThenBy(item => GetID_Number(item.Item1.ID_Number)).ThenBy(item => item.Item1.WellCount).ThenBy(item => item.Item1.ToString());
                int index = 0;
                foreach (var item in orderedBy)
                {
                    if (item.Item2)
                    {
                        SlidesInfoViewModel vModel = new SlidesInfoViewModel() { Source = item.Item1 };
                        vModel.ID_Number = vModel.ID_Number;
                        vModel.IsOriginalData = vModel.IsOriginalData;
                        slidesInfoViewModels.Insert(index, vModel);
                    }
                    index++;
                }
            }
            RaisePropertyChanged("SlidesInfoViewModels");
        }
        #endregion
        #region PreparedSlide
        [Obsolete("CV1000用")]
        private ObservableCollection<PreparedSlideInfoViewModel> preparedSlideInfoViewModels = new ObservableCollection<PreparedSlideInfoViewModel>();

        [Obsolete("CV1000用")]
        public ObservableCollection<PreparedSlideInfoViewModel> PreparedSlideInfoViewModels
        {
            get
            {
                return this.preparedSlideInfoViewModels;
            }
        }
        [Obsolete("CV1000用")]
        private void UpdatePreparedSlideInfoViewModels()
        {
            // New slides are appended in catalogue order with no sorting, unlike the other lists.
            var target = DishesInfomation.PreparedSlides.Select(source => source).Except(preparedSlideInfoViewModels.Select(vm => vm.Source)).ToList();
            var rmvTrg = preparedSlideInfoViewModels.Select(vm => vm.Source).Except(DishesInfomation.PreparedSlides.Select(source => source)).ToList();
            foreach (var rmv in rmvTrg)
            {
                var rm = PreparedSlideInfoViewModels.SingleOrDefault(vm => vm.Source == rmv);
                PreparedSlideInfoViewModels.Remove(rm);
            }

            // HolderInfoList must be non-empty even when there is nothing to add.
            var holderInfo = this.mainViewModel.MeasurementContextViewModel.AttachmentProvider.HolderInfoList.First();
            foreach (var slides in target)
            {
                PreparedSlideInfoViewModel prepared = new PreparedSlideInfoViewModel() { Source = slides };
                prepared.LensAccessWindowSizeX_mm = holderInfo.LensAccessWindowSize.X;
                prepared.LensAccessWindowSizeY_mm = holderInfo.LensAccessWindowSize.Y;
                prepared.ID_Number = prepared.ID_Number;
                prepared.IsOriginalData = prepared.IsOriginalData;
                preparedSlideInfoViewModels.Add(prepared as PreparedSlideInfoViewModel);
            }
            RaisePropertyChanged("PreparedSlideInfoViewModels");
        }
        #endregion

        #region CoverGlassChamer
        private ObservableCollection<CoverGlassChamberInfoViewModel> coverGlassChamberInfoViewModels = new ObservableCollection<CoverGlassChamberInfoViewModel>();

        public ObservableCollection<CoverGlassChamberInfoViewModel> CoverGlassChamberInfoViewModels
        {
            get
            {
                return this.coverGlassChamberInfoViewModels;
            }
        }

        /// <summary>
        /// Width filters: a Proper gasket and the 8-well chamber keep only chambers wider than 70
        /// mm, while Small and the 4-well chamber keep only narrower ones. A width of exactly 70 mm
        /// is excluded from both. Other attachment types, and ChamberGlass with another gasket
        /// type, apply no width filter.
        /// </summary>
        public void UpdateCoverGlassChamberViewModels()
        {
            // Starts from the SS-filtered catalogue. The gasket and attachment filters below
            // narrow it further.
            IEnumerable<CoverGlassChamber> filtedDishes = mainViewModel.EquipmentProvider.ContainersInformation.FilterdContainer(DishesInfomation.CoverGlassChambers, this.MeasurementViewModel.IsSS);

            if (mainViewModel.MeasurementContextViewModel.AttachmentProvider.AttachmentType == EAttachmentType.ChamberGlass)
            {
                // The gasket is the value the IsCoverGlassType or IsSlideGlassType setter last
                // stored on the context.
                if (mainViewModel.MeasurementContextViewModel.CoverGlassChamberGasketType == EGasketType.SlideGlassType)
                {
                    // For example, a chamber with Width_mm 75.6 passes this filter and one with 50
                    // does not.
                    filtedDishes = filtedDishes.Where(source => source.Width_mm > 70M);
                }
                else if (mainViewModel.MeasurementContextViewModel.CoverGlassChamberGasketType == EGasketType.CoverGlassType)
                {
                    filtedDishes = filtedDishes.Where(source => source.Width_mm < 70M);
                }
            }
            else if (mainViewModel.MeasurementContextViewModel.AttachmentProvider.AttachmentType == EAttachmentType.ChamberGlass_8_Wells)
            {
                filtedDishes = filtedDishes.Where(source => source.Width_mm > 70M);
            }
            else if (mainViewModel.MeasurementContextViewModel.AttachmentProvider.AttachmentType == EAttachmentType.ChamberGlass_4_Wells)
            {
                filtedDishes = filtedDishes.Where(source => source.Width_mm < 70M);
            }

            // Chambers excluded by the width filter lose their list entries here.
            var srcs = coverGlassChamberInfoViewModels.Select(vm => vm.Source).Except(filtedDishes.Select(source => source)).ToList();
            foreach (var rmv in srcs)
            {
                var rm = CoverGlassChamberInfoViewModels.SingleOrDefault(vm => vm.Source == rmv);
                CoverGlassChamberInfoViewModels.Remove(rm);
            }
            var addDishes = filtedDishes.Select(source => source).Except(coverGlassChamberInfoViewModels.Select(vm => vm.Source)).ToList();

            if (addDishes.Count() > 0)
            {
                var orderd = new List<Tuple<CoverGlassChamber, bool>>();
                orderd.AddRange(addDishes.Select(item => new Tuple<CoverGlassChamber, bool>(item, true)));
                orderd.AddRange(coverGlassChamberInfoViewModels.Select(item => new Tuple<CoverGlassChamber, bool>(item.Source, false)));

                // Same four sort keys as slides: original first, numeric ID, WellCount, then
                // ToString.
                var orderedBy = orderd.OrderBy(item => !item.Item1.IsOriginalData).ThenBy(item => GetID_Number(item.Item1.ID_Number)).ThenBy(item => item.Item1.WellCount).ThenBy(item => item.Item1.ToString());


                int index = 0;
                foreach (var item in orderedBy)
                {
                    if (item.Item2)
                    {
                        CoverGlassChamberInfoViewModel vModel = new CoverGlassChamberInfoViewModel() { Source = item.Item1 };
                        vModel.ID_Number = vModel.ID_Number;
                        vModel.IsOriginalData = vModel.IsOriginalData;
                        coverGlassChamberInfoViewModels.Insert(index, vModel);
                    }
                    index++;
                }
            }
            RaisePropertyChanged("CoverGlassChamberInfoViewModels");
        }

        /// <summary>
        /// Setting true forces the Small gasket and disables container selection. Setting false
        /// only stores the value. Neither refreshes the cover glass chamber list.
        /// </summary>
        public bool IsCoverGlassType
        {
            get
            {
                return this.isCoverGlassType;
            }
            set
            {
                this.isCoverGlassType = value;
                // Only when the prepared-slide option is set and the attachment is a plain
                // ChamberGlass does choosing cover glass also switch to the chamber option.
                if (this.IsMeasuredPreparedSlide)
                {
                    if (this.MainViewModel.MeasurementContextViewModel.AttachmentProvider.Attachment != null)
                    {
                        if (this.MainViewModel.MeasurementContextViewModel.AttachmentProvider.AttachmentType == EAttachmentType.ChamberGlass)
                        {
                            this.IsMeasuredCoverGlassChamber = true;
                        }
                    }
                }

                if (value)
                {
                    // Stored on the context, where UpdateCoverGlassChamberViewModels reads it to
                    // keep chambers narrower than 70 mm.
                    this.MainViewModel.MeasurementContextViewModel.CoverGlassChamberGasketType = EGasketType.CoverGlassType;
                    this.IsEnabledToSelectSampleContainaer = false;
                }
                // Raised on every set, even when value is false or unchanged.
                RaisePropertyChanged("IsCoverGlassType");

            }
        }

        /// <summary>
        /// Setting true forces the Proper gasket and enables container selection. Setting false
        /// only stores the value.
        /// </summary>
        public bool IsSlideGlassType
        {
            get
            {
                return this.isSlideGlassType;
            }
            set
            {
                // Setting true does not clear IsCoverGlassType, so the two flags are independent
                // in this class.
                this.isSlideGlassType = value;
                if (value)
                {
                    // Stored on the context, where UpdateCoverGlassChamberViewModels reads it to
                    // keep chambers wider than 70 mm.
                    this.MainViewModel.MeasurementContextViewModel.CoverGlassChamberGasketType = EGasketType.SlideGlassType;
                    this.IsEnabledToSelectSampleContainaer = true;

                }
                RaisePropertyChanged("IsSlideGlassType");
            }
        }

        public bool IsEnabledToSelectGasket
        {
            get
            {
                return this.isEnabledToSelectGasket;
            }
            set
            {
                // A plain setter that raises on every set. SetOptionVisibilityCV1000 is the only
                // writer in this class.
                this.isEnabledToSelectGasket = value;
                RaisePropertyChanged("IsEnabledToSelectGasket");
            }
        }

        public bool IsMeasuredPreparedSlide
        {
            get
            {
                return this.isMeasuredPreparedSlide;
            }
            set
            {
                // A plain setter. The IsCoverGlassType setter reads it as a gate.
                this.isMeasuredPreparedSlide = value;
                RaisePropertyChanged("IsMeasuredPreparedSlide");
            }
        }

        public bool IsMeasuredCoverGlassChamber
        {
            get
            {
                return this.isMeasuredCoverGlassChamber;
            }
            set
            {
                // Raises on every set. ChangeSamleContainerViewInfoCV1000 reads it when choosing a
                // list.
                this.isMeasuredCoverGlassChamber = value;
                RaisePropertyChanged("IsMeasuredCoverGlassChamber");
            }
        }

        /// <summary>
        /// Types missing here leave ChamberTitle unchanged in SetChamberTitle.
        /// </summary>
        private Dictionary<EAttachmentType, string> chamberTitleDic = new Dictionary<EAttachmentType, string>()
        {
            {EAttachmentType.ChamberGlass, "Slide Glass Chamber"},
            {EAttachmentType.ChamberGlass_8_Wells, "Slide Glass Chamber" },
            {EAttachmentType.CoverGlassChamber, "CoverGlass Or SlideGlass Chamber" },
            {EAttachmentType.ChamberGlass_4_Wells, "Cover Glass Chamber" },
        };

        /// <summary>
        /// Called only from SetOptionVisibilityCV1000 in this class.
        /// </summary>
        private void SetChamberTitle(EAttachmentType siType)
        {
            if (this.chamberTitleDic.ContainsKey(siType))
            {
                this.ChamberTitle = this.chamberTitleDic[siType];
            }
        }

        public string ChamberTitle
        {
            get
            {
                return this.chamberTitle;
            }
            set
            {
                this.chamberTitle = value;
                // Raised on every set, including when the same title is written again.
                RaisePropertyChanged("ChamberTitle");
            }
        }
        #endregion
        #endregion

        public bool IsEnabledToSelectSampleContainaer
        {
            get { return this.isEnabledToSelectSampleContainaer; }
            set
            {
                // Raised on every set. The gasket setters and SetOptionVisibilityCV1000 may each
                // write it during one call, and the last write wins.
                this.isEnabledToSelectSampleContainaer = value;
                RaisePropertyChanged("IsEnabledToSelectSampleContainaer");
            }
        }
        /// <summary>
        /// The context's current provider, read fresh on each access rather than cached.
        /// </summary>
        public AttachmentProvider LoadedAttachmentProvider
        {
            get
            {
                return mainViewModel.MeasurementContextViewModel.AttachmentProvider;
            }
        }
        public Attachment LoadedAttachment
        {
            get
            {
                // Throws if the context has no provider. The PropertyChangedNameDic actions
                // compare this with null.
                return mainViewModel.MeasurementContextViewModel.AttachmentProvider.Attachment;
            }
        }
        public AdditionalAttachment LoadedAdditionalAttachment
        {
            get
            {
                return mainViewModel.MeasurementContextViewModel.AttachmentProvider.AdditionalAttachment;
            }
        }

        /// <summary>
        /// Computed, so changes are announced explicitly after attachment events.
        /// </summary>
        public string LoadedAttachmentStr
        {
            get
            {
                // Reads through MainViewModel.Current. GetHolderName builds the text from both
                // attachments.
                var attachment = MainViewModel.Current.MeasurementContextViewModel.AttachmentProvider.Attachment;
                var additionalAtachment = MainViewModel.Current.MeasurementContextViewModel.AttachmentProvider.AdditionalAttachment;
                return AttachmentProvider.GetHolderName(attachment, additionalAtachment, true);
            }
        }

        private HolderItemType holderItemType;
        public HolderItemType HolderItemType
        {
            get
            {
                return this.holderItemType;
            }
            set
            {
                // No equality check. Each set raises, and the attachment handlers set it on every
                // load.
                this.holderItemType = value;
                RaisePropertyChanged("HolderItemType");
            }
        }

        /// <summary>
        /// Pass-through to the context. The change notification comes back through
        /// MeasurementContextViewModel_PropertyChanged.
        /// </summary>
        public SampleContainer SelectedSampleContainer
        {
            get
            {
                return this.mainViewModel.MeasurementContextViewModel.SelectedSampleContainer;
            }
            set
            {
                // No local backing field. The context's own change event returns through
                // PropertyChangedNameDic under the same name.
                this.mainViewModel.MeasurementContextViewModel.SelectedSampleContainer = value;
            }
        }

        private object selectedSampleContainerViewModel = null;

        /// <summary>
        /// Typed as object because view models of several types share it. Consumers cast to
        /// ISampleContainerVM. The dependent computed properties are raised with it.
        /// </summary>
        public object SelectedSampleContainerViewModel
        {
            get
            {
                return this.selectedSampleContainerViewModel;
            }
            set
            {
                this.selectedSampleContainerViewModel = value;
                RaisePropertyChanged("SelectedSampleContainerViewModel");
                RaisePropertyChanged("IsSampleContainerSelected");
                RaisePropertyChanged("CanEditSampleContainer");
            }
        }

        public bool IsSampleContainerSelected
        {
            get
            {
                return this.SelectedSampleContainerViewModel != null;
            }
        }

        /// <summary>
        /// Editing is disabled while a centre slide jig is attached.
        /// </summary>
        public bool CanEditSampleContainer
        {
            get
            {
                AttachmentProvider chamber = MainViewModel.Current.MeasurementContextViewModel.AttachmentProvider;

                // Requires a selection and a provider. An additional attachment that is not a
                // centre slide jig still allows editing.
                return (this.SelectedSampleContainerViewModel != null && chamber != null
                        && (chamber.AdditionalAttachment == null || !AdditionalAttachment.IsCenterSlideJigID(chamber.AdditionalAttachment.ID)));
            }
        }

        #region Property For CV1000

        #region SlideGlass

        [Obsolete("CV1000用")]
        private PreparedSlideInfoViewModel preparedSlideInfoViewModel = null;
        [Obsolete("CV1000用")]
        public PreparedSlideInfoViewModel PreparedSlideInfoViewModel
        {
            get
            {
                return this.preparedSlideInfoViewModel;
            }
            set
            {
                // Same cancel-then-assign pattern as the other typed selection setters.
                if (IsEditMode)
                {
                    if (CancelEditModeCommand.CanExecute(null))
                    {
                        CancelEditModeCommand.Execute(null);
                    }
                }
                preparedSlideInfoViewModel = value;
                RaisePropertyChanged("PreparedSlideInfoViewModel");
                if (this.preparedSlideInfoViewModel != null)
                {
                    SelectedSampleContainer = this.preparedSlideInfoViewModel.Source as SampleContainer;
                }
            }
        }
        #endregion

        #region Dish
        private DishInfoViewModel dishInfoViewModel = null;
        /// <summary>
        /// Switching containers cancels any edit in progress first, discarding its pending changes.
        /// Setting null leaves SelectedSampleContainer as it was.
        /// </summary>
        public DishInfoViewModel DishInfoViewModel
        {
            get
            {
                return this.dishInfoViewModel;
            }
            set
            {
                if (IsEditMode)
                {
                    if (CancelEditModeCommand.CanExecute(null))
                    {
                        CancelEditModeCommand.Execute(null);
                    }
                }
                dishInfoViewModel = value;
                RaisePropertyChanged("DishInfoViewModel");
                if (this.dishInfoViewModel != null)
                {
                    // Writes through SelectedSampleContainer to the context, whose PropertyChanged
                    // comes back to this class as a re-raise.
                    SelectedSampleContainer = this.dishInfoViewModel.Source as SampleContainer;
                }
            }
        }
        #endregion

        #region Dish60mm
        private DishInfoViewModel dish60mmInfoViewModel = null;
        public DishInfoViewModel Dish60mmInfoViewModel
        {
            get
            {
                return this.dish60mmInfoViewModel;
            }
            set
            {

                if (IsEditMode)
                {
                    if (CancelEditModeCommand.CanExecute(null))
                    {
                        CancelEditModeCommand.Execute(null);
                    }
                }
                // Assigned after the cancel, so CancelEditMode acts on the previously selected
                // view model, not the new one.
                dish60mmInfoViewModel = value;
                RaisePropertyChanged("Dish60mmInfoViewModel");
                if (this.dish60mmInfoViewModel != null)
                {
                    SelectedSampleContainer = this.dish60mmInfoViewModel.Source as SampleContainer;
                }
            }
        }
        #endregion

        #region WellPlate
        private WellPlateInfoViewModel wellPlateInfoViewModel = null;
        public WellPlateInfoViewModel WellPlateInfoViewModel
        {
            get
            {
                return this.wellPlateInfoViewModel;
            }
            set
            {
                if (IsEditMode)
                {
                    if (CancelEditModeCommand.CanExecute(null))
                    {
                        CancelEditModeCommand.Execute(null);
                    }
                }
                // Assigned only after any edit is cancelled. Setting null leaves
                // SelectedSampleContainer as it was.
                wellPlateInfoViewModel = value;
                RaisePropertyChanged("WellPlateInfoViewModel");
                if (this.wellPlateInfoViewModel != null)
                {
                    SelectedSampleContainer = this.wellPlateInfoViewModel.Source as SampleContainer;
                }
            }
        }
        #endregion

        #region CoverGlassChamber
        private CoverGlassChamberInfoViewModel coverGlassChamberInfoViewModel = null;
        public CoverGlassChamberInfoViewModel CoverGlassChamberInfoViewModel
        {
            get
            {
                return this.coverGlassChamberInfoViewModel;
            }
            set
            {
                if (IsEditMode)
                {
                    if (CancelEditModeCommand.CanExecute(null))
                    {
                        CancelEditModeCommand.Execute(null);
                    }
                }
                // Same order as the other typed setters: cancel, assign, raise, then write back
                // the source if non-null.
                coverGlassChamberInfoViewModel = value;
                RaisePropertyChanged("CoverGlassChamberInfoViewModel");
                if (this.coverGlassChamberInfoViewModel != null)
                {
                    SelectedSampleContainer = this.coverGlassChamberInfoViewModel.Source as SampleContainer;
                }
            }
        }
        #endregion
        #region Slides
        private SlidesInfoViewModel slidesInfoViewModel = null;
        public SlidesInfoViewModel SlidesInfoViewModel
        {
            get
            {
                return this.slidesInfoViewModel;
            }
            set
            {
                if (IsEditMode)
                {
                    if (CancelEditModeCommand.CanExecute(null))
                    {
                        CancelEditModeCommand.Execute(null);
                    }
                }
                // Same cancel-then-assign order. Setting null leaves SelectedSampleContainer
                // unchanged.
                slidesInfoViewModel = value;
                RaisePropertyChanged("SlidesInfoViewModel");
                if (this.slidesInfoViewModel != null)
                {
                    SelectedSampleContainer = this.slidesInfoViewModel.Source as SampleContainer;
                }
            }
        }
        #endregion
        #region EditMode
        /// <summary>
        /// Toggled by the begin, commit, cancel and save-as paths. The typed selection setters read
        /// it to decide whether to cancel.
        /// </summary>
        private bool isEditMode;
        /// <summary>
        /// IsEditModeChanged fires on every set, even when the value does not change.
        /// </summary>
        public bool IsEditMode
        {
            get
            {
                return this.isEditMode;
            }
            set
            {
                // Assigned before the event is invoked, so IsEditModeChanged handlers read the new
                // value.
                isEditMode = value;
                RaisePropertyChanged("IsEditMode");
                IsEditModeChanged.Invoke(isEditMode);
            }
        }

        private RelayCommand<object> beginEditModeCommand;
        public ICommand BeginEditModeCommand
        {
            get
            {
                if (beginEditModeCommand == null)
                {
                    // IsEditMode is set first, so IsEditModeChanged handlers run before the
                    // selected view model begins editing.
                    beginEditModeCommand = new RelayCommand<object>(prm =>
                    {
                        this.IsEditMode = true;
                        (this.SelectedSampleContainerViewModel as ISampleContainerVM).BeginEditMode();
                    }, prm => MainCommands.RegistSampleContainer.CanExecute(prm));
                    // Subscribed once, when the command is first created, so CanExecute is
                    // re-queried as the measurement state changes.
                    MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.SatusChanged += (sender, arg) =>
                    {
                        this.beginEditModeCommand.RaiseCanExecuteChanged();
                    };

                }
                return beginEditModeCommand;
            }
        }
        private RelayCommand commitEditModeCommand;
        public ICommand CommitEditModeCommand
        {
            get
            {
                if (commitEditModeCommand == null)
                {
                    // The editing copy is checked before edit mode ends. A container not usable in
                    // the current mode keeps the user in edit mode after the error dialog.
                    commitEditModeCommand = new RelayCommand(() =>
                    {
                        // The selected view model must implement ISampleContainerVM, because the
                        // as-cast result is dereferenced.
                        ISampleContainerVM afterVM = this.SelectedSampleContainerViewModel as ISampleContainerVM;
                        if (!CheckAvailableContainerInCurrentMode(afterVM.GetEditingSampleContainer()))
                        {
                            return;
                        }
                        // Edit mode is cleared, the edits are committed into the source, and only
                        // then is the source registered.
                        this.IsEditMode = false;
                        afterVM.CommitEditMode();
                        // Registers the committed SourceSampleContainer, not the editing copy.
                        this.MainCommands.RegistSampleContainer.Execute(afterVM.SourceSampleContainer);
                    }, () =>
                    {
                        // Only user-defined records can be committed; originals must go through
                        // Save As.
                        return this.MainCommands.RegistSampleContainer.CanExecute(null) && this.IsEditMode && this.SelectedSampleContainer != null && !this.SelectedSampleContainer.IsOriginalData;
                    });
                }
                return commitEditModeCommand;
            }
        }

        private RelayCommand cancelEditModeCommand;
        public ICommand CancelEditModeCommand
        {
            get
            {
                if (cancelEditModeCommand == null)
                {
                    // CanExecute depends on IsEditMode alone.
                    cancelEditModeCommand = new RelayCommand(new Action(CancelEditModeCommand_Executed),
                        new Func<bool>(() => this.IsEditMode));
                }
                return cancelEditModeCommand;
            }
        }
        /// <summary>
        /// Edit mode is cleared before the view model reverts. A selection that is not an
        /// ISampleContainerVM is tolerated.
        /// </summary>
        private void CancelEditModeCommand_Executed()
        {
            this.IsEditMode = false;
            ISampleContainerVM containerViewModel = this.SelectedSampleContainerViewModel as ISampleContainerVM;
            if (containerViewModel != null)
            {
                containerViewModel.CancelEditMode();
            }
        }
        private RelayCommand saveAsCommand;
        public ICommand SaveAsCommand
        {
            get
            {
                if (saveAsCommand == null)
                {
                    saveAsCommand = new RelayCommand(new Action(SaveAsCommandCommand_Executed),
                        new Func<bool>(SaveAsCommandCommand_CanExecute));
                }
                return saveAsCommand;
            }
        }
        /// <summary>
        /// Keyed by exact runtime type. An unlisted type throws KeyNotFoundException after SaveAs
        /// has already produced the copy.
        /// </summary>
        private Dictionary<Type, Action<SampleContainer, HolderInfo>> saveAsActDic;
        /// <summary>
        /// Built once, on first access. SlideWelledChamber has its own entry here, but
        /// SelectSampleFromProtocol has none.
        /// </summary>
        private Dictionary<Type, Action<SampleContainer, HolderInfo>> SaveAsActDic
        {
            get
            {
                if (saveAsActDic == null)
                {
                    saveAsActDic = new Dictionary<Type, Action<SampleContainer, HolderInfo>>(){
                        { typeof(Dish), SaveAsDish },
                        { typeof(Dish60mm), SaveAsDish60mm },
                        { typeof(Microplate), SaveAsWellPlate },
                        { typeof(PreparedSlide), SaveAsSlides },
                        { typeof(CoverGlassChamber), SaveAsCoverGlassChamber },
                        { typeof(SlideWelledChamber), SaveAsSlideGlassChamber }
                    };
                }
                return saveAsActDic;
            }
        }
        /// <summary>
        /// Order matters. Each SaveAs helper assigns the typed view model property while IsEditMode
        /// is still true, so that setter runs CancelEditModeCommand. That reverts the pending edits
        /// on the previously selected view model and clears IsEditMode. The edited values survive
        /// only in the copy returned by SaveAs, and the last line sets IsEditMode again.
        /// </summary>
        private void SaveAsCommandCommand_Executed()
        {
            // The editing copy, not the saved source, is checked against the current SS mode
            // before any copy is made.
            ISampleContainerVM afterVM = this.SelectedSampleContainerViewModel as ISampleContainerVM;
            if (!CheckAvailableContainerInCurrentMode(afterVM.GetEditingSampleContainer()))
            {
                return;
            }
            // SaveAs returns the new container. Its runtime type picks the helper below.
            var sc = afterVM.SaveAs();

            // HolderInfoList must be non-empty. Only its first entry's lens window reaches the new
            // view model.
            var holderInfo = this.mainViewModel.MeasurementContextViewModel.AttachmentProvider.HolderInfoList.First();

            // The copy is saved with LegacyHashList null, whatever the source held.
            sc.LegacyHashList = null;

            // コンテナ固有の、保存時の処理実行
            SaveAsActDic[sc.GetType()](sc, holderInfo);
            // The dialog is modal over the main window, so edit mode is cleared only after it is
            // dismissed.
            System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow,
                    LocalizeResource.MSG_SampleContainerInfo_SaveAsMSG + Environment.NewLine + " [" + sc.ToString() + "]",
                    LocalizeResource.MSG_SampleContainerInfo_SaveAs,
                    MessageBoxButton.OK,
                    MessageBoxImage.Asterisk
                );
            this.IsEditMode = false;
        }

        /// <summary>
        /// The new ID is the highest numeric ID plus one, and IDs that fail to parse count as 0.
        /// For example, "1", "5", "X" gives "6". An empty Dishes list makes Max throw
        /// InvalidOperationException. An ID of int.MaxValue wraps to int.MinValue in the default
        /// unchecked context.
        /// </summary>
        private void SaveAsDish(SampleContainer sc, HolderInfo holderInfo)
        {
            var maxID = mainViewModel.EquipmentProvider.ContainersInformation.Dishes.Max(d =>
            {
                int.TryParse(d.ID_Number, out int value);
                return value;
            });
            var rsc = sc as Dish;
            var vmodel = new DishInfoViewModel()
            {
                Source = rsc,
                ID_Number = (maxID + 1).ToString(),
                IsOriginalData = false,
                LensAccessWindowSize_mm = holderInfo.LensAccessWindowSize.X
            };

            // Saved in the user configuration container folder with prefix "Dish" and no suffix.
            var filePath = GenSaveCotainerPath(FolderUtil.GetUserConfigurationContainer(), "Dish", rsc);
            // The command receives the container, the file path and the target folder as an object
            // array, in that order.
            this.MainCommands.SaveAsSampleContainerCommand.Execute(new object[] { rsc, filePath, ETargetFolder.UserDefinedContainer });
            // The view model is appended at the end, not at its sorted position. Later refreshes
            // keep it there because it is already present.
            DishInfoViewModels.Add(vmodel);
            this.DishInfoViewModel = vmodel;
        }
        /// <summary>
        /// Same steps as SaveAsDish, against the Dish60mms catalogue and list, with prefix
        /// "Dish60mm".
        /// </summary>
        private void SaveAsDish60mm(SampleContainer sc, HolderInfo holderInfo)
        {
            var maxID = mainViewModel.EquipmentProvider.ContainersInformation.Dish60mms.Max(d =>
            {
                int.TryParse(d.ID_Number, out int  value);
                return value;
            });
            var rsc = sc as Dish60mm;
            var vmodel = new DishInfoViewModel()
            {
                Source = rsc,
                ID_Number = (maxID + 1).ToString(),
                IsOriginalData = false,
                LensAccessWindowSize_mm = holderInfo.LensAccessWindowSize.X
            };

            var filePath = GenSaveCotainerPath(FolderUtil.GetUserConfigurationContainer(), "Dish60mm", rsc);
            this.MainCommands.SaveAsSampleContainerCommand.Execute(new object[] { rsc, filePath, ETargetFolder.UserDefinedContainer });
            this.Dish60mmInfoViewModels.Add(vmodel);
            this.Dish60mmInfoViewModel = vmodel;
        }
        /// <summary>
        /// Slides also get the Y window size, and their file name carries the column-by-row suffix.
        /// </summary>
        private void SaveAsSlides(SampleContainer sc, HolderInfo holderInfo)
        {
            var maxID = mainViewModel.EquipmentProvider.ContainersInformation.PreparedSlides.Max(d =>
            {
                int.TryParse(d.ID_Number, out int value);
                return value;
            });
            var prepared = sc as PreparedSlide;
            var vmodel = new SlidesInfoViewModel()
            {
                Source = prepared,
                ID_Number = (maxID + 1).ToString(),
                IsOriginalData = false,
                LensAccessWindowSizeX_mm = holderInfo.LensAccessWindowSize.X,
                LensAccessWindowSizeY_mm = holderInfo.LensAccessWindowSize.Y
            };
            // For example, ColumnCount 4 and RowCount 2 give "4x2".
            string sufix = string.Format("{0}x{1}", prepared.ColumnCount, prepared.RowCount);
            // Prefix "PS" plus the grid suffix. For example, manufacturer M and product P with a
            // 4x2 grid give "PS_M_P_4x2.xml" when that name is free.
            var filePath = this.GenSaveCotainerPath(FolderUtil.GetUserConfigurationContainer(), "PS", prepared, sufix);
            this.MainCommands.SaveAsSampleContainerCommand.Execute(new object[] { prepared, filePath, ETargetFolder.UserDefinedContainer });
            SlidesInfoViewModels.Add(vmodel);
            this.SlidesInfoViewModel = vmodel;
        }
        /// <summary>
        /// Same pattern as SaveAsSlides, with the WellPlates catalogue and prefix "MP".
        /// </summary>
        private void SaveAsWellPlate(SampleContainer sc, HolderInfo holderInfo)
        {
            var maxID = mainViewModel.EquipmentProvider.ContainersInformation.WellPlates.Max(d =>
            {
                int.TryParse(d.ID_Number, out int value);
                return value;
            });
            var microplate = sc as Microplate;
            var vmodel = new WellPlateInfoViewModel()
            {
                Source = microplate,
                ID_Number = (maxID + 1).ToString(),
                IsOriginalData = false,
                LensAccessWindowSizeX_mm = holderInfo.LensAccessWindowSize.X,
                LensAccessWindowSizeY_mm = holderInfo.LensAccessWindowSize.Y
            };
            string sufix = string.Format("{0}x{1}", microplate.ColumnCount, microplate.RowCount);
            var filePath = this.GenSaveCotainerPath(FolderUtil.GetUserConfigurationContainer(), "MP", microplate, sufix);
            this.MainCommands.SaveAsSampleContainerCommand.Execute(new object[] { microplate, filePath, ETargetFolder.UserDefinedContainer });
            WellPlateInfoViewModels.Add(vmodel);
            this.WellPlateInfoViewModel = vmodel;
        }
        /// <summary>
        /// Same pattern as the well plate helper, with the CoverGlassChambers catalogue and prefix
        /// "CC".
        /// </summary>
        private void SaveAsCoverGlassChamber(SampleContainer sc, HolderInfo holderInfo)
        {
            var maxID = mainViewModel.EquipmentProvider.ContainersInformation.CoverGlassChambers.Max(d =>
            {
                int.TryParse(d.ID_Number, out int value);
                return value;
            });
            var cvChamber = sc as CoverGlassChamber;
            var vmodel = new CoverGlassChamberInfoViewModel()
            {
                Source = cvChamber,
                ID_Number = (maxID + 1).ToString(),
                IsOriginalData = false,
                LensAccessWindowSizeX_mm = holderInfo.LensAccessWindowSize.X,
                LensAccessWindowSizeY_mm = holderInfo.LensAccessWindowSize.Y
            };
            string sufix = string.Format("{0}x{1}", cvChamber.ColumnCount, cvChamber.RowCount);
            var filePath = this.GenSaveCotainerPath(FolderUtil.GetUserConfigurationContainer(), "CC", cvChamber, sufix);
            this.MainCommands.SaveAsSampleContainerCommand.Execute(new object[] { cvChamber, filePath, ETargetFolder.UserDefinedContainer });
            CoverGlassChamberInfoViewModels.Add(vmodel);
            this.CoverGlassChamberInfoViewModel = vmodel;
        }
        /// <summary>
        /// Slide welled chambers share the cover glass chamber catalogue for ID numbering and the
        /// cover glass chamber view list.
        /// </summary>
        private void SaveAsSlideGlassChamber(SampleContainer sc, HolderInfo holderInfo)
        {
            var maxID = mainViewModel.EquipmentProvider.ContainersInformation.CoverGlassChambers.Max(d =>
            {
                int.TryParse(d.ID_Number, out int value);
                return value;
            });
            var slWcham = sc as SlideWelledChamber;
            var vmodel = new CoverGlassChamberInfoViewModel()
            {
                Source = slWcham,
                ID_Number = (maxID + 1).ToString(),
                IsOriginalData = false,
                LensAccessWindowSizeX_mm = holderInfo.LensAccessWindowSize.X,
                LensAccessWindowSizeY_mm = holderInfo.LensAccessWindowSize.Y
            };
            string sufix = string.Format("{0}x{1}", slWcham.ColumnCount, slWcham.RowCount);
            // The "SGC" prefix keeps these files apart from the "CC" files in the same folder and
            // list.
            var filePath = this.GenSaveCotainerPath(FolderUtil.GetUserConfigurationContainer(), "SGC", slWcham, sufix);
            this.MainCommands.SaveAsSampleContainerCommand.Execute(new object[] { slWcham, filePath, ETargetFolder.UserDefinedContainer });
            CoverGlassChamberInfoViewModels.Add(vmodel);
            this.CoverGlassChamberInfoViewModel = vmodel;
        }

        /// <summary>
        /// Builds "prefix_Manufacturer_ProductID_suffix.xml" and falls back to the first free "_1",
        /// "_2", … name. For example, "MP_M_P_12x8.xml" exists, so "MP_M_P_12x8_1.xml" is tried
        /// next. Calls without a suffix leave a trailing underscore, as in "Dish_M_P_.xml". With
        /// overwrite the "_1" name is returned even if taken, but only once the base name exists.
        /// </summary>
        private string GenSaveCotainerPath(string folder, string prefix, SampleContainer item, string sufix = "", bool overwrite = false)
        {
            // Parts are joined with underscores, so an empty manufacturer or product still leaves
            // its separator, as in "CC__P_2x4".
            string fileName = prefix + "_" + item.Manufacturer + "_" + item.ProductID + "_" + sufix;
            string fullpath = System.IO.Path.Combine(folder, fileName + ".xml");
            // The base name is used whenever it is free, even when overwrite is set.
            if (!System.IO.File.Exists(fullpath))
            {
                return fullpath;
            }
            // Numbering starts at 1 and the loop stops at the first free name. For example, with
            // "_1" and "_2" taken it returns "_3".
            int count = 1;
            while (true)
            {
                string re_fullpath = System.IO.Path.Combine(folder, fileName + "_" + count.ToString() + ".xml");
                if (overwrite || !System.IO.File.Exists(re_fullpath))
                {
                    return re_fullpath;
                }
                count++;
            }
        }

        /// <summary>
        /// Shows the mode error for containers not allowed in the current SS state. Microplates get
        /// an extra message line.
        /// </summary>
        private bool CheckAvailableContainerInCurrentMode(SampleContainer container)
        {
            // CanUseContainer makes the decision, using the IsSS flag from MeasurementViewModel.
            bool ret = this.mainViewModel.EquipmentProvider.ContainersInformation.CanUseContainer(container, this.MeasurementViewModel.IsSS);
            if (ret == false)
            {
                // The first two messages are separated by a newline. The microplate message is
                // appended straight after the second, with no separator.
                string massage = LocalizeResource.MSG_SampleContainerInfo_CurrentModeErrorMSG1 + Environment.NewLine +
                                    LocalizeResource.MSG_SampleContainerInfo_CurrentModeErrorMSG2;
                if (container is Microplate)
                {
                    massage += LocalizeResource.MSG_SampleContainerInfo_CurrentModeErrorMSG3;
                }
                // Owned by the main window, so the dialog is modal over it.
                System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, massage, LocalizeResource.COMMON_MSG_Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            return ret;
        }

        private bool SaveAsCommandCommand_CanExecute()
        {
            // Save As is offered only while editing.
            return IsEditMode;
        }

        private RelayCommand deleteCommand;
        public ICommand DeleteCommand
        {
            get
            {
                if (deleteCommand == null)
                {
                    deleteCommand = new RelayCommand(
                        new Action(DeleteCommand_Executed),
                        new Func<bool>(DeleteCommand_CanExecute));
                }
                return deleteCommand;
            }
        }

        /// <summary>
        /// The confirmation reply arrives only through the DialogMessage callback, which a
        /// Messenger receiver must run before Send returns. If no receiver answers, mr stays No and
        /// nothing is deleted. Any answer other than No proceeds.
        /// </summary>
        private void DeleteCommand_Executed()
        {
            // The view model's Delete supplies the container named in the dialog and removed
            // below. It runs before the user confirms.
            ISampleContainerVM cview = this.SelectedSampleContainerViewModel as ISampleContainerVM;
            SampleContainer sc = cview.Delete();
            MessageBoxResult mr = MessageBoxResult.No;

            string dMsg = "Dou you want to delete " + Environment.NewLine + "[" + sc + "] ?";
            MessengerInstance.Send(new DialogMessage(this, dMsg, r => mr = r)
            {
                Caption = "Delete Confirmation",
                Button = MessageBoxButton.YesNo,
                Icon = MessageBoxImage.Question
            }
            );
            if (mr == MessageBoxResult.No)
            {
                return;
            }
            // A type's last catalogue record is never deleted. The count is taken over the whole
            // catalogue list, not the filtered view list. For example, with Dishes.Count() == 1
            // the delete is refused and logged.
            Action<string> remainOne = (string str) =>
            {
                FrameWorkService.Provider.Current.WriteLog(new OperationLog
                {
                    Information = "Can not delete record [" + str + "] from Dish information."
                });
                MessengerInstance.Send(new DialogMessage(this,
                    "Can not delete. Needs one or more of record.", r => { })
                {
                    Caption = "Sample Container Information",
                    Button = MessageBoxButton.OK,
                    Icon = MessageBoxImage.Asterisk
                });
            };

            // Assigned only after the type branches, just before the protocol mode change.
            bool isSSMode;
            // Each branch removes through the command, re-syncs its list, then clears both
            // selections. The removal must come first, or the sync would keep the record listed.
            if (sc.ContainerType == ESampleContainerType.Dish)
            {
                Dish dish = sc as Dish;
                // Counts the whole Dishes catalogue. With two dishes the delete proceeds; with one
                // it is refused.
                if (mainViewModel.EquipmentProvider.ContainersInformation.Dishes.Count() > 1)
                {
                    this.MainCommands.RemoveSampleContainerCommand.Execute(dish);
                    UpdateDishInfoViewModels();
                    SelectedSampleContainerViewModel = null;
                    MainViewModel.Current.MeasurementContextViewModel.SelectedSampleContainer = null;
                    FrameWorkService.Provider.Current.WriteLog(new OperationLog
                    {
                        Information = "Delete Record [" + dish.ToString() + "] from Dish information."
                    });
                }
                else
                {
                    remainOne(dish.ToString());
                }
            }
            if (sc.ContainerType == ESampleContainerType.Dish60mm)
            {
                Dish60mm dish = sc as Dish60mm;
                // Same rule for the Dish60mms catalogue.
                if (mainViewModel.EquipmentProvider.ContainersInformation.Dish60mms.Count() > 1)
                {
                    this.MainCommands.RemoveSampleContainerCommand.Execute(dish);
                    UpdateDish60mmInfoViewModels();
                    SelectedSampleContainerViewModel = null;
                    MainViewModel.Current.MeasurementContextViewModel.SelectedSampleContainer = null;
                    FrameWorkService.Provider.Current.WriteLog(new OperationLog
                    {
                        Information = "Delete Record [" + dish.ToString() + "] from Dish information."
                    });
                }
                else
                {
                    remainOne(dish.ToString());
                }
            }
            if (sc.ContainerType == ESampleContainerType.Microplate)
            {
                Microplate wp = sc as Microplate;
                // Same rule for WellPlates, which holds microplates.
                if (mainViewModel.EquipmentProvider.ContainersInformation.WellPlates.Count > 1)
                {
                    this.MainCommands.RemoveSampleContainerCommand.Execute(wp);
                    UpdateWellPlateInfoViewModels();
                    SelectedSampleContainerViewModel = null;
                    MainViewModel.Current.MeasurementContextViewModel.SelectedSampleContainer = null;
                    FrameWorkService.Provider.Current.WriteLog(new OperationLog
                    {
                        Information = "Delete Record [" + wp.ToString() + "] from Dish information."
                    });
                }
                else
                {
                    remainOne(wp.ToString());
                }
            }
            if (sc.ContainerType == ESampleContainerType.CoverGlassChamber)
            {
                CoverGlassChamber dish = sc as CoverGlassChamber;
                // Same rule for CoverGlassChambers.
                if (mainViewModel.EquipmentProvider.ContainersInformation.CoverGlassChambers.Count > 1)
                {
                    this.MainCommands.RemoveSampleContainerCommand.Execute(dish);
                    UpdateCoverGlassChamberViewModels();
                    SelectedSampleContainerViewModel = null;
                    MainViewModel.Current.MeasurementContextViewModel.SelectedSampleContainer = null;
                    FrameWorkService.Provider.Current.WriteLog(new OperationLog
                    {
                        Information = "Delete Record [" + dish.ToString() + "] from Dish information."
                    });
                }
                else
                {
                    remainOne(dish.ToString());
                }
            }
            // Slides are matched with "is" rather than ContainerType, so subclasses of
            // PreparedSlide also take this branch.
            if (sc is PreparedSlide)
            {
                PreparedSlide dish = sc as PreparedSlide;
                // Same rule for PreparedSlides.
                if (mainViewModel.EquipmentProvider.ContainersInformation.PreparedSlides.Count > 1)
                {
                    this.MainCommands.RemoveSampleContainerCommand.Execute(dish);
                    UpdateSlidesInfoViewModels();
                    SelectedSampleContainerViewModel = null;
                    MainViewModel.Current.MeasurementContextViewModel.SelectedSampleContainer = null;
                    FrameWorkService.Provider.Current.WriteLog(new OperationLog
                    {
                        Information = "Delete Record [" + dish.ToString() + "] from Dish information."
                    });
                }
                else
                {
                    remainOne(dish.ToString());
                }
            }

            // These steps run whether or not a record was removed. The protocol mode returns to
            // Standard, keeping the SS flag taken from the handling protocol status.
            MainViewModel.Current.MeasurementContextViewModel.RegistSampleContainer();
            MainViewModel.Current.MainCommands.UpdateCommnads();
            isSSMode =
                (MainViewModel.Current.MeasurementContextViewModel.HandlingProtocolStatus.Status == EHandlingProtocolStatus.Active);
            // Always passes Idle. The SS flag is taken from the handling protocol status, not from
            // MeasurementViewModel.
            MainViewModel.Current.ChangeProtocolMode(EProtocolStatus.Idle, isSSMode);
        }

        /// <summary>
        /// Only user-defined records can be deleted, and never during an edit.
        /// </summary>
        private bool DeleteCommand_CanExecute()
        {
            return (IsEditMode == false && this.SelectedSampleContainer != null && this.SelectedSampleContainer.IsOriginalData == false);
        }

        /// <summary>
        /// Enabled only while measurement is stopped.
        /// </summary>
        private RelayCommand changeSampleContainaerCommand;
        public ICommand ChangeSampleContainaerCommand
        {
            get
            {
                if (this.changeSampleContainaerCommand == null)
                {
                    this.changeSampleContainaerCommand = new RelayCommand(() =>
                    {
                        ChangeSampleContainer();
                    },
                    () => this.MeasurementViewModel.MeasurementStatus == EMeasurementStatus.Idle
                    );
                }
                return this.changeSampleContainaerCommand;
            }
        }

        private void ChangeSampleContainer()
        {
            GetCurrentAttachment();
        }

        /// <summary>
        /// Looks up the catalogue entry matching the loaded attachment's type and ID.
        /// </summary>
        private Attachment GetCurrentAttachment()
        {
            // An attachment must be loaded, since its type and ID are read without a null check.
            EAttachmentType type = MainViewModel.Current.MeasurementContextViewModel.AttachmentProvider.Attachment.AttachmentType;
            string id = MainViewModel.Current.MeasurementContextViewModel.AttachmentProvider.Attachment.ID;

            // The catalogue entry must match both the attachment type and the ID.
            return MainViewModel.Current.EquipmentProvider.AttachmentsInformation.GetAttachmentFromID(type, id);
        }

        #endregion
        #endregion

        #region Messages

        #region Container List Messages
        /// <summary>
        /// Derived from the backing field. The ContainerListMessage setter raises it alongside its
        /// own notification.
        /// </summary>
        public bool HasContainerListMessage { get => !(string.IsNullOrEmpty(this.containerListMessage)); }

        private string containerListMessage = null;
        public string ContainerListMessage
        {
            get => this.containerListMessage;
            set
            {
                this.containerListMessage = value;
                // Both names are raised together so that the visibility binding and the text
                // binding update as one.
                RaisePropertyChanged("ContainerListMessage");
                RaisePropertyChanged("HasContainerListMessage");
            }
        }

        /// <summary>
        /// Shows a hint only in SS mode, for a holder type with a list, when that list is empty and
        /// nothing is selected. Otherwise the message is cleared.
        /// </summary>
        private void UpdateMessageFromContainerList()
        {
            string message = null;
            // Needs both the SS state and a holder type with a list. Unknown, or any other
            // unlisted type, clears the message.
            if (this.MeasurementViewModel.IsSS && this.GetSampleContainerViewModelListDic.ContainsKey(this.HolderItemType))
            {
                // The getter is called here, so it counts the collection as it is at this moment.
                if (this.GetSampleContainerViewModelListDic[this.HolderItemType]().Count == 0 && this.SelectedSampleContainerViewModel == null)
                {
                    // The mode name is whatever MenuCommands.MeasurementMode gives when turned
                    // into text.
                    message = "There are no selectable containers." + Environment.NewLine + "Please Change to " + MainViewModel.Current.MenuCommands.MeasurementMode + " mode for imaging.";
                }
            }
            // Always assigned, so a stale message is cleared once the condition no longer holds.
            this.ContainerListMessage = message;
        }
        #endregion
        #endregion

    }
}
