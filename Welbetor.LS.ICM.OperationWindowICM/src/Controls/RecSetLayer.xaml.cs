/*
 * Lets the user drag a rectangle on a canvas to define a new area, then commits a copy of it to
 * the bound RecSetViewModel. A preview AreaViewModel is built when the DataContext becomes a
 * RecSetViewModel in MapView mode. It is shown while the left button is held and hidden on
 * release. Button-down captures the mouse and records the start point, each move normalises the
 * corners and redraws the preview if the restricted map model accepts it, and button-up adds the
 * area when rows times columns is positive. MUISModel and MeasurementViewModel are set from
 * outside before Initialize or any handler runs.
 */
namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
  using System;
  using System.IO;
  using System.Reflection;
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Input;
  using System.Windows.Media;
  using Welbetor.LS.ICM.Models.ModelData.Schema;
  using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

  /// <summary>
  /// RecSetLayer.xaml の相互作用ロジック
  /// </summary>
  public partial class RecSetLayer : UserControl
  {
    /// <summary>
    /// Set only by a button-down that passed the mode and idle checks, so moves and releases ignore
    /// drags that did not start here; cleared on every release.
    /// </summary>
    private bool hasMouseLeftButtonDown;
    /// <summary>
    /// Preview area bound to DragAreaControl; only DataContextChanged in MapView mode creates it.
    /// </summary>
    private AreaViewModel dragAreaViewModel;
    private ResourceDictionary res;
    
    #region DragArea
    /// <summary>
    /// Top-left and bottom-right corners of the dragged rectangle, recomputed on every move; they
    /// are fields so they can be passed by ref.
    /// </summary>
    private Point newStartPoint;
    private Point newEndPoint;
    #endregion

    #region ViewModel
    private MapUISizeModel mUISModel;
    private MeasurementViewModel measurementViewModel;
    #endregion

    public RecSetLayer()
    {
      this.InitializeComponent();
      this.res = new ResourceDictionary();
      // A module named "Foo.dll" gives the relative pack URI
      // "/Foo;component/Views/ResourceDictionary.xaml", from which the brush keys used below are
      // read.
      var fileName = Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().ManifestModule.Name);
      this.res.Source = new Uri("/" + fileName + ";component/Views/ResourceDictionary.xaml", UriKind.Relative);
    }

    #region プロパティ
    public AreaViewModel DragAreaViewModel { get => this.dragAreaViewModel; set => this.dragAreaViewModel = value; }

    /// <summary>
    /// Raw press position relative to the sender; EndPoint holds the latest move position.
    /// </summary>
    public Point StartPoint { get; set; }

    public Point EndPoint { get; set; }

    public Point NewStartPoint { get => this.newStartPoint; set => this.newStartPoint = value; }

    public Point NewEndPoint { get => this.newEndPoint; set => this.newEndPoint = value; }
    #endregion
    
    #region MVVM
    public MapUISizeModel MUISModel 
    { 
      get => this.mUISModel;
      set
      {
        this.mUISModel = value;
        // Passes the size model on to the preview only if it already exists.
        if (this.dragAreaViewModel != null) { this.dragAreaViewModel.MUISModel = value; }
      }
    }

    /// <summary>
    /// Null when the DataContext is not a RecSetViewModel, in which case MapControlMode and the
    /// handlers throw.
    /// </summary>
    public RecSetViewModel RecSetViewModel => this.DataContext as RecSetViewModel;

    public MapControlMode MapControlMode => this.RecSetViewModel.MapControlMode;

    public MeasurementViewModel MeasurementViewModel 
    { 
      get => measurementViewModel; 
      set => measurementViewModel = value; 
    }

    public ImagingProtocol MeasurementSetting => this.MeasurementViewModel.SourceMesurementSettingArias.Target.Imaging.Protocol;

    #endregion

    /// <summary>
    /// Areaの描画などViewModelに直接アクセスする必要のある機能に対応
    /// </summary>
    public void Initialize()
    {
      // The layer, canvas and item control get the same pixel size, so mouse positions read on the
      // control match canvas coordinates.
      this.Width = this.MUISModel.SCUILenghtX_pixel;
      this.Height = this.MUISModel.SCUILenghtY_pixel;
      this.mainCanvas.Width = this.MUISModel.SCUILenghtX_pixel;
      this.mainCanvas.Height = this.MUISModel.SCUILenghtY_pixel;
      this.itemControl.Width = this.MUISModel.SCUILenghtX_pixel;
      this.itemControl.Height = this.MUISModel.SCUILenghtY_pixel;
      if (this.MapControlMode == MapControlMode.MapView)
      {
        // Reassigns the current value, which runs the FontSize setter again.
        this.dragAreaViewModel.FontSize = this.dragAreaViewModel.FontSize;
      }
    }

    #region マウスドラッグによるWell生成機能
    public void Canvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      // No drag starts in PastMapViewer mode or while the measurement is neither idle nor paused.
      if (this.MapControlMode != MapControlMode.PastMapViewer && this.MeasurementViewModel.IsIdleOrPause)
      {        
        this.dragAreaViewModel.Initialize();
        // Capture keeps move and release events coming here even if the pointer leaves the
        // control.
        Mouse.Capture(sender as UserControl);
        this.hasMouseLeftButtonDown = true;
        this.StartPoint = Mouse.GetPosition((UserControl)sender);
        
        // 表示されている領域のAreaを未選択にする
        foreach (AreaViewModel a in this.RecSetViewModel.CurrentAreaViewModels)
        {
          a.IsSelect = false;
        }

        // 共通領域のAreaを未選択にする
        this.MeasurementViewModel.NonSelectedCurrentArea();

        // The preview takes its Z bottom offset from the measurement's OneArea.
        this.dragAreaViewModel.Area.ZBottomOffset = MeasurementViewModel.OneArea.ZBottomOffset;

        // 描画コマンドの更新
        MainViewModel.Current.MainCommands.StartCurrentAreaAquision.RaiseCanExecuteChanged();
      }
    }

    public void Canvas_MouseMove(object sender, MouseEventArgs e)
    {
      if (this.MapControlMode != MapControlMode.PastMapViewer && this.MeasurementViewModel.IsIdleOrPause)
      {
        Point p = Mouse.GetPosition((UserControl)sender);
        // Also requires IsIdle, so while paused a press clears the selection but draws no preview.
        if (this.hasMouseLeftButtonDown && e.LeftButton == MouseButtonState.Pressed &&
          this.MeasurementViewModel.IsIdleOrPause && this.MeasurementViewModel.IsIdle)
        {
          this.dragAreaViewModel.Visibility = Visibility.Visible;
          this.dragAreaViewModel.IsDragged = true;
          this.EndPoint = Mouse.GetPosition((UserControl)sender);
          // Both corners are reset and then normalised; a start of (50,80) and an end of (20,100)
          // give a new start of (20,80) and a new end of (50,100).
          this.newStartPoint = new Point(0, 0);
          this.newEndPoint = new Point(0, 0);

          this.ExchangePointDuringMouseDragged(ref this.newStartPoint, ref this.newEndPoint, this.StartPoint, this.EndPoint);
          Rect _tmpRect = new Rect(this.NewStartPoint, this.NewEndPoint);
          // A rejected rectangle leaves the preview at its last accepted size, which is what a
          // release then commits.
          if (this.RecSetViewModel.MapRestrictedModel.IsEnableMoveAndWriteArea(_tmpRect))
          {
            Canvas.SetLeft(this.DragAreaControl, newStartPoint.X);
            Canvas.SetTop(this.DragAreaControl, newStartPoint.Y);
            this.dragAreaViewModel.StartPoint_pixel = this.NewStartPoint;
            this.dragAreaViewModel.EndPoint_pixel = this.NewEndPoint;
            this.dragAreaViewModel.StartNumber = this.RecSetViewModel.Culc_AreaOfStartNumer();

            // The pixel width and height of the rectangle set the preview's column and row counts.
            double _width = Math.Abs(this.NewStartPoint.X - this.NewEndPoint.X);
            double _height = Math.Abs(this.NewStartPoint.Y - this.NewEndPoint.Y);
            this.dragAreaViewModel.ChangeColRowDrawNumberByDefineNewArea(_width, _height);
          }
        }
      }
    }

    public void Canvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
      if (this.MapControlMode != MapControlMode.PastMapViewer)
      {
        // A click without a drag, or a rectangle too small for one row and one column, gives a
        // product of zero and commits nothing.
        if (this.hasMouseLeftButtonDown && this.MeasurementViewModel.IsIdleOrPause &&
          this.dragAreaViewModel.Row * this.dragAreaViewModel.Column > 0)
        {
          this.dragAreaViewModel.SetArea();
          ZSetting zSetting = (ZSetting)this.MeasurementSetting.ZSetting.Clone();

          //Well情報データ作る
          var _createWell = new AreaViewModel();
          // The new item is added to the list first and then filled from the preview by
          // getCopyItem, after which its pixel start point is read.
          this.RecSetViewModel.CurrentAreaViewModels.Add(_createWell);
          this.dragAreaViewModel.getCopyItem(ref _createWell);

          // Index 0 throws if SubItemViewModels is empty.
          this.dragAreaViewModel.SubItemViewModel = RecSetViewModel.SubItemViewModels[0];
          this.RecSetViewModel.CurrentListAreas.Add(_createWell.Area);
          this.RecSetViewModel.WellPlateIsEnabledVisualUpdate();

          //架空のareaのmapUIモデルを設定
          _createWell.CanvasLeft = _createWell.StartPoint_pixel.X;
          _createWell.CanvasTop = _createWell.StartPoint_pixel.Y;
          // The same-area marker is hidden when every well shares one setting.
          _createWell.Visibility_SameArea = MeasurementSetting.Wells.UsesSameSettingParWell == true ? Visibility.Collapsed : Visibility.Visible;

          // A new area exists, so the recording commands re-check whether they can run.
          MainViewModel.Current.MainCommands.StartRecording.RaiseCanExecuteChanged();
          MainViewModel.Current.MainCommands.StartPreRecording.RaiseCanExecuteChanged();
        }
        // Hides the preview on every release outside PastMapViewer, whether or not an area was
        // committed.
        this.dragAreaViewModel.Visibility = Visibility.Collapsed;
      }

      // Runs in every mode, so a capture taken on button-down is always released.
      this.hasMouseLeftButtonDown = false;
      Mouse.Capture(null);
    }

    /// <summary>
    /// Orders X and Y independently so the new start is the minimum corner and the new end the
    /// maximum; equal coordinates take the else branch and give the same result.
    /// </summary>
    private void ExchangePointDuringMouseDragged(ref Point newStartPoint, ref Point newEndPoint, Point oldStartPoint, Point oldEndPoint)
    {
      if (this.StartPoint.X < this.EndPoint.X)
      {
        newStartPoint.X = this.StartPoint.X;
        newEndPoint.X = this.EndPoint.X;
      }
      else
      {
        newStartPoint.X = this.EndPoint.X;
        newEndPoint.X = this.StartPoint.X;
      }

      if (this.StartPoint.Y < this.EndPoint.Y)
      {
        newStartPoint.Y = this.StartPoint.Y;
        newEndPoint.Y = this.EndPoint.Y;
      }
      else
      {
        newStartPoint.Y = this.EndPoint.Y;
        newEndPoint.Y = this.StartPoint.Y;
      }
    }
    #endregion

    /// <summary>
    /// DataContext already equals the new value here, so MapControlMode reads the new
    /// RecSetViewModel's mode.
    /// </summary>
    private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
      if (e.NewValue is RecSetViewModel)
      {
        if (this.MapControlMode == MapControlMode.MapView)
        {
          this.dragAreaViewModel = new AreaViewModel { Area = new Area() };
          // With "as", a key holding a non-brush value yields null rather than throwing.
          this.dragAreaViewModel.NonSelectedBrush = this.res["yWhite"] as SolidColorBrush;
          this.dragAreaViewModel.SelectedBrush = this.res["yOrange"] as SolidColorBrush;
          this.DragAreaControl.DataContext = this.dragAreaViewModel;
          this.dragAreaViewModel.ChannelAcquisitionSettingViewModel = (e.NewValue as RecSetViewModel).MainViewModel.ChannelAcquisitionSettingViewModel;
        }
      }
    }
  }
}
