/*
 * Code-behind for a list control that, each time its data context changes, binds the list's
 * selected item two-way to SelectedAttachment on the new context.
 */
using Welbetor.LS.ICM.Models.ModelData.Schema;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace Welbetor.LS.ICM.AdministrationTool
{
    /// <summary>
    /// ChanbershapeInformationControl.xaml の相互作用ロジック
    /// </summary>
    public partial class AttachmentControl : UserControl
    {
        public AttachmentControl()
        {
            InitializeComponent();
        }

        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // A null context leaves the previous selection binding in place.
            if (e.NewValue == null) return;

            EquipmentConfigurationViewModel equipmentConfigurationViewModel = e.NewValue as EquipmentConfigurationViewModel;            
            
            //データコンテクスト変更時、リストに対してSourceとのBindingを再バインディングする
            this.list.SetBinding(Selector.SelectedItemProperty, 
                new Binding("SelectedAttachment"){ Source = equipmentConfigurationViewModel, Mode = BindingMode.TwoWay});            
        }
    }
}
