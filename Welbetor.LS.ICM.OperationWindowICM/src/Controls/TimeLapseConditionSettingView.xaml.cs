/*
 * Code-behind for a user control: the constructor loads its XAML, and when the data context
 * changes to a non-null value the handler casts it with "as" to TimelapseConditionViewModel, which
 * gives null for any other type.
 */
using System.Windows;
using System.Windows.Controls;
using Welbetor.LS.ICM.Model.ViewModels.R104;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// R0048追加分:TimeLapseConditionSettingView.xaml の相互作用ロジック
    /// </summary>
    public partial class TimeLapseConditionSettingView : UserControl
    {
        public TimeLapseConditionSettingView()                      // コンストラクタ
        {
            InitializeComponent();
        }

        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue != null)
            { 
                TimelapseConditionViewModel timelapseConditionViewModel = e.NewValue as TimelapseConditionViewModel;
            }
        }
    }
}
