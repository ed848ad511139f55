/*
 * Holds the source images for display and renders the first one as a single-colour Rgb24 bitmap on
 * the application's UI thread through ScreenImageManagerPF.MergeImage. The view model owns the
 * images it stores and disposes them whenever the list is replaced.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public class SourceImageViewModel : ViewModelBase, IDisposable
    {
        private List<YImage> viewImageSourceList;
        private BitmapSource viewImage;

        public List<YImage> ViewImageSourceList
        {
            get 
            { 
                return viewImageSourceList; 
            }
            set 
            {
                // The previous list's non-null images are disposed before the new list is stored,
                // so callers must not keep using them after assigning.
                if (viewImageSourceList != null)
                {
                    foreach (var image in viewImageSourceList)
                    {
                        if (image != null)
                        {
                            image.Dispose();
                        }
                    }
                }
                
                viewImageSourceList = value; 
                RaisePropertyChanged("ViewImageSourceList"); 
            }
        }

        public BitmapSource ViewImage 
        { 
            get { return viewImage; } 
            set 
            { 
                viewImage = value; 
                RaisePropertyChanged("ViewImage");
            } 
        }

        /// <summary>
        /// min and max become the contrast range of a Single-mode LUT with gamma 1; only the first
        /// image is rendered.
        /// </summary>
        public void UpdateRBGImage(int min, int max, Color color)
        {
            if (this.ViewImageSourceList == null || this.ViewImageSourceList.Count == 0)
            {
                this.ViewImage = null;
                return;
            }

            var image = this.ViewImageSourceList[0];

            ScreenImageParameter contrastParam = new ScreenImageParameter { MinContrast = min, MaxContrast = max, Color = color, Gamma = 1, Mode = ColorScreenMode.Single };

            // Runs synchronously on the application dispatcher, so the bitmap is created or reused
            // and locked on the UI thread. The current ViewImage is reused when it is a
            // WriteableBitmap of matching size; otherwise a new bitmap is made.
            Func<BitmapSource> createImage = () =>
            {
                if (this.ViewImageSourceList == null)
                {
                    return null;
                }
                WriteableBitmap tempImage = this.viewImage as WriteableBitmap;
                ScreenImageManagerPF.MergeImage(ref tempImage, new  List<YImage> { image }, new List<ScreenImageParameter> { contrastParam });

                return tempImage;
            };
            this.ViewImage = System.Windows.Application.Current.Dispatcher.Invoke(createImage);
        }

        /// <summary>
        /// Returns the first image's value at (x, y), or null when there are no images.
        /// </summary>
        public virtual double? GetImageValue(int x, int y)
        {
            if(ViewImageSourceList != null && ViewImageSourceList.Count > 0)
            {
                return ViewImageSourceList.First()[x, y];
            }
            return null;
        }

        /// <summary>
        /// Only drops the displayed bitmap; the source images stay in ViewImageSourceList and are
        /// not disposed here.
        /// </summary>
        public virtual void Dispose()
        {
            this.ViewImage = null;
        }

        /// <summary>
        /// zIndex is 1-based: zIndex 1 takes RawImages[0]. The stored image is a clone, so the
        /// dispose in the setter applies to that clone rather than to the object in
        /// provider.RawImages.
        /// </summary>
        public virtual void UpdateImage(DPCParameterViewModel provider, int zIndex)
        {
            this.ViewImageSourceList = new List<YImage>() { (YImage)provider.RawImages[zIndex - 1].Clone() };
        }
    }
}
