/*
 * Code-behind for a tab user control whose job is to keep a nested tab control,
 * tabControl_ObjectDetectSetting, from showing with no tab selected; the constructor only loads
 * the XAML.
 */
using System.Windows;
using System.Windows.Controls;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    /// <summary>
    /// AnalysisTab.xaml の相互作用ロジック
    /// </summary>
    public partial class AnalysisTab : UserControl
    {
        public AnalysisTab()
        {
            InitializeComponent();
        }

        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }

        private void tabControl_ObjectDetectSetting_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // For IsVisibleChanged, NewValue holds the new IsVisible value as a boxed bool.
            var isVisible = (bool)e.NewValue;

            if (isVisible)
            {
                var tab = sender as TabControl;

                // SelectedIndex is -1 when nothing is selected, so a tab control shown with no
                // selection gets its first tab, while an existing choice such as index 2 is kept.
                if(tab.SelectedIndex < 0)
                {
                    tab.SelectedIndex = 0;
                }
            }
        }
    }
}
