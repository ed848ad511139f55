/*
 * Wires keyboard shortcuts to the current time-lapse condition view model: whenever the
 * DataContext changes, the old model's bindings are dropped and, for a
 * TimelapseConditionViewModel, Ctrl+Plus and Ctrl+Minus are bound to its Add and Remove commands.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Welbetor.LS.ICM.Model;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Model.ViewModels.R104;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    public partial class TimeLapseEventSettingView : UserControl
    {
        public TimeLapseEventSettingView()
        {
            InitializeComponent();
        }

        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The old view model's Ctrl+Plus and Ctrl+Minus bindings are removed, and a new
            // TimelapseConditionViewModel adds its own pair. Any other DataContext adds nothing.
            TimelapseConditionViewModel oldViewModel = e.OldValue as TimelapseConditionViewModel;
            if (oldViewModel != null)
            {
                // Walks backwards so that RemoveAt does not shift the entries still to be checked.
                for (int i = InputBindings.Count - 1; i >= 0; i--)
                {
                    ICommand command = InputBindings[i].Command;
                    // Reference equality matches only the bindings created for that exact view
                    // model instance, so other input bindings on the control stay.
                    if (ReferenceEquals(command, oldViewModel.Add) || ReferenceEquals(command, oldViewModel.Remove))
                    {
                        InputBindings.RemoveAt(i);
                    }
                }
            }
            if (e.NewValue != null && e.NewValue is TimelapseConditionViewModel)
            {
                TimelapseConditionViewModel timelapseConditionViewModel = e.NewValue as TimelapseConditionViewModel;
                InputBindings.Add(new InputBinding(timelapseConditionViewModel.Add, new KeyGesture(Key.Add, ModifierKeys.Control)));
                InputBindings.Add(new InputBinding(timelapseConditionViewModel.Remove, new KeyGesture(Key.Subtract, ModifierKeys.Control)));
            }
        }
    }


}
