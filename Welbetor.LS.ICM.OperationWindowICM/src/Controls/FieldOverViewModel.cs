/*
 * View model behind the field overview map. It holds the micrometre position of the single field
 * in the measurement's one area and keeps it within the limits of the current sample container.
 * Edits to XPos_um and YPos_um are checked with MapRestrictedModel and corrected when disallowed.
 * They are then handed to StageValueChanged, which converts the position to UI mesh coordinates,
 * writes the field back and tells RecSetViewModel how the area moved. Handlers subscribed in the
 * MeasurementViewModel setter recompute the limits when the well or calibration changes.
 * RecSetViewModel, MapViewModel and MapRestrictedModel must be assigned from outside before any
 * position changes.
 */
using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Input;

    using GalaSoft.MvvmLight;

using Welbetor.LS.ICM.OperationWindowICM.ViewModels;


using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Commands;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Model.ViewModels;
using System.Windows.Controls.Primitives;
using System.Windows.Controls;

    

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    public class FieldOverViewModel : ViewModelBase
    {
        /// <summary>
        /// Exposes the shared MainViewModel's commands so the view can bind to them through this
        /// model.
        /// </summary>
        public Welbetor.LS.ICM.OperationWindowICM.Commands.MainCommands MainCommands { get { return MainViewModel.Current.MainCommands; } }



        MapControlMode drawPointMode;
        public MapControlMode DrawPointMode { get { return drawPointMode; } }

        MeasurementViewModel measurementViewModel;

        /// <summary>
        /// Setting this subscribes five measurement events to the handlers below and forwards the
        /// view model to the click and restricted-area models, so the value must not be null.
        /// </summary>
        public MeasurementViewModel MeasurementViewModel
        {
            get { return measurementViewModel; }
            set
            {
                measurementViewModel = value;
                measurementViewModel.MeasurementStatusChanged += new EventHandler(measurementViewModel_MeasurementStatusChanged);
                measurementViewModel.CurrentWellChanged += new EventHandler(measurementViewModel_CurrentWellChanged);
                measurementViewModel.MeasurementSettingReloaded += new EventHandler(measurementViewModel_MeasurementSettingReloaded);
                measurementViewModel.OneAreaChanged += new EventHandler(measurementViewModel_OneAreaChanged);
                measurementViewModel.CalibRatioChanged += new EventHandler(measurementViewModel_CalibRatioChanged);
                MapClickViewModel.MeasurementViewModel = measurementViewModel;
                MapRestrictedShowModel.MeasurementViewModel = measurementViewModel;
            }

        }

        void measurementViewModel_MeasurementStatusChanged(object sender, EventArgs e)
        {
            // The add command's CanExecute requires the measurement status to be Idle, so a status
            // change must query it again.
            addOneFieldForRecCommand.RaiseCanExecuteChanged();
        }

        void measurementViewModel_MeasurementSettingReloaded(object sender, EventArgs e)
        {
            // After a settings reload, a stored position outside the allowed area is reset by
            // assigning 0 to X and then to Y. Each assignment goes through its setter, so each is
            // itself checked and corrected against the limits.
            if (!MapRestrictedModel.IsEnableMoveOneArea(OneField.X, OneField.Y))
            {
                XPos_um = 0.0M;
                YPos_um = 0.0M;
                return;
            }
            XPos_um = OneField.X;
            YPos_um = OneField.Y;
        }

        MapMode mapMode;
        /// <summary>
        /// Any assignment makes the click overlay visible, whatever the mode.
        /// </summary>
        public MapMode MapMode { get { return mapMode; } set { mapMode = value;  MapClickViewModel.Visibility = Visibility.Visible; } }
        
        /// <summary>
        /// This is read through the measurement view model, so it throws until MeasurementViewModel
        /// has been set.
        /// </summary>
        public MeasurementContextViewModel MeasurementContextViewModel { get { return measurementViewModel.SourceMeasurementContextViewModel; } }

        public MapViewModel MapViewModel { get; set; }



        RecSetViewModel recSetViewModel;
        public RecSetViewModel RecSetViewModel { get { return recSetViewModel; } set { recSetViewModel = value; } }

        MapClickViewModel mapClickViewModel;
        public MapClickViewModel MapClickViewModel { get { return mapClickViewModel; } set { mapClickViewModel = value; } }
        
     
        MapRestrictedShowModel mapRestrictedShowModel;
        public MapRestrictedShowModel MapRestrictedShowModel { get { return mapRestrictedShowModel; } set { mapRestrictedShowModel = value; } }
 
        MapDishViewModel mapDishViewModel;
        public MapDishViewModel MapDishViewModel { get { return mapDishViewModel; } set { mapDishViewModel = value; } }
        
        MapUISizeModel mUISModel;
        public MapUISizeModel MUISModel 
        {
            get
            {
                return mUISModel;
            }
            set 
            {   mUISModel = value;
                mapClickViewModel.MUISModel = mUISModel;
                MapRestrictedShowModel.MapUISizeModel = mUISModel;
                // Scale is 130 divided by the map's pixel size. For example, a MapViewUISize_Pixel
                // of 260 gives 0.5, and 65 gives 2.
                Scale = 130d / mUISModel.MapViewUISize_Pixel;
            }
      
        }
        MapRestrictedModel mapRestrictedModel;
        public MapRestrictedModel MapRestrictedModel
        {
            get { return mapRestrictedModel; }
            set
            {
                mapRestrictedModel = value;
                MapClickViewModel.MapRestrictedModel = mapRestrictedModel;
                MapRestrictedShowModel.MapRestrictedModel = mapRestrictedModel;
            }
        }

        /// <summary>
        /// Reads the imaging protocol of the measurement's source settings; OneField's getter reads
        /// its field through this path.
        /// </summary>
        public ImagingProtocol MeasurementSetting { get { return MeasurementViewModel.SourceMesurementSettingArias.Target.Imaging.Protocol; } }
        /// <summary>
        /// Maps the flag to a stack mode: true selects ZStack and false selects Snap. The getter
        /// reports true only for ZStack, so any other StackMode reads as false.
        /// </summary>
        public bool CanPreviewZ { get { return MeasurementContextViewModel.StackMode == StackMode.ZStack; } set { MeasurementContextViewModel.StackMode = value ? StackMode.ZStack : StackMode.Snap; } }


        public Field OneField
        {
            // First throws InvalidOperationException if the one area has no fields. The getter
            // reads the protocol's OneArea, while the setter writes the measurement view model's
            // OneArea and then calls UpdateOneArea.
            get { return MeasurementSetting.OneArea.Fields.First(); }
            set
            {
                MeasurementViewModel.OneArea.Fields[0] = value;
                MeasurementViewModel.UpdateOneArea();
            }
        }

        void measurementViewModel_OneAreaChanged(object sender, EventArgs e)
        {
            // The setters ignore a value equal to the current field position, so these assignments
            // change nothing when the values match. The explicit notifications below are what
            // refresh the bound position after the area changes.
            this.XPos_um = OneField.X;
            this.YPos_um = OneField.Y;

            this.RaisePropertyChanged("XPos_um");
            this.RaisePropertyChanged("YPos_um");
        }

        public decimal XPos_um
        {
            get { return OneField.X;}
            set
            {
                // A value equal to the current X returns without moving the field or raising
                // notifications.
                if (value != OneField.X)
                {
                    // The new X is checked together with the current Y. If the pair lies outside
                    // the allowed area, CorrectionOneAreaPosition supplies a corrected pair. When
                    // that returns null, the field does not move.
                    if (MapRestrictedModel.IsEnableMoveOneArea(value, YPos_um))
                    {
                        StageValueChanged(value, YPos_um);
                    }
                    else
                    {
                        Coord<decimal> result = MapRestrictedModel.CorrectionOneAreaPosition(value, YPos_um);
                        if (result != null)
                        {
                            StageValueChanged(result.X,result.Y);
                        }
                    }

                    // Notifications are raised even when nothing moved, so a binding that supplied
                    // a rejected value reads back the field's current position.
                    this.RaisePropertyChanged("XPos_um");
                    this.RaisePropertyChanged("YPos_um");
                }
            }
        }

        public decimal YPos_um
        {
            get { return OneField.Y; }
            set
            {
                if (value != OneField.Y)
                {
                    // Mirrors the X setter, pairing the current X with the new Y.
                    if (MapRestrictedModel.IsEnableMoveOneArea(XPos_um, value))
                    {
                        StageValueChanged(XPos_um, value);
                    }
                    else
                    {
                        Coord<decimal> result = MapRestrictedModel.CorrectionOneAreaPosition(XPos_um, value);
                        if (result != null)
                        {
                            StageValueChanged(result.X, result.Y);
                        }
                    }
                    this.RaisePropertyChanged("XPos_um");
                    this.RaisePropertyChanged("YPos_um");
                }
            }
        }

        /// <summary>
        /// Order matters here. The mesh position is read before the field changes; the micrometre
        /// position is then converted to UI coordinates and written back through OneField, which
        /// runs UpdateOneArea. Only after that is the new mesh position read, so RecSetViewModel
        /// receives the before and after points of the same move.
        /// </summary>
        private void StageValueChanged(decimal sPosX, decimal sPosY)
        {
            System.Windows.Point before, after;

            Field field = OneField;
           
            before = new System.Windows.Point() { X = field.GetMesh().X, Y = field.GetMesh().Y };

            field.X = sPosX;
            field.Y = sPosY;

            // Field positions are decimal micrometres; they are converted to double for the
            // conversion into UI coordinates.
            Point stagePoint = new Point() { X = (double)OneField.X, Y = (double)OneField.Y };
          
            MUISModel.Calc_um_To_UI(ref field, stagePoint);

            OneField = field;
            after = new System.Windows.Point() { X = field.GetMesh().X, Y = field.GetMesh().Y };

            RecSetViewModel.MoveAreaFieldOverVIew(before, after);

            // Bound buttons query both acquisition commands' CanExecute again, now with the new
            // position in place.
            MainViewModel.Current.MainCommands.StartOneClickAcquision.RaiseCanExecuteChanged();
            MainViewModel.Current.MainCommands.StartSnapSingleAcquisionCommand.RaiseCanExecuteChanged();

        }
       
        #region 移動限界XY値

        /// <summary>
        /// These four limits are written only by SetMapRestrict, from the sample container's
        /// minimum and maximum lengths.
        /// </summary>
        decimal xPosMin;
         public decimal XPosMin
         {
             get
             {
                 return this.xPosMin;
             }

             set
             {
                     xPosMin = value;
                     
                     this.RaisePropertyChanged("XPosMin");
             }
         }

         decimal xPosMax;
         public decimal XPosMax
         {
             get
             {
                 return this.xPosMax;
             }

             set
             {
                     xPosMax = value;

                     this.RaisePropertyChanged("XPosMax");
             }
         }
         decimal yPosMin;
         public decimal YPosMin
         {
             get
             {
                 return this.yPosMin;
             }

             set
             {
                     yPosMin = value;

                     this.RaisePropertyChanged("YPosMin");
             }
         }
         decimal yPosMax;
         public decimal YPosMax
         {
             get
             {
                 return this.yPosMax;
             }

             set
             {
                     yPosMax = value;

                     this.RaisePropertyChanged("YPosMax");
             }
         }

         /// <summary>
         /// Starts at 1 and is replaced whenever MUISModel is assigned.
         /// </summary>
         double scale=1;
         public double Scale
         {
             get
             {
                 return this.scale;
             }

             set
             {
                     scale = value;

                     this.RaisePropertyChanged("Scale");
           
             }
         }
        #endregion

        public FieldOverViewModel()
        {
            // MapClickViewModel and MapRestrictedShowModel must exist before the MUISModel,
            // MapRestrictedModel or MeasurementViewModel setters run, because those setters
            // configure them.
            MapClickViewModel = new MapClickViewModel();

            MapClickViewModel.ArrowButtonImageAquCompleted += new EventHandler(MapClickViewModel_ArrowButtonImageAquCompleted);

            MapDishViewModel = new MapDishViewModel();

            MapRestrictedShowModel = new MapRestrictedShowModel();
        }

        private void MapClickViewModel_ArrowButtonImageAquCompleted(object sender, EventArgs e)
        {
            // The positions are read from the sender, the MapClickViewModel subscribed in the
            // constructor. They are passed on so the rec set follows a move made with the arrow
            // buttons.
            Point before = (sender as MapClickViewModel).BeforePosition;
            Point after = (sender as MapClickViewModel).AfterPosition;
            RecSetViewModel.MoveAreaFieldOverVIew(before,after);
        }


        public void UpdateCommands()
        {
            addOneFieldForRecCommand.RaiseCanExecuteChanged();
        }







        public decimal Ratio
        {
            // Reads and writes SlideRatio on the measurement context's preview data, so
            // MeasurementViewModel must be set first.
            get { return MeasurementContextViewModel.MeasurementPrevirewData.SlideRatio; }
            set { MeasurementContextViewModel.MeasurementPrevirewData.SlideRatio = value; RaisePropertyChanged("Ratio"); }
        }
        public void MapRestrictChanged(object sender, EventArgs e)
        {
            SetMapRestrict();
        }
        void measurementViewModel_CurrentWellChanged(object sender, EventArgs e)
        {
            SetMapRestrict();
        }

        void measurementViewModel_CalibRatioChanged(object sender, EventArgs e)
        {
            SetMapRestrict();
            MeasurementViewModel.UpdateOneArea();
        }

        /// <summary>
        /// Recomputes the movement limits for the current well. The restricted-area display is
        /// refreshed and the current well's restriction is loaded. The container's minimum and
        /// maximum lengths then become XPosMin through YPosMax.
        /// </summary>
        private void SetMapRestrict()
        {
            MapRestrictedShowModel.SetMapRestricted();
            
            MapRestrictedModel.GetRestrictOfCurrentWell();

            Coord<decimal> max = MapRestrictedModel.GetSampleContainerLimitLenghtMax();
            Coord<decimal> min = MapRestrictedModel.GetSampleContainerLimitLenghtMin();

            XPosMin = min.X;
            XPosMax = max.X;
            YPosMin = min.Y;
            YPosMax = max.Y;

            // A position outside the new limits is corrected, unless the container's X length in
            // MUISModel is zero. If the correction returns null, the field stays where it is.
            if (MapRestrictedModel.IsEnableMoveOneArea(this.XPos_um,this.YPos_um) == false
                && MUISModel.SCLenghtX_um != 0)
            {

                Coord<decimal> result = MapRestrictedModel.CorrectionOneAreaPosition(XPos_um, YPos_um);
                if (result != null)
                {


                    StageValueChanged(result.X, result.Y);
                    
                }
                
                this.RaisePropertyChanged("XPos_um");
                this.RaisePropertyChanged("YPos_um");

            }
            // Notifications are raised in every case, so bindings pick up the position after the
            // limits change.
            this.RaisePropertyChanged("XPos_um");
            this.RaisePropertyChanged("YPos_um");
        }


    


        DelegateCommand addOneFieldForRecCommand;
        public ICommand AddOneFieldForRecCommand
        {
            get
            {
                if (addOneFieldForRecCommand == null)
                {
                    // Created lazily on first access, with CanAddOneFieldForRec as its CanExecute.
                    addOneFieldForRecCommand = new DelegateCommand(AddOneFieldForRecCommand_Execute, CanAddOneFieldForRec);
                }
                return addOneFieldForRecCommand;
            }
        }

        
        public void AddOneFieldForRecCommand_Execute()
        {

            // Adds the current field to the rec set, then switches the map into RecSet mode.
            this.RecSetViewModel.AddOneFieldForRec();
            this.MapViewModel.MapMode = MapMode.RecSet;
        }

        public bool CanAddOneFieldForRec()
        {
           
            // Adding is allowed only when a measurement view model exists, a sample container is
            // selected, an objective lens is current and the measurement is Idle. The && chain
            // stops at the first false test, so no member is read from a null view model.
            return MeasurementViewModel != null && MeasurementViewModel.SourceMeasurementContextViewModel.SelectedSampleContainer != null
                && MeasurementViewModel.CurrentObjectiveLens != null && MeasurementViewModel.MeasurementStatus == EMeasurementStatus.Idle;
        }

    }
}
