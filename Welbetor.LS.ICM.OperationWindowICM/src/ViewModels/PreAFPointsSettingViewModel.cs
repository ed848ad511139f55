/*
 * Drives a dialog that picks the wells used as pre-autofocus prediction points on a plate, either
 * placed automatically or chosen by hand. Two WellPlateViewModel instances are kept: the committed
 * one behind ParamWellPlateViewModel and a working copy behind EditWellPlateViewModel that the
 * dialog edits. "OK" copies the working copy onto the committed one, and any other dialog
 * parameter restores the mode and manual selection saved when the dialog opened. Automatic
 * placement runs three steps in a fixed order: trim fully ignored edge rows and columns, lay a
 * grid of points from per-plate spacing tables, then move points that fell on ignored wells to
 * usable neighbours in the same quadrant. The intermediate results of those steps live in the
 * static pointMap entry for the plate's well count, so every step and every instance working on
 * that plate size shares them.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.Controls;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;


namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// Holds the dialog mode, the two plate copies and the manual-selection snapshots. The cancel
    /// branch of PreAfPointsSettingDialogCommand restores what DialogShowInitialize saved, so
    /// DialogShowInitialize has to run when the dialog opens.
    /// </summary>
    public class PreAFPointsSettingViewModel : ViewModelBase
    {
        /// <summary>
        /// Spacing tables for one plate size. Each dictionary is keyed by the number of available
        /// rows or columns and gives the 1-based positions, counted from the first available row or
        /// column, where points go. Row tables keep the position in the first element of each pair
        /// and column tables in the second; ArrangementPredictionAFPointsBasicLayout reads only
        /// those elements.
        /// </summary>
        internal class layoutAdjustmentTbl
        {
            /// <summary>
            /// Keyed by availRowNum; the array length is the number of point rows, 4 for a 96-well
            /// plate and 7 for 384 or 1536. With all 8 rows of a 96-well plate available, the
            /// points fall in rows 1, 3, 6 and 8.
            /// </summary>
            internal Dictionary<int, int[,]> rowSpan;
            /// <summary>
            /// Keyed by availColNum. With all 12 columns of a 96-well plate available, the points
            /// fall in columns 1, 4, 7, 9 and 12, giving 4 × 5 = 20 points in total, which matches
            /// rowPoints × colPoints in pointMap.
            /// </summary>
            internal Dictionary<int, int[,]> colSpan;
        }

        //dependent on well plate
        internal readonly Dictionary<int, layoutAdjustmentTbl> layoutAdjustmentMap = new Dictionary<int, layoutAdjustmentTbl>()
        {
            {96, new layoutAdjustmentTbl() {
                rowSpan = new Dictionary<int, int[,]>()
                {
                    { 8, new int[,]{ {1,1}, {3, 1}, {6,1}, {8,1}} },
                    { 7, new int[,]{ {1,1}, {3, 1}, {5,1}, {7,1}} },
                    { 6, new int[,]{ {1,1}, {3, 1}, {4,1}, {6,1}} },
                    { 5, new int[,]{ {1,1}, {2, 1}, {4,1}, {5,1}} },
                    { 4, new int[,]{ {1,1}, {2, 1}, {3,1}, {4,1}} },
                },
                colSpan = new Dictionary<int, int[,]>()
                {
                    { 12, new int[,]{ {1,1}, {1,4}, {1,7}, {1,9}, {1,12}} },
                    { 11, new int[,]{ {1,1}, {1,3}, {1,6}, {1,8}, {1,11}} },
                    { 10, new int[,]{ {1,1}, {1,3}, {1,6}, {1,8}, {1,10}} },
                    { 9, new int[,]{ {1,1}, {1,3}, {1,5}, {1,7}, {1,9}} },
                    { 8, new int[,]{ {1,1}, {1,3}, {1,4}, {1,6}, {1,8}} },
                    { 7, new int[,]{ {1,1}, {1,2}, {1,4}, {1,6}, {1,7}} },
                    { 6, new int[,]{ {1,1}, {1,2}, {1,4}, {1,5}, {1,6}} },
                    { 5, new int[,]{ {1,1}, {1,2}, {1,3}, {1,4}, {1,5}} },
                }
            }},
            {384, new layoutAdjustmentTbl() {
                rowSpan = new Dictionary<int, int[,]>()
                {
                    { 16, new int[,]{ {1,1}, {4, 1}, {6,1}, {9,1}, {11,1}, {13,1}, {16, 1}} },
                    { 15, new int[,]{ {1,1}, {3, 1}, {5,1}, {8,1}, {10,1}, {13,1}, {15, 1}} },
                    { 14, new int[,]{ {1,1}, {3, 1}, {5,1}, {8,1}, {10,1}, {12,1}, {14, 1}} },
                    { 13, new int[,]{ {1,1}, {3, 1}, {5,1}, {7,1}, {9, 1}, {11,1}, {13,1}} },
                    { 12, new int[,]{ {1,1}, {3, 1}, {5,1}, {6,1}, {8, 1}, {10,1}, {12,1}} },
                    { 11, new int[,]{ {1,1}, {3, 1}, {5,1}, {6,1}, {7, 1}, {9, 1}, {11,1}} },
                    { 10, new int[,]{ {1,1}, {2, 1}, {4,1}, {5,1}, {7, 1}, {9, 1}, {10,1}} },
                    { 9, new int[,]{ {1,1}, {2, 1}, {4,1}, {5,1}, {6, 1}, {8, 1}, {9,1}} },
                    { 8, new int[,]{ {1,1}, {2, 1}, {3,1}, {5,1}, {6, 1}, {7, 1}, {8,1}} },
                    { 7, new int[,]{ {1,1}, {2, 1}, {3,1}, {4,1}, {5, 1}, {6, 1}, {7,1}} },
                },
                colSpan = new Dictionary<int, int[,]>()
                {
                    { 24, new int[,]{ {1,1}, {1,5}, {1,9}, {1,13}, {1,16}, {1,20}, {1, 24}} },
                    { 23, new int[,]{ {1,1}, {1,4}, {1,8}, {1,12}, {1,16}, {1,20}, {1, 23}} },
                    { 22, new int[,]{ {1,1}, {1,4}, {1,7}, {1,11}, {1,15}, {1,19}, {1, 22}} },
                    { 21, new int[,]{ {1,1}, {1,4}, {1,7}, {1,11}, {1,15}, {1,18}, {1, 21}} },
                    { 20, new int[,]{ {1,1}, {1,4}, {1,7}, {1,10}, {1,14}, {1,17}, {1, 20}} },
                    { 19, new int[,]{ {1,1}, {1,4}, {1,7}, {1,10}, {1,13}, {1,16}, {1, 19}} },
                    { 18, new int[,]{ {1,1}, {1,4}, {1,7}, {1,9}, {1,12}, {1,15}, {1, 18}} },
                    { 17, new int[,]{ {1,1}, {1,4}, {1,7}, {1,9}, {1,11}, {1, 14}, {1, 17}} },
                    { 16, new int[,]{ {1,1}, {1,4}, {1,6}, {1,8}, {1, 11}, {1, 13}, {1, 16}} },
                    { 15, new int[,]{ {1,1}, {1,4}, {1,6}, {1,8}, {1, 10}, {1, 12}, {1, 15}} },
                    { 14, new int[,]{ {1,1}, {1,3}, {1,5}, {1,7}, {1, 10}, {1, 12}, {1, 14}} },
                    { 13, new int[,]{ {1,1}, {1,3}, {1,5}, {1,7}, {1, 9}, {1, 11}, {1, 13}} },
                    { 12, new int[,]{ {1,1}, {1,3}, {1,5}, {1,6}, {1, 8}, {1, 10}, {1, 12}} },
                    { 11, new int[,]{ {1,1}, {1,3}, {1,5}, {1,6}, {1, 8}, {1, 9}, {1, 11}} },
                    { 10, new int[,]{ {1,1}, {1,3}, {1,4}, {1,5}, {1, 7}, {1, 8}, {1, 10}} },
                    { 9, new int[,]{ {1,1}, {1,2}, {1,4}, {1,5}, {1, 6}, {1, 8}, {1, 9}} },
                    { 8, new int[,]{ {1,1}, {1,2}, {1,3}, {1,5}, {1, 6}, {1, 7}, {1, 8}} },
                    { 7, new int[,]{ {1,1}, {1,2}, {1,3}, {1,4}, {1, 5}, {1, 6}, {1, 7}} },
                }
            }},
            {1536, new layoutAdjustmentTbl() {
                rowSpan = new Dictionary<int, int[,]>()
                {
                    { 32, new int[,]{ {1,1}, {7, 1}, {12,1}, {17,1}, {22,1}, {27,1}, {32,1}} },
                    { 31, new int[,]{ {1,1}, {6, 1}, {11,1}, {15,1}, {21,1}, {26,1}, {31,1}} },
                    { 30, new int[,]{ {1,1}, {6, 1}, {10,1}, {15,1}, {20,1}, {25,1}, {30,1}} },
                    { 29, new int[,]{ {1,1}, {6, 1}, {10,1}, {15,1}, {20,1}, {24,1}, {29,1}} },
                    { 28, new int[,]{ {1,1}, {5, 1}, {10,1}, {14,1}, {19,1}, {23,1}, {28,1}} },
                    { 27, new int[,]{ {1,1}, {5, 1}, {10,1}, {14,1}, {18,1}, {23,1}, {27,1}} },
                    { 26, new int[,]{ {1,1}, {5, 1}, {9, 1}, {13,1}, {18,1}, {22,1}, {26,1}} },
                    { 25, new int[,]{ {1,1}, {5, 1}, {9, 1}, {13,1}, {17,1}, {21,1}, {25,1}} },
                    { 24, new int[,]{ {1,1}, {5, 1}, {9, 1}, {12,1}, {16,1}, {20,1}, {24,1}} },
                    { 23, new int[,]{ {1,1}, {5, 1}, {8, 1}, {12,1}, {16,1}, {19,1}, {23,1}} },
                    { 22, new int[,]{ {1,1}, {5, 1}, {8, 1}, {11,1}, {15,1}, {18,1}, {22,1}} },
                    { 21, new int[,]{ {1,1}, {4, 1}, {8, 1}, {11,1}, {14,1}, {18,1}, {21,1}} },
                    { 20, new int[,]{ {1,1}, {4, 1}, {7, 1}, {11,1}, {14,1}, {17,1}, {20,1}} },
                    { 19, new int[,]{ {1,1}, {4, 1}, {7, 1}, {10,1}, {13,1}, {16,1}, {19,1}} },
                    { 18, new int[,]{ {1,1}, {4, 1}, {7, 1}, {9, 1}, {12, 1}, {15,1}, {18,1}} },
                    { 17, new int[,]{ {1,1}, {4, 1}, {6, 1}, {9, 1}, {12, 1}, {14,1}, {17,1}} },
                    { 16, new int[,]{ {1,1}, {4, 1}, {6, 1}, {8, 1}, {11, 1}, {13,1}, {16,1}} },
                    { 15, new int[,]{ {1,1}, {3, 1}, {6, 1}, {8, 1}, {10,1}, {13,1}, {15, 1}} },
                    { 14, new int[,]{ {1,1}, {3, 1}, {5, 1}, {7, 1}, {10, 1}, {12,1}, {14,1}} },
                    { 13, new int[,]{ {1,1}, {3, 1}, {5, 1}, {7, 1}, {9, 1}, {11,1}, {13,1}} },
                    { 12, new int[,]{ {1,1}, {3, 1}, {5, 1}, {6, 1}, {8, 1}, {10,1}, {12,1}} },
                    { 11, new int[,]{ {1,1}, {3, 1}, {5, 1}, {6, 1}, {7, 1}, {9, 1}, {11,1}} },
                    { 10, new int[,]{ {1,1}, {3, 1}, {4, 1}, {6, 1}, {7, 1}, {8, 1}, {10,1}} },
                    { 9, new int[,]{ {1,1}, {2, 1}, {4, 1}, {5, 1}, {6, 1}, {8, 1}, {9, 1}} },
                    { 8, new int[,]{ {1,1}, {2, 1}, {3, 1}, {5, 1}, {6, 1}, {7, 1}, {8, 1}} },
                    { 7, new int[,]{ {1,1}, {2, 1}, {3, 1}, {4, 1}, {5, 1}, {6, 1}, {7, 1}} },
                },
                colSpan = new Dictionary<int, int[,]>()
                {
                    { 48, new int[,]{ {1,1}, {1,9}, {1,17}, {1,25}, {1,32}, {1,40}, {1, 48}} },
                    { 47, new int[,]{ {1,1}, {1,9}, {1,16}, {1,24}, {1,31}, {1,39}, {1, 47}} },
                    { 46, new int[,]{ {1,1}, {1,9}, {1,16}, {1,23}, {1,31}, {1,38}, {1, 46}} },
                    { 45, new int[,]{ {1,1}, {1,8}, {1,15}, {1,23}, {1,30}, {1,38}, {1, 45}} },
                    { 44, new int[,]{ {1,1}, {1,8}, {1,15}, {1,23}, {1,30}, {1,37}, {1, 44}} },
                    { 43, new int[,]{ {1,1}, {1,8}, {1,15}, {1,22}, {1,29}, {1,36}, {1, 43}} },
                    { 42, new int[,]{ {1,1}, {1,8}, {1,15}, {1,21}, {1,28}, {1,35}, {1, 42}} },
                    { 41, new int[,]{ {1,1}, {1,8}, {1,14}, {1,21}, {1,28}, {1,34}, {1, 41}} },
                    { 40, new int[,]{ {1,1}, {1,7}, {1,14}, {1,20}, {1,27}, {1,34}, {1, 40}} },
                    { 39, new int[,]{ {1,1}, {1,7}, {1,14}, {1,20}, {1,26}, {1,33}, {1, 39}} },
                    { 38, new int[,]{ {1,1}, {1,7}, {1,13}, {1,20}, {1,26}, {1,32}, {1, 38}} },
                    { 37, new int[,]{ {1,1}, {1,7}, {1,13}, {1,19}, {1,25}, {1,31}, {1, 37}} },
                    { 36, new int[,]{ {1,1}, {1,7}, {1,13}, {1,18}, {1,24}, {1,30}, {1, 36}} },
                    { 35, new int[,]{ {1,1}, {1,7}, {1,12}, {1,18}, {1,24}, {1,29}, {1, 35}} },
                    { 34, new int[,]{ {1,1}, {1,6}, {1,12}, {1,17}, {1,23}, {1,29}, {1, 34}} },
                    { 33, new int[,]{ {1,1}, {1,6}, {1,12}, {1,17}, {1,22}, {1,28}, {1, 33}} },
                    { 32, new int[,]{ {1,1}, {1,6}, {1,11}, {1,17}, {1,22}, {1,27}, {1, 32}} },
                    { 31, new int[,]{ {1,1}, {1,6}, {1,11}, {1,16}, {1,21}, {1,26}, {1, 31}} },
                    { 30, new int[,]{ {1,1}, {1,6}, {1,11}, {1,15}, {1,20}, {1,25}, {1, 30}} },
                    { 29, new int[,]{ {1,1}, {1,6}, {1,10}, {1,15}, {1,20}, {1,24}, {1, 29}} },
                    { 28, new int[,]{ {1,1}, {1,6}, {1,10}, {1,15}, {1,19}, {1,23}, {1, 28}} },
                    { 27, new int[,]{ {1,1}, {1,5}, {1,10}, {1,14}, {1,18}, {1,23}, {1, 27}} },
                    { 26, new int[,]{ {1,1}, {1,5}, {1,9}, {1,14}, {1,18}, {1,22}, {1, 26}} },
                    { 25, new int[,]{ {1,1}, {1,5}, {1,9}, {1,13}, {1,17}, {1,21}, {1, 25}} },
                    { 24, new int[,]{ {1,1}, {1,5}, {1,9}, {1,12}, {1,16}, {1,20}, {1, 24}} },
                    { 23, new int[,]{ {1,1}, {1,5}, {1,8}, {1,12}, {1,16}, {1,19}, {1, 23}} },
                    { 22, new int[,]{ {1,1}, {1,4}, {1,8}, {1,12}, {1,15}, {1,19}, {1, 22}} },
                    { 21, new int[,]{ {1,1}, {1,4}, {1,8}, {1,11}, {1,14}, {1,18}, {1, 21}} },
                    { 20, new int[,]{ {1,1}, {1,4}, {1,7}, {1,11}, {1,14}, {1,17}, {1, 20}} },
                    { 19, new int[,]{ {1,1}, {1,4}, {1,7}, {1,10}, {1,13}, {1,16}, {1, 19}} },
                    { 18, new int[,]{ {1,1}, {1,4}, {1,7}, {1,9}, {1,12}, {1,15}, {1, 18}} },
                    { 17, new int[,]{ {1,1}, {1,4}, {1,6}, {1,9}, {1,11}, {1,14}, {1, 17}} },
                    { 16, new int[,]{ {1,1}, {1,4}, {1,6}, {1,9}, {1,11}, {1,13}, {1, 16}} },
                    { 15, new int[,]{ {1,1}, {1,3}, {1,5}, {1,8}, {1,10}, {1,13}, {1, 15}} },
                    { 14, new int[,]{ {1,1}, {1,3}, {1,5}, {1,8}, {1,10}, {1,12}, {1, 14}} },
                    { 13, new int[,]{ {1,1}, {1,3}, {1,5}, {1,7}, {1,9}, {1,11}, {1, 13}} },
                    { 12, new int[,]{ {1,1}, {1,3}, {1,5}, {1,6}, {1,8}, {1,10}, {1, 12}} },
                    { 11, new int[,]{ {1,1}, {1,3}, {1,4}, {1,6}, {1,8}, {1,9}, {1, 11}} },
                    { 10, new int[,]{ {1,1}, {1,3}, {1,4}, {1,6}, {1,7}, {1,8}, {1, 10}} },
                    { 9, new int[,]{ {1,1}, {1,2}, {1,4}, {1,5}, {1,6}, {1,8}, {1, 9}} },
                    { 8, new int[,]{ {1,1}, {1,2}, {1,3}, {1,5}, {1,6}, {1,7}, {1, 8}} },
                    { 7, new int[,]{ {1,1}, {1,2}, {1,3}, {1,4}, {1,5}, {1,6}, {1, 7}} },

                }
            }}
        };

        /// <summary>
        /// Row and column steps for the upper-left pattern. Subtracting entry 0 from entries 1 to 3
        /// gives the offsets (0,+1), (+1,0) and (+1,+1), that is right, down and down-right from
        /// the well being searched.
        /// </summary>
        List<int> B_indexMapX = new List<int>() { 1, 1, 2, 2 };
        List<int> B_indexMapY = new List<int>() { 1, 2, 1, 2 };
        /// <summary>
        /// Row offsets for the bottom patterns. Entries 1 to 3 are 0, -1 and -1, so the search goes
        /// up instead of down. Entry 0 is replaced with availRowNum on every adjustment pass.
        /// </summary>
        List<int> B_indexMapRow = new List<int>() { 9, 0, -1, -1 };
        /// <summary>
        /// Column offsets for the right-hand patterns. Entries 1 to 3 are -1, 0 and -1, so the
        /// search goes left. Together with the row list, the bottom-right pattern steps left, up
        /// and up-left.
        /// </summary>
        List<int> B_indexMapCol = new List<int>() { 9, -1, 0, -1 };

        /// <summary>
        /// Working copy of the manual selection, with one fresh button per enabled well holding
        /// only Row, Col and an enabled Well. It is filled through the ManualWellBtnViewModels
        /// setter and applied to the edit plate by SetPredictionAFPointsManual.
        /// </summary>
        readonly ObservableCollection<WellBtnViewModel> manualWellBtnViewModels = new ObservableCollection<WellBtnViewModel>();
        /// <summary>
        /// Snapshot of manualWellBtnViewModels taken by DialogShowInitialize; the cancel branch of
        /// the dialog command restores the manual selection from it.
        /// </summary>
        readonly ObservableCollection<WellBtnViewModel> cancelManualWellBtnViewModels = new ObservableCollection<WellBtnViewModel>();

        /// <summary>
        /// Committed plate. It is created lazily by its property or replaced by
        /// LoadParamWellPlateViewModel, and on OK the edit plate's state is cloned into it.
        /// </summary>
        private WellPlateViewModel paramWellPlateViewModel;
        /// <summary>
        /// Plate shown and edited in the dialog, built on first access from a clone of the
        /// committed plate's Wells.
        /// </summary>
        private WellPlateViewModel editWellPlateViewModel;

        /// <summary>
        /// Set to the canvas size plus 40 each time CreateWellPlateViewModel builds a plate, so it
        /// reflects the most recently built one.
        /// </summary>
        public double DialogWidth { get; set; }
        public double DialogHeight { get; set; }
        /// <summary>
        /// Mode selected in the dialog. DialogShowInitialize resets it from ParamPreAFPointsMode
        /// and the cancel branch restores it. CreateWellPlateViewModel and
        /// UpdateIgnoreWellPlateViewModelAll read it to decide whether to run the automatic layout.
        /// </summary>
        public LaserAFPredictionType IsPreAFPointsMode { get; set; }
        /// <summary>
        /// Committed mode; within this class it is assigned only when the dialog command runs with
        /// "OK".
        /// </summary>
        public LaserAFPredictionType ParamPreAFPointsMode { get; set; }
        /// <summary>
        /// Backing field for PreAfPointsModeCommand, created on the first read of that property;
        /// the next field backs PreAfPointsSettingDialogCommand the same way.
        /// </summary>
        public RelayCommand<LaserAFPredictionType> preAfPointsModeCommand;
        public RelayCommand<string> preAfPointsSettingDialogCommand;

        /// <summary>
        /// In Manual mode, each call replaces the manual selection with copies of the enabled
        /// buttons in the passed collection. In Auto mode the call does nothing, so the stored
        /// selection follows the plate only in Manual mode.
        /// </summary>
        public void WellPlateControl_PreviewMouseMove(
             ObservableCollection<WellBtnViewModel> wellBtnViewModels)
        {
            if (IsPreAFPointsMode == LaserAFPredictionType.Manual)
            {
                ManualWellBtnViewModels = wellBtnViewModels;
            }
        }

        public void DialogShowInitialize()
        {
            // The mode must be restored first, because UpdateIgnoreWellPlateViewModelAll runs the
            // automatic layout only when IsPreAFPointsMode is Auto.
            IsPreAFPointsMode = ParamPreAFPointsMode;
            // Reapplies the current ignored wells to both plates that already exist; plates not
            // yet created are skipped rather than built here.
            UpdateIgnoreWellPlateViewModelAll(MainViewModel.Current.AutofocusConditionViewModel.IgnoreWells);

            // In Manual mode the selection restarts from the committed plate's enabled buttons. In
            // Auto mode manualWellBtnViewModels keeps its previous content, which the Auto branch
            // of OK leaves empty.
            if (IsPreAFPointsMode == LaserAFPredictionType.Manual)
            {
                ManualWellBtnViewModels = paramWellPlateViewModel.WellBtnViewModels;
            }
            // Copies the selection now in effect so the cancel branch can restore it. The setter
            // creates new objects, so later edits to the selection do not reach the snapshot.
            CancelManualWellBtnViewModels = manualWellBtnViewModels;
            // Applies the mode to the edit plate through the command, which works on the
            // editWellPlateViewModel field directly and does not create the edit plate.
            PreAfPointsModeCommand.Execute(IsPreAFPointsMode);
        }
        
        /// <summary>
        /// The first read builds the committed plate lazily. The setter does not swap the instance:
        /// it copies the Wells and the per-button enabled and ignored state into the existing
        /// plate, which must already exist.
        /// </summary>
        public WellPlateViewModel ParamWellPlateViewModel
        {            
            get
            {
                if(paramWellPlateViewModel == null)
                {
                    paramWellPlateViewModel = CreateWellPlateViewModel();
                }
                return paramWellPlateViewModel;
            }

            set
            {
                CloneWellPlateViewModel(value, ref paramWellPlateViewModel);
            }
        }

        /// <summary>
        /// The first read builds the edit plate from the committed plate's Wells, which also forces
        /// the committed plate to exist. Those Wells pass through CreateWellPlateViewModel, which
        /// clones them.
        /// </summary>
        public WellPlateViewModel EditWellPlateViewModel
        {
            get
            {
                if (editWellPlateViewModel == null)
                {
                    editWellPlateViewModel = CreateWellPlateViewModel(ParamWellPlateViewModel.Wells);                    
                }
                return editWellPlateViewModel;
            }
            // Copies into the existing edit plate in the same way as the ParamWellPlateViewModel
            // setter.
            set
            {
                CloneWellPlateViewModel(value, ref editWellPlateViewModel);
            }
        }

        /// <summary>
        /// Copies plate state from source into destination without replacing destination itself, so
        /// any reference to destination or its buttons sees the copied state. Destination's Wells
        /// become a clone of source's. Each destination button then takes IsEnabled and IsIgnored
        /// from every source button at the same row and column, so with duplicates the last one
        /// wins. The nested scan is quadratic: a 1536-well plate costs about 2.36 million
        /// comparisons.
        /// </summary>
        private void CloneWellPlateViewModel(in WellPlateViewModel source, ref WellPlateViewModel destination)
        {
            destination.Wells = source.Wells.Clone() as Wells;
            foreach (WellBtnViewModel swbvm in destination.WellBtnViewModels)
            {
                foreach (WellBtnViewModel dwbvm in source.WellBtnViewModels)
                {
                    if (dwbvm.Row == swbvm.Row && dwbvm.Col == swbvm.Col)
                    {
                        swbvm.IsEnabled = dwbvm.IsEnabled;
                        swbvm.IsIgnored = dwbvm.IsIgnored;
                    }
                }
            }
        }

        /// <summary>
        /// Builds a plate in PreAF mode from a clone of cloneWells or, when that is null, from a
        /// clone of the current imaging protocol's Wells. It then sets up the buttons for the
        /// selected sample container. Depending on IsPreAFPointsMode at call time, it either runs
        /// the automatic layout, which uses the ignore flags carried by the cloned Wells, or allows
        /// dragging. As a side effect it resizes the dialog.
        /// </summary>
        private WellPlateViewModel CreateWellPlateViewModel(Wells cloneWells = null)
        {
            var tmpWellPlateViewModel = new WellPlateViewModel
            {
                MeasurementViewModel = new MeasurementViewModel(
                    new AliasObject<ProtocolProvider> { TargetObjectProvider = MainViewModel.Current.AppModel },
                    MainViewModel.Current.AppModel.MeasurementContextViewModel,
                    MainViewModel.Current.AppModel.EquipmentProvider),  

                WellPlateMode = WellPlateMode.PreAF,
                MeasurementSetting = new ImagingProtocol(),
                Wells = cloneWells?.Clone() as Wells ?? 
                        new AliasObject<ProtocolProvider> { TargetObjectProvider = MainViewModel.Current.AppModel }.Target.Imaging.Protocol.Wells.Clone() as Wells
            };            
            // All wells use the shared setting, and that setting is replaced with exactly one area
            // holding one field, whatever the cloned Wells carried.
            tmpWellPlateViewModel.Wells.UsesSameSettingParWell = true;
            tmpWellPlateViewModel.Wells.SameSetting.Areas = new List<Area>() { new Area() { Fields = new List<Field>() { new Field() } } };

            // The loop below iterates WellBtnViewModels after this initialization and sets each
            // button's mode to PreAF as well as the plate's.
            tmpWellPlateViewModel.WellPlateControlIntialize(
                MainViewModel.Current.MeasurementContextViewModel.Source.SelectedSampleContainer,
                MainViewModel.Current.MeasurementContextViewModel.AttachmentProvider, true);
            foreach (WellBtnViewModel wellBtnViewModel in tmpWellPlateViewModel.WellBtnViewModels)
            {
                wellBtnViewModel.WellPlateMode = WellPlateMode.PreAF;
            }

            // The automatic layout disables every well and enables the computed points. If it
            // fails, the buttons stay disabled and CanDragg is left untouched.
            if (IsPreAFPointsMode == LaserAFPredictionType.Auto)
            { 
                SetPredictionAFPointsAuto(ref tmpWellPlateViewModel);
            }
            else
            { 
                tmpWellPlateViewModel.CanDragg = true;            
            }

            // Adds a 40-unit margin, so a 600 × 400 canvas gives a 640 × 440 dialog.
            DialogWidth = tmpWellPlateViewModel.CanvasWidth + 40;
            DialogHeight = tmpWellPlateViewModel.CanvasHeight + 40;
            return tmpWellPlateViewModel;
        }

        /// <summary>
        /// Write-only. It rebuilds the committed plate from a clone of the given Wells, then copies
        /// each Well's IsEnabled and IsIgnore onto the first button at the same position. In Auto
        /// mode CreateWellPlateViewModel has already run the automatic layout on that clone, so the
        /// buttons get the computed points rather than the enabled flags that were passed in. The
        /// edit plate is not touched.
        /// </summary>
        public Wells LoadParamWellPlateViewModel
        {            
            set
            {
                paramWellPlateViewModel = CreateWellPlateViewModel(value);
                foreach (Well well in paramWellPlateViewModel.Wells)
                {
                    foreach (WellBtnViewModel wellBtn in paramWellPlateViewModel.WellBtnViewModels)
                    {
                        if (wellBtn.Row == well.Row && wellBtn.Col == well.Column)
                        {
                            wellBtn.IsEnabled = well.IsEnabled;
                            wellBtn.IsIgnored = well.IsIgnore;
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Applies the ignore list to both plates. In Auto mode it then recomputes the points on
        /// both, because trimmed edges and ignored corners depend on the ignore flags. The layout
        /// result is not checked here.
        /// </summary>
        public void UpdateIgnoreWellPlateViewModelAll(Wells ignoreWells)
        {
            UpdateIgnoreWellPlateViewModel(ignoreWells, ref paramWellPlateViewModel);
            UpdateIgnoreWellPlateViewModel(ignoreWells, ref editWellPlateViewModel);
            if (IsPreAFPointsMode == LaserAFPredictionType.Auto)
            {
                SetPredictionAFPointsAuto(ref paramWellPlateViewModel);
                SetPredictionAFPointsAuto(ref editWellPlateViewModel);
            }
        }

        /// <summary>
        /// Resets every ignore flag on the plate's wells and buttons. It then marks as ignored and
        /// disabled each well and button whose position matches an entry of ignoreWells that has
        /// IsIgnore set; entries without that flag have no effect. Resetting does not re-enable
        /// anything, so a well disabled by an earlier ignore stays disabled unless a later layout
        /// enables it. Null plates are skipped.
        /// </summary>
        public void UpdateIgnoreWellPlateViewModel(Wells ignoreWells, ref WellPlateViewModel wellPlateViewModel)
        {
            if (wellPlateViewModel == null)
            {
                return;
            }

            foreach (Well well in wellPlateViewModel.Wells)
            {
                well.IsIgnore = false;
            }
            foreach (WellBtnViewModel wellBtn in wellPlateViewModel.WellBtnViewModels)
            {
                wellBtn.IsIgnored = false;
            }

            // Each ignore entry scans all wells and all buttons: on a 1536-well plate with 100
            // ignored wells that is 100 × (1536 + 1536) = 307,200 comparisons.
            foreach (Well ignoreWell in ignoreWells)
            {
                foreach (Well well in wellPlateViewModel.Wells)
                {
                    if (ignoreWell.Row == well.Row && ignoreWell.Column == well.Column && ignoreWell.IsIgnore)
                    {
                        well.IsIgnore = true;
                        well.IsEnabled = false;
                    }
                }
                foreach (WellBtnViewModel wellBtn in wellPlateViewModel.WellBtnViewModels)
                {
                    if (ignoreWell.Row == wellBtn.Row && ignoreWell.Column == wellBtn.Col && ignoreWell.IsIgnore)
                    {
                        wellBtn.IsIgnored = true;
                        wellBtn.IsEnabled = false;
                    }
                }
            }
        }

        /// <summary>
        /// Lazily creates a command that applies a mode to the edit plate: Auto recomputes the
        /// automatic points and Manual enables exactly the wells in the stored manual selection.
        /// Any other value returns before the notification. The command never assigns
        /// IsPreAFPointsMode; it only raises the change notification for it, and it can always
        /// execute.
        /// </summary>
        public ICommand PreAfPointsModeCommand
        {
            get
            {
                if (preAfPointsModeCommand != null)
                {
                    return preAfPointsModeCommand;
                }

                return preAfPointsModeCommand = new RelayCommand<LaserAFPredictionType>(
                    (param) =>
                    {
                        switch (param)
                        {
                            case LaserAFPredictionType.Auto:
                                SetPredictionAFPointsAuto(ref editWellPlateViewModel);                        
                                break;
                            case LaserAFPredictionType.Manual:
                                SetPredictionAFPointsManual(in manualWellBtnViewModels, ref editWellPlateViewModel);
                                break;
                            default:
                                return;
                        }
                        RaisePropertyChanged(nameof(IsPreAFPointsMode));
                    },
                    (param) =>
                    {
                        return true;
                    });
            }
        }

        /// <summary>
        /// Lazily creates the command that closes the dialog. "OK" re-applies the current mode to
        /// the edit plate, copies the edit plate onto the committed one through the
        /// ParamWellPlateViewModel setter and commits the mode. Any other parameter restores the
        /// manual selection and mode saved when the dialog opened. The edit plate keeps its changes
        /// until the next DialogShowInitialize re-applies the mode to it.
        /// </summary>
        public ICommand PreAfPointsSettingDialogCommand
        {
            get
            {
                if (preAfPointsSettingDialogCommand != null)
                {
                    return preAfPointsSettingDialogCommand;
                }

                return preAfPointsSettingDialogCommand = new RelayCommand<string>(
                    (param) =>
                    {
                        if (param == "OK")
                        {
                            switch (IsPreAFPointsMode)
                            {
                                case LaserAFPredictionType.Auto:
                                    SetPredictionAFPointsAuto(ref editWellPlateViewModel);
                                    // Choosing Auto discards the manual selection, so reopening in
                                    // Auto starts with an empty one.
                                    manualWellBtnViewModels.Clear();
                                    break;
                                case LaserAFPredictionType.Manual:
                                    SetPredictionAFPointsManual(in manualWellBtnViewModels, ref editWellPlateViewModel);
                                    break;
                                default:
                                    // An unrecognised mode commits nothing, neither the plate nor
                                    // the mode.
                                    return;
                            }
                            // Goes through the setter, which copies state into the existing
                            // committed plate instead of sharing the edit plate instance.
                            ParamWellPlateViewModel = editWellPlateViewModel;
                            ParamPreAFPointsMode = IsPreAFPointsMode;
                        }
                        else
                        {
                            // When the committed mode is Manual, the selection is first rebuilt
                            // from the committed plate's enabled buttons.
                            if (ParamPreAFPointsMode == LaserAFPredictionType.Manual)
                            {
                                ManualWellBtnViewModels = paramWellPlateViewModel.WellBtnViewModels;
                            }
                            // The setter clears the collection first, so this replaces whatever
                            // the preceding branch put there with the entries of the snapshot
                            // whose IsEnabled is true.
                            ManualWellBtnViewModels = cancelManualWellBtnViewModels;
                            IsPreAFPointsMode = ParamPreAFPointsMode;
                        }
                    },
                    (param) =>
                    {
                        // OK is blocked in Manual mode until the edit plate has at least one
                        // enabled button; every other case can execute.
                        if (param == "OK" &&
                            IsPreAFPointsMode == LaserAFPredictionType.Manual)
                        {
                            return CheckPreAfPointsSelected(editWellPlateViewModel);
                        }
                        return true;
                    });
            }
        }

        /// <summary>
        /// Check whether the number of wells enough to the prediction AF points
        /// </summary>
        /// <param name="wells">The target wells</param>
        public static bool CheckPredictionAFAvailableWells(Wells wells)
        {
            // Counts the wells that are not ignored and compares that count with the number of
            // points the automatic layout needs for the plate size: 96 wells need 4 × 5 = 20,
            // while 384 and 1536 wells need 7 × 7 = 49. A well count missing from pointMap throws
            // KeyNotFoundException.
            List<Well> aliveWells = wells.FindAll((Well well) => { return well.IsIgnore == false; });
            return (aliveWells.Count >= (pointMap[wells.Count].rowPoints * pointMap[wells.Count].colPoints));
        }

        /// <summary>
        /// Recomputes the automatic points on one plate, and a null plate counts as success. Every
        /// well and button is disabled and each sub item cleared first, so only the layout steps
        /// decide what ends up enabled. The steps must run in this order: DetermineValidCorners
        /// writes the available area into the shared pointMap entry, the basic layout reads it to
        /// place points and collect those on ignored wells, and the adjustment moves them and
        /// enables the buttons. On failure the method returns false with all buttons disabled.
        /// </summary>
        private bool SetPredictionAFPointsAuto(ref WellPlateViewModel wellPlateViewModel)
        {
            if (wellPlateViewModel == null)
            {
                return true;
            }

            Wells wells = wellPlateViewModel.Wells;
            List<Well> ignorePointsWells = new List<Well>();

            foreach (Well well in wells)
            {
                well.IsEnabled = false;
            }

            foreach (WellBtnViewModel wellBtn in wellPlateViewModel.WellBtnViewModels)
            {
                wellBtn.IsEnabled = false;
                wellBtn.SubItemViewModel = null;
            }

            DetermineValidCorners(wellPlateViewModel);
            ArrangementPredictionAFPointsBasicLayout(ref wellPlateViewModel, ref ignorePointsWells);
            if (!AdjustmentIgnorePointsLayout(ref wellPlateViewModel, ref ignorePointsWells))
            {
                return false;
            }

            // Dragging is turned off only after a successful layout; the manual path turns it on.
            wellPlateViewModel.CanDragg = false;
            return true;
        }

        /// <summary>
        /// Finds the rectangle left after removing the edge rows and columns that are entirely
        /// ignored. It stores that rectangle, its corners and its halves in the pointMap entry for
        /// the plate size, replacing the values from the previous call for that size.
        /// </summary>
        private void DetermineValidCorners(WellPlateViewModel wellPlateViewModel)
        {
            Wells wells = wellPlateViewModel.Wells;
            InnPreAFInfo info = pointMap[wells.Count];

            // check upper row serial ignore
            int upperRow = 1;
            // A row counts as removed when its number of ignored wells equals colNum. The scan
            // stops at the first row that is not fully ignored. Example on a 96-well plate: rows 1
            // and 2 fully ignored and row 3 not gives upperRow 3.
            for (int rowIdx = 1; rowIdx <= info.rowNum; rowIdx++)
            {
                List<Well> foundWells = wells.FindAll((Well well) => { 
                    return well.Row == rowIdx && well.IsIgnore == true; 
                });
                if (foundWells.Count != info.colNum)
                {
                    break;
                }
                upperRow = rowIdx + 1;
            }

            // check bottom row serial ignore
            int bottomRow = info.rowNum;
            // Mirror scan from the last row upward; bottomRow ends at the lowest row that is not
            // fully ignored.
            for (int rowIdx = info.rowNum; rowIdx >= 1; rowIdx--)
            {
                List<Well> foundWells = wells.FindAll((Well well) => {
                    return well.Row == rowIdx && well.IsIgnore == true;
                });
                if (foundWells.Count != info.colNum)
                {
                    break;
                }
                bottomRow = rowIdx - 1;
            }

            // check left column serial ignore
            int leftCol = 1;
            // Column scans compare against rowNum because a full column holds one well per row.
            for (int colIdx = 1; colIdx <= info.colNum; colIdx++)
            {
                List<Well> foundWells = wells.FindAll((Well well) => {
                    return well.Column == colIdx && well.IsIgnore == true;
                });
                if (foundWells.Count != info.rowNum)
                {
                    break;
                }
                leftCol = colIdx + 1;
            }

            // check right column serial ignore
            int rightCol = info.colNum;
            for (int colIdx = info.colNum; colIdx >= 1; colIdx--)
            {
                List<Well> foundWells = wells.FindAll((Well well) => {
                    return well.Column == colIdx && well.IsIgnore == true;
                });
                if (foundWells.Count != info.rowNum)
                {
                    break;
                }
                rightCol = colIdx - 1;
            }

            // Each corner is a new Well carrying only the position and that position's ignore
            // flag. The lookup expects the well to exist, so at least one row and one column must
            // survive the trimming.
            info.availUpperLeft = new Well()
            {
                Row = upperRow,
                Column = leftCol,
                IsIgnore = wells.Find((Well well) => { return well.Row == upperRow && well.Column == leftCol; }).IsIgnore
            };
            info.availUpperRight = new Well()
            {
                Row = upperRow,
                Column = rightCol,
                IsIgnore = wells.Find((Well well) => { return well.Row == upperRow && well.Column == rightCol; }).IsIgnore
            };
            info.availBottomLeft = new Well()
            {
                Row = bottomRow,
                Column = leftCol,
                IsIgnore = wells.Find((Well well) => { return well.Row == bottomRow && well.Column == leftCol; }).IsIgnore
            };
            info.availBottomRight = new Well()
            {
                Row = bottomRow,
                Column = rightCol,
                IsIgnore = wells.Find((Well well) => { return well.Row == bottomRow && well.Column == rightCol; }).IsIgnore
            };
            // Sizes of the available area, used as keys into the spacing tables: rows 3 to 8 of a
            // 96-well plate give availRowNum 6.
            info.availRowNum = info.availBottomLeft.Row - info.availUpperLeft.Row + 1;
            info.availColNum = info.availUpperRight.Column - info.availUpperLeft.Column + 1;
            
            info.upperRowFrom = info.availUpperLeft.Row;
            // The upper half takes the rounded-up half of the rows. For rows 3 to 7 (availRowNum
            // 5), ceil(5/2) = 3, so the upper half is rows 3 to 5 and the lower half rows 6 to 7.
            info.upperRowTo = ((int)Math.Ceiling((decimal)info.availRowNum / 2)) + (info.upperRowFrom - 1);

            info.bottomRowFrom = info.upperRowTo + 1;
            info.bottomRowTo = info.availBottomLeft.Row;

            info.leftColFrom = info.availUpperLeft.Column;
            // Columns split the same way: columns 1 to 12 give a left half of 1 to 6 and a right
            // half of 7 to 12.
            info.leftColTo = (int)Math.Ceiling((decimal)info.availColNum / 2) + (info.leftColFrom - 1);

            info.rightColFrom = info.leftColTo + 1;
            info.rightColTo = info.availUpperRight.Column;
        }

        /// <summary>
        /// Enables the well at every crossing of the row and column tables chosen by the available
        /// row and column counts, offset to start at the available upper-left corner. Points that
        /// land on ignored wells are enabled too and collected for the adjustment step. Only the
        /// Wells change here; the buttons are synchronised later.
        /// </summary>
        private void ArrangementPredictionAFPointsBasicLayout(ref WellPlateViewModel wellPlateViewModel, ref List<Well> ignorePointsWells)
        {
            Wells wells = wellPlateViewModel.Wells;
            InnPreAFInfo info = pointMap[wells.Count];
            layoutAdjustmentTbl tbl = layoutAdjustmentMap[wells.Count];

            // Any exception ends the placement silently. That includes a missing table key when
            // fewer rows or columns remain than the smallest key: 4 rows or 5 columns for 96
            // wells, 7 for the other sizes. Wells enabled before the exception stay enabled and
            // the caller carries on.
            try
            {
                int[,] rowSpan = tbl.rowSpan[info.availRowNum];
                int[,] colSpan = tbl.colSpan[info.availColNum];

                for (int rowIdx = 0; rowIdx < rowSpan.GetLength(0); rowIdx++)
                {
                    // Example: a 96-well plate with row 1 fully ignored gives availRowNum 7 and
                    // table rows 1, 3, 5, 7, shifted by one to rows 2, 4, 6 and 8.
                    int rowPoint = rowSpan[rowIdx, 0] + (info.availUpperLeft.Row - 1);
                    for (int colIdx = 0; colIdx < colSpan.GetLength(0); colIdx++)
                    {
                        // Column tables hold the position in the second element of each pair.
                        int colPoint = colSpan[colIdx, 1] + (info.availUpperLeft.Column - 1);

                        //enable
                        Well well = wells.Find((w) => { return w.Row == rowPoint && w.Column == colPoint; });
                        well.IsEnabled = true;
                        if (well.IsIgnore)
                        {
                            ignorePointsWells.Add(well);
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Bit flags for the edges (A_) and corners (B_) of the available area. The corner bits run
        /// from 0x10 to 0x80, so the adjustment loop can visit them by doubling.
        /// </summary>
        [Flags]
        internal enum IgnorePattern
        {
            None = 0b00000000,
            A_UpperRow = 0b00000001,
            A_BottomRow = 0b00000010,
            A_LeftColumn = 0b00000100,
            A_RightColumn = 0b00001000,
            B_UpperLeftCorner = 0b00010000,
            B_UpperRightCorner = 0b00100000,
            B_BottomLeftCorner = 0b01000000,
            B_BottomRightCorner = 0b10000000,
        }

        /// <summary>
        /// Runs the relocation for each available corner that is itself ignored, in the order
        /// upper-left, upper-right, bottom-left, bottom-right, and returns false as soon as a pass
        /// fails. Only a quadrant whose corner is ignored is relocated, so a point on an ignored
        /// well in any other quadrant stays where it is. Finally every well that is enabled and not
        /// ignored enables its matching button, which leaves points still sitting on ignored wells
        /// without a button.
        /// </summary>
        private bool AdjustmentIgnorePointsLayout(ref WellPlateViewModel wellPlateViewModel, ref List<Well> ignorePointsWells)
        {
            Wells wells = wellPlateViewModel.Wells;
            InnPreAFInfo info = pointMap[wells.Count];

            // check ignore wells is needed adjustment
            IgnorePattern flagsB = (info.availUpperLeft.IsIgnore ? IgnorePattern.B_UpperLeftCorner : 0);
            flagsB |= (info.availBottomLeft.IsIgnore ? IgnorePattern.B_BottomLeftCorner : 0);
            flagsB |= (info.availUpperRight.IsIgnore ? IgnorePattern.B_UpperRightCorner : 0);
            flagsB |= (info.availBottomRight.IsIgnore ? IgnorePattern.B_BottomRightCorner : 0);
            // The bit doubles from 16 up to 128, giving four passes, each of which hands one
            // corner bit to the per-pattern method. Example: if only (1,1) of a full 96-well plate
            // is ignored, only B_UpperLeftCorner is set, so a single pass runs on the upper-left
            // quadrant.
            for (int noadjust = (int)IgnorePattern.B_UpperLeftCorner; noadjust <= (int)IgnorePattern.B_BottomRightCorner; noadjust <<= 1)
            {
                if (flagsB.HasFlag((IgnorePattern)noadjust))
                {
                    if (!AdjustmentIgnorePointsLayoutPerPattern((IgnorePattern)noadjust, ref wellPlateViewModel, ref ignorePointsWells))
                    {
                        return false;
                    }
                }
            }
            
            // update prediction AF points
            foreach (Well well in wells)
            {
                // The inner scan stops at the first button at the well's position.
                foreach (WellBtnViewModel wellBtn in wellPlateViewModel.WellBtnViewModels)
                {                    
                    if (well.IsIgnore == false && well.IsEnabled &&
                        well.Row == wellBtn.Row && well.Column == wellBtn.Col)
                    {
                        wellBtn.IsEnabled = true;
                        break;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Moves each collected point in one quadrant to a nearby usable well. The quadrant bounds
        /// come from the halves computed in DetermineValidCorners, and the three search offsets
        /// come from the B_indexMap lists and point away from the chosen corner into the quadrant.
        /// Points in this quadrant are then dropped from the list, so later passes skip them.
        /// </summary>
        private bool AdjustmentIgnorePointsLayoutPerPattern(IgnorePattern flagsB, ref WellPlateViewModel wellPlateViewModel, ref List<Well> ignorePointsWells)
        {
            int directionRowFrom;
            int directionRowTo;
            int directionColFrom;
            int directionColTo;

            Wells wells = wellPlateViewModel.Wells;
            InnPreAFInfo info = pointMap[wells.Count];

            B_indexMapRow[0] = info.availRowNum;
            B_indexMapCol[0] = info.availColNum;

            int[] indexMapRow = new int[4];
            int[] indexMapCol = new int[4];

            // The offsets for the upper-left pattern are (0,+1), (+1,0) and (+1,+1); for the
            // bottom-right pattern they are (0,-1), (-1,0) and (-1,-1).
            switch (flagsB)
            {
                case IgnorePattern.B_UpperLeftCorner:
                    directionRowFrom = info.upperRowFrom;
                    directionRowTo = info.upperRowTo;
                    directionColFrom = info.leftColFrom;
                    directionColTo = info.leftColTo;                    
                    indexMapRow[1] = B_indexMapX[1] - B_indexMapX[0]; 
                    indexMapCol[1] = B_indexMapY[1] - B_indexMapY[0];
                    indexMapRow[2] = B_indexMapX[2] - B_indexMapX[0]; 
                    indexMapCol[2] = B_indexMapY[2] - B_indexMapY[0];
                    indexMapRow[3] = B_indexMapX[3] - B_indexMapX[0]; 
                    indexMapCol[3] = B_indexMapY[3] - B_indexMapY[0];
                    break;
                case IgnorePattern.B_UpperRightCorner:
                    directionRowFrom = info.upperRowFrom;
                    directionRowTo = info.upperRowTo;
                    directionColFrom = info.rightColFrom;
                    directionColTo = info.rightColTo;
                    indexMapRow[1] = B_indexMapX[1] - B_indexMapX[0]; 
                    indexMapCol[1] = B_indexMapCol[1];
                    indexMapRow[2] = B_indexMapX[2] - B_indexMapX[0]; 
                    indexMapCol[2] = B_indexMapCol[2];
                    indexMapRow[3] = B_indexMapX[3] - B_indexMapX[0]; 
                    indexMapCol[3] = B_indexMapCol[3];
                    break;
                case IgnorePattern.B_BottomLeftCorner:
                    directionRowFrom = info.bottomRowFrom;
                    directionRowTo = info.bottomRowTo;
                    directionColFrom = info.leftColFrom;
                    directionColTo = info.leftColTo;
                    indexMapRow[1] = B_indexMapRow[1]; 
                    indexMapCol[1] = B_indexMapY[1] - B_indexMapY[0];
                    indexMapRow[2] = B_indexMapRow[2]; 
                    indexMapCol[2] = B_indexMapY[2] - B_indexMapY[0];
                    indexMapRow[3] = B_indexMapRow[3]; 
                    indexMapCol[3] = B_indexMapY[3] - B_indexMapY[0];
                    break;
                case IgnorePattern.B_BottomRightCorner:
                    directionRowFrom = info.bottomRowFrom;
                    directionRowTo = info.bottomRowTo;
                    directionColFrom = info.rightColFrom;
                    directionColTo = info.rightColTo;
                    indexMapRow[1] = B_indexMapRow[1]; 
                    indexMapCol[1] = B_indexMapCol[1];
                    indexMapRow[2] = B_indexMapRow[2]; 
                    indexMapCol[2] = B_indexMapCol[2];
                    indexMapRow[3] = B_indexMapRow[3]; 
                    indexMapCol[3] = B_indexMapCol[3];
                    break;
                // The caller passes one corner bit at a time, so this branch returns false only
                // for other values, and that false aborts the whole layout.
                default:
                    return false;
            }

            foreach (Well well in ignorePointsWells)
            {                
                if ((directionRowFrom <= well.Row && directionRowTo >= well.Row) &&
                    (directionColFrom <= well.Column && directionColTo >= well.Column))
                {
                    int searchRow = well.Row;
                    int searchCol = well.Column;
                    // Tries the three neighbours in turn and enables the first one that lies
                    // inside the quadrant, is not ignored and is not already a point. When the
                    // diagonal neighbour is inside the quadrant but unusable, the search moves
                    // there and restarts with the first offset, because the loop increments
                    // indexNum from 0 to 1. Example in the upper-left quadrant: (1,1) ignored,
                    // (1,2) ignored, (2,1) already a point and (2,2) ignored, so the search
                    // continues from (2,2) with (2,3), (3,2) and (3,3). If the diagonal falls
                    // outside the quadrant, the point is not placed.
                    for (int indexNum = 1; indexNum <= 3; indexNum++)
                    {
                        int adjustRow = searchRow + indexMapRow[indexNum];
                        int adjustCol = searchCol + indexMapCol[indexNum];

                        if ((directionRowFrom <= adjustRow && directionRowTo >= adjustRow) &&
                            (directionColFrom <= adjustCol && directionColTo >= adjustCol))
                        {
                            // Inside the quadrant the well is expected to exist, since targetWell
                            // is dereferenced without a check.
                            Well targetWell = wells.Find((w) => { return w.Row == adjustRow && w.Column == adjustCol;});
                            if (targetWell.IsIgnore == false && targetWell.IsEnabled == false)
                            {
                                targetWell.IsEnabled = true;
                                break;
                            }
                            else if (indexNum == 3)
                            {
                                searchRow = adjustRow;
                                searchCol = adjustCol;
                                indexNum = 0;
                            }
                        }
                    }

                }
            }

            // Removes every collected point inside this quadrant, whether it was placed or not.
            ignorePointsWells.RemoveAll((ignorePoints) =>
                                        { return ((directionRowFrom <= ignorePoints.Row && directionRowTo >= ignorePoints.Row) &&
                                                  (directionColFrom <= ignorePoints.Column && directionColTo >= ignorePoints.Column)); });

            return true;
        }

        /// <summary>
        /// Replaces the plate's points with the positions in source. Every button and well is
        /// disabled and each button's sub item cleared. Then the first button and the first well at
        /// each source position are enabled, and dragging is allowed. Callers pass the copied
        /// manual selection rather than the plate's own buttons, so clearing the plate first does
        /// not lose it.
        /// </summary>
        private void SetPredictionAFPointsManual(in ObservableCollection<WellBtnViewModel> source, ref WellPlateViewModel destination)                                                 
        {            
            foreach (WellBtnViewModel dest in destination.WellBtnViewModels)
            {
                dest.IsEnabled = false;
                dest.SubItemViewModel = null;
            }

            foreach (Well well in destination.Wells)
            {
                well.IsEnabled = false;
            }

            foreach(WellBtnViewModel src in source)
            {                
                foreach (WellBtnViewModel dest in destination.WellBtnViewModels)
                {
                    if (src.Row == dest.Row && src.Col == dest.Col)
                    {
                        dest.IsEnabled = true;
                        break;
                    }
                }
                foreach (Well well in destination.Wells)
                {
                    if (src.Row == well.Row && src.Col == well.Column)
                    {
                        well.IsEnabled = true;
                        break;
                    }
                }
            }

            destination.CanDragg = true;
        }

        /// <summary>
        /// Setter only. It clears the manual selection and adds a fresh button for each enabled
        /// button in value, carrying Row, Col and a new enabled Well. Because value is read after
        /// the clear, it must be a different collection from manualWellBtnViewModels. The fresh
        /// objects keep the selection independent of the plate's buttons.
        /// </summary>
        private ObservableCollection<WellBtnViewModel> ManualWellBtnViewModels
        {
            set
            {
                manualWellBtnViewModels.Clear();
                foreach (WellBtnViewModel wellBtn in value)
                {
                    if (wellBtn.IsEnabled)
                    {
                        manualWellBtnViewModels.Add(new WellBtnViewModel() { 
                                                    Well = new Well() { IsEnabled = true },
                                                    Col = wellBtn.Col,
                                                    Row = wellBtn.Row });
                    }
                }
            }
        }

        /// <summary>
        /// Copies in the same way as ManualWellBtnViewModels but takes every entry without checking
        /// IsEnabled; in DialogShowInitialize its source is already the filtered selection.
        /// </summary>
        private ObservableCollection<WellBtnViewModel> CancelManualWellBtnViewModels
        {
            get => cancelManualWellBtnViewModels;
            set
            {
                cancelManualWellBtnViewModels.Clear();
                foreach (WellBtnViewModel wellBtn in value)
                {
                    cancelManualWellBtnViewModels.Add(new WellBtnViewModel()
                    {
                        Well = new Well() { IsEnabled = true },
                        Col = wellBtn.Col,
                        Row = wellBtn.Row
                    });
                }
            }
        }

        /// <summary>
        /// Returns false for a missing or empty button list; otherwise it returns whether any
        /// button is enabled.
        /// </summary>
        private bool CheckPreAfPointsSelected(WellPlateViewModel wellPlateViewModel)
        {
            if (wellPlateViewModel == null ||
                wellPlateViewModel.WellBtnViewModels == null || 
                wellPlateViewModel.WellBtnViewModels.Count == 0)
            {
                return false;
            }

            int selectedCounter = 0;
            foreach (WellBtnViewModel wellBtn in wellPlateViewModel.WellBtnViewModels)
            {
                if (wellBtn.IsEnabled)
                {
                    selectedCounter++;
                }
            }
            return selectedCounter > 0;
        }

        /// <summary>
        /// Per-plate-size layout record. rowNum, colNum, rowPoints and colPoints are fixed in
        /// pointMap; the remaining fields are written by DetermineValidCorners on every automatic
        /// layout and read by the later layout steps.
        /// </summary>
        internal class InnPreAFInfo
        {
            internal int rowNum;
            internal int colNum;
            internal int rowPoints;
            internal int colPoints;

            /// <summary>
            /// Copies of the available rectangle's corners that hold position and ignore flag, not
            /// the plate's own Well objects.
            /// </summary>
            internal Well availUpperLeft;
            internal Well availBottomLeft;
            internal Well availUpperRight;
            internal Well availBottomRight;

            internal int availRowNum;
            internal int availColNum;

            /// <summary>
            /// Inclusive row and column bounds of the four quadrants of the available area, with
            /// the upper and left halves rounded up.
            /// </summary>
            internal int upperRowFrom;
            internal int upperRowTo;
            internal int bottomRowFrom;
            internal int bottomRowTo;
            internal int rightColFrom;
            internal int rightColTo;
            internal int leftColFrom;
            internal int leftColTo;
        }
        /// <summary>
        /// Static and keyed by total well count: 96 = 8 × 12 wells with 4 × 5 points, while 384 =
        /// 16 × 24 and 1536 = 32 × 48 each have 7 × 7 points. Because the entries are static and
        /// modified during layout, every instance laying out the same plate size shares and
        /// overwrites the same record. Any other well count throws KeyNotFoundException on lookup.
        /// </summary>
        private static readonly Dictionary<int, InnPreAFInfo> pointMap = new Dictionary<int, InnPreAFInfo>()
        {
            { 
                96, new InnPreAFInfo()
                {
                    rowNum = 8,
                    colNum = 12,
                    rowPoints = 4,
                    colPoints = 5,
                }
            },
            { 
                384, new InnPreAFInfo()
                {
                    rowNum = 16,
                    colNum = 24,
                    rowPoints = 7,
                    colPoints = 7,
                }
            },
            { 
                1536, new InnPreAFInfo()
                {
                    rowNum = 32,
                    colNum = 48,
                    rowPoints = 7,
                    colPoints = 7,
                }
            },
        };
    }
}
