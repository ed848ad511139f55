using System;
using GalaSoft.MvvmLight.Command;
namespace Welbetor.LS.ICM.Model.Commands
{
    /// <summary>
    /// The model's command type, as Views.OperationView.Commands.DelegateCommand: MVVM
    /// Light's RelayCommand&lt;T&gt; under the name the view models use.
    /// </summary>
    public class DelegateCommand<T> : RelayCommand<T>
    {
        public DelegateCommand(Action<T> execute) : base(execute) { }

        public DelegateCommand(Action<T> execute, Func<T, bool> canExecute) : base(execute, canExecute) { }
    }
}
