/*
 * Canvas layer on which the user drags out a map area for a measurement. It reuses the drag
 * rectangle of MyCanvas and passes the normalized corners to the MapSetViewModel held in its
 * DataContext. A drag only starts when an objective lens and a sample container are selected, and
 * the area is committed on release.
 */
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using System.Windows.Input;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    public class MapSetLayer : MyCanvas
    {
        private MeasurementViewModel measurementViewModel;
        private MeasurementPrevirewData measuremetPreviewData;

        public MapUISizeModel MUISModel { get; set; }

        public MapSetViewModel MapSetViewModel
        {
            get { return this.DataContext as MapSetViewModel; }
        }

        public MeasurementViewModel MeasurementViewModel
        {
            get { return this.measurementViewModel; }
            set
            {
                this.measurementViewModel = value;
                // The preview data's BroadRangePreviewArea is copied into the new view model, so
                // MeasurementPrevirewData has to be assigned before this setter runs.
                this.measurementViewModel.BroadRangePreviewArea = this.measuremetPreviewData.BroadRangePreviewArea;
            }
        }

        public ImagingProtocol MeasurementSetting
        {
            get { return this.MeasurementViewModel.SourceMesurementSettingArias.Target.Imaging.Protocol; }
        }

        public MeasurementPrevirewData MeasurementPrevirewData
        {
            set
            {
                measuremetPreviewData = value;
            }
            get
            {
                return this.measuremetPreviewData;
            }
        }

        public MapSetLayer()
        {
        }

        public override void Canvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (this.MeasurementViewModel.CurrentObjectiveLens != null)
            {
                if(this.MeasurementViewModel.SourceMeasurementContextViewModel.SelectedSampleContainer != null)
                {
                    // Capturing the mouse keeps move and release events arriving while the pointer
                    // is outside the canvas.
                    Mouse.Capture(sender as System.Windows.Controls.Canvas);
                    this.HasMouseLeftButtonDown = true;
                    base.Canvas_MouseLeftButtonDown(sender, e);

                    this.MapSetViewModel.ClickProcess_MouseDown();
                }
            }
        }

        public override void Canvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (this.HasMouseLeftButtonDown)
            {
                base.Canvas_MouseMove(sender, e);

                // After the base class has normalized them, NewStartPoint is the top-left corner
                // and NewEndPoint the bottom-right one, so the Rect always gets a non-negative
                // size.
                this.MapSetViewModel.MapArea_pixel = new System.Windows.Rect(this.NewStartPoint, this.NewEndPoint);
                this.MapSetViewModel.DrawingDraggedMapArea();
            }
        }

        public override void Canvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (this.HasMouseLeftButtonDown)
            {
                this.MapSetViewModel.DrawingBaseMapArea();

                this.MapSetViewModel.SetMapArea();
            }
            // On every release the flag is cleared, the base hides the rectangle,
            // ClickProcess_MouseUp runs and capture is released, even when no drag was started
            // here.
            this.HasMouseLeftButtonDown = false;
            base.Canvas_MouseLeftButtonUp(sender, e);

            this.MapSetViewModel.ClickProcess_MouseUp();

            Mouse.Capture(null);
        }
        
    }
}
