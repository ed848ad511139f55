/*
 * Base for WPF commands: subclasses supply CanExecute and Execute, and RaiseCanExecuteChanged
 * makes bound controls query CanExecute again.
 */
using System;
using System.Windows.Input;
using Welbetor.LS.ICM.Model.Models;

namespace Welbetor.LS.ICM.Model.Commands
{
    /// <summary>
    /// MainCommands が作って状態変化のたびに再評価させるコマンドの共通部分。
    /// </summary>
    public abstract class CommandBase : ICommand, ICanExecutUpdate
    {
        /// <summary>
        /// The empty delegate lets RaiseCanExecuteChanged fire the event without a null check when
        /// nothing has subscribed.
        /// </summary>
        public event EventHandler CanExecuteChanged = delegate { };

        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged(this, EventArgs.Empty);
        }

        public abstract bool CanExecute(object parameter);

        public abstract void Execute(object parameter);
    }
}
