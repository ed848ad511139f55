/*
 * Keeps per-type lists of sample container view models (dishes, 60 mm dishes, well plates, slides,
 * cover glass chambers) in step with the container records held by the equipment provider, and
 * tracks which one is selected. Attachment and additional-attachment events from the measurement
 * context decide which list is rebuilt on the dispatcher thread. The per-type selection setters
 * write the chosen record back into MeasurementContextViewModel.SelectedSampleContainer. Begin,
 * commit, cancel, save-as and delete commands act on SelectedSampleContainerViewModel through
 * ISampleContainerVM. Save-as writes the new record to a generated XML path, and delete refuses to
 * remove the last record of a type. Nearly all members read through mainViewModel, so the instance
 * must be built with the constructor that takes a MainViewModel, or have MainViewModel set before
 * use.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.Commands;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.Util;
using System.Windows.Input;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// Holds both list state and edit state for the sample container panel. The parameterless
    /// constructor leaves mainViewModel null, and no event subscriptions are made in that case.
    /// </summary>
    public class SampleContainerImfomationViewModel : ViewModelBase
    {
        #region フィールド
        /// <summary>
        /// Built lazily by PropertyChangedNameDic. Maps a property name raised by
        /// MeasurementContextViewModel to an action to run and to the property name this view model
        /// re-raises.
        /// </summary>
        private Dictionary<string, PropertyChangedAction> propertyChangedNameDic;
        // ビューモデル
        private MainViewModel mainViewModel;

        /// <summary>
        /// Raised after any measurement, equipment or interlock status change and after
        /// ObjectiveLensChanged, so that bindings re-read the computed IsEnabledOnIdle.
        /// </summary>
        private const string IS_ENABLED_ON_IDLE = "IsEnabledOnIdle";
        private bool isSlideGlassType;
        private bool isEnabledToSelectGasket;
        private bool isMeasuredCoverGlassChamber;
        private string chamberTitle;
        private bool isEnabledToSelectSampleContainaer;
        private HolderItemType holderItemType;
        /// <summary>
        /// Typed as object because it can hold any of the per-type view models. The edit, save-as
        /// and delete commands cast it to ISampleContainerVM.
        /// </summary>
        private object selectedSampleContainerViewModel;
        /// <summary>
        /// The per-type current selections below are written through their property setters. Each
        /// setter cancels an open edit, then pushes the view model's Source into
        /// SelectedSampleContainer.
        /// </summary>
        private PreparedSlideInfoViewModel preparedSlideInfoViewModel;
        private DishInfoViewModel dishInfoViewModel;
        private DishInfoViewModel dish60mmInfoViewModel;
        private WellPlateInfoViewModel wellPlateInfoViewModel;
        private CoverGlassChamberInfoViewModel coverGlassChamberInfoViewModel;
        private SlidesInfoViewModel slidesInfoViewModel;
        private bool isEditMode;
        private RelayCommand<object> beginEditModeCommand;
        private RelayCommand commitEditModeCommand;
        private RelayCommand cancelEditModeCommand;
        private RelayCommand saveAsCommand;
        private RelayCommand deleteCommand;
        /// <summary>
        /// Built lazily by SaveAsActDic. It maps the runtime type of the container returned by
        /// SaveAs to the method that numbers it, saves it and lists it.
        /// </summary>
        private Dictionary<Type, Action<SampleContainer, HolderInfo>> saveAsActDic;
        private RelayCommand changeSampleContainaerCommand;
        #endregion

        #region プロパティ

        /// <summary>
        /// ディッシュ情報のビューモデルコレクション
        /// </summary>
        private ObservableCollection<DishInfoViewModel> dishInfoViewModels = new ObservableCollection<DishInfoViewModel>();
        /// <summary>
        /// ディッシュ情報のビューモデルコレクション
        /// </summary>
        private ObservableCollection<DishInfoViewModel> dish60mmInfoViewModels = new ObservableCollection<DishInfoViewModel>();

        /// <summary>
        /// ウェルプレート情報のビューモデルコレクション
        /// </summary>
        private ObservableCollection<WellPlateInfoViewModel> wellPlateInfoViewModels = new ObservableCollection<WellPlateInfoViewModel>();
        /// <summary>
        /// スライド情報のビューモデルコレクション
        /// </summary>
        private ObservableCollection<SlidesInfoViewModel> slidesInfoViewModels = new ObservableCollection<SlidesInfoViewModel>();
        /// <summary>
        /// プリペアドスライド情報のビューモデルコレクション
        /// </summary>
        [Obsolete("CV1000用")]
        private ObservableCollection<PreparedSlideInfoViewModel> preparedSlideInfoViewModels = new ObservableCollection<PreparedSlideInfoViewModel>();
        /// <summary>
        /// カバーガラスチャンバ情報のビューモデルコレクション
        /// </summary>
        private ObservableCollection<CoverGlassChamberInfoViewModel> coverGlassChamberInfoViewModels = new ObservableCollection<CoverGlassChamberInfoViewModel>();
        /// <summary>
        /// Defaults to true. The IsCoverGlassType setter reads isMeasuredPreparedSlide, which also
        /// starts true, before it marks a cover glass chamber as measured.
        /// </summary>
        private bool isCoverGlassType = true;
        private bool isMeasuredPreparedSlide = true;

        /// <summary>
        /// Read only by SetChamberTitle. Attachment types missing from this map leave ChamberTitle
        /// unchanged. CoverGlassOrDishChamber and PreparedSlide share one title.
        /// </summary>
        private Dictionary<EAttachmentType, string> chamberTitleDic = new Dictionary<EAttachmentType, string>() {
            { EAttachmentType.CoverGlassOrDishChamber , "Slide Glass Chamber" },
            { EAttachmentType.PreparedSlide, "Slide Glass Chamber" },
            { EAttachmentType.CoverGlassOrSlideGlassChamber , "CoverGlass Or SlideGlass Chamber" },
            { EAttachmentType.CoverGlassChamber , "Cover Glass Chamber" },
            };
        #endregion

        #region コンストラクタ

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public SampleContainerImfomationViewModel()
            : base()
        {

        }
        /// <summary>
        /// プロパティ変更通知
        /// </summary>
        /// <param name="propertyName">プロパティ名</param>
        protected new void RaisePropertyChanged(string propertyName)
        {
            // Status and attachment events can be raised on a worker thread. Compares the current
            // thread with the WPF dispatcher thread so that the notification always runs on the UI
            // thread.
            if (Thread.CurrentThread != Application.Current.Dispatcher.Thread)
            {
                // Dispatcher.Invoke is synchronous, so the caller returns only after bindings have
                // handled the change. The return that follows keeps the notification from being
                // raised a second time on the worker thread.
                Action act = () => base.RaisePropertyChanged(propertyName);
                Application.Current.Dispatcher.Invoke(act);
                return;
            }
            base.RaisePropertyChanged(propertyName);
        }

        /// <summary>
        /// コマンド群（View用）
        /// </summary>
        public MainCommands MainCommands
        {
            get
            {
                // Throws NullReferenceException when mainViewModel was never set, which happens
                // with the parameterless constructor.
                return mainViewModel.MainCommands;
            }
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="mainViewModel">メインViewModel</param>
        public SampleContainerImfomationViewModel(MainViewModel mainViewModel)
            : base()
        {
            // Stored before the subscriptions below, because every handler reads mainViewModel.
            this.mainViewModel = mainViewModel;
            // 測定準備状態変更イベント登録
            mainViewModel.MeasurementContextViewModel.PropertyChanged += new PropertyChangedEventHandler(MeasurementContextViewModel_PropertyChanged);
            // リフレクト対象のアタッチメント変更イベント購読
            mainViewModel.MeasurementContextViewModel.AttachmentAttached += new EventHandler(MeasurementContextViewModel_AttachmentAttached);
            // Handles a change of the additional attachment only. The main attachment change goes
            // through the AttachmentAttached handler above.
            mainViewModel.MeasurementContextViewModel.AdditionalAttachmentAttached += MeasurementContextViewModel_AdditionalAttachmentAttached;
            //リフレクト対象の装置状態変更イベントに購読
            mainViewModel.MeasurementContextViewModel.MeasurementStatus.SatusChanged += new EventHandler<SatusChangedEventArg<EMeasurementStatus>>(MeasurementStatus_SatusChanged);
            // The equipment and interlock handlers, like the measurement handler, only re-raise
            // IsEnabledOnIdle, because all three statuses feed that property.
            mainViewModel.MeasurementContextViewModel.EcquipmentStatus.SatusChanged += new EventHandler<SatusChangedEventArg<EEcquipmentStatus>>(EquipmentStatus_SatusChanged);
            mainViewModel.MeasurementContextViewModel.InterlockStatus.SatusChanged += new EventHandler<SatusChangedEventArg<EInterlockStatus>>(InterlockStatus_SatusChanged);
        }

        /// <summary>
        /// Receiveでチャンバ、ADが変更された場合に通知を受ける
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MeasurementContextViewModel_AttachmentAttached(object sender, EventArgs e)
        {
            // Clears the panel's selection when the context has lost its container, so no stale
            // view model stays selected.
            if (mainViewModel.MeasurementContextViewModel.SelectedSampleContainer == null)
            {
                SelectedSampleContainerViewModel = null;
            }
            // The branches depend on how many holder types the loaded attachment can use. With
            // none, HolderItemType becomes None. With exactly one, the matching list is rebuilt.
            // With zero or several types, only the CV1000 machine path runs.
            var types = LoadedAttachmentProvider.UsableContainerTypeList;
            if (types == null)
            {
                this.HolderItemType = HolderItemType.None;
            }
            else if (types.Count == 1)
            {
                // sample container type change;
                this.HolderItemType = types?.First() ?? HolderItemType.None;
                // Each case first clears the current selection, which cancels an open edit through
                // the setter. It then rebuilds the list, so the selection never points at a view
                // model the rebuild removed.
                Action act = () =>
                {
                    switch (this.HolderItemType)
                    {
                        case HolderItemType.DishHolder:
                            // update dish viewModel
                            this.DishInfoViewModel = null;
                            this.UpdateDishInfoViewModels();
                            break;
                        case HolderItemType.Dish60mmHolder:
                            // update dish viewModel
                            this.Dish60mmInfoViewModel = null;
                            this.UpdateDish60mmInfoViewModels();
                            break;
                        case HolderItemType.WellPlate:
                            this.WellPlateInfoViewModel = null;
                            this.UpdateWellPlateInfoViewModels();
                            break;
                        case HolderItemType.Slide:
                            this.SlidesInfoViewModel = null;
                            this.UpdateSlidesInfoViewModels();
                            break;
                        case HolderItemType.CoverGlassChamber:
                            this.CoverGlassChamberInfoViewModel = null;
                            this.UpdateCoverGlassChamberViewModels();
                            break;
                        default:
                            break;
                    }

                    // for centerslidejig. jig is ADapter excepting exception
                    if (this.mainViewModel.MeasurementContextViewModel.AttachmentProvider.AdditionalAttachment != null
                        && this.mainViewModel.MeasurementContextViewModel.AttachmentProvider.AdditionalAttachment.ID == AdditionalAttachment.ID_Center_Slide_Jig)
                    {
                        // Runs after the switch. With the center slide jig loaded, it replaces
                        // whatever the switch selected with the single jig view model built by
                        // UpdateJigsViewModels.
                        this.DishInfoViewModel = null;
                        this.UpdateJigsViewModels();
                    }
                };

                // The ObservableCollections are bound to the view, so the rebuild is run
                // synchronously on the dispatcher thread.
                Application.Current.Dispatcher.Invoke(act);
            }
            else
            {
                // Reads the machine type through the static MainViewModel.Current rather than the
                // stored mainViewModel.
                if (ViewModels.MainViewModel.Current.EquipmentProvider.MachineType == EMachineType.CV1000)
                {
                    // SetOptionVisibilityCV1000 must run before
                    // ChangeSamleContainerViewInfoCV1000. That method branches on
                    // IsMeasuredCoverGlassChamber, which SetOptionVisibilityCV1000 sets.
                    SetOptionVisibilityCV1000(mainViewModel.MeasurementContextViewModel.AttachmentProvider.Attachment);
                    ChangeSamleContainerViewInfoCV1000();
                }
            }

            // Runs for CV1000 whatever the type count, including when types is null or has one
            // entry. The visibility flags then follow the current attachment in every case.
            if (ViewModels.MainViewModel.Current.EquipmentProvider.MachineType == EMachineType.CV1000)
            {
                // continuous use for CV1/CQ1.(CV1 light condition -> CV1Adapter dicision.)
                SetOptionVisibilityCV1000(mainViewModel.MeasurementContextViewModel.AttachmentProvider.Attachment);
            }
            // LoadedAttachmentStr is computed from the attachment provider and has no backing
            // field, so its change is raised by hand after every attachment event.
            RaisePropertyChanged(nameof(this.LoadedAttachmentStr));
        }

        /// <summary>
        /// シャーレ/スライド表示切替（CV1000ユーザ向け
        /// アタッチメント変更のイベントで呼ばれる
        /// </summary>
        private void ChangeSamleContainerViewInfoCV1000()
        {
            // Does nothing when there is no provider or no attachment; no list is rebuilt in that
            // case.
            var at = mainViewModel.MeasurementContextViewModel.AttachmentProvider;
            if(at != null && at.Attachment != null)
            {
                // Starts as a no-op so that the final Invoke is harmless for attachment types the
                // switch does not handle.
                var act = new Action(() => { return; });
                switch (at.AttachmentType)
                {
                    case EAttachmentType.CoverGlassChamber:
                    case EAttachmentType.CoverGlassOrSlideGlassChamber:
                    case EAttachmentType.CoverGlassOrDishChamber:
                    case EAttachmentType.PreparedSlide:
                        // Reads the flag through mainViewModel.SampleContainerImfomationViewModel
                        // rather than through this. True selects the cover glass chamber list;
                        // false selects the slide list.
                        if (mainViewModel.SampleContainerImfomationViewModel.IsMeasuredCoverGlassChamber)
                        {// カバーグラス
                            this.CoverGlassChamberInfoViewModel = null;
                            act = UpdateCoverGlassChamberViewModels;
                        }
                        else
                        {// スライド
                            this.SlidesInfoViewModel = null;
                            act = UpdateSlidesInfoViewModels;
                        }
                        break;
                    default:
                        break;
                }

                // JIG
                if (at.AttachmentType == EAttachmentType.PreparedSlide && this.MainViewModel.MeasurementContextViewModel.IsRegardedJIG)
                {
                    // A PreparedSlide attachment regarded as a jig overrides the act chosen by the
                    // switch, so the jig view model wins over the slide or cover glass list.
                    this.DishInfoViewModel = null;
                    act = UpdateJigsViewModels;
                }
                // Runs the chosen rebuild synchronously on the UI thread, because it changes bound
                // collections and selection properties.
                Application.Current.Dispatcher.Invoke(act);
            }
        }
        /// <summary>
        /// ADが変更されたらNotify
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MeasurementContextViewModel_AdditionalAttachmentAttached(object sender, EventArgs e)
        {
            // リフレクト
            var at = mainViewModel.MeasurementContextViewModel.AttachmentProvider;
            // Without an additional attachment, HolderItemType and the lists are left as they
            // were; only LoadedAttachmentStr is re-raised.
            if (at != null && at.AdditionalAttachment != null)
            {
                var entes = at.AdditionalAttachment.UsableContainerTypeList;
                // A null or empty list maps to None. When several types are usable, only the first
                // one is taken.
                var type = entes == null || entes.Count == 0 ? HolderItemType.None : entes.First();
                this.HolderItemType = type;
                // Rebuilds the list that matches the new additional attachment's ID.
                this.UpdateSampleSelectList();
            }
            RaisePropertyChanged(nameof(this.LoadedAttachmentStr));
        }

        /// <summary>
        /// Picks the list to rebuild from the additional attachment's ID. With no additional
        /// attachment it rebuilds the well plate list. 3Dish and Left_Dish_Jig share the dish list;
        /// 4Slide and Right_Slide_Jig share the slide list. The center slide jig selects the jig
        /// view model. Any other ID changes nothing.
        /// </summary>
        private void UpdateSampleSelectList()
        {
            var chamber = mainViewModel.MeasurementContextViewModel.AttachmentProvider;
            // chamber is captured before the dispatch, but its AdditionalAttachment is read inside
            // the action, so the value current at run time decides the branch.
            var act = new Action(() =>
                {
                    if (chamber.AdditionalAttachment == null)
                    {
                        this.WellPlateInfoViewModel = null;
                        this.UpdateWellPlateInfoViewModels();
                        return;
                    }

                    var id = chamber.AdditionalAttachment.ID;
                    if (id == AdditionalAttachment.ID_3Dish || id == AdditionalAttachment.ID_Left_Dish_Jig)
                    {
                        this.DishInfoViewModel = null;
                        this.UpdateDishInfoViewModels();
                    }
                    else if (id == AdditionalAttachment.ID_Dish60mm)
                    {
                        Dish60mmInfoViewModel = null;
                        UpdateDish60mmInfoViewModels();
                    }
                    else if (id == AdditionalAttachment.ID_4Slide || id == AdditionalAttachment.ID_Right_Slide_Jig)
                    {
                        this.SlidesInfoViewModel = null;
                        this.UpdateSlidesInfoViewModels();
                    }
                    else if (id == AdditionalAttachment.ID_Center_Slide_Jig)
                    {
                        this.DishInfoViewModel = null;
                        this.UpdateJigsViewModels();
                    }
                }
            );
            // Synchronous, so SelectSampleFromProtocol can look up the rebuilt view models right
            // after this call returns.
            Application.Current.Dispatcher.Invoke(act);
        }



        /// <summary>
        /// チャンバ表示切替（CV1000向け
        /// </summary>
        public void SetOptionVisibilityCV1000(Attachment chamber)
        {
            // A null chamber leaves every flag and the title as they were.
            if (chamber != null)
            {
                switch (chamber.AttachmentType)
                {
                    // Types in this group disable both container selection and gasket selection.
                    // IsSlideGlassType, IsCoverGlassType and the measured flags keep their earlier
                    // values.
                    case EAttachmentType.Calibration:
                    case EAttachmentType.Object1:
                    case EAttachmentType.DishOrShlade:
                    case EAttachmentType.WellPlate:
                    case EAttachmentType.IndexShutterUnit:
                    case EAttachmentType.OpticalUnitTest:
                    case EAttachmentType.NCO:
                    case EAttachmentType.NCO2:
                        IsEnabledToSelectSampleContainaer = false;
                        IsEnabledToSelectGasket = false;
                        break;
                    case EAttachmentType.SlideGlassChamberSmall:
                    case EAttachmentType.SlideGlassChamberLarge:
                    case EAttachmentType.CoverGlassOrSlideGlassChamber:
                    case EAttachmentType.PreparedSlide:
                        // Slide
                        IsSlideGlassType = true;
                        // SlideGlassChamberSmall and SlideGlassChamberLarge end with container
                        // selection disabled. CoverGlassOrSlideGlassChamber and PreparedSlide end
                        // with it enabled.
                        IsEnabledToSelectSampleContainaer = chamber.AttachmentType == EAttachmentType.CoverGlassOrSlideGlassChamber || chamber.AttachmentType == EAttachmentType.PreparedSlide;
                        IsEnabledToSelectGasket = false;
                        IsMeasuredPreparedSlide = true;
                        IsMeasuredCoverGlassChamber = false;
                        SetChamberTitle(chamber.AttachmentType);
                        break;
                    case EAttachmentType.CoverGlassChamber:
                    case EAttachmentType.CoverGlassOrDishChamber:
                        // For CoverGlassOrDishChamber, the IsCoverGlassType setter sets the
                        // CoverGlass gasket and disables container selection. For
                        // CoverGlassChamber, IsSlideGlassType sets the SlideGlass gasket and
                        // enables it. Neither path clears the other flag.
                        if (chamber.AttachmentType == EAttachmentType.CoverGlassOrDishChamber)
                        {
                            IsCoverGlassType = true;
                        }
                        else
                        {
                            IsSlideGlassType = true;
                        }
                        // Only CoverGlassOrDishChamber lets the user choose the gasket.
                        IsEnabledToSelectGasket = (chamber.AttachmentType == EAttachmentType.CoverGlassOrDishChamber);
                        IsMeasuredCoverGlassChamber = true;
                        SetChamberTitle(chamber.AttachmentType);
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// コンディションファイルとベッセルファイル、ライトパスファイルからプロトコルが作られた時に使用
        /// リストに含まれないサンプルの場合は、リストにサンプルを追加して選択する
        /// 含まれる場合は、同じIDのサンプルに置き換えて、それを選択する
        /// SampleContainerSelected()を呼ばないこと。SampleContainerをクリアしてしまう
        /// </summary>
        /// <param name="protocolSampleContainer"></param>
        public void SelectSampleFromProtocol(SampleContainer protocolSampleContainer)
        {
            // Dispatch uses the exact runtime type. A container whose type is not one of the five
            // keys makes the dictionary indexer throw KeyNotFoundException.
            var containerType = protocolSampleContainer.GetType();
            new Dictionary<Type, Action>()
                {
                    { typeof(Dish), () =>
                    {
                        // The key matched typeof(Dish), so the as-cast cannot yield null here.
                        var protocol = protocolSampleContainer as Dish;
                        //JIG選択時は共通に登録しない
                        if (protocol.ProductID == "JIG")
                        {
                            return;
                        }
                        // Matching relies on the container type's Equals. When a match is found,
                        // the stored record is replaced by the protocol's own object rather than
                        // having fields copied into it.
                        var found = DishesInfomation.Dishes.Find(ps=>ps.Equals(protocol));
                        if(found == null)
                        {
                            DishesInfomation.Dishes.Add(protocol);
                        }
                        else
                        {
                            // SingleOrDefault throws if two view models wrap the same record.
                            // Pointing the existing view model at the protocol object keeps its
                            // list entry, so no rebuild is needed for it.
                            var foundVm = dishInfoViewModels.SingleOrDefault(vm =>vm.Source == found);
                            if (foundVm != null)
                            {
                                foundVm.Source = protocol;
                            }
                            // Removing and then inserting at the same index keeps the record's
                            // position in the list. Example: a match at index 2 of 5 items stays
                            // at index 2.
                            var index = DishesInfomation.Dishes.IndexOf(found);
                            DishesInfomation.Dishes.Remove(found);
                            DishesInfomation.Dishes.Insert(index, protocol);
                        }
                    } },
                    { typeof(Dish60mm), () =>
                    {
                        var protocol = protocolSampleContainer as Dish60mm;
                        // Same replace-in-place rule as the dish branch, applied to Dish60mms and
                        // dish60mmInfoViewModels. This branch has no JIG check.
                        var found = DishesInfomation.Dish60mms.Find(ps=>ps.Equals(protocol));
                        if(found == null)
                        {
                            DishesInfomation.Dish60mms.Add(protocol);
                        }
                        else
                        {
                            var foundVm = dish60mmInfoViewModels.SingleOrDefault(vm =>vm.Source == found);
                            if (foundVm != null)
                            {
                                foundVm.Source = protocol;
                            }
                            var index = DishesInfomation.Dish60mms.IndexOf(found);
                            DishesInfomation.Dish60mms.Remove(found);
                            DishesInfomation.Dish60mms.Insert(index, protocol);
                        }
                    } },
                    { typeof(CoverGlassChamber), () =>
                    {
                        var protocol = protocolSampleContainer as CoverGlassChamber;
                        // Same pattern for cover glass chambers. The view model is looked up in
                        // the unfiltered coverGlassChamberInfoViewModels collection.
                        var found = DishesInfomation.CoverGlassChambers.Find(ps=>ps.Equals(protocol));
                        if(found == null)
                        {
                            DishesInfomation.CoverGlassChambers.Add(protocol);
                        }
                        else
                        {
                            var foundVm = this.coverGlassChamberInfoViewModels.SingleOrDefault(vm =>vm.Source == found);
                            if (foundVm != null)
                            {
                                foundVm.Source = protocol;
                            }
                            var index = DishesInfomation.CoverGlassChambers.IndexOf(found);
                            DishesInfomation.CoverGlassChambers.Remove(found);
                            DishesInfomation.CoverGlassChambers.Insert(index, protocol);
                        }
                    } },
                    { typeof(PreparedSlide), () =>
                    {
                        var protocol = protocolSampleContainer as PreparedSlide;
                        // Prepared slides are matched against slidesInfoViewModels, the collection
                        // behind SlidesInfoViewModels, not the CV1000 prepared slide collection.
                        var found = DishesInfomation.PreparedSlides.Find(ps=>ps.Equals(protocol));
                        if(found == null)
                        {
                            DishesInfomation.PreparedSlides.Add(protocol);
                        }
                        else
                        {
                            var foundVm = slidesInfoViewModels.SingleOrDefault(vm =>vm.Source == found);
                            if (foundVm != null)
                            {
                                foundVm.Source = protocol;
                            }
                            var index = DishesInfomation.PreparedSlides.IndexOf(found);
                            DishesInfomation.PreparedSlides.Remove(found);
                            DishesInfomation.PreparedSlides.Insert(index, protocol);
                        }
                    } },
                    { typeof(Microplate), () =>
                    {
                        var protocol = protocolSampleContainer as Microplate;
                        // Microplates are stored in WellPlates, and their view models are in
                        // wellPlateInfoViewModels.
                        var found = DishesInfomation.WellPlates.Find(ps=>ps.Equals(protocol));
                        if(found == null)
                        {
                            DishesInfomation.WellPlates.Add(protocol);
                        }
                        else
                        {
                            var foundVm = wellPlateInfoViewModels.SingleOrDefault(vm =>vm.Source == found);
                            if (foundVm != null)
                            {
                                foundVm.Source = protocol;
                            }
                            var index = DishesInfomation.WellPlates.IndexOf(found);
                            DishesInfomation.WellPlates.Remove(found);
                            DishesInfomation.WellPlates.Insert(index, protocol);
                        }
                    } },
                }[containerType]();
            // Rebuilds the list for the current additional attachment, creating view models for
            // newly added records before the lookup below. Cover glass chambers and slides are
            // refreshed again below because this call may not touch those lists.
            UpdateSampleSelectList();
            // The second dispatch selects the view model whose Source is the protocol object
            // itself. Its setter then writes that object into SelectedSampleContainer. When no
            // view model matches, for example a JIG dish, the selection becomes null.
            new Dictionary<Type, Action>()
                {
                    { typeof(Dish), () =>
                    {
                        this.DishInfoViewModel = DishInfoViewModels.SingleOrDefault(vm => vm.Source == protocolSampleContainer as Dish);
                    } },
                    { typeof(Dish60mm), () =>
                    {
                        this.Dish60mmInfoViewModel = Dish60mmInfoViewModels.SingleOrDefault(vm => vm.Source == protocolSampleContainer as Dish60mm);
                    } },
                    { typeof(CoverGlassChamber), () =>
                    {
                        // The refresh is marshalled to the UI thread because this method can be
                        // called from outside it. The lookup on the next line then sees the
                        // rebuilt collection.
                        Application.Current.Dispatcher.Invoke(new Action(UpdateCoverGlassChamberViewModels));
                        this.CoverGlassChamberInfoViewModel = CoverGlassChamberInfoViewModels.SingleOrDefault(vm => vm.Source == protocolSampleContainer as CoverGlassChamber);
                    } },
                    { typeof(PreparedSlide), () =>
                    {
                        Application.Current.Dispatcher.Invoke(new Action(UpdateSlidesInfoViewModels));
                        this.SlidesInfoViewModel = SlidesInfoViewModels.SingleOrDefault(vm =>vm.Source == protocolSampleContainer as PreparedSlide);
                    } },
                    { typeof(Microplate), () =>
                    {
                        this.WellPlateInfoViewModel = WellPlateInfoViewModels.SingleOrDefault(vm =>vm.Source == protocolSampleContainer as Microplate);
                    } },
                }[containerType]();
        }

        /// <summary>
        /// サンプルコンテナ（dish等々）の選択動作
        /// </summary>
        public void SampleContainerSelected()
        {
            // Syncs the per-type selection with the context's SelectedSampleContainer and copies
            // the lens access window size from the first holder info. It assigns the backing
            // fields directly, so no edit is cancelled and SelectedSampleContainer is not written
            // back.
            var container = mainViewModel.MeasurementContextViewModel.SelectedSampleContainer;
            // First throws InvalidOperationException when the attachment provider has no holder
            // info.
            var gs = mainViewModel.MeasurementContextViewModel.AttachmentProvider.HolderInfoList.First();
            var type = mainViewModel.MeasurementContextViewModel.AttachmentProvider.AttachmentType;
            var at = mainViewModel.MeasurementContextViewModel.AttachmentProvider;
            // for centerslidejig. jig is ADapter excepting exception
            if (type == EAttachmentType.CoverOrSlideGlassOrDish || (at.AdditionalAttachment != null && at.AdditionalAttachment.ID == AdditionalAttachment.ID_Center_Slide_Jig))
            {
                // CoverOrSlideGlassOrDish attachments and the center slide jig leave the current
                // selection untouched.
                return;
            }
            // container must not be null here; ContainerType is read without a check. At most one
            // of the following blocks matches because each tests a single ContainerType value.
            if (container.ContainerType == ESampleContainerType.PreparedSlide)
            {
                var cnt = container as PreparedSlide;
                // The matching list must already hold a view model for the container. Otherwise vm
                // is null and the next line throws, so the matching Update method has to run
                // first.
                var vm = SlidesInfoViewModels.SingleOrDefault(v => v.Source == cnt);
                slidesInfoViewModel = vm;
                vm.LensAccessWindowSizeX_mm = gs.LensAccessWindowSize.X;
                vm.LensAccessWindowSizeY_mm = gs.LensAccessWindowSize.Y;
                this.SelectedSampleContainerViewModel = vm;
            }

            if (container.ContainerType == ESampleContainerType.Dish)
            {
                var cnt = container as Dish;
                var vm = DishInfoViewModels.SingleOrDefault(v => v.Source == cnt);
                dishInfoViewModel = vm;
                // Dish view models take only the X extent of the lens access window. Slides, well
                // plates and cover glass chambers take both X and Y.
                vm.LensAccessWindowSize_mm = gs.LensAccessWindowSize.X;
                this.SelectedSampleContainerViewModel = vm;
            }
            if (container.ContainerType == ESampleContainerType.Dish60mm)
            {
                var cnt = container as Dish60mm;
                var vm = Dish60mmInfoViewModels.SingleOrDefault(v => v.Source == cnt);
                dish60mmInfoViewModel = vm;
                vm.LensAccessWindowSize_mm = gs.LensAccessWindowSize.X;
                this.SelectedSampleContainerViewModel = vm;
            }
            if (container.ContainerType == ESampleContainerType.Microplate)
            {
                var cnt = container as Microplate;
                var vm = WellPlateInfoViewModels.SingleOrDefault(v => v.Source == cnt);
                wellPlateInfoViewModel = vm;
                vm.LensAccessWindowSizeX_mm = gs.LensAccessWindowSize.X;
                vm.LensAccessWindowSizeY_mm = gs.LensAccessWindowSize.Y;
                this.SelectedSampleContainerViewModel = vm;
            }
            if (container.ContainerType == ESampleContainerType.CoverGlassChamber)
            {
                var cnt = container as CoverGlassChamber;
                var vm = CoverGlassChamberInfoViewModels.SingleOrDefault(v => v.Source == cnt);
                coverGlassChamberInfoViewModel = vm;
                vm.LensAccessWindowSizeX_mm = gs.LensAccessWindowSize.X;
                vm.LensAccessWindowSizeY_mm = gs.LensAccessWindowSize.Y;
                this.SelectedSampleContainerViewModel = vm;
            }
        }

        /// <summary>
        /// プロパティ変更時の動作定義ディクショナリ
        /// </summary>
        private Dictionary<string, PropertyChangedAction> PropertyChangedNameDic
        {
            get
            {
                // Built on first access. act3 is shared by the LoadedAttachmentProvider and
                // additional-attachment entries: once no attachment is loaded, it cancels an open
                // edit on the UI thread and clears the selection.
                if (this.propertyChangedNameDic == null)
                {
                    Action act3 = () =>
                        {
                            if (LoadedAttachment == null)
                            {
                                if (IsEditMode && CancelEditModeCommand.CanExecute(null))
                                {
                                    Action act1 = () =>
                                    {
                                        CancelEditModeCommand.Execute(null);
                                        return;
                                    };

                                    // The cancel command touches view model state bound to the
                                    // view, so it is run synchronously on the dispatcher.
                                    Application.Current.Dispatcher.Invoke(act1);
                                }
                                this.SelectedSampleContainerViewModel = null;
                            }
                            return;
                        };

                    // The keys must match the names MeasurementContextViewModel raises exactly;
                    // any other name is ignored. The SelectedSampleContainer entry only forwards
                    // the notification under this view model's own property name.
                    this.propertyChangedNameDic = new Dictionary<string, PropertyChangedAction>()
                    {
                        {"SelectedSampleContainer", new PropertyChangedAction()
                            {
                                DistPropertyChangedName = nameof(this.SelectedSampleContainer),
                                Act = () => { return; },
                            }
                        },
                        {"LoadedAttachmentProvider", new PropertyChangedAction()
                            {
                                DistPropertyChangedName = nameof(this.LoadedAttachmentProvider),
                                Act = act3,
                            }
                        },
                        {"LoadedAttachment.AdditionalAttachment", new PropertyChangedAction()
                            {
                                DistPropertyChangedName = nameof(this.LoadedAdditionalAttachment),
                                Act = act3,
                            }
                        },
                    };
                }
                return this.propertyChangedNameDic;
            }
        }

        /// <summary>
        /// 測定準備状態変更イベントに購読
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MeasurementContextViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Reading the property builds the dictionary on first use. The line below then reads
            // the backing field, which is filled by that point.
            if (this.PropertyChangedNameDic.ContainsKey(e.PropertyName))
            {
                var setting = propertyChangedNameDic[e.PropertyName];
                // The action runs before the forwarded notification, so bindings re-read state
                // that act3 may already have cleared.
                setting.Act();
                RaisePropertyChanged(setting.DistPropertyChangedName);
            }
        }

        /// <summary>
        /// メインビューモデル
        /// </summary>
        /// <value></value>
        public MainViewModel MainViewModel
        {
            get
            {
                return mainViewModel;
            }
            set
            {
                // Replacing the reference does not move the event subscriptions made in the
                // constructor. They stay on the previous MainViewModel's context.
                mainViewModel = value;
            }
        }

        /// <summary>
        /// 測定ステータス変更イベントを受けて、画面を再描画してもらう
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void MeasurementStatus_SatusChanged(object sender, SatusChangedEventArg<EMeasurementStatus> e)
        {
            // Refreshes the Idle-dependent enablement after every measurement status change.
            RaisePropertyChanged(IS_ENABLED_ON_IDLE);
        }

        /// <summary>
        /// 装置ステータス変更イベントを受けて、画面を再描画してもらう
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void EquipmentStatus_SatusChanged(object sender, SatusChangedEventArg<EEcquipmentStatus> e)
        {
            // Equipment status is one of the four conditions of IsEnabledOnIdle.
            RaisePropertyChanged(IS_ENABLED_ON_IDLE);
        }
        /// <summary>
        /// インタロック状態変更イベントを受けて、画面を再描画してもらう
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void InterlockStatus_SatusChanged(object sender, SatusChangedEventArg<EInterlockStatus> e)
        {
            // Interlock status is one of the four conditions of IsEnabledOnIdle.
            RaisePropertyChanged(IS_ENABLED_ON_IDLE);
        }

        /// <summary>
        /// Called from outside after the objective lens changes, because SelectedObjectiveLens
        /// feeds IsEnabledOnIdle and raises no event here.
        /// </summary>
        public void ObjectiveLensChanged()
        {
            RaisePropertyChanged(IS_ENABLED_ON_IDLE);
        }

        /// <summary>
        /// 装置がレディ状態か、レンズ変更作業中か測定中か
        /// </summary>
        public bool IsEnabledOnIdle
        {
            get
            {
                // True only when all four hold: the equipment status is RegidenceObjectiveLens,
                // the measurement status is Idle, an objective lens is selected, and the interlock
                // is Off. It reads MainViewModel.Current, not the stored mainViewModel.
                return (ViewModels.MainViewModel.Current.MeasurementContextViewModel.EcquipmentStatus.Status == EEcquipmentStatus.RegidenceObjectiveLens) &&
                (ViewModels.MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Idle) &&
                ( ViewModels.MainViewModel.Current.MeasurementSetting.SelectedObjectiveLens != null) &&
                (ViewModels.MainViewModel.Current.MeasurementContextViewModel.InterlockStatus.Status == EInterlockStatus.Off);
            }
        }
        /// <summary>
        /// Commit変更必要
        /// </summary>
        public bool NeedsCommitChange
        {
            get
            {
                // Always true; nothing in this class reads it.
                return true;
            }
        }

        #region ディッシュ情報 プロパティ
        /// <summary>
        /// ディッシュ情報ビューモデルコレクション
        /// </summary>
        public ObservableCollection<DishInfoViewModel> DishInfoViewModels
        {
            get
            {
                return this.dishInfoViewModels;
            }
        }

        /// <summary>
        /// ディッシュ情報ビューモデル更新
        /// </summary>
        public void UpdateDishInfoViewModels()
        {
            // Except is deferred. New records are computed when the foreach below starts, after
            // the removals, and Except uses the container type's equality and drops duplicates.
            // The removal query is materialized with ToList so the collection can change inside
            // the loop.
            var updatedSrcs = mainViewModel.EquipmentProvider.ContainersInformation.Dishes.Select(source => source).Except(this.dishInfoViewModels.Select(vm => vm.Source));
            foreach (var rmv in this.dishInfoViewModels.Select(vm => vm.Source).Except(mainViewModel.EquipmentProvider.ContainersInformation.Dishes.Select(source => source)).ToList())
            {
                var removeRC = this.DishInfoViewModels.SingleOrDefault(vm => vm.Source == rmv);
                this.DishInfoViewModels.Remove(removeRC);
            }
            // Requires at least one holder info; First throws on an empty list.
            var gs = mainViewModel.MeasurementContextViewModel.AttachmentProvider.HolderInfoList.First();
            foreach (var src in updatedSrcs)
            {
                var vm = new DishInfoViewModel() { Source = src };
                vm.LensAccessWindowSize_mm = gs.LensAccessWindowSize.X;
                // Reads the ID back and assigns it through the setter, so the setter's logic runs
                // once for the freshly built view model.
                vm.ID_Number = vm.ID_Number;
                vm.IsOriginalData = vm.IsOriginalData;
                this.dishInfoViewModels.Add(vm);
            }
            // Raised under the collection's own name, in addition to the ObservableCollection's
            // change events.
            RaisePropertyChanged("DishInfoViewModels");
        }


        /// <summary>
        /// ジグ情報ビューモデル更新
        /// </summary>
        private void UpdateJigsViewModels()
        {
            // The jig view model is not added to DishInfoViewModels. It is assigned as both
            // DishInfoViewModel and SelectedSampleContainerViewModel, so the first jig record
            // becomes SelectedSampleContainer. An empty Jigs list makes First throw.
            var gs = mainViewModel.MeasurementContextViewModel.AttachmentProvider.HolderInfoList.First();
            var src = this.DishesInfomation.Jigs.First();
            var vm = new DishInfoViewModel() { Source = src };
            vm.LensAccessWindowSize_mm = gs.LensAccessWindowSize.X;
            vm.ID_Number = vm.ID_Number;
            vm.IsOriginalData = vm.IsOriginalData;
            this.DishInfoViewModel = vm;
            this.SelectedSampleContainerViewModel = vm;
        }

        /// <summary>
        /// Dish情報
        /// </summary>
        public ContainersInformation DishesInfomation
        {
            get
            {
                // The same ContainersInformation object the Update methods read from and
                // SelectSampleFromProtocol writes to.
                return mainViewModel.EquipmentProvider.ContainersInformation;
            }
        }
        #endregion
        #region Dish60mm  影響する
        /// <summary>
        /// ディッシュ60mm情報ビューモデルコレクション
        /// </summary>
        public ObservableCollection<DishInfoViewModel> Dish60mmInfoViewModels
        {
            get
            {
                return this.dish60mmInfoViewModels;
            }
        }

        /// <summary>
        /// ディッシュ60mm情報ビューモデル更新
        /// </summary>
        public void UpdateDish60mmInfoViewModels()
        {
            // Same diff-and-rebuild steps as UpdateDishInfoViewModels, against Dish60mms. Unknown
            // records are added, and view models whose records are gone are removed.
            var updatedSrcs = mainViewModel.EquipmentProvider.ContainersInformation.Dish60mms.Select(source => source).Except(this.dish60mmInfoViewModels.Select(vm => vm.Source));
            foreach (var rmv in this.dish60mmInfoViewModels.Select(vm => vm.Source).Except(mainViewModel.EquipmentProvider.ContainersInformation.Dish60mms.Select(source => source)).ToList())
            {
                var removeRC = this.dish60mmInfoViewModels.SingleOrDefault(vm => vm.Source == rmv);
                this.Dish60mmInfoViewModels.Remove(removeRC);
            }
            var gs = mainViewModel.MeasurementContextViewModel.AttachmentProvider.HolderInfoList.First();
            foreach (var src in updatedSrcs)
            {
                var vm = new DishInfoViewModel() { Source = src };
                vm.LensAccessWindowSize_mm = gs.LensAccessWindowSize.X;
                vm.ID_Number = vm.ID_Number;
                vm.IsOriginalData = vm.IsOriginalData;
                this.dish60mmInfoViewModels.Add(vm);
            }
            RaisePropertyChanged("Dish60mmInfoViewModels");
        }
        #endregion

        #region ウェルプレート情報 プロパティ
        /// <summary>
        /// ウェルプレート情報ビューモデルコレクション
        /// </summary>
        public ObservableCollection<WellPlateInfoViewModel> WellPlateInfoViewModels
        {
            get
            {
                return this.wellPlateInfoViewModels;
            }
        }

        /// <summary>
        /// ウェルプレート情報ビューモデル更新
        /// </summary>
        public void UpdateWellPlateInfoViewModels()
        {
            // AsEnumerable neither copies nor filters, so both queries below read the live
            // WellPlates list.
            var wpSrcs = DishesInfomation.WellPlates.AsEnumerable();
            var updatedSrcs = wpSrcs.Select(source => source).Except(this.wellPlateInfoViewModels.Select(vm => vm.Source));
            foreach (var rmv in this.wellPlateInfoViewModels.Select(vm => vm.Source).Except(wpSrcs.Select(source => source)).ToList())
            {
                var removeRC = this.wellPlateInfoViewModels.SingleOrDefault(vm => vm.Source == rmv);
                this.wellPlateInfoViewModels.Remove(removeRC);
            }
            var gs = mainViewModel.MeasurementContextViewModel.AttachmentProvider.HolderInfoList.First();
            foreach (var src in updatedSrcs)
            {
                var vm = new WellPlateInfoViewModel() { Source = src };
                vm.LensAccessWindowSizeX_mm = gs.LensAccessWindowSize.X;
                vm.LensAccessWindowSizeY_mm = gs.LensAccessWindowSize.Y;
                vm.ID_Number = vm.ID_Number;
                vm.IsOriginalData = vm.IsOriginalData;
                this.wellPlateInfoViewModels.Add(vm);
            }
            RaisePropertyChanged("WellPlateInfoViewModels");
        }
        #endregion

        #region スライド情報 プロパティ
        /// <summary>
        /// スライド情報ビューモデルコレクション
        /// </summary>
        public ObservableCollection<SlidesInfoViewModel> SlidesInfoViewModels
        {
            get
            {
                return this.slidesInfoViewModels;
            }
        }

        /// <summary>
        /// スライド情報ビューモデル更新
        /// </summary>
        public void UpdateSlidesInfoViewModels()
        {
            var wpSrcs = DishesInfomation.PreparedSlides.AsEnumerable();
            var updatedSrcs = wpSrcs.Select(source => source).Except(this.slidesInfoViewModels.Select(vm => vm.Source));
            foreach (var rmv in this.slidesInfoViewModels.Select(vm => vm.Source).Except(wpSrcs.Select(source => source)).ToList())
            {
                var removeRC = this.slidesInfoViewModels.SingleOrDefault(vm => vm.Source == rmv);
                this.slidesInfoViewModels.Remove(removeRC);
            }
            var gs = mainViewModel.MeasurementContextViewModel.AttachmentProvider.HolderInfoList.First();
            foreach (var src in updatedSrcs)
            {
                // Unlike the dish and well plate builders, this sets no lens access window size.
                // SampleContainerSelected and SaveAsSlides set it later.
                var vm = new SlidesInfoViewModel() { Source = src };
                vm.ID_Number = vm.ID_Number;
                vm.IsOriginalData = vm.IsOriginalData;
                this.slidesInfoViewModels.Add(vm);
            }
            RaisePropertyChanged("SlidesInfoViewModels");
        }
        #endregion

        #region プリペアドスライド情報 プロパティ
        /// <summary>
        /// プリペアドスライド情報ビューモデルコレクション
        /// </summary>
        [Obsolete("CV1000用")]
        public ObservableCollection<PreparedSlideInfoViewModel> PreparedSlideInfoViewModels
        {
            get
            {
                return this.preparedSlideInfoViewModels;
            }
        }

        /// <summary>
        /// プリペアドスライド情報ビューモデル更新
        /// </summary>
        [Obsolete("CV1000用")]
        private void UpdatePreparedSlideInfoViewModels()
        {
            // CV1000-only builder for the prepared slide collection. It follows the same add and
            // remove diff as the other builders, with X and Y taken from the first holder info.
            var updatedSrcs = mainViewModel.EquipmentProvider.ContainersInformation.PreparedSlides.Select(source => source).Except(this.preparedSlideInfoViewModels.Select(vm => vm.Source));
            foreach (var rmv in this.preparedSlideInfoViewModels.Select(vm => vm.Source).Except(mainViewModel.EquipmentProvider.ContainersInformation.PreparedSlides.Select(source => source)).ToList())
            {
                var removeRC = this.preparedSlideInfoViewModels.SingleOrDefault(vm => vm.Source == rmv);
                this.preparedSlideInfoViewModels.Remove(removeRC);
            }
            HolderInfo holderInfo = mainViewModel.MeasurementContextViewModel.AttachmentProvider.HolderInfoList.First();
            foreach (var src in updatedSrcs)
            {
                var vm = new PreparedSlideInfoViewModel() { Source = src };
                vm.LensAccessWindowSizeX_mm = holderInfo.LensAccessWindowSize.X;
                vm.LensAccessWindowSizeY_mm = holderInfo.LensAccessWindowSize.Y;
                vm.ID_Number = vm.ID_Number;
                vm.IsOriginalData = vm.IsOriginalData;
                this.preparedSlideInfoViewModels.Add(vm);
            }
            RaisePropertyChanged("PreparedSlideInfoViewModels");
        }
        #endregion

        #region カバーガラスチャンバ情報 プロパティ
        /// <summary>
        /// カバーガラスチャンバビューモデルコレクション
        /// </summary>
        public ObservableCollection<CoverGlassChamberInfoViewModel> CoverGlassChamberInfoViewModels
        {
            get
            {
                return this.coverGlassChamberInfoViewModels;
            }
        }

        /// <summary>
        /// カバーガラスチャンバビューモデル更新
        /// </summary>
        public void UpdateCoverGlassChamberViewModels()
        {
            // The starting set is every cover glass chamber record. It may be narrowed by width
            // for the current attachment type below.
            IEnumerable<CoverGlassChamber> updatedSrcs = DishesInfomation.CoverGlassChambers.AsEnumerable() as IEnumerable<CoverGlassChamber>;
            var aType = mainViewModel.MeasurementContextViewModel.AttachmentProvider.AttachmentType;
            // For CoverGlassOrDishChamber, the gasket type set by IsSlideGlassType or
            // IsCoverGlassType picks the filter. Other gasket values leave the set unfiltered.
            if (aType == EAttachmentType.CoverGlassOrDishChamber)
            {
                if (mainViewModel.MeasurementContextViewModel.CoverGlassChamberGasketType == EGasketType.SlideGlass)
                {
                    // Width boundary example: a 75 mm record passes the SlideGlass filter, a 26 mm
                    // record passes the CoverGlass filter, and a record exactly 70 mm wide passes
                    // neither.
                    updatedSrcs = updatedSrcs.Where(source => source.Width_mm > 70);
                }
                else if (mainViewModel.MeasurementContextViewModel.CoverGlassChamberGasketType == EGasketType.CoverGlass)
                {
                    updatedSrcs = updatedSrcs.Where(source => source.Width_mm < 70);
                }
            }
            else if ((aType == EAttachmentType.PreparedSlide))
            {
                // PreparedSlide attachments and the SlideGlass gasket keep only records wider than
                // 70 mm; CoverGlassChamber attachments keep only narrower ones. Other attachment
                // types are not filtered.
                updatedSrcs = updatedSrcs.Where(source => source.Width_mm > 70);
            }
            else if ((aType == EAttachmentType.CoverGlassChamber))
            {
                updatedSrcs = updatedSrcs.Where(source => source.Width_mm < 70);
            }
            // Deferred, and evaluated when the add loop runs, after the removals.
            var addedSrcs = updatedSrcs.Select(source => source).Except(this.coverGlassChamberInfoViewModels.Select(vm => vm.Source));

            // Removal compares against the filtered set, so view models whose records fall outside
            // the current width filter are taken out of the list even though the records still
            // exist.
            foreach (var rmv in this.coverGlassChamberInfoViewModels.Select(vm => vm.Source).Except(updatedSrcs.Select(source => source)).ToList())
            {
                var removeRC = this.coverGlassChamberInfoViewModels.SingleOrDefault(vm => vm.Source == rmv);
                this.coverGlassChamberInfoViewModels.Remove(removeRC);
            }
            var holderInfo = mainViewModel.MeasurementContextViewModel.AttachmentProvider.HolderInfoList.First();
            foreach (var src in addedSrcs)
            {
                var vm = new CoverGlassChamberInfoViewModel() { Source = src };

                vm.ID_Number = vm.ID_Number;
                vm.IsOriginalData = vm.IsOriginalData;

                this.coverGlassChamberInfoViewModels.Add(vm);
            }
            RaisePropertyChanged("CoverGlassChamberInfoViewModels");
        }

        public bool IsCoverGlassType
        {
            get
            {
                return this.isCoverGlassType;
            }
            set
            {
                // The value is stored before the side effects below. Passing false only stores it
                // and raises the notification.
                isCoverGlassType = value;
                // Marks a cover glass chamber as measured only when a prepared slide is measured
                // and the loaded attachment is CoverGlassOrDishChamber.
                if (IsMeasuredPreparedSlide && mainViewModel.MeasurementContextViewModel.AttachmentProvider.Attachment != null
                    && mainViewModel.MeasurementContextViewModel.AttachmentProvider.AttachmentType == EAttachmentType.CoverGlassOrDishChamber)
                {
                    IsMeasuredCoverGlassChamber = true;
                }
                if (value)
                {
                    // Sets the gasket type that UpdateCoverGlassChamberViewModels filters on, so
                    // the next rebuild keeps only records under 70 mm wide.
                    mainViewModel.MeasurementContextViewModel.CoverGlassChamberGasketType = EGasketType.CoverGlass;
                    IsEnabledToSelectSampleContainaer = false;
                }
                RaisePropertyChanged(nameof(this.IsCoverGlassType));
            }
        }
        public bool IsSlideGlassType
        {
            get
            {
                return isSlideGlassType;
            }
            set
            {
                // Setting this to true does not clear IsCoverGlassType, and the reverse holds as
                // well. Both flags can be true at once.
                isSlideGlassType = value;
                if (value)
                {
                    // Sets the SlideGlass gasket, so the next rebuild for CoverGlassOrDishChamber
                    // keeps only records wider than 70 mm. It also enables container selection.
                    mainViewModel.MeasurementContextViewModel.CoverGlassChamberGasketType = EGasketType.SlideGlass;
                    IsEnabledToSelectSampleContainaer = true;
                }
                RaisePropertyChanged("IsSlideGlassType");
            }
        }
        public bool IsEnabledToSelectGasket
        {
            get
            {
                return isEnabledToSelectGasket;
            }
            set
            {
                // Enables or disables the gasket choice; set only by SetOptionVisibilityCV1000 in
                // this class.
                isEnabledToSelectGasket = value;
                RaisePropertyChanged("IsEnabledToSelectGasket");
            }
        }
        #endregion
        public bool IsMeasuredPreparedSlide
        {
            get
            {
                return isMeasuredPreparedSlide;
            }
            set
            {
                // Read by the IsCoverGlassType setter. SetOptionVisibilityCV1000 sets it to true
                // for slide-type chambers.
                isMeasuredPreparedSlide = value;
                RaisePropertyChanged("IsMeasuredPreparedSlide");
            }
        }

        public bool IsMeasuredCoverGlassChamber
        {
            get
            {
                return isMeasuredCoverGlassChamber;
            }
            set
            {
                // Decides whether ChangeSamleContainerViewInfoCV1000 rebuilds the cover glass list
                // or the slide list.
                isMeasuredCoverGlassChamber = value;
                RaisePropertyChanged("IsMeasuredCoverGlassChamber");
            }
        }

        /// <summary>
        /// An attachment type not found in chamberTitleDic leaves the previous title in place
        /// instead of clearing it.
        /// </summary>
        private void SetChamberTitle(EAttachmentType siType)
        {
            if (chamberTitleDic.ContainsKey(siType))
            {
                this.ChamberTitle = chamberTitleDic[siType];
            }
        }

        public string ChamberTitle
        {
            get
            {
                return chamberTitle;
            }
            set
            {
                // Raises the change on every assignment, even when the title is the same.
                chamberTitle = value;
                RaisePropertyChanged("ChamberTitle");
            }
        }

        public bool IsEnabledToSelectSampleContainaer
        {
            get
            {
                return isEnabledToSelectSampleContainaer;
            }
            set
            {
                // Enabled by the IsSlideGlassType setter and disabled by IsCoverGlassType.
                // SetOptionVisibilityCV1000 can override both.
                isEnabledToSelectSampleContainaer = value;
                RaisePropertyChanged("IsEnabledToSelectSampleContainaer");
            }
        }
        #endregion

        public AttachmentProvider LoadedAttachmentProvider
        {
            get
            {
                // The name of this property is what the LoadedAttachmentProvider entry in
                // PropertyChangedNameDic re-raises.
                return mainViewModel.MeasurementContextViewModel.AttachmentProvider;
            }
        }

        public Attachment LoadedAttachment
        {
            get
            {
                // act3 tests this property for null to detect that no attachment is loaded.
                return mainViewModel.MeasurementContextViewModel.AttachmentProvider.Attachment;
            }
        }

        public AdditionalAttachment LoadedAdditionalAttachment
        {
            get
            {
                // Re-raised by the LoadedAttachment.AdditionalAttachment entry in
                // PropertyChangedNameDic.
                return mainViewModel.MeasurementContextViewModel.AttachmentProvider.AdditionalAttachment;
            }
        }

        public string LoadedAttachmentStr
        {
            get
            {
                // Reads through MainViewModel.Current and builds the display name from both the
                // attachment and the additional attachment.
                var attc = Welbetor.LS.ICM.OperationWindowICM.ViewModels.MainViewModel.Current.MeasurementContextViewModel.AttachmentProvider.Attachment;
                var addAttc = Welbetor.LS.ICM.OperationWindowICM.ViewModels.MainViewModel.Current.MeasurementContextViewModel.AttachmentProvider.AdditionalAttachment;
                return AttachmentProvider.GetHolderName(attc, addAttc, true);
            }
        }
        public HolderItemType HolderItemType
        {
            get
            {
                return holderItemType;
            }
            set
            {
                // Raises the change on every assignment, even when the type is unchanged.
                holderItemType = value;
                RaisePropertyChanged(nameof(HolderItemType));
            }
        }

        public SampleContainer SelectedSampleContainer
        {
            get
            {
                // Passes straight through to the measurement context. Change notifications come
                // from the SelectedSampleContainer entry in PropertyChangedNameDic, not from this
                // setter.
                return mainViewModel.MeasurementContextViewModel.SelectedSampleContainer;
            }
            set
            {
                mainViewModel.MeasurementContextViewModel.SelectedSampleContainer = value;
            }
        }

        public object SelectedSampleContainerViewModel
        {
            get
            {
                return selectedSampleContainerViewModel;
            }
            set
            {
                // IsSampleContainerSelected is computed from this value, so it is raised together
                // with it.
                this.selectedSampleContainerViewModel = value;
                RaisePropertyChanged("SelectedSampleContainerViewModel");
                RaisePropertyChanged(nameof(IsSampleContainerSelected));
            }
        }

        public bool IsSampleContainerSelected
        {
            get
            {
                // Tests only the view model. SelectedSampleContainer can still be non-null while
                // this is false.
                return (SelectedSampleContainerViewModel != null);
            }
        }

        /// <summary>
        /// プリペアドスライド
        /// </summary>
        [Obsolete("CV1000用")]
        public PreparedSlideInfoViewModel PreparedSlideInfoViewModel
        {
            get
            {
                return preparedSlideInfoViewModel;
            }
            set
            {
                // An open edit on the previous selection is cancelled first, so its changes are
                // undone before the selection moves. The same rule holds in the other selection
                // setters.
                if (IsEditMode && CancelEditModeCommand.CanExecute(null))
                {
                    CancelEditModeCommand.Execute(null);
                }
                preparedSlideInfoViewModel = value;
                RaisePropertyChanged("PreparedSlideInfoViewModel");
                if (this.preparedSlideInfoViewModel != null)
                {
                    // A null value clears this property but leaves SelectedSampleContainer as it
                    // was. The other setters behave the same way.
                    SelectedSampleContainer = this.preparedSlideInfoViewModel.Source;
                }
            }
        }


        /// <summary>
        /// ディッシュ情報ビューモデル
        /// </summary>
        public DishInfoViewModel DishInfoViewModel
        {
            get
            {
                return dishInfoViewModel;
            }
            set
            {
                if (IsEditMode && CancelEditModeCommand.CanExecute(null))
                {
                    CancelEditModeCommand.Execute(null);
                }
                dishInfoViewModel = value;
                RaisePropertyChanged("DishInfoViewModel");
                if (this.dishInfoViewModel != null)
                {
                    // Writing Source here makes the measurement context raise
                    // SelectedSampleContainer. PropertyChangedNameDic forwards that change to the
                    // view.
                    SelectedSampleContainer = this.dishInfoViewModel.Source;
                }
            }
        }

        /// <summary>
        /// ディッシュ60mm情報ビューモデル
        /// </summary>
        public DishInfoViewModel Dish60mmInfoViewModel
        {
            get
            {
                return dish60mmInfoViewModel;
            }
            set
            {
                if (IsEditMode && CancelEditModeCommand.CanExecute(null))
                {
                    CancelEditModeCommand.Execute(null);
                }
                dish60mmInfoViewModel = value;
                RaisePropertyChanged("Dish60mmInfoViewModel");
                if (this.dish60mmInfoViewModel != null)
                {
                    SelectedSampleContainer = this.dish60mmInfoViewModel.Source;
                }
            }
        }

        /// <summary>
        /// ウェルプレート情報ビューモデル
        /// </summary>
        public WellPlateInfoViewModel WellPlateInfoViewModel
        {
            get
            {
                return wellPlateInfoViewModel;
            }
            set
            {
                if (IsEditMode && CancelEditModeCommand.CanExecute(null))
                {
                    CancelEditModeCommand.Execute(null);
                }
                wellPlateInfoViewModel = value;
                RaisePropertyChanged("WellPlateInfoViewModel");
                if (this.wellPlateInfoViewModel != null)
                {
                    // The well plate's Source becomes the measurement context's container.
                    SelectedSampleContainer = this.wellPlateInfoViewModel.Source;
                }
            }
        }

        /// <summary>
        /// カバーガラスチャンバ情報ビューモデル
        /// </summary>
        public CoverGlassChamberInfoViewModel CoverGlassChamberInfoViewModel
        {
            get
            {
                return coverGlassChamberInfoViewModel;
            }
            set
            {
                if (IsEditMode && CancelEditModeCommand.CanExecute(null))
                {
                    CancelEditModeCommand.Execute(null);
                }
                coverGlassChamberInfoViewModel = value;
                RaisePropertyChanged("CoverGlassChamberInfoViewModel");
                if (this.coverGlassChamberInfoViewModel != null)
                {
                    // Save-as for slide glass chambers also ends here, because
                    // SaveAsSlideGlassChamber selects its view model through this property.
                    SelectedSampleContainer = this.coverGlassChamberInfoViewModel.Source;
                }
            }
        }

        /// <summary>
        /// スライド情報ビューモデル
        /// </summary>
        public SlidesInfoViewModel SlidesInfoViewModel
        {
            get
            {
                return slidesInfoViewModel;
            }
            set
            {
                if (IsEditMode && CancelEditModeCommand.CanExecute(null))
                {
                    CancelEditModeCommand.Execute(null);
                }
                slidesInfoViewModel = value;
                RaisePropertyChanged("SlidesInfoViewModel");
                if (this.slidesInfoViewModel != null)
                {
                    // The slide's Source becomes the measurement context's container.
                    SelectedSampleContainer = this.slidesInfoViewModel.Source;
                }
            }
        }

 

        /// <summary>
        /// SampleContainer編集モード
        /// </summary>
        public bool IsEditMode
        {
            get
            {
                return isEditMode;
            }
            set
            {
                // Read by the save-as, cancel, commit and delete CanExecute checks and by every
                // selection setter.
                isEditMode = value;
                RaisePropertyChanged("IsEditMode");
            }
        }

        /// <summary>
        /// 編集モードへ移行するコマンド
        /// </summary>
        public ICommand BeginEditModeCommand
        {
            get
            {
                if (beginEditModeCommand == null)
                {
                    // The edit mode can be entered only when RegistSampleContainer can execute.
                    // The selection must implement ISampleContainerVM; with nothing selected the
                    // cast gives null and the call throws.
                    beginEditModeCommand = new RelayCommand<object>(
                        prm =>
                        {
                            // The flag is set before the view model's BeginEditMode runs.
                            IsEditMode = true;
                            (SelectedSampleContainerViewModel as ISampleContainerVM).BeginEditMode();
                        },
                        this.MainCommands.RegistSampleContainer.CanExecute);

                    // Subscribed once, when the command is first created, so the button re-checks
                    // CanExecute after every measurement status change.
                    ViewModels.MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.SatusChanged += (sender, arg) =>
                        {
                            beginEditModeCommand.RaiseCanExecuteChanged();
                        };
                }

                return beginEditModeCommand;
            }
        }

        /// <summary>
        /// 編集モード確定コマンド
        /// </summary>
        public ICommand CommitEditModeCommand
        {
            get
            {
                if (commitEditModeCommand == null)
                {
                    // Enabled only while editing a selected record that is not original data, and
                    // only when RegistSampleContainer itself can run.
                    commitEditModeCommand = new RelayCommand(
                        () =>
                        {
                            // The flag is cleared and the view model's changes committed before
                            // RegistSampleContainer receives the committed source container.
                            IsEditMode = false;
                            ISampleContainerVM target = SelectedSampleContainerViewModel as ISampleContainerVM;
                            target.CommitEditMode();
                            // 登録呼び出し
                            MainCommands.RegistSampleContainer.Execute(target.SourceSampleContainer);
                        },
                        () => { return this.MainCommands.RegistSampleContainer.CanExecute(null) && IsEditMode && SelectedSampleContainer != null && !SelectedSampleContainer.IsOriginalData; });
                }
                return commitEditModeCommand;
            }
        }

        /// <summary>
        /// 編集キャンセルコマンド
        /// </summary>
        public ICommand CancelEditModeCommand
        {
            get
            {
                if (cancelEditModeCommand == null)
                {
                    // Enabled only in edit mode. The selection setters and act3 test this before
                    // cancelling.
                    cancelEditModeCommand = new RelayCommand(
                        new Action(CancelEditModeCommand_Executed),
                        () => { return IsEditMode; });
                }
                return cancelEditModeCommand;
            }
        }

        /// <summary>
        /// 編集キャンセルコマンド実行
        /// </summary>
        private void CancelEditModeCommand_Executed()
        {
            // The flag is cleared even when nothing is selected. The view model's CancelEditMode
            // runs only when the selection implements ISampleContainerVM.
            IsEditMode = false;
            ISampleContainerVM target = SelectedSampleContainerViewModel as ISampleContainerVM;
            if (target != null)
            {
                target.CancelEditMode();
            }
        }

        /// <summary>
        /// 新規追加コマンド
        /// </summary>
        public ICommand SaveAsCommand
        {
            get
            {
                if (saveAsCommand == null)
                {
                    saveAsCommand = new RelayCommand(
                        new Action(SaveAsCommandCommand_Executed),
                        new Func<bool>(SaveAsCommandCommand_CanExecute));
                }
                return saveAsCommand;
            }
        }

        /// <summary>
        /// Keys are exact runtime types. A SlideWelledChamber is saved by SaveAsSlideGlassChamber
        /// and listed as a cover glass chamber view model.
        /// </summary>
        private Dictionary<Type, Action<SampleContainer, HolderInfo>> SaveAsActDic
        {
            get
            {
                if (saveAsActDic == null)
                {
                    saveAsActDic = new Dictionary<Type, Action<SampleContainer, HolderInfo>>()
                    {
                        { typeof(Dish), this.SaveAsDish },
                        { typeof(Dish60mm), this.SaveAsDish60mm },
                        { typeof(Microplate), this.SaveAsWellPlate },
                        { typeof(PreparedSlide), this.SaveAsSlides },
                        { typeof(CoverGlassChamber), this.SaveAsCoverGlassChamber },
                        { typeof(SlideWelledChamber), this.SaveAsSlideGlassChamber },
                    };
                }
                return this.saveAsActDic;
            }
        }

        /// <summary>
        /// サンプルコンテナ変更コマンド
        /// </summary>
        public ICommand ChangeSampleContainaerCommand
        {
            get
            {
                if (changeSampleContainaerCommand == null)
                {
                    // Runs ChangeSampleContainer only while the measurement status read from
                    // MeasurementViewModel is Idle.
                    changeSampleContainaerCommand = new RelayCommand(
                        () => {
                            this.ChangeSampleContainer();
                        },
                         () => { return ViewModels.MainViewModel.Current.MeasurementViewModel.MeasurementStatus == EMeasurementStatus.Idle; });
                }
                return changeSampleContainaerCommand;
            }
        }

        /// <summary>
        /// 新規追加コマンド実行
        /// </summary>
        private void SaveAsCommandCommand_Executed()
        {
            // SaveAs on the selected view model yields the new container. Its LegacyHashList is
            // cleared before the type-specific save method runs.
            var saveAsTarget = (SelectedSampleContainerViewModel as ISampleContainerVM).SaveAs();
            var holderInfo = mainViewModel.MeasurementContextViewModel.AttachmentProvider.HolderInfoList.First();
            saveAsTarget.LegacyHashList = null;
            // Each SaveAs method selects the new view model through a setter while IsEditMode is
            // still true. That setter's cancel runs CancelEditMode on the previous selection
            // before the new one becomes current.
            this.SaveAsActDic[saveAsTarget.GetType()]((saveAsTarget as SampleContainer), holderInfo);
            MessageBox.Show(
                    Application.Current.MainWindow,
                    "Has saved as a new record." + System.Environment.NewLine + " [" + (saveAsTarget as SampleContainer).ToString() + "]",
                    "Save As",
                    MessageBoxButton.OK,
                    MessageBoxImage.Asterisk);
            // Usually already false by now, because the selection setter's cancel cleared it.
            IsEditMode = false;
        }

        private void SaveAsDish(SampleContainer sc, HolderInfo holderInfo)
        {
            // IDs that fail to parse count as 0. Example: IDs 3, 12 and abc give 12, so the new
            // record gets 13. Max throws InvalidOperationException when the list is empty.
            var maxID = mainViewModel.EquipmentProvider.ContainersInformation.Dishes.Max(d =>
            {
                var id = 0;
                int.TryParse(d.ID_Number, out id);
                return id;
            });
            Dish saveAs = sc as Dish;
            // IsOriginalData false makes the new record deletable and editable through the delete
            // and commit checks.
            var vm = new DishInfoViewModel() { Source = saveAs, ID_Number = (maxID + 1).ToString(), IsOriginalData = false };
            vm.LensAccessWindowSize_mm = holderInfo.LensAccessWindowSize.X;
            // The empty suffix gives a file name ending in an underscore, such as
            // Dish_{Manufacturer}_{ProductID}_.xml, under the user configuration container folder.
            var ProtocolPath = GenSaveCotainerPath(FolderUtil.GetUserConfigurationContainer(), "Dish", saveAs, "", false);
            // SaveAsSampleContainerCommand receives an object array holding the container, the
            // target path and the Protocol folder kind, in that order.
            this.MainCommands.SaveAsSampleContainerCommand.Execute(new object[] { saveAs, ProtocolPath, ETargetFolder.Protocol });
            // The view model is added directly instead of through UpdateDishInfoViewModels, so it
            // already carries the numbered ID.
            this.DishInfoViewModels.Add(vm);
            this.DishInfoViewModel = vm;
        }

        private void SaveAsDish60mm(SampleContainer sc, HolderInfo holderInfo)
        {
            var maxID = mainViewModel.EquipmentProvider.ContainersInformation.Dish60mms.Max(d =>
            {
                var id = 0;
                int.TryParse(d.ID_Number, out id);
                return id;
            });
            Dish60mm saveAs = sc as Dish60mm;
            var vm = new DishInfoViewModel() { Source = saveAs, ID_Number = (maxID + 1).ToString(), IsOriginalData = false };
            vm.LensAccessWindowSize_mm = holderInfo.LensAccessWindowSize.X;
            // Same steps as SaveAsDish, with the prefix Dish60mm and numbering taken from
            // Dish60mms.
            var ProtocolPath = GenSaveCotainerPath(FolderUtil.GetUserConfigurationContainer(), "Dish60mm", saveAs, "", false);
            this.MainCommands.SaveAsSampleContainerCommand.Execute(new object[] { saveAs, ProtocolPath, ETargetFolder.Protocol });
            Dish60mmInfoViewModels.Add(vm);
            this.Dish60mmInfoViewModel = vm;
        }

        private void SaveAsSlides(SampleContainer sc, HolderInfo holderInfo)
        {
            var maxID = mainViewModel.EquipmentProvider.ContainersInformation.PreparedSlides.Max(d =>
            {
                var id = 0;
                int.TryParse(d.ID_Number, out id);
                return id;
            });
            PreparedSlide saveAs = sc as PreparedSlide;
            var vm = new SlidesInfoViewModel() { Source = saveAs, ID_Number = (maxID + 1).ToString(), IsOriginalData = false, LensAccessWindowSizeX_mm = holderInfo.LensAccessWindowSize.X, LensAccessWindowSizeY_mm = holderInfo.LensAccessWindowSize.Y };
            // The suffix is columns by rows. Example: 4 columns and 2 rows give 4x2, so the file
            // is PS_{Manufacturer}_{ProductID}_4x2.xml.
            var sufix = $"{saveAs.ColumnCount}x{saveAs.RowCount}";
            var ProtocolPath = GenSaveCotainerPath(FolderUtil.GetUserConfigurationContainer(), "PS", saveAs, sufix, false);
            this.MainCommands.SaveAsSampleContainerCommand.Execute(new object[] { saveAs, ProtocolPath, ETargetFolder.Protocol });
            this.SlidesInfoViewModels.Add(vm);
            this.SlidesInfoViewModel = vm;
        }

        private void SaveAsWellPlate(SampleContainer sc, HolderInfo holderInfo)
        {
            var maxID = mainViewModel.EquipmentProvider.ContainersInformation.WellPlates.Max(d =>
            {
                var id = 0;
                int.TryParse(d.ID_Number, out id);
                return id;
            });
            Microplate saveAs = sc as Microplate;
            var vm = new WellPlateInfoViewModel() { Source = saveAs, ID_Number = (maxID + 1).ToString(), IsOriginalData = false, LensAccessWindowSizeX_mm = holderInfo.LensAccessWindowSize.X, LensAccessWindowSizeY_mm = holderInfo.LensAccessWindowSize.Y };
            var sufix = $"{saveAs.ColumnCount}x{saveAs.RowCount}";
            // Well plates use the MP prefix with the same columns-by-rows suffix.
            var ProtocolPath = GenSaveCotainerPath(FolderUtil.GetUserConfigurationContainer(), "MP", saveAs, sufix, false);
            this.MainCommands.SaveAsSampleContainerCommand.Execute(new object[] { saveAs, ProtocolPath, ETargetFolder.Protocol });
            this.WellPlateInfoViewModels.Add(vm);
            this.WellPlateInfoViewModel = vm;
        }

        private void SaveAsCoverGlassChamber(SampleContainer sc, HolderInfo holderInfo)
        {
            var maxID = mainViewModel.EquipmentProvider.ContainersInformation.CoverGlassChambers.Max(d =>
            {
                var id = 0;
                int.TryParse(d.ID_Number, out id);
                return id;
            });
            CoverGlassChamber saveAs = sc as CoverGlassChamber;
            var vm = new CoverGlassChamberInfoViewModel() { Source = saveAs, ID_Number = (maxID + 1).ToString(), IsOriginalData = false, LensAccessWindowSizeX_mm = holderInfo.LensAccessWindowSize.X, LensAccessWindowSizeY_mm = holderInfo.LensAccessWindowSize.Y };
            var sufix = $"{saveAs.ColumnCount}x{saveAs.RowCount}";
            // Cover glass chambers use the CC prefix with the same suffix rule.
            var ProtocolPath = GenSaveCotainerPath(FolderUtil.GetUserConfigurationContainer(), "CC", saveAs, sufix, false);
            this.MainCommands.SaveAsSampleContainerCommand.Execute(new object[] { saveAs, ProtocolPath, ETargetFolder.Protocol });
            this.CoverGlassChamberInfoViewModels.Add(vm);
            this.CoverGlassChamberInfoViewModel = vm;
        }

        private void SaveAsSlideGlassChamber(SampleContainer sc, HolderInfo holderInfo)
        {
            // Numbering reads the CoverGlassChambers list, the same list the cover glass chamber
            // save uses.
            var maxID = mainViewModel.EquipmentProvider.ContainersInformation.CoverGlassChambers.Max(d =>
            {
                var id = 0;
                int.TryParse(d.ID_Number, out id);
                return id;
            });
            SlideWelledChamber saveAs = sc as SlideWelledChamber;
            var vm = new CoverGlassChamberInfoViewModel() { Source = saveAs, ID_Number = (maxID + 1).ToString(), IsOriginalData = false, LensAccessWindowSizeX_mm = holderInfo.LensAccessWindowSize.X, LensAccessWindowSizeY_mm = holderInfo.LensAccessWindowSize.Y };
            var sufix = $"{saveAs.ColumnCount}x{saveAs.RowCount}";
            // The SGC prefix marks the file, but the view model is added to the cover glass
            // chamber collection.
            var ProtocolPath = GenSaveCotainerPath(FolderUtil.GetUserConfigurationContainer(), "SGC", saveAs, sufix, false);
            this.MainCommands.SaveAsSampleContainerCommand.Execute(new object[] { saveAs, ProtocolPath, ETargetFolder.Protocol });
            this.CoverGlassChamberInfoViewModels.Add(vm);
            this.CoverGlassChamberInfoViewModel = vm;
        }

        /// <summary>
        /// UserConfigurationContainer以下に保存するXMLファイルパス作成
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="prefix"></param>
        /// <param name="item"></param>
        /// <param name="sufix"></param>
        /// <param name="overwrite"></param>
        /// <returns></returns>
        private string GenSaveCotainerPath(string folder, string prefix, SampleContainer item, string sufix = "", bool overwrite = false)
        {
            // The base name joins the prefix, manufacturer, product ID and suffix with
            // underscores. An empty suffix still leaves the trailing separator.
            string tmpBaseName = prefix + "_" + item.Manufacturer + "_" + item.ProductID + "_" + sufix;
            string dstPath = Path.Combine(folder, tmpBaseName + ".xml");
            if (!File.Exists(dstPath))
            {
                return dstPath;
            }
            // When the plain name exists, numbered names are tried from 1 upward. Example: if
            // X.xml and X_1.xml exist, X_2.xml is returned. With overwrite true, X_1.xml is
            // returned even if it exists.
            var id = 1;
            while (true)
            {
                dstPath = Path.Combine(folder, tmpBaseName + "_" + id + ".xml");
                if (!overwrite && File.Exists(dstPath))
                {
                    ++id;
                    continue;
                }
                else
                {
                    break;
                }
            }
            return dstPath;
        }

        /// <summary>
        /// 新規追加コマンドを実行可能かを判定する
        /// 編集モードにある場合に実行可能
        /// </summary>
        /// <returns>新規追加コマンドを実行可能か否か</returns>
        private bool SaveAsCommandCommand_CanExecute()
        {
            // Save-as is offered only in edit mode.
            return IsEditMode;
        }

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

        private void DeleteCommand_Executed()
        {
            // Delete on the selected view model returns the container to remove. The selection
            // must implement ISampleContainerVM.
            var deleteTarget = (SelectedSampleContainerViewModel as ISampleContainerVM).Delete();
            MessageBoxResult mr = MessageBoxResult.No;
            var text = "Dou you want to delete " + System.Environment.NewLine + "[" + deleteTarget.ToString() + "] ?";
            // mr is read right after Send, so only a result the callback delivers during Send
            // counts. If no receiver answers, mr stays No and nothing is deleted; any answer other
            // than No goes ahead.
            MessengerInstance.Send(new DialogMessage(this, text, r => { mr = r; })
            {
                Caption = "Delete Confirmation",
                Button = MessageBoxButton.YesNo,
                Icon = MessageBoxImage.Question
            });
            if (mr == MessageBoxResult.No)
            {
                return;
            }

            // Logs the refused deletion and shows a notice instead of removing the last record of
            // a type.
            Action<string> LogDataRequired = (str) =>
            {
                Provider.Current.WriteLog(
                            new OperationLog()
                            {
                                Information = "Can not delete record [" + str + "] from Dish information."
                            });
                MessengerInstance.Send(new DialogMessage(this, "Can not delete. Needs one or more of record.", r => { return; })
                {
                    Caption = "Sample Container Information",
                    Button = MessageBoxButton.OK,
                    Icon = MessageBoxImage.Asterisk
                });
            };

            // Each type keeps at least one record. Example: with 2 dishes, one is removed and 1
            // remains; with 1 dish, the removal is refused.
            if (deleteTarget.ContainerType == ESampleContainerType.Dish)
            {
                Dish target = deleteTarget as Dish;
                if (mainViewModel.EquipmentProvider.ContainersInformation.Dishes.Count() > 1)
                {
                    // The record is removed first. The rebuild then drops its view model, and both
                    // selections are cleared so nothing points at the removed record.
                    MainCommands.RemoveSampleContainerCommand.Execute(target);
                    UpdateDishInfoViewModels();
                    SelectedSampleContainerViewModel = null;
                    ViewModels.MainViewModel.Current.MeasurementContextViewModel.SelectedSampleContainer = null;
                    Provider.Current.WriteLog(
                        new OperationLog()
                        {
                            Information = "Delete Record [" + target.ToString() + "] from Dish information."
                        });
                }
                else
                {
                    LogDataRequired(target.ToString());
                }
            }
            if (deleteTarget.ContainerType == ESampleContainerType.Dish60mm)
            {
                Dish60mm target = deleteTarget as Dish60mm;
                if (mainViewModel.EquipmentProvider.ContainersInformation.Dish60mms.Count() > 1)
                {
                    MainCommands.RemoveSampleContainerCommand.Execute(target);
                    UpdateDish60mmInfoViewModels();
                    SelectedSampleContainerViewModel = null;
                    ViewModels.MainViewModel.Current.MeasurementContextViewModel.SelectedSampleContainer = null;
                    Provider.Current.WriteLog(
                        new OperationLog()
                        {
                            Information = "Delete Record [" + target.ToString() + "] from Dish information."
                        });
                }
                else
                {
                    LogDataRequired(target.ToString());
                }
            }
            if (deleteTarget.ContainerType == ESampleContainerType.Microplate)
            {
                Microplate target = deleteTarget as Microplate;
                if (mainViewModel.EquipmentProvider.ContainersInformation.WellPlates.Count() > 1)
                {
                    MainCommands.RemoveSampleContainerCommand.Execute(target);
                    UpdateWellPlateInfoViewModels();
                    SelectedSampleContainerViewModel = null;
                    ViewModels.MainViewModel.Current.MeasurementContextViewModel.SelectedSampleContainer = null;
                    Provider.Current.WriteLog(
                        new OperationLog()
                        {
                            Information = "Delete Record [" + target.ToString() + "] from Dish information."
                        });
                }
                else
                {
                    LogDataRequired(target.ToString());
                }
            }
            if (deleteTarget.ContainerType == ESampleContainerType.CoverGlassChamber)
            {
                CoverGlassChamber target = deleteTarget as CoverGlassChamber;
                if (mainViewModel.EquipmentProvider.ContainersInformation.CoverGlassChambers.Count() > 1)
                {
                    MainCommands.RemoveSampleContainerCommand.Execute(target);
                    UpdateCoverGlassChamberViewModels();
                    SelectedSampleContainerViewModel = null;
                    ViewModels.MainViewModel.Current.MeasurementContextViewModel.SelectedSampleContainer = null;
                    Provider.Current.WriteLog(
                            new OperationLog()
                            {
                                Information = "Delete Record [" + target.ToString() + "] from Dish information."
                            });
                }
                else
                {
                    LogDataRequired(target.ToString());
                }
            }
            // Prepared slides are detected with a type test rather than a ContainerType
            // comparison.
            if (deleteTarget is PreparedSlide)
            {
                PreparedSlide target = deleteTarget as PreparedSlide;
                if (mainViewModel.EquipmentProvider.ContainersInformation.PreparedSlides.Count() > 1)
                {
                    MainCommands.RemoveSampleContainerCommand.Execute(target);
                    this.UpdateSlidesInfoViewModels();
                    this.SelectedSampleContainerViewModel = null;
                    ViewModels.MainViewModel.Current.MeasurementContextViewModel.SelectedSampleContainer = null;
                    Provider.Current.WriteLog(
                        new OperationLog()
                        {
                            Information = "Delete Record [" + target.ToString() + "] from Dish information."
                        });
                }
                else
                {
                    LogDataRequired(target.ToString());
                }
            }
            // These three calls run after every branch, including a refused removal or a type none
            // of the blocks handle. Only a No answer in the dialog skips them.
            Welbetor.LS.ICM.OperationWindowICM.ViewModels.MainViewModel.Current.MeasurementContextViewModel.RegistSampleContainer();
            Welbetor.LS.ICM.OperationWindowICM.ViewModels.MainViewModel.Current.MainCommands.UpdateCommnads();
            Welbetor.LS.ICM.OperationWindowICM.ViewModels.MainViewModel.Current.ChangeProtocolMode(EProtocolStatus.ProtocolModeOff);
        }

        private bool DeleteCommand_CanExecute()
        {
            // Delete is offered only outside edit mode, with a container selected that is not
            // original data.
            return (!IsEditMode && SelectedSampleContainer != null && !SelectedSampleContainer.IsOriginalData);
        }

        #region public method
        private void ChangeSampleContainer()
        {
            // Its only step is the attachment lookup below.
            GetCurrentAttachment();
        }
        /// <summary>
        /// 現在のアタッチメントを取得
        /// </summary>
        private Attachment GetCurrentAttachment()
        {
            // Requires a loaded attachment; a null Attachment makes this line throw.
            var attachmentType = ViewModels.MainViewModel.Current.MeasurementContextViewModel.AttachmentProvider.Attachment.AttachmentType;
            var attachmentPid = Welbetor.LS.ICM.OperationWindowICM.ViewModels.MainViewModel.Current.MeasurementContextViewModel.AttachmentProvider.Attachment.ID;
            // Looks up the attachment record by both the type and the ID of the loaded attachment.
            return ViewModels.MainViewModel.Current.EquipmentProvider.AttachmentsInformation.GetAttachmentFromID(attachmentType, attachmentPid);
        }
        #endregion

        /// <summary>
        /// One entry in PropertyChangedNameDic. Act runs first, then DistPropertyChangedName is
        /// raised on this view model.
        /// </summary>
        private struct PropertyChangedAction
        {
            public Action Act;
            public string DistPropertyChangedName;
        }
    }
}
