/*
 * Code-behind for a user control that only initializes its XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;

using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    public partial class TimeLapseConditionSelector : UserControl
    {
        public TimeLapseConditionSelector()
        {
            InitializeComponent();
        }
    }
}
