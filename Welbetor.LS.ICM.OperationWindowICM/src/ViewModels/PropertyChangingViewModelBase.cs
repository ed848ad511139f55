using System.ComponentModel;
using GalaSoft.MvvmLight;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// A view model that also tells before a property changes (INotifyPropertyChanging), which
    /// MvvmLight's ViewModelBase does for .NET 4.0 but not in the .NET 4.5 build the program uses.
    /// </summary>
    public abstract class PropertyChangingViewModelBase : ViewModelBase, INotifyPropertyChanging
    {
        public event PropertyChangingEventHandler PropertyChanging;

        protected void RaisePropertyChanging(string propertyName)
        {
            this.PropertyChanging?.Invoke(this, new PropertyChangingEventArgs(propertyName));
        }
    }
}
