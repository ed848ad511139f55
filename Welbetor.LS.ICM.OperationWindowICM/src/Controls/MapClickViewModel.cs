/*
 * View model behind the map click layer that moves the single acquisition field and starts a
 * one-click acquisition. Clicks arrive through OneClickAcquision, and arrow buttons arrive through
 * ArrowButtonClickAcquision, which is installed as the measurement view model's GetOneArea
 * callback. Each path works in UI pixels through MUISModel, converts back to micrometres and
 * writes the result through OneField. That setter replaces the first field of the protocol's
 * OneArea and asks the measurement view model to UpdateOneArea. MUISModel, MapRestrictedModel and
 * MeasurementViewModel must be assigned before use.
 */
using System;
using System.Linq;
using System.Windows;
using System.ComponentModel;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
	public class MapClickViewModel : INotifyPropertyChanged
    {
        private Visibility visibility;
        public Visibility Visibility
        {
            get { return visibility; }
            set
            {
                visibility = value;
                this.PropertyChanged(this, new PropertyChangedEventArgs("Visibility"));
            }
        }

        private MeasurementViewModel measurementViewModel;
        public MeasurementViewModel MeasurementViewModel
		{
			get { return measurementViewModel; }
            set
            {
                measurementViewModel = value;

                // Assigning the view model also registers the arrow-button handler as its
                // GetOneArea callback.
                measurementViewModel.GetOneArea = ArrowButtonClickAcquision;
            }
		}

        public MapUISizeModel MUISModel { get; set; }

        public MapRestrictedModel MapRestrictedModel { get; set; }
        public ImagingProtocol MeasurementSetting => this.MeasurementViewModel.SourceMesurementSettingArias.Target.Imaging.Protocol;

        public Point BeforePosition { get; set; } 
        public Point AfterPosition{ get; set; }

        /// <summary>
        /// Both events start with an empty handler, so raising them with no subscribers does not
        /// throw.
        /// </summary>
        public event EventHandler ArrowButtonImageAquCompleted = (sender, arg) => { };
        public event PropertyChangedEventHandler PropertyChanged = (sender, arg) => { };
        /// <summary>
        /// Reads the first field of OneArea, and First needs at least one field. Setting replaces
        /// index 0 and refreshes the area.
        /// </summary>
        public Field OneField
        {
            get { return MeasurementSetting.OneArea.Fields.First(); }
            set
            {
                this.MeasurementSetting.OneArea.Fields[0] = value;

                this.MeasurementViewModel.UpdateOneArea();
            }
        }

        public MapClickViewModel() { }

        /// <summary>
        /// Builds a camera-sized rectangle centred on the pointer and asks the restriction model
        /// whether it may be moved to and written. For example, a camera size of 40×30 px at (100,
        /// 60) gives X=80, Y=45, Width=40, Height=30.
        /// </summary>
        public bool CheakPositon(System.Windows.Point relPe)
        {
            Rect rect = new Rect
            {
                X = relPe.X - this.MUISModel.CameraUIXsize_pixel / 2,
                Y = relPe.Y - this.MUISModel.CameraUIYsize_pixel / 2,
                Width = this.MUISModel.CameraUIXsize_pixel,
                Height = this.MUISModel.CameraUIYsize_pixel,
            };
            return this.MapRestrictedModel.IsEnableMoveAndWriteArea(rect);
        }

        /// <summary>
        /// Shifts the field by ratio times the camera frame in the named direction, working in UI
        /// pixels, where Up lowers Y and Down raises it. With ratio 0.5 and a 40 px wide frame,
        /// "Right" adds 20 px to X.
        /// </summary>
        public void ArrowButtonClickAcquision(string parameter, double ratio)
        {
            var tmp = OneField;
            MUISModel.Calc_um_To_UI(ref tmp, new Point((double)tmp.X, (double)tmp.Y));

            // Pixel position before the shift, kept for listeners of ArrowButtonImageAquCompleted.
            this.BeforePosition = new Point()
            {
                X = FieldViewWrap.GetMesh(tmp).X, Y = FieldViewWrap.GetMesh(tmp).Y
            };

            if (parameter.ToString() == "LeftUp")
            {
                FieldViewWrap.GetMesh(tmp).X -= ratio * this.MUISModel.CameraUIXsize_pixel;
                FieldViewWrap.GetMesh(tmp).Y -= ratio * this.MUISModel.CameraUIYsize_pixel;
            }
            else if (parameter.ToString() == "Up")
            {
                FieldViewWrap.GetMesh(tmp).Y -= ratio * this.MUISModel.CameraUIYsize_pixel;
            }
            else if (parameter.ToString() == "RightUp")
            {
                FieldViewWrap.GetMesh(tmp).X += ratio * this.MUISModel.CameraUIXsize_pixel;
                FieldViewWrap.GetMesh(tmp).Y -= ratio * this.MUISModel.CameraUIYsize_pixel;
            }
            else if (parameter.ToString() == "Left")
            {
                FieldViewWrap.GetMesh(tmp).X -= ratio * this.MUISModel.CameraUIXsize_pixel;
            }
            else if (parameter.ToString() == "Right")
            {
                FieldViewWrap.GetMesh(tmp).X += ratio * this.MUISModel.CameraUIXsize_pixel;
            }
            else if (parameter.ToString() == "LeftDown")
            {
                FieldViewWrap.GetMesh(tmp).X -= ratio * this.MUISModel.CameraUIXsize_pixel;
                FieldViewWrap.GetMesh(tmp).Y += ratio * this.MUISModel.CameraUIYsize_pixel;
            }
            else if (parameter.ToString() == "Down")
            {
                FieldViewWrap.GetMesh(tmp).Y += ratio * this.MUISModel.CameraUIYsize_pixel;
            }
            else if (parameter.ToString() == "RightDown")
            {
                FieldViewWrap.GetMesh(tmp).X += ratio * this.MUISModel.CameraUIXsize_pixel;
                FieldViewWrap.GetMesh(tmp).Y += ratio * this.MUISModel.CameraUIYsize_pixel;
            }
            else if (parameter.ToString() == "SamePlace")
            {

            }

            var pe = new Point()
            {
                X = FieldViewWrap.GetMesh(tmp).X,Y = FieldViewWrap.GetMesh(tmp).Y
            };
            // Converts the shifted pixel position back to micrometres before the field is stored.
            MUISModel.Calc_UI_To_um(ref tmp, pe);
            this.OneField = tmp;

            this.AfterPosition = new Point()
            {
                X = FieldViewWrap.GetMesh(tmp).X,
                Y = FieldViewWrap.GetMesh(tmp).Y
            };


            ArrowButtonImageAquCompleted(this,EventArgs.Empty);
        }

        /// <summary>
        /// The click point is the centre of the camera frame, so half the frame size is subtracted
        /// to get its top-left corner in pixels. For a 40×30 frame, a click at (100, 60) gives (80,
        /// 45).
        /// </summary>
        public void OneClickAcquision(Point point)
        {
            var tmp = OneField;

            Point pe = new Point
            {
                X = point.X - this.MUISModel.CameraUIXsize_pixel / 2,
                Y = point.Y - this.MUISModel.CameraUIYsize_pixel / 2
            };
            MUISModel.Calc_UI_To_um(ref tmp, pe);
            this.OneField = tmp;

            // The acquisition command starts only if it can execute. The field is updated in
            // either case.
            if (MainViewModel.Current.MainCommands.StartOneClickAcquision.CanExecute(null))
            {
                MainViewModel.Current.MainCommands.StartOneClickAcquision.Execute(null);
            }
        }
	}
}
