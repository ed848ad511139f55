/*
 * Code-behind for a user control that ties keyboard shortcuts to the bound
 * TimelapseConditionViewModel. Each time the data context changes, input bindings that point at
 * the old view model's Add or Remove commands are removed. Ctrl+numpad-plus and Ctrl+numpad-minus
 * are then bound to the new view model's Add and Remove commands, so the shortcuts always reach
 * the current view model.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Welbetor.LS.ICM.Model.ViewModels.R104;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// TimeLapseEventSettingView.xaml の相互作用ロジック
    /// </summary>
    public partial class TimeLapseEventSettingView : UserControl
    {

        public TimeLapseEventSettingView()                              // コンストラクタ
        {
            InitializeComponent();
        }

        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            TimelapseConditionViewModel oldViewModel = e.OldValue as TimelapseConditionViewModel;
            if (oldViewModel != null)
            {
                // Walks backwards so RemoveAt does not shift the indexes still to be visited;
                // without the cleanup, each context switch would leave stale bindings that still
                // fire the old commands.
                for (int i = this.InputBindings.Count - 1; i >= 0; i--)
                {
                    ICommand command = this.InputBindings[i].Command;
                    // Compares by reference so only the bindings this handler created for the old
                    // view model are removed and any other input bindings are kept.
                    if (ReferenceEquals(command, oldViewModel.Add) || ReferenceEquals(command, oldViewModel.Remove))
                    {
                        this.InputBindings.RemoveAt(i);
                    }
                }
            }

            // A null or other-typed context adds no shortcuts, so the control is left with none
            // tied to a time-lapse view model.
            if (e.NewValue != null && e.NewValue is TimelapseConditionViewModel)
            {
                TimelapseConditionViewModel timelapseConditionViewModel = e.NewValue as TimelapseConditionViewModel;

                //ShortCut Key
                this.InputBindings.Add(new InputBinding(timelapseConditionViewModel.Add, new KeyGesture(Key.Add, ModifierKeys.Control)));
                this.InputBindings.Add(new InputBinding(timelapseConditionViewModel.Remove, new KeyGesture(Key.Subtract, ModifierKeys.Control)));
            }
        }
    }
}
