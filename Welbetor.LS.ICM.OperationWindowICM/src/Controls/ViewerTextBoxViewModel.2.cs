/*
 * Backs the viewer text box control. Text starts as "Text" and raises change notification on each
 * set, and Delete is the callback set by the owner that the view's Delete menu item invokes.
 */
using GalaSoft.MvvmLight;
using System;
using System.Windows;
using System.Windows.Controls.Primitives;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    public class ViewerTextBoxViewModel : ViewModelBase
    {
        private string _text = "Text";

        public ViewerTextBoxViewModel()
        {
        }

        public string Text
        {
            get { return _text; }
            set
            {
                _text = value;
                RaisePropertyChanged("Text");
            }
        }

        public Action<ViewerTextBoxViewModel> Delete { get; set; }
    }
}
