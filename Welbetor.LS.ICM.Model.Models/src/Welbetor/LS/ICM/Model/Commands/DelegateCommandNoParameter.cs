using System;
using GalaSoft.MvvmLight.Command;
namespace Welbetor.LS.ICM.Model.Commands
{
    /// <summary>
    /// The model's command without a parameter: MVVM Light's RelayCommand under the name the view
    /// models use (DelegateCommand&lt;T&gt; is the one with a parameter).
    /// </summary>
    public class DelegateCommand : RelayCommand
    {
        public DelegateCommand(Action execute) : base(execute) { }

        public DelegateCommand(Action execute, Func<bool> canExecute) : base(execute, canExecute) { }
    }
}
