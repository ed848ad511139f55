/*
 * Code-behind for a canvas laid over the map that turns mouse clicks into one-click acquisitions.
 * Mouse moves switch the cursor to a cross only while measurement is idle and the camera-sized
 * frame around the pointer is allowed, as judged by MapClickViewModel.CheakPositon. A left click
 * that finds the cross cursor and the other preconditions met hands the point to
 * MapClickViewModel.OneClickAcquision. MUISModel must be set before Initialize, and
 * MeasurementViewModel before any mouse event.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
	/// <summary>
    /// MapClickLayer.xaml の相互作用ロジック
	/// </summary>
    public partial class MapClickLayer : UserControl
	{
        private Point clickPosition;
        /// <summary>
        /// Last pointer position relative to mainCanvas, refreshed on each move and click.
        /// </summary>
        private Point relPe;

        private MapUISizeModel mUISModel;
        public MapClickViewModel MapClickViewModel => this.DataContext as MapClickViewModel;
        public MapUISizeModel MUISModel
		{
			get { return mUISModel; }
			set { mUISModel = value; }
		}

        private MeasurementViewModel measurementViewModel;
        public MeasurementViewModel MeasurementViewModel
		{
			get { return measurementViewModel; }
			set { measurementViewModel = value; }
		}
        public ImagingProtocol MeasurementSetting => this.MeasurementViewModel.SourceMesurementSettingArias.Target.Imaging.Protocol;
        public Model.ViewModels.MeasurementContextViewModel MeasurementContextViewModel { get; set; }
        public MapClickLayer()
	    {
	        InitializeComponent();
	    }

        /// <summary>
        /// Sizes the canvas to the map UI's pixel extent, so the canvas coordinates match the ones
        /// MUISModel converts to micrometres.
        /// </summary>
        public void Initialize()
        {
            this.mainCanvas.Width = MUISModel.SCUILenghtX_pixel;
            this.mainCanvas.Height = MUISModel.SCUILenghtY_pixel;
        }

		private void mainCanvas_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
		{
            this.relPe = Mouse.GetPosition(mainCanvas);
            // Outside Idle the cursor is left as it was.
            if (this.measurementViewModel.MeasurementStatus == Model.Models.EMeasurementStatus.Idle)
            {
                if (this.MapClickViewModel.CheakPositon(relPe) == true)
                {
                    mainCanvas.Cursor = System.Windows.Input.Cursors.Cross;

                }
                else
                {
                    mainCanvas.Cursor = System.Windows.Input.Cursors.Arrow;
                }
            }
		}
        
		/// <summary>
		/// The cursor test links the click to the result of the last mouse move, so a click is
		/// ignored unless the pointer has moved over an allowed spot.
		/// </summary>
		private void mainCanvas_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
            this.relPe = Mouse.GetPosition(mainCanvas);

            if (this.measurementViewModel.MeasurementStatus == Model.Models.EMeasurementStatus.Idle &&
                this.measurementViewModel.SourceMeasurementContextViewModel.SelectedSampleContainer != null &&
                this.measurementViewModel.CurrentObjectiveLens != null &&
                mainCanvas.Cursor == System.Windows.Input.Cursors.Cross &&
                this.MapClickViewModel.CheakPositon(relPe) == true)
            {
                clickPosition = Mouse.GetPosition(mainCanvas);
                
                // Clears the current area selection before the one-click field replaces it.
                measurementViewModel.NonSelectedCurrentArea();

                MapClickViewModel.OneClickAcquision(clickPosition);
                
                // The acquisition changes the current-area state, so this command's CanExecute is
                // asked again to refresh its button.
                MainViewModel.Current.MainCommands.StartCurrentAreaAquision.RaiseCanExecuteChanged();
            }
		}
	}
}
