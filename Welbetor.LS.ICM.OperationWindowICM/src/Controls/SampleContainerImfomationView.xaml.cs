/*
 * Hosts the sample and attachment template selectors and hands them this control, so their
 * resource lookups resolve against it.
 */
using System.Windows;
using System.Windows.Controls;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// SampleContainerImfomationView.xaml の相互作用ロジック
    /// </summary>
    public partial class SampleContainerImfomationView : UserControl
    {
        public SampleContainerImfomationView()
        {
            // The selectors are read from resources after InitializeComponent.
            InitializeComponent();
            (FindResource("sampleTemplateSelector") as SampleTemplateSelector).ThisControl = this;
            (FindResource("attachmentTemplateSelector") as AttachmentTemplateSelector).ThisControl = this;
        }

        private void sampleContainerImfomation_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }
    }
}
