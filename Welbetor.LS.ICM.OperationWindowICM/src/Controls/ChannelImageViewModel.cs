/*
 * Display state for one channel's image panel or for the merged image, exposed to WPF bindings:
 * caption, channel number, visibility, bitmap, size, position, zoom and scrolling. Every setter
 * stores the value and raises PropertyChanged with the property's name, even when the value is
 * unchanged. Zoom setters clamp the scale to between 1 and maxScale and set the matching scrollbar
 * visibility. RedrawBitmap has ColorImageStack build a composite from a channel list but does not
 * store it; callers assign BmpSource.
 */
using GalaSoft.MvvmLight;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using System.Collections.Generic;
using System.ComponentModel;
using Welbetor.LS.ICM.Model.Models;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// ビュー用描画の各チャンネル用
    /// </summary>
    public class ChannelImageViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// 合成用
        /// </summary>
        public Welbetor.LS.ICM.Model.Models.ImageStackMerge ColorImageStack { get; set; } = new Welbetor.LS.ICM.Model.Models.ImageStackMerge();


        /// <summary>
        /// Starts true, so a new instance shows a single channel until it is set to false.
        /// </summary>
        private bool isEachChannel = true;

        /// <summary>
        /// Channel1 or 2 or 3
        /// </summary>
        private int? chNumber;
        /// <summary>
        /// Channel1 or 2 or 3
        /// </summary>
        public int? ChNumber
        {
            get
            {
                return chNumber;
            }

            set
            {
                chNumber = value;
                // The string must match the property name exactly, or bindings are not refreshed.
                RaisePropertyChanged("ChNumber");
            }
        }


        private string caption;
        /// <summary>
        /// Channel Name
        /// </summary>
        public string Caption
        {
            get
            {
                return caption;
            }

            set
            {
                caption = value;
                RaisePropertyChanged("Caption");
            }
        }

        /// <summary>
        /// each ch image or merge image
        /// </summary>
        public bool IsEachChannel
        {
            get
            {
                return isEachChannel;
            }

            set
            {
                isEachChannel = value;
                RaisePropertyChanged("IsEachChannel");
                // Also raises Caption so bindings re-read Caption whenever this flag changes, even
                // though the caption value itself stays the same.
                RaisePropertyChanged("Caption");
            }
        }

        private bool isVisibility;
        /// <summary>
        /// 各チャンネル表示可能
        /// </summary>
        public bool IsVisibility
        {
            get
            {
                return isVisibility;
            }

            set
            {
                isVisibility = value;
                RaisePropertyChanged("IsVisibility");
            }
        }

        private System.Windows.Media.Imaging.BitmapSource bmpSource;
        /// <summary>
        /// ビュー用
        /// </summary>
        public System.Windows.Media.Imaging.BitmapSource BmpSource
        {
            get
            {
                return bmpSource;
            }

            set
            {
                bmpSource = value;
                RaisePropertyChanged("BmpSource");
            }
        }

        private double imageWidth;
        /// <summary>
        /// カメラの幅
        /// </summary>
        public double ImageWidth
        {
            get
            {
                return imageWidth;
            }

            set
            {
                imageWidth = value;
                RaisePropertyChanged("ImageWidth");
            }
        }

        private double imageHeight;
        /// <summary>
        /// カメラの高さ
        /// </summary>
        public double ImageHeight
        {
            get
            {
                return imageHeight;
            }

            set
            {
                imageHeight = value;
                RaisePropertyChanged("ImageHeight");
            }
        }

        /// <summary>
        /// 表示位置の左上 X, (Xは左ほど小さい)
        /// </summary>
        private double positionX;
        /// <summary>
        /// 表示位置の左上 X, (Xは左ほど小さい)
        /// </summary>
        public double PositionX
        {
            get
            {
                return positionX;
            }

            set
            {
                positionX = value;
                RaisePropertyChanged("PositionX");
            }
        }

        /// <summary>
        /// 表示位置の左上 Y, (Yは上ほど小さい)
        /// </summary>
        private double positionY;
        /// <summary>
        /// 表示位置の左上 Y, (Yは上ほど小さい)
        /// </summary>
        public double PositionY
        {
            get
            {
                return positionY;
            }

            set
            {
                positionY = value;
                RaisePropertyChanged("PositionY");
            }
        }

        private double scaleX = 1;
        /// <summary>
        /// 横スケーリング
        /// </summary>
        public double ScaleX
        {
            get
            {
                return scaleX;
            }

            set
            {
                // Visibility is set to Auto first and switched to Hidden only when the value is
                // clamped up to 1. Examples: 0.5 gives 1 and Hidden; 3 stays 3 with Auto; 12 gives
                // 8 with Auto.
                ScrollBarVisibilityX = System.Windows.Controls.ScrollBarVisibility.Auto;
                if (value <= 1)
                {
                    value = 1;
                    ScrollBarVisibilityX = System.Windows.Controls.ScrollBarVisibility.Hidden;
                }
                if (value > maxScale)
                {
                    value = maxScale;
                }

                scaleX = value;
                RaisePropertyChanged("ScaleX");
            }
        }
        private double scaleY = 1;
        /// <summary>
        /// 縦スケーリング
        /// </summary>
        public double ScaleY
        {
            get
            {
                return scaleY;
            }

            set
            {
                // Same rule as ScaleX for the vertical axis and ScrollBarVisibilityY.
                ScrollBarVisibilityY = System.Windows.Controls.ScrollBarVisibility.Auto;
                if (value <= 1)
                {
                    value = 1;
                    ScrollBarVisibilityY = System.Windows.Controls.ScrollBarVisibility.Hidden;
                }
                if (value > maxScale)
                {
                    value = maxScale;
                }

                scaleY = value;
                RaisePropertyChanged("ScaleY");
            }
        }

        /// <summary>
        /// Fixed upper limit used by both scale setters.
        /// </summary>
        private double maxScale { get { return 8; } }
        private double horizontalOffset;
        public double HorizontalOffset
        {
            get
            {
                return horizontalOffset;
            }

            set
            {
                horizontalOffset = value;
                RaisePropertyChanged("HorizontalOffset");
            }
        }

        private double verticalOffset;
        public double VerticalOffset
        {
            get
            {
                return verticalOffset;
            }

            set
            {
                verticalOffset = value;
                RaisePropertyChanged("VerticalOffset");
            }
        }

        private System.Windows.Controls.ScrollBarVisibility scrollBarVisibilityX = System.Windows.Controls.ScrollBarVisibility.Auto;
        public System.Windows.Controls.ScrollBarVisibility ScrollBarVisibilityX
        {
            get
            {
                return scrollBarVisibilityX;
            }

            set
            {
                scrollBarVisibilityX = value;
                RaisePropertyChanged("ScrollBarVisibilityX");
            }
        }
        private System.Windows.Controls.ScrollBarVisibility scrollBarVisibilityY = System.Windows.Controls.ScrollBarVisibility.Auto;
        public System.Windows.Controls.ScrollBarVisibility ScrollBarVisibilityY
        {
            get
            {
                return scrollBarVisibilityY;
            }

            set
            {
                scrollBarVisibilityY = value;
                RaisePropertyChanged("ScrollBarVisibilityY");
            }
        }

        /// <summary>
        /// Starts with an empty delegate so Invoke below never runs on null, even with no
        /// subscribers.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };

        private void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Returns the composite without storing it, so the panel changes only when the result is
        /// assigned to BmpSource.
        /// </summary>
        public System.Windows.Media.Imaging.BitmapSource RedrawBitmap(List<Welbetor.LS.ICM.Models.ModelData.Schema.Channel> channels)
        {
            return ColorImageStack.GetColorCompositImage(channels);
        }

    }
}
