/*
 * Generic command that adds no behaviour of its own: both constructors pass execute and canExecute
 * straight to MvvmLight's RelayCommand<T>.
 */
using System;
using GalaSoft.MvvmLight.Command;
namespace Welbetor.LS.ICM.Views.OperationView.Commands
{
    public class DelegateCommand<T> : RelayCommand<T>
    {
        public DelegateCommand(Action<T> execute) : base(execute) { }

        public DelegateCommand(Action<T> execute, Func<T, bool> canExecute) : base(execute, canExecute) { }
    }
}
