/*
 * Keeps the recording-area view models that a map shows and edits, either one collection for each
 * well or one shared collection when all wells use the same setting. The protocol comes from
 * MeasurementViewModel in MapView mode, or from a locally held ImagingProtocol in PastMapViewer
 * mode. Each stored Area has Fields in protocol coordinates; MUISModel converts them to UI pixel
 * positions, and each Area is wrapped in an AreaViewModel kept in AllAreaViewModelDic or the
 * shared collection. CurrentAreaViewModels picks one of those by UsesSameSettingParWell. Add,
 * delete, sort and move edits change the view-model collection and the well's model Area list
 * together, recompute StartNumber, then raise CurrentAreaFieldChanged and refresh the recording
 * commands. MapControlMode is fixed in the constructor, and MUISModel, MapRestrictedModel and
 * MainViewModel must be assigned before areas are built.
 */
namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    #region using directives

    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Media;
    using Welbetor.LS.ICM.Model.Models;
    using Welbetor.LS.ICM.Model.ViewModels;
    using Welbetor.LS.ICM.Models.ModelData.Schema;
    using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
    #endregion

    public class RecSetViewModel : INotifyPropertyChanged
    {
        #region プロパティ
        /// <summary>
        /// 取得用
        /// </summary>
        private static int totalInstanceNewCount = 0;
        public int UniqueID { get; set; }
        private bool isEnableControl = true;
        /// <summary>
        /// The setter raises PropertyChanged on every assignment, even when the value is unchanged.
        /// </summary>
        public bool IsEnableControl
        {
            get
            {
                return this.isEnableControl;
            }
            set
            {
                this.isEnableControl = value;
                this.PropertyChanged(this, new PropertyChangedEventArgs("IsEnableControl"));
            }
        }

        private Visibility visibility;

        public Visibility Visibility
        {
            get { return this.visibility; }
            set
            {
                this.visibility = value;
                this.PropertyChanged(this, new PropertyChangedEventArgs(nameof(this.Visibility)));
            }
        }

        /// <summary>
        /// Decides where MeasurementSetting reads from and whether the MeasurementViewModel setter
        /// subscribes to its events, so it must be set before either is used.
        /// </summary>
        public MapControlMode MapControlMode { get; set; }

        /// <summary>
        /// Returns the current well's own Area list reference, so Clear and Add on it edit the
        /// protocol directly; the edit methods keep it in step with CurrentAreaViewModels.
        /// </summary>
        public List<Area> CurrentListAreas => MeasurementSetting.CurrentWell.Areas;

        public event EventHandler CurrentAreaFieldChanged = delegate { };
        /// <summary>
        /// Loaded in the constructor; the "yWhite" and "yOrange" brushes for every new
        /// AreaViewModel are looked up here.
        /// </summary>
        private ResourceDictionary res;

        private AreaViewModels sameSettingUsingAreaViewModels;     //MapControlMode.PastMapViewerで使用
        public AreaViewModels SameSettingUsingAreaViewModels
        {
            get { return this.sameSettingUsingAreaViewModels; }
            set { this.sameSettingUsingAreaViewModels = value; }
        }

        private AreaViewModels selectedAreaViewModels;
        public AreaViewModels SelectedAreaViewModels
        {
            get { return this.selectedAreaViewModels; }
            set { this.selectedAreaViewModels = value; }
        }

        /// <summary>
        /// In shared mode the getter returns the shared collection and the setter stores nothing,
        /// though it still raises the change notification; in per-well mode both read and write
        /// selectedAreaViewModels.
        /// </summary>
        public AreaViewModels CurrentAreaViewModels 
        { 
            get
            {
                if (MeasurementSetting.Wells.UsesSameSettingParWell)
                {
                    return this.sameSettingUsingAreaViewModels;
                }
                else
                {
                    return this.selectedAreaViewModels;
                }
            }

            set
            {
                if (!MeasurementSetting.Wells.UsesSameSettingParWell)
                {
                    this.selectedAreaViewModels = value;
                }
                this.PropertyChanged(this, new PropertyChangedEventArgs(nameof(this.CurrentAreaViewModels)));
            }
        }

        /// <summary>
        /// Keys are well numbers; the delete and copy loops walk keys 1 to Count and pair key i
        /// with Wells list index i - 1, so keys must run contiguously from 1 in list order.
        /// </summary>
        private Dictionary<int, AreaViewModels> allAreaViewModelDic;
        public Dictionary<int, AreaViewModels> AllAreaViewModelDic
        {
            get { return this.allAreaViewModelDic; }
            set { this.allAreaViewModelDic = value; }
        }

        /// <summary>
        /// Builds one empty collection for each key 1 to wellCount; a wellCount of 0 leaves the
        /// dictionary empty. selectedAreaViewModels is left as it was.
        /// </summary>
        public void InitializeAllAreaViewModels(int wellCount)
        {
            this.sameSettingUsingAreaViewModels = null; // IListを描画の機構で動かすとガテンの描画が終わらずに終了してしまうので再生成
            this.sameSettingUsingAreaViewModels = new AreaViewModels();
            AllAreaViewModelDic.Clear();
            for (int i = 1; i <= wellCount; i++)
            {
                var newAreaViewModels = new AreaViewModels();
                AllAreaViewModelDic.Add(i, newAreaViewModels);
            }
        }

        public void WellPlateViewModel_CurrentWellChanged(object sender, EventArgs e)
        {
            // Skips when no collections exist yet or no well is current, since the dictionary
            // lookup below needs both.
            if (AllAreaViewModelDic.Count == 0 || this.MeasurementViewModel.CurrentWell == null) return;

            if (!MeasurementSetting.Wells.UsesSameSettingParWell)
            {
                // The dictionary indexer throws KeyNotFoundException if the well's number has no
                // entry.
                this.CurrentAreaViewModels = AllAreaViewModelDic[this.MeasurementViewModel.CurrentWell.Number];
            }
            // In per-well mode this is a second notification, since the setter above already
            // raised one.
            this.PropertyChanged(this, new PropertyChangedEventArgs(nameof(this.CurrentAreaViewModels)));
            this.MeasurementViewModel.NonSelectedCurrentArea();
        }

        public void PastViewerCurrentWellChanged(int wellNumber)
        {
            // In shared mode the assignment stores nothing, so only the notification below takes
            // effect.
            if (MeasurementSetting.Wells.UsesSameSettingParWell)
            {
                this.CurrentAreaViewModels = this.SameSettingUsingAreaViewModels;
            }
            else
            {
                // An unknown well number leaves the current collection unchanged.
                if (AllAreaViewModelDic.ContainsKey(wellNumber))
                    this.CurrentAreaViewModels = AllAreaViewModelDic[wellNumber];
            }
            this.PropertyChanged(this, new PropertyChangedEventArgs(nameof(this.CurrentAreaViewModels)));
        }


        private MainViewModel mainViewModel;

        /// <summary>
        /// Initialised to an empty delegate so the property setters can invoke it without a null
        /// check.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };

        public MainViewModel MainViewModel
        {
            get { return this.mainViewModel; }
            set { this.mainViewModel = value; }
        }

        /// <summary>
        /// Read through MainViewModel.MapViewModel, so MainViewModel must be assigned before sub
        /// items are reset.
        /// </summary>
        public ObservableCollection<SubItemViewModel> SubItemViewModels => this.MainViewModel.MapViewModel.SubItemViewModels;

        private MeasurementContextViewModel measurementContextViewModel;
        public MeasurementContextViewModel MeasurementContextViewModel
        {
            get { return this.measurementContextViewModel; }
            set { this.measurementContextViewModel = value; }
        }

        private MeasurementViewModel measurementViewModel;
        public MeasurementViewModel MeasurementViewModel
        {
            get { return this.measurementViewModel; }
            set
            {
                // The handlers are added on every assignment and none are removed here; they are
                // attached only when MapControlMode is already MapView.
                this.measurementViewModel = value;

                //ここで2回目登録時のModeViewからの処理
                if (this.MapControlMode == MapControlMode.MapView)
                {
                    this.measurementViewModel.MeasurementSettingReloaded += measurementViewModel_MeasurementSettingReloaded;
                    this.measurementViewModel.ChannelRegisted += measurementViewModel_ChannelRegisted;
                    this.measurementViewModel.SubItemKeyModeChanged += measurementViewModel_SubItemKeyModeChanged;
                    this.measurementViewModel.CalibRatioChanged += measurementViewModel_CalibRatioChanged;
                }
            }
        }

        private void measurementViewModel_CalibRatioChanged(object sender, EventArgs e)
        {
            // All area geometry is recomputed for the new ratio before the single-field area is
            // updated.
            this.ReDefineAreaBYObjetiveLensChange();
            this.MeasurementViewModel.UpdateOneArea();
        }

        public MapUISizeModel MUISModel { get; set; }

        public MapRestrictedModel MapRestrictedModel { get; set; }

        private ImagingProtocol measurementSetting = new ImagingProtocol();
        public ImagingProtocol MeasurementSetting
        {
            // MapView reads the protocol through MeasurementViewModel, PastMapViewer returns the
            // local copy, and any other mode yields null. Callers such as CurrentListAreas then
            // dereference it.
            get
            {
                if (this.MapControlMode == MapControlMode.MapView)
                {
                    return this.MeasurementViewModel.SourceMesurementSettingArias.Target.Imaging.Protocol;
                }
                else if (this.MapControlMode == MapControlMode.PastMapViewer)
                {
                    return this.measurementSetting;
                }

                return null;
            }
            // Assignments are kept only in PastMapViewer mode; in MapView the protocol belongs to
            // MeasurementViewModel and the value is dropped.
            set
            {
                if (this.MapControlMode == MapControlMode.PastMapViewer)
                    this.measurementSetting = value;
            }
        }

        public Field OneField
        {
            //将来に複数のFieldが想定されているが、現在（～Ver2.2.0）は1つのFieldのみで構成される
            get { return this.MeasurementSetting.OneArea.Fields.First(); }
            // Replacing index 0 and then calling UpdateOneArea pushes the change to the
            // measurement side; MoveOneField and AddOneFieldForRec rely on this.
            set
            {
                this.MeasurementSetting.OneArea.Fields[0] = value;
                this.MeasurementViewModel.UpdateOneArea();
            }
        }


        private Field localTempOneField = new Field();
        #endregion

        #region コンストラクタ
        public RecSetViewModel(MapControlMode mapControlMode)
        {
            // Set first because the later calls and every property that reads MeasurementSetting
            // branch on it.
            this.MapControlMode = mapControlMode;
            var currentModuleName = System.IO.Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().ManifestModule.Name);

            this.res = new ResourceDictionary();
            // Builds a relative pack-style URI in the executing module's own assembly; a module
            // named X.dll gives "/X;component/Views/ResourceDictionary.xaml".
            this.res.Source = new System.Uri("/" + currentModuleName + ";component/Views/ResourceDictionary.xaml", System.UriKind.Relative);
            /// <summary>
            /// 取得用
            /// </summary>
            totalInstanceNewCount++;
            this.UniqueID = totalInstanceNewCount;

            // All three collections start empty, so the getters return non-null collections before
            // any initialisation method runs.
            this.sameSettingUsingAreaViewModels = new AreaViewModels();
            this.selectedAreaViewModels = new AreaViewModels();
            this.allAreaViewModelDic = new Dictionary<int, AreaViewModels>();
        }
        #endregion

        #region メソッド

        public void DeleteArea()
        {
            // Finds the view model whose Area is MeasurementViewModel.CurrentArea by reference and
            // removes it; the loop stops right after Remove, so the changed collection is not
            // enumerated further.
            foreach (AreaViewModel areaVM in CurrentAreaViewModels)
            {
                if (areaVM.Area == MeasurementViewModel.CurrentArea)
                {
                    CurrentAreaViewModels.Remove(areaVM);

                    MeasurementViewModel.CurrentAreaViewModel = null;
                    break;
                }
            }
            // Rebuilds the model list from the remaining view models so the protocol keeps the
            // same order as the view.
            CurrentListAreas.Clear();
            foreach (var areaVM in CurrentAreaViewModels)
            {
                CurrentListAreas.Add(areaVM.Area);
            }

            // Each StartNumber becomes one plus the field count of all earlier areas; areas with
            // 4, 1 and 9 fields get 1, 5 and 6.
            foreach (AreaViewModel item in CurrentAreaViewModels)
            {
                item.StartNumber = this.Culc_AreaOfStartNumer(item);
                item.RefreshAreaDrawing();
            }

            //マップの描画
            this.WellPlateIsEnabledVisualUpdate();

            MainViewModel.Current.MainCommands.StartRecording.RaiseCanExecuteChanged();
            MainViewModel.Current.MainCommands.StartPreRecording.RaiseCanExecuteChanged();
            MainViewModel.Current.MainCommands.StartCellSearch.RaiseCanExecuteChanged();
        }

        //複数Area選択状態でSort実行
        //（選択状態の順番が最もTopに近いものから）
        public void AreaSort()
        {
            //選択状態のAreaをStartNumber順にListにいれる
            this.MeasurementViewModel.CurrentSelectedAreaViewModels.Sort((x, y) => (x.StartNumber - y.StartNumber));

            //最初のAreaと後のAreaのIndex計算用
            //すでにUIに登録されているAreaのみ使用
            int topAreaIndex = CurrentAreaViewModels.IndexOf(this.MeasurementViewModel.CurrentSelectedAreaViewModels[0]);

            // AreaSort orders the selected areas by greedy nearest neighbour. First it sorts the
            // selection by StartNumber and takes the list position of the lowest-numbered one as
            // topAreaIndex. It then starts with the area whose StartPoint_pixel is nearest the
            // origin, e.g. (3,4) at distance 5 beats (6,0) at 6. At least one area must be
            // selected, or the [0] index and First() throw.
            var sortedlistFirst = this.MeasurementViewModel.CurrentSelectedAreaViewModels
                               .OrderBy(x => Math.Sqrt(Math.Pow((double)x.StartPoint_pixel.X, 2) + Math.Pow((double)x.StartPoint_pixel.Y, 2)));

            List<AreaViewModel> listInstance = new List<AreaViewModel>();
            AreaViewModel topAreaVM = sortedlistFirst.ToList().First();
            listInstance.Add(topAreaVM);

            // Removing the chosen area from the selection shrinks it, which is what ends the loop
            // below.
            this.MeasurementViewModel.CurrentSelectedAreaViewModels.Remove(topAreaVM);

            while (this.MeasurementViewModel.CurrentSelectedAreaViewModels.Count != 0)
                //③そしてelement.X,elementYのhankeiを計算して最小の値を撮り、それを新たな初期値にする
                //④listInstanceに②で得られた値を求める
                //これを繰り返す
            {
                // Each step picks the remaining area whose first field lies nearest the last field
                // of the previous pick. This uses Field X/Y values, not pixel points.
                var orderbyListArea = this.MeasurementViewModel.CurrentSelectedAreaViewModels
                                   .OrderBy(x => Math.Sqrt(Math.Pow((double)((x.Area.Fields).First().X - (topAreaVM.Area.Fields).Last().X), 2)
                                   + Math.Pow((double)((x.Area.Fields).First().Y - (topAreaVM.Area.Fields).Last().Y), 2)));

                AreaViewModel sortedArea = orderbyListArea.ToList().First();

                listInstance.Add(sortedArea);
                this.MeasurementViewModel.CurrentSelectedAreaViewModels.Remove(sortedArea);
                topAreaVM = sortedArea;
            }

            // The selection list is replaced by the new visiting order, which the move loop below
            // reads.
            this.MeasurementViewModel.CurrentSelectedAreaViewModels = listInstance;


            for (int i = 0; i < this.MeasurementViewModel.CurrentSelectedAreaViewModels.Count; i++)
            {
                // The index is looked up fresh each time because earlier Moves shift positions.
                // With topAreaIndex 2 and ordered picks A at 5 and B at 3, moving A to 2 pushes B
                // to 4, then B moves from 4 to 3.
                int moveFromindex = CurrentAreaViewModels.IndexOf(this.MeasurementViewModel.CurrentSelectedAreaViewModels[i]);

                //List内の順番でMoveさせる
                //順番  firstArea=枠1　List[枠1］＝枠10 →List[枠10]が一番目
                //順番　枠10?枠1→mooveAreaFromindex=9
                //moveToindex　＝3
                //順番は最上段左から順番
                int moveToindex = topAreaIndex + i;


                //ListBoxバージョンこっち有効　
                //Areaリスト内でも、順序を同じにする
                CurrentAreaViewModels.Move(moveFromindex, moveToindex);
            }

            // StartNumbers are recomputed after reordering because they depend on the position in
            // the collection.
            foreach (var item in CurrentAreaViewModels)
            {
                item.StartNumber = this.Culc_AreaOfStartNumer(item);
                item.RefreshAreaDrawing();
            }


            //Viewの順番を保存して、保存した分だけarea.Fieldsの内容を入れ替えたいが、それが再描画の時にできないので、このようなイヤがらせを行う。

            //Viewでのエリア選択状態が左から上から順になっていた場合ー＞Fieldsの内部の並びもその通りにする
            for (int i = 0; i < CurrentAreaViewModels.Count; i++)
            {
                // Removing each area and reinserting it at index i makes CurrentWell.Areas begin
                // with the areas in view order, so field numbering in the protocol matches the
                // view.
                Area areaInstance = CurrentAreaViewModels[i].Area;

                this.MeasurementViewModel.CurrentWell.Areas.Remove(areaInstance);
                this.MeasurementViewModel.CurrentWell.Areas.Insert(i, areaInstance);
            }
        }

        public void DeleteAllArea()
        {
            // Does nothing when no current collection exists. Unlike the other delete methods, it
            // does not refresh the recording commands itself.
            if (CurrentAreaViewModels != null)
            {
                CurrentAreaViewModels.Clear();
                CurrentListAreas.Clear();
                this.MeasurementViewModel.CurrentAreaViewModel = null;
                this.WellPlateIsEnabledVisualUpdate();
            }
        }

        public event System.EventHandler AllWellAllAreaCleared = delegate { };
        public void DeleteAllWellAllArea()
        {
            // Clears the selected and shared view models, the SelectedWell and SameSetting model
            // lists, and every per-well pair. It then raises AllWellAllAreaCleared and refreshes
            // the commands.
            SelectedAreaViewModels.Clear();
            SameSettingUsingAreaViewModels.Clear();

            if (MeasurementSetting.SelectedWell != null)
            {
                this.MeasurementSetting.SelectedWell.Areas.Clear();
            }
            if (MeasurementSetting.Wells.SameSetting != null)
            {
                this.MeasurementSetting.Wells.SameSetting.Areas.Clear();
            }

            for (int i = 1; i <= AllAreaViewModelDic.Count; i++)
            {
                // MeasurementSetting.Wells is cast to List<Well>, so the cast throws unless the
                // object is a List<Well> at runtime; index i - 1 is paired with key i.
                AllAreaViewModelDic[i].Clear();
                ((List<Well>)
                    MeasurementSetting.Wells)[i - 1].Areas.Clear();
            }

            this.WellPlateAllWellAllAreaClear();

            MainViewModel.Current.MainCommands.StartRecording.RaiseCanExecuteChanged();
            MainViewModel.Current.MainCommands.StartPreRecording.RaiseCanExecuteChanged();
            MainViewModel.Current.MainCommands.StartCellSearch.RaiseCanExecuteChanged();
        }

        public void SameWellAreaCopyToEachWell() //ReSetting
        {
            //まずAllAreaViewModelDicをクリアする。
            for (int i = 1; i <= AllAreaViewModelDic.Count; i++)
            {
                // The first pass empties every well, so disabled wells end with no areas after the
                // second pass.
                AllAreaViewModelDic[i].Clear();
                ((List<Well>)MeasurementSetting.Wells)[i - 1].Areas.Clear();
            }

            // Enabled wells get a fresh AreaViewModel with a new Area for each shared item, and
            // that new Area is added to the well's model list. The shared items themselves are not
            // placed in the wells.
            for (int i = 1; i <= AllAreaViewModelDic.Count; i++)
            {
                if (((List<Well>)MeasurementSetting.Wells)[i - 1].IsEnabled)
                {
                    foreach (AreaViewModel sameSettingItem in SameSettingUsingAreaViewModels)
                    {
                        AreaViewModel instance = new AreaViewModel() //new作った際そのままされていた
                        {
                            Area = new Area(),
                            MUISModel = this.MUISModel
                        };

                        // The shared item's getCopyItem receives the new instance by reference
                        // before it is stored.
                        sameSettingItem.getCopyItem(ref instance);

                        AllAreaViewModelDic[i].Add(instance);
                        ((List<Well>)MeasurementSetting.Wells)[i - 1].Areas.Add(instance.Area);
                    }
                }
            }
        }

        public void ReDefineAreaBYObjetiveLensChange()
        {
            // Every per-well and shared area is resized first, and only then checked against the
            // restriction. A removal during checking then renumbers areas that already have their
            // new geometry. Wells are indexed by key - 1.
            foreach (var areaViewModels in this.AllAreaViewModelDic)
            {
                foreach (var areaVM in areaViewModels.Value)
                {
                    var well = this.MeasurementSetting.Wells[areaViewModels.Key - 1];
                    this.ReDefienAreaByObjectiveLensChangedBase(well, areaVM);
                }
            }

            foreach (var item in this.sameSettingUsingAreaViewModels)
            {
                this.ReDefienAreaByObjectiveLensChangedBase(this.MeasurementSetting.Wells.SameSetting, item);
            }

            foreach (var areaViewModels in this.AllAreaViewModelDic)
            {
                var well = this.MeasurementSetting.Wells[areaViewModels.Key - 1];
                AreaViewModels areaVMs = areaViewModels.Value;
                this.CheckNewDefineAreaOnRestricted(well, areaVMs, false);
            }
            this.CheckNewDefineAreaOnRestricted(this.MeasurementSetting.Wells.SameSetting, this.sameSettingUsingAreaViewModels, true);
        }

        private void CheckNewDefineAreaOnRestricted(Well well, AreaViewModels areaVMs, bool useSameArea)
        {
            // Items are gathered into deleteItems and removed after the loop, because areaVMs
            // cannot be changed while it is being enumerated. Their Areas are taken off the well's
            // model list right away.
            AreaViewModels deleteItems = new AreaViewModels();
            foreach (var item in areaVMs)
            {
                // A null result from CorrectionAreaPosition is taken to mean the area has no valid
                // placement after the change.
                if (this.MapRestrictedModel.CorrectionAreaPosition(well, item, useSameArea) == null)
                {
                    well.Areas.Remove(item.Area);
                    deleteItems.Add(item);
                }
            }

            // StartNumbers are recomputed from the well's model order and redrawn only when
            // something was removed.
            if (deleteItems.Count != 0)
            {
                foreach (var item in deleteItems)
                {
                    areaVMs.Remove(item);
                }

                foreach (var item in areaVMs)
                {
                    item.StartNumber = this.Culc_AreaOfStartNumer(well, item.Area);
                    item.DrawingMoji();
                }
            }
        }

        private void ReDefienAreaByObjectiveLensChangedBase(Well well, AreaViewModel areaVM)
        {
            // svx and svy are the pixel span between the start and end points;
            // ChangeColRowDrawNumberByObjLensChanged uses them to derive the new Column and Row.
            double svx = Math.Abs(areaVM.StartPoint_pixel.X - areaVM.EndPoint_pixel.X);
            double svy = Math.Abs(areaVM.StartPoint_pixel.Y - areaVM.EndPoint_pixel.Y);

            areaVM.ChangeColRowDrawNumberByObjLensChanged(svx, svy);
            areaVM.SetArea();
            areaVM.StartNumber = this.Culc_AreaOfStartNumer(well, areaVM.Area);

            // The rectangle is the camera frame size times the grid; a 40×30 pixel frame with 3
            // columns and 2 rows gives 120×60.
            areaVM.RectangleWidth = this.MUISModel.CameraUIXsize_pixel * areaVM.Column;
            areaVM.RectangleHeight = this.MUISModel.CameraUIYsize_pixel * areaVM.Row;

            areaVM.DrawingMoji();
            areaVM.IsDragged = false;
        }

        /// <summary>
        /// Gives the number for an area appended at the end: total fields in the current collection
        /// plus one, or 1 when the collection is empty.
        /// </summary>
        public int Culc_AreaOfStartNumer()
        {
            int sumFieldNum = 0;

            foreach (AreaViewModel item in CurrentAreaViewModels)
            {
                sumFieldNum += item.Area.Fields.Count;
            }

            return sumFieldNum + 1;
        }

        /// <summary>
        /// Sums the fields of the areas before the one whose Area matches by reference. If none
        /// matches, the result equals the total plus one.
        /// </summary>
        public int Culc_AreaOfStartNumer(AreaViewModel areaRecParam)
        {
            int sumFieldNum = 0;

            foreach (AreaViewModel item in CurrentAreaViewModels)
            {
                if (areaRecParam.Area == item.Area)
                {
                    break;
                }
                else
                {
                    sumFieldNum += item.Area.Fields.Count;
                }
            }
            return sumFieldNum + 1;
        }

        /// <summary>
        /// Same count as the overload above, but over the well's model Area list. It is used where
        /// view models are being built or removed and the view collection may not match the model.
        /// </summary>
        public int Culc_AreaOfStartNumer(Well well, Area area)
        {
            int sumFieldNum = 0;

            foreach (Area item in well.Areas)
            {
                if (area == item)
                {
                    break;
                }
                else
                {
                    sumFieldNum += item.Fields.Count;
                }
            }
            return sumFieldNum + 1;
        }

        /// <summary>
        /// Renumbers fields from the given area to the end of the collection; earlier areas are
        /// left alone. A running total of fields holds the count of all areas already passed.
        /// </summary>
        public void RedrawNumber(AreaViewModel areaViewModel)
        {
            bool IsDrow = false;
            int tolalFieldNumber = 0;

            foreach (AreaViewModel item in CurrentAreaViewModels)
            {
                Action act = () =>
                {
                    // Keeps each field's offset from the area's first field number, so gaps
                    // survive. After 4 earlier fields, numbers 10, 11, 13 become 5, 6, 8.
                    List<int> differenceNumberList = new List<int>() { 0 };

                    for (int i = 1; i < item.FieldNumberViewModels.Count; i++)
                    {
                        differenceNumberList.Add(item.FieldNumberViewModels[i].Number - item.FieldNumberViewModels[0].Number);
                    }

                    for (int i = 0; i < item.FieldNumberViewModels.Count; i++)
                    {
                        item.FieldNumberViewModels[i].Number = tolalFieldNumber + differenceNumberList[i] + 1;
                    }
                    return;
                };

                // This check comes before the equality check, so the target area runs act once and
                // keeps its StartNumber; only the areas after it get a new StartNumber.
                if (IsDrow)
                {
                    item.StartNumber = tolalFieldNumber + 1;
                    act();
                }

                if (item == areaViewModel)
                {
                    IsDrow = true;
                    act();
                }
                tolalFieldNumber += item.Area.Fields.Count;
            }
        }

        public void MoveAreaFieldOverVIew(Point startPoint, Point endPoint)
        {
            foreach (AreaViewModel areaVM in CurrentAreaViewModels)
            {
                if (areaVM.IsSelect)
                {
                    // The proposed rectangle is the current one shifted by the drag delta. Each
                    // selected area is checked alone, so some may move while others that would
                    // leave the allowed range stay put.
                    double l = areaVM.CanvasLeft + endPoint.X - startPoint.X;
                    double t = areaVM.CanvasTop + endPoint.Y - startPoint.Y;
                    double w = areaVM.RectangleWidth;
                    double h = areaVM.RectangleHeight;

                    Rect checkRange = new Rect()
                    {
                        X = l,
                        Y = t,
                        Width = w,
                        Height = h
                    };

                    if (this.MapRestrictedModel.IsEnableMoveAndWriteArea(checkRange))
                    {
                        areaVM.Move(startPoint, endPoint);
                    }
                }
            }
        }

        public void MoveOneField(Point startPoint, Point endPoint)
        {
            // The drag delta is added to the field's UI mesh position, and that position is
            // converted back to Field coordinates before writing through OneField, which calls
            // UpdateOneArea.
            Field oneField = this.OneField;
            oneField.GetMesh().X += endPoint.X - startPoint.X;
            oneField.GetMesh().Y += endPoint.Y - startPoint.Y;

            Point pt = new Point()
            {
                X = oneField.GetMesh().X,
                Y = oneField.GetMesh().Y
            };
            MUISModel.Calc_UI_To_um(ref oneField, pt);

            this.OneField = oneField;
        }

        public void AddOneFieldForRec()
        {
            // Creates a 1×1 area at the current single-field position and appends it to the end of
            // the current collection.
            AreaViewModel oneAreaVM = new AreaViewModel() //new作った際そのままされていた
            {
                Area = new Area(),
                MUISModel = this.MUISModel
            };
            {
                oneAreaVM.NonSelectedBrush = this.res["yWhite"] as SolidColorBrush;
                oneAreaVM.SelectedBrush = this.res["yOrange"] as SolidColorBrush;
                oneAreaVM.Column = 1;
                oneAreaVM.Row = 1;
                oneAreaVM.RectangleWidth = this.MUISModel.CameraUIXsize_pixel * oneAreaVM.Column;
                oneAreaVM.RectangleHeight = this.MUISModel.CameraUIYsize_pixel * oneAreaVM.Row;
                // Computed before the new area is added, so it equals the total fields plus one.
                oneAreaVM.StartNumber = this.Culc_AreaOfStartNumer();
                oneAreaVM.Area.ZBottomOffset = this.MeasurementViewModel.OneArea.ZBottomOffset;
                // The per-area same-setting marker is hidden while wells share one setting.
                oneAreaVM.Visibility_SameArea = MeasurementSetting.Wells.UsesSameSettingParWell ? Visibility.Collapsed : Visibility.Visible;
            }

            Field field = this.OneField;
            Point pt = new Point((double)field.X, (double)field.Y);
            // The field's stored coordinates are converted to UI mesh coordinates first, because
            // the drawing point below is read from the mesh.
            this.MUISModel.Calc_um_To_UI(ref field, pt);
            this.OneField = field;
            Point p = new Point() 
            { 
                X = this.OneField.GetMesh().X,
                Y = this.OneField.GetMesh().Y
            };
            //座標登録
            oneAreaVM.OneFieldDrawing(p, 1);
            oneAreaVM.SetArea();
            oneAreaVM.CanvasLeft = oneAreaVM.StartPoint_pixel.X;
            oneAreaVM.CanvasTop = oneAreaVM.StartPoint_pixel.Y;
            //コレクションに追加
            CurrentAreaViewModels.Add(oneAreaVM);
            CurrentListAreas.Add(oneAreaVM.Area);
            //コレクションが更新されていないとなって待つ。
            this.PropertyChanged(this, new PropertyChangedEventArgs("CurrentListAreaViewModel"));

            this.WellPlateIsEnabledVisualUpdate();

            MainViewModel.Current.MainCommands.StartRecording.RaiseCanExecuteChanged();
            MainViewModel.Current.MainCommands.StartPreRecording.RaiseCanExecuteChanged();
            MainViewModel.Current.MainCommands.StartCellSearch.RaiseCanExecuteChanged();
        }

        public void AddMultiFieldForRec(string parameterString)
        {
            // Only "4", "9" and "16" build a grid and clear existing areas first. Any other string
            // skips straight to the command refresh and the redefinition below.
            if (parameterString == "4" || parameterString == "9" || parameterString == "16")
            {
                this.DeleteAllArea();

                int numberOfChannelRow = 0;
                if (int.Parse(parameterString) == 4)
                {
                    numberOfChannelRow = 2;
                }
                else if (int.Parse(parameterString) == 9)
                {
                    numberOfChannelRow = 3;
                }
                else if (int.Parse(parameterString) == 16)
                {
                    numberOfChannelRow = 4;
                }

                // u and r are the grid steps: the sample UI length divided by n + 1 and by √2.
                double u = this.MUISModel.SCUILenghtX_pixel / (numberOfChannelRow + 1) / Math.Sqrt(2);
                double r = this.MUISModel.SCUILenghtY_pixel / (numberOfChannelRow + 1) / Math.Sqrt(2);
                double x = 0;
                double y = 0;
                if (int.Parse(parameterString) == 4)
                {
                    // The start is centred: half the length minus (n - 1)/2 steps, i.e. u/2 for n
                    // = 2, u for 3 and 1.5u for 4. With a length of 600 and n = 2, u ≈ 141.4, so
                    // points fall at ≈ 229.3 and ≈ 370.7.
                    x = MUISModel.SCUILenghtX_pixel / 2 + (-u / 2.0);
                    y = MUISModel.SCUILenghtY_pixel / 2 + (-r / 2.0);
                }
                else if (int.Parse(parameterString) == 9)
                {
                    x = MUISModel.SCUILenghtX_pixel / 2 + (-u / 1.0);
                    y = MUISModel.SCUILenghtY_pixel / 2 + (-r / 1.0);
                }
                else if (int.Parse(parameterString) == 16)
                {
                    x = MUISModel.SCUILenghtX_pixel / 2 + (-u / 2.0 * 3.0);
                    y = MUISModel.SCUILenghtY_pixel / 2 + (-r / 2.0 * 3.0);
                }

                int startNumer = 1;
                // w steps in Y and h in X, so StartNumbers 1 to n² run row by row from the top
                // left.
                for (int w = 0; w < numberOfChannelRow; w++)
                {
                    for (int h = 0; h < numberOfChannelRow; h++)
                    {
                        AreaViewModel tempMultiAreaVM = new AreaViewModel() //new作った際そのままされていた
                        {
                            Area = new Area(),
                            MUISModel = this.MUISModel
                        };
                        {
                            tempMultiAreaVM.NonSelectedBrush = this.res["yWhite"] as SolidColorBrush;
                            tempMultiAreaVM.SelectedBrush = this.res["yOrange"] as SolidColorBrush;
                            tempMultiAreaVM.Column = 1;
                            tempMultiAreaVM.Row = 1;
                            tempMultiAreaVM.RectangleWidth = this.MUISModel.CameraUIXsize_pixel * tempMultiAreaVM.Column;
                            tempMultiAreaVM.RectangleHeight = this.MUISModel.CameraUIYsize_pixel * tempMultiAreaVM.Row;
                            tempMultiAreaVM.StartNumber = startNumer;
                            tempMultiAreaVM.Area.ZBottomOffset = this.MeasurementViewModel.OneArea.ZBottomOffset;
                            tempMultiAreaVM.Visibility_SameArea = MeasurementSetting.Wells.UsesSameSettingParWell ? Visibility.Collapsed : Visibility.Visible;
                        }
                        //座標登録
                        Point p = new Point()
                        {
                            X = x + h * u,
                            Y = y + w * r

                        };
                        tempMultiAreaVM.OneFieldDrawing(p, 2);
                        tempMultiAreaVM.SetArea();
                        tempMultiAreaVM.CanvasLeft = tempMultiAreaVM.StartPoint_pixel.X;
                        tempMultiAreaVM.CanvasTop = tempMultiAreaVM.StartPoint_pixel.Y;
                        //コレクションに追加
                        CurrentAreaViewModels.Add(tempMultiAreaVM);
                        CurrentListAreas.Add(tempMultiAreaVM.Area);

                        startNumer++;
                    }
                }
                this.WellPlateIsEnabledVisualUpdate();
            }

            MainViewModel.Current.MainCommands.StartRecording.RaiseCanExecuteChanged();
            MainViewModel.Current.MainCommands.StartPreRecording.RaiseCanExecuteChanged();
            MainViewModel.Current.MainCommands.StartCellSearch.RaiseCanExecuteChanged();
            // Runs after every call, including the non-grid strings, and may drop grid areas that
            // fail the restriction check.
            this.ReDefineAreaBYObjetiveLensChange();
        }

        private void measurementViewModel_ChannelRegisted(object sender, EventArgs e)
        {
        }

        private void measurementViewModel_MeasurementSettingReloaded(object sender, EventArgs e)
        {
            // Skips when the protocol has no wells or no shared-setting well, since both are read
            // below.
            if (MeasurementSetting.Wells.Count() == 0 || MeasurementSetting.Wells.SameSetting == null)
            {
                return;
            }

            this.MeasuremetnSettingLoadedIinitialize();

            // The area-count filter runs before out-of-sample areas are removed, so the count is
            // checked again inside the loop.
            foreach (var well in MeasurementSetting.Wells.Where(w => w.Areas.Count != 0).OrderBy(w => w.Number).ToList())
            {
                AllAreaViewModelDic[well.Number].Clear();
                this.RemoveAreaOutOfSample(well);
                if (well.Areas.Count != 0)
                {
                    foreach (var item in well.Areas)
                    {
                        AreaViewModel instance = this.NewMethod(well, item);
                        AllAreaViewModelDic[well.Number].Add(instance);
                    }
                }
            }

            this.RemoveAreaOutOfSample(MeasurementSetting.Wells.SameSetting);
            var sameSettingWell = MeasurementSetting.Wells.SameSetting;
            foreach (var item in sameSettingWell.Areas)
            {
                AreaViewModel instance = this.NewMethod(MeasurementSetting.Wells.SameSetting, item);
                SameSettingUsingAreaViewModels.Add(instance);
            }

            // In per-well mode the first dictionary entry and the first well become current; in
            // shared mode the setter would store nothing, so it is not called.
            if (!MeasurementSetting.Wells.UsesSameSettingParWell)
            {
                CurrentAreaViewModels = AllAreaViewModelDic.First().Value;
                MeasurementSetting.CurrentWell = MeasurementSetting.Wells.First();
            }

            this.PropertyChanged(this, new PropertyChangedEventArgs(nameof(this.CurrentAreaViewModels)));
        }

        public void MeasuremetnSettingLoadedIinitialize()
        {
            // The old shared collection is cleared before a new one replaces it; the existing
            // comment gives the reason for the replacement.
            this.sameSettingUsingAreaViewModels.Clear();
            this.sameSettingUsingAreaViewModels = new AreaViewModels();  // IListを描画の機構で動かすとガテンの描画が終わらずに終了してしまうので再生成

            AllAreaViewModelDic.Clear();

            foreach (var well in MeasurementSetting.Wells)
            {
                var newAreaViewModels = new AreaViewModels();
                // One empty collection per well number. Duplicate well numbers would make Add
                // throw ArgumentException.
                AllAreaViewModelDic.Add(well.Number, newAreaViewModels);
            }
        }

        public void PastMapViewerInitialize()
        {
            // Builds view models only for the mode in use, marks each as PastMapViewer, and does
            // not filter out-of-sample areas.
            if (MeasurementSetting.Wells.UsesSameSettingParWell)
            {
                this.sameSettingUsingAreaViewModels.Clear();
                this.sameSettingUsingAreaViewModels = new AreaViewModels();  // IListを描画の機構で動かすとガテンの描画が終わらずに終了してしまうので再生成

                foreach (var item in MeasurementSetting.Wells.SameSetting.Areas)
                {
                    AreaViewModel instance = this.NewMethod(MeasurementSetting.Wells.SameSetting, item);
                    instance.AreaMode = AreaMode.PastMapViewer;
                    SameSettingUsingAreaViewModels.Add(instance);
                }
            }
            else
            {
                AllAreaViewModelDic.Clear();
                foreach (var well in MeasurementSetting.Wells)
                {
                    var newAreaViewModels = new AreaViewModels();

                    foreach (var item in well.Areas)
                    {
                        AreaViewModel instance = this.NewMethod(well, item);
                        instance.AreaMode = AreaMode.PastMapViewer;
                        newAreaViewModels.Add(instance);
                    }
                    AllAreaViewModelDic.Add(well.Number, newAreaViewModels);
                }
            }
        }

        private void RemoveAreaOutOfSample(Well well)
        {
            // Areas to drop are collected first and removed afterwards, so well.Areas is not
            // changed while it is being enumerated.
            List<Area> areas = new List<Area>();

            foreach (var item in well.Areas)
            {
                var x = item.Fields.First().X;
                var y = item.Fields.First().Y;
                var w = item.Fields.Last().X;
                var h = item.Fields.Last().Y;
                // An area is kept only if its first and last fields both lie strictly within half
                // the sample length of the origin on each axis; with SCLenghtX_um 10000, |X| must
                // be under 5000.
                if (!(Math.Abs(x) < (decimal)this.MUISModel.SCLenghtX_um / 2.0m && Math.Abs(y) < (decimal)this.MUISModel.SCLenghtY_um / 2.0m
                   && Math.Abs(w) < (decimal)this.MUISModel.SCLenghtX_um / 2.0m && Math.Abs(h) < (decimal)this.MUISModel.SCLenghtY_um / 2.0m)
                   )
                {
                    areas.Add(item);
                }
            }

            foreach (var item in areas)
            {
                well.Areas.Remove(item);
                // The area's sub-item entry is removed too, so the dictionary holds no key for an
                // area that is gone.
                this.MeasurementSetting.AreaSubItemDic.Remove(item);
            }
        }

        private AreaViewModel NewMethod(Well well, Area area)
        {
            // Each field's protocol position is converted to UI mesh coordinates, which the counts
            // and indices below read.
            foreach (var field in area.Fields)
            {
                Point pt = new Point()
                {
                    X = (double)field.X,
                    Y = (double)field.Y
                };
                Field tempField = field;
                MUISModel.Calc_um_To_UI(ref tempField, pt);
            }

            double minX = area.Fields.Min(f => f.GetMesh().X);
            double minY = area.Fields.Min(f => f.GetMesh().Y);

            // Fields sharing the smallest X form the left column, so this count is the grid's row
            // count, and the smallest-Y count is its column count. ReMakeListAreaViewModel takes
            // (col, row) and is called with (row, column). A 3-wide, 2-tall grid gives Column 3
            // and Row 2.
            int column = area.Fields.Count(f => f.GetMesh().X == minX);
            int row = area.Fields.Count(f => f.GetMesh().Y == minY);

            foreach (var field in area.Fields)
            {
                //座標登録　さっきは以下の処理がなかった
                field.GetMesh().I = (int)((field.GetMesh().X - area.Fields.First().GetMesh().X) / MUISModel.CameraUIXsize_pixel + 0.1) + 1;
                field.GetMesh().J = (int)(Math.Abs(field.GetMesh().Y - area.Fields.First().GetMesh().Y) / MUISModel.CameraUIYsize_pixel + 0.1) + 1;
            }

            return ReMakeListAreaViewModel(well, area, row, column);
        }

        private AreaViewModel ReMakeListAreaViewModel(Well well, Area area, int col, int row)
        {
            // Wraps the existing Area object rather than a copy, so later edits through the view
            // model change the protocol's Area.
            AreaViewModel tempAreaVM = new AreaViewModel() //new作った際そのままされていた
            {
                Area = area,
                MUISModel = this.MUISModel
            };
            {
                tempAreaVM.NonSelectedBrush = this.res["yWhite"] as SolidColorBrush;
                tempAreaVM.SelectedBrush = this.res["yOrange"] as SolidColorBrush;
                tempAreaVM.Column = col;
                tempAreaVM.Row = row;
                tempAreaVM.RectangleWidth = this.MUISModel.CameraUIXsize_pixel * tempAreaVM.Column;
                tempAreaVM.RectangleHeight = this.MUISModel.CameraUIYsize_pixel * tempAreaVM.Row;
                // Numbered from the well's model Area order, since the view-model collection is
                // still being filled.
                tempAreaVM.StartNumber = this.Culc_AreaOfStartNumer(well, area);
                tempAreaVM.Area.ZBottomOffset = area.ZBottomOffset;
            }
            //座標登録
            Point p = new Point() 
            { 
                X = area.Fields.First().GetMesh().X,
                Y = area.Fields.First().GetMesh().Y,
            };
            tempAreaVM.OneFieldDrawing(p, 1);
            tempAreaVM.CanvasLeft = tempAreaVM.StartPoint_pixel.X;
            tempAreaVM.CanvasTop = tempAreaVM.StartPoint_pixel.Y;

            // A non-null sub-item entry is wrapped in a new SubItemViewModel, and each channel's
            // camera is taken from the protocol's channel list; channel numbers are 1-based, hence
            // Number - 1.
            if (MeasurementSetting.AreaSubItemDic.ContainsKey(area) && MeasurementSetting.AreaSubItemDic[area] != null)
            {
                SubItemViewModel subItemViewModel = new SubItemViewModel();
                subItemViewModel.Source = MeasurementSetting.AreaSubItemDic[area];
                tempAreaVM.SubItemViewModel = subItemViewModel;
                foreach (var channel in tempAreaVM.SubItemViewModel.Source.Channels)
                {
                    channel.CameraSetting.Camera = MeasurementSetting.ChannelList[channel.Number - 1].CameraSetting.Camera;
                }
                tempAreaVM.Visibility_SubItem = Visibility.Visible;
            }

            return tempAreaVM;
        }

        public void WellPlateIsEnabledVisualUpdate()
        {
            // Subscribers to CurrentAreaFieldChanged redraw the well plate; every area edit ends
            // by calling this.
            this.CurrentAreaFieldChanged(this, EventArgs.Empty);
        }

        public void WellPlateAllWellAllAreaClear()
        {
            this.AllWellAllAreaCleared(this, EventArgs.Empty);
        }

        /// <summary>
        /// Only areas in the current collection that point at the deleted sub item revert to the
        /// first entry of SubItemViewModels and lose their dictionary entry.
        /// </summary>
        public void ReSettingSubItemByDeleteSubItemCommand(SubItemViewModel subItem)
        {
            foreach (AreaViewModel areaVM in CurrentAreaViewModels)
            {
                if (areaVM.SubItemViewModel == subItem)
                {
                    areaVM.SubItemViewModel = SubItemViewModels[0];
                    MeasurementSetting.AreaSubItemDic.Remove(areaVM.Area);
                }
            }
        }

        private void measurementViewModel_SubItemKeyModeChanged(object sender, EventArgs e)
        {
            // Every per-well area reverts to the first sub item and its dictionary entry is
            // removed; the shared collection is not touched here.
            foreach (var areaVMs in this.AllAreaViewModelDic.Values)
            {
                foreach (AreaViewModel areaVM in areaVMs)
                {
                    areaVM.SubItemViewModel = SubItemViewModels[0];
                    MeasurementSetting.AreaSubItemDic.Remove(areaVM.Area);
                }
            }
        }
        #endregion
    }
}
