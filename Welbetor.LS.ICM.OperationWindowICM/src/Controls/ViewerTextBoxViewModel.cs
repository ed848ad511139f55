/*
 * Bindable view model for a text overlay: Text starts as "Text" and raises a change notice when
 * set, and Delete is a callback that the owner assigns.
 */
using System;
using GalaSoft.MvvmLight;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    public class ViewerTextBoxViewModel : ViewModelBase
    {
        private string _text = "Text";

        public ViewerTextBoxViewModel() { }

        public string Text
        {
            get { return _text; }
            set { _text = value; RaisePropertyChanged(() => Text); }
        }

        public Action<ViewerTextBoxViewModel> Delete
        {
            get; set;
        }
    }
}
