/*
 * A user control with an empty data-context handler; its VM property casts the data context to
 * this view type.
 */
using Welbetor.LS.ICM.AdjustmentTool.Model;
using Welbetor.LS.ICM.AdjustmentTool.ViewModel;
using System.Windows;
using System.Windows.Controls;

namespace Welbetor.LS.ICM.AdjustmentTool.View
{
    /// <summary>
    /// MotorView.xaml の相互作用ロジック
    /// </summary>
    public partial class MotorView : UserControl
    {
        public MotorView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Viewに対応するViewModel
        /// </summary>
        public MotorView VM
        {
            // Returns null unless the data context is itself a MotorView.
            get { return this.DataContext as MotorView; }
        }
        

        /// <summary>
        /// Viewのデータコンテキストが変更された時
        /// </summary>
        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }
    }
}
