/*
 * Code-behind for a map area control bound to an AreaViewModel: dragging its body moves the area,
 * and dragging its corner thumb resizes it in camera-cell steps. Drag start makes the area current
 * and points the single measurement field at the camera cell under the click. Each move delta is
 * first tested against MapRestrictedModel; only then are CanvasLeft/Top shifted and the old and
 * new points passed to RecSetViewModel.MoveOneField and AreaViewModel.Move. A corner drag records
 * its start size and mouse position in DragStarted, turns mouse offsets into a new size in
 * DragDelta, and commits it and renumbers fields in DragCompleted. Every handler first passes
 * CanDragEvent or CanConerDragEvent.
 */
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    public partial class AreaControl : UserControl
    {
        /// <summary>
        /// Mouse position relative to DragRectangle when a corner drag starts; later positions
        /// subtract it to get the resize offset.
        /// </summary>
        private Point tmpPoint;
        /// <summary>
        /// Pixel width and height when the corner drag starts; only DragStarted sets them, so
        /// DragDelta depends on that handler having run first.
        /// </summary>
        private double dragWidth;
        private double dragHeight;

        public AreaControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 対象となるエリアビューモデル
        /// </summary>
        public AreaViewModel AreaViewModel => DataContext as AreaViewModel;

        /// <summary>
        /// 対象となる計測設定領域モデル
        /// </summary>
        public RecSetViewModel RecSetViewModel => MainViewModel.Current.MapViewModel.RecSetViewModel;

        /// <summary>
        /// 計測UIビューモデル
        /// </summary>
        public MapUISizeModel MapUISizeModel => MainViewModel.Current.MapUISizeModel;

        /// <summary>
        /// 1点の計測ポイント
        /// </summary>
        public Field OneField
        {
            get
            {
                // Reads element 0 of OneArea.Fields in the shared protocol under
                // MainViewModel.Current, so every area control reads and writes the same single
                // field.
                return MainViewModel.Current.MeasurementSetting.Protocol.OneArea.Fields[0];
            }

            set
            {
                // Writes the value back into the protocol list so changes made to a local copy (as
                // in MoveOneArea) are stored.
                MainViewModel.Current.MeasurementSetting.Protocol.OneArea.Fields[0] = value;
            }
        }


        /// <summary>
        /// DataContextが更新された時のイベント
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (AreaViewModel != null)
            {
                // Gives the view model a callback that moves keyboard focus to the memo box;
                // skipped when the new DataContext is not an AreaViewModel.
                AreaViewModel.TextBlockFocus = AreaViewModel_AddMemoCommandExecuted;
            }
        }

        /// <summary>
        /// Memoを編集するコマンドを受け取るメソッド
        /// </summary>
        private void AreaViewModel_AddMemoCommandExecuted()
        {
            tbMemo.Focus();
        }

        /// <summary>
        /// UserControlをドラッグしている時のイベント
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Thumb_DragStarted(object sender, DragStartedEventArgs e)
        {
            // Outside the allowed state the drag start does nothing: no selection and no field
            // move.
            if (!CanDragEvent())
            {
                return;
            }

            var currentArea = AreaViewModel;
           
            // Exact equality, so Shift together with Ctrl or Alt counts as false.
            bool shiftOn = Keyboard.Modifiers == ModifierKeys.Shift;

            // Same call as ContextMenu_Opened, but with the Shift flag and the last argument false
            // instead of true.
            MainViewModel.Current.MeasurementViewModel.SetCurrentArea(currentArea, shiftOn, false);

            // 計測マシンの位置をこの四角をクリックした位置に移動
            var clickPoint = new System.Windows.Point(e.HorizontalOffset, e.VerticalOffset);

            // The drag offsets are the click position relative to the thumb, in pixels.
            MoveOneArea(clickPoint);
        }

        private void MoveOneArea(System.Windows.Point clickPoint)
        {

            #region 計測座標の計算

            // Cell indexes come from truncating pixel / cell size and are 1-based; y is the
            // 1-based row-major field number. Example: cells 100×100 px, Column 4, click at (250,
            // 130): x = 3, tmpY = 2, y = 1*4+3 = 7, so Fields[6] is used.
            int x = (int)(clickPoint.X / MapUISizeModel.CameraUIXsize_pixel) + 1; // 列（横方向）
            int tmpY = (int)(clickPoint.Y / MapUISizeModel.CameraUIYsize_pixel) + 1;
            int y = (tmpY - 1) * AreaViewModel.Column + x;

            var oneArea = AreaViewModel.Area.Fields[y - 1];

            // The clicked field's micrometre position is turned into canvas pixels at scale 1.0,
            // then converted back into a copy of the single field through ref.
            var canvasPoint = MapUISizeModel.Calc_um_To_UI(oneArea.X, oneArea.Y, 1.0m);

            var field = OneField;

            MapUISizeModel.Calc_UI_To_um(ref field, canvasPoint);

            OneField = field;

            #endregion

            // Runs after OneField has been stored, so the update sees the new position.
            MainViewModel.Current.MeasurementViewModel.UpdateOneArea();
        }

        /// <summary>
        /// UserControlをドラッグしている時のイベント
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Thumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            if (!CanDragEvent())
            {
                return;
            }

            // A rejected delta is dropped entirely; the area stays where it was and is not clamped
            // to the border.
            if (!Calc_CanMove(e))
            {
                return;
            }

            // Computed before the increments below, so newLeft - HorizontalChange is the old left.
            // Example: CanvasLeft 100, change 5 gives newLeft 105 and prePoint.X 100.
            double newLeft = AreaViewModel.CanvasLeft + e.HorizontalChange; // 新しいキャンバス内の 左マージン pixel
            double newTop = AreaViewModel.CanvasTop + e.VerticalChange; // 新しいキャンバス内の 上マージン pixel

            AreaViewModel.CanvasLeft += e.HorizontalChange;
            AreaViewModel.CanvasTop += e.VerticalChange;

            // 再描画による移動中心 
            var prePoint = new Point // 変更前のドラッグ中開始位置 pixel
            {
                X = newLeft - e.HorizontalChange,
                Y = newTop - e.VerticalChange
            };

            // The points are the area's top-left corner before and after this delta, not the mouse
            // position.
            var newPoint = new Point // 変更後のドラッグ中開始位置 pixel
            {
                X = newLeft,
                Y = newTop
            };

            // 計測座標の変換
            RecSetViewModel.MoveOneField(prePoint, newPoint);

            // UI移動
            AreaViewModel.Move(prePoint, newPoint);

        }

        /// <summary>
        /// UserControlへのドラッグが完了した時のイベント
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Thumb_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            // Apart from the state check, ending a move drag does nothing.
            if(!CanDragEvent())
            {
                return;
            }

            
        }

        /// <summary>
        /// 移動可能かどうかを計算
        /// </summary>
        /// <param name="e"></param>
        /// <returns>true:可能  false:不可</returns>
        private bool Calc_CanMove(DragDeltaEventArgs e)
        {
            // Both move and corner drags use this check; both test the current
            // RectangleWidth/Height at the top-left shifted by the delta.
            double newLeft = AreaViewModel.CanvasLeft + e.HorizontalChange;
            double newTop = AreaViewModel.CanvasTop + e.VerticalChange;

            // 大きさの変更
            double rectWidth = AreaViewModel.RectangleWidth;
            double rectHeight = AreaViewModel.RectangleHeight;

            var newRect = new Rect
            {
                X = newLeft,
                Y = newTop,
                Width = rectWidth,
                Height = rectHeight
            };

            // The restricted-area model decides whether that rectangle is allowed.
            return MainViewModel.Current.MapRestrictedModel.IsEnableMoveAndWriteArea(newRect);
        }

        /// <summary>
        /// エリア右クリック時、利用者がどのエリアを処理するかを決める
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            // Closes the menu at once when editing is not allowed, so its commands cannot be used.
            if (!CanDragEvent())
            {
                ((ContextMenu)sender).IsOpen = false;
                return;
            }
            // Makes this area current before a menu command runs; Shift is not used here.
            MainViewModel.Current.MeasurementViewModel.SetCurrentArea(AreaViewModel, false, true);
        }

        /// <summary>
        /// Thumb_ConerをドラッグしたときのActionDelegate
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Thumb_Coner_DragStarted(object sender, DragStartedEventArgs e)
        {
            if(!CanConerDragEvent())
            {
                return;
            }

            // Stays true for the whole corner drag; DragCompleted clears it.
            AreaViewModel.IsDragged = true;

            // The start size is the grid count times the camera cell size, e.g. 3 columns × 100 px
            // = 300 px.
            AreaViewModel.DragWidth = AreaViewModel.Column * MapUISizeModel.CameraUIXsize_pixel;
            AreaViewModel.DragHeight = AreaViewModel.Row * MapUISizeModel.CameraUIYsize_pixel;

            dragWidth = AreaViewModel.DragWidth;
            dragHeight = AreaViewModel.DragHeight;

            tmpPoint = Mouse.GetPosition(this.DragRectangle);
        }

        /// <summary>
        /// Thumb_ConerをドラッグしたときのActionDelegate
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Thumb_Coner_DragDelta(object sender, DragDeltaEventArgs e)
        {
            if (!CanConerDragEvent())
            {
                return;
            }

            if (!Calc_CanMove(e))
            {
                return;
            }

            // Offset of the mouse from the drag start. Example: start width 300 and a 45 px move
            // right give 345 for ChangeColRowDrawNumber.
            Point currentPoint = Mouse.GetPosition(this.DragRectangle);
            currentPoint.X -= this.tmpPoint.X;
            currentPoint.Y -= this.tmpPoint.Y;

            // 大きさの変更
            double rectWidth = dragWidth + currentPoint.X;
            double rectHeight = this.dragHeight + currentPoint.Y;

            AreaViewModel.ChangeColRowDrawNumber(rectWidth, rectHeight);
        }

        /// <summary>
        /// Thumb_ConerのドラッグをやめたときのActionDelegate
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Thumb_Coner_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            if (!CanConerDragEvent())
            {
                return;
            }

            // Sets the drag size back to the rectangle size before SetArea commits the new grid.
            AreaViewModel.IsDragged = false;

            AreaViewModel.DragWidth = AreaViewModel.RectangleWidth;
            AreaViewModel.DragHeight = AreaViewModel.RectangleHeight;

            // Must run before the renumbering below so the numbers match the committed columns and
            // rows.
            AreaViewModel.SetArea();

            // エリア再描画（領域が増減したため番号振り直し）
            // 親キャンバスのビューモデルに合わせて番号の再描画呼び出しを行う
            MainViewModel.Current.MapViewModel.RecSetViewModel.RedrawNumber(AreaViewModel);

        }

        /// <summary>
        /// ドラッグしていいか判定
        /// </summary>
        /// <returns>true:し手よい</returns>
        private bool CanDragEvent()
        {
            // && short-circuits, so AreaViewModel is null-checked before AreaMode is read; its
            // conditions match CanConerDragEvent.
            return MainViewModel.Current.MeasurementViewModel.IsIdle &&
               AreaViewModel != null
               && AreaViewModel.AreaMode == AreaMode.MapView
               && RecSetViewModel != null
               && RecSetViewModel.IsEnableControl;
        }

        /// <summary>
        /// Coner dragしていいか判定
        /// </summary>
        /// <returns>true:しされていいよ</returns>
        private bool CanConerDragEvent()
        {
            // Same conditions as CanDragEvent: idle measurement, an AreaViewModel in MapView mode,
            // and an enabled RecSetViewModel.
            return MainViewModel.Current.MeasurementViewModel.IsIdle &&
               AreaViewModel != null
               && AreaViewModel.AreaMode == AreaMode.MapView
               && RecSetViewModel != null
               && RecSetViewModel.IsEnableControl;
        }
    }
}
