/*
 * Holds a text caption together with its width, height, position and rotation as bindable values
 * for a view to draw. Each setter stores the new value and then raises PropertyChanged under the
 * property's own name. No setter checks or clamps its value, so negative sizes and any rotation
 * pass through unchanged.
 */
using System;
using GalaSoft.MvvmLight;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// Captionオブジェクト(文字列情報)
    /// </summary>
    public class CaptionViewModels:ViewModelBase
    {
        private String caption;

        public String Caption
        {
            get { return caption; }
            set
            {
                // The setter does not compare against the old text, so every assignment notifies
                // bindings, even one that repeats the same value.
                caption = value;
                RaisePropertyChanged("Caption");
            }
        }
        private double width;

        public double Width
        {
            get { return width; }
            set
            {
                width = value;
                RaisePropertyChanged("Width");
            }
        }
        private double height;

        public double Height
        {
            get { return height; }
            set
            {
                height = value;
                RaisePropertyChanged("Height");
            }
        }
        private double positionX;

        public double PositionX
        {
            get { return positionX; }
            set
            {
                positionX = value;
                RaisePropertyChanged("PositionX");
            }
        }
        private double positionY;

        public double PositionY
        {
            get { return positionY; }
            set
            {
                positionY = value;
                RaisePropertyChanged("PositionY");
            }
        }

        private double rotation;

        public double Rotation
        {
            get { return rotation; }
            set
            {
                rotation = value;
                RaisePropertyChanged("Rotation");
            }
        }
    }
}
