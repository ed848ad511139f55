using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Welbetor.LS.ICM.AdjustmentTool.ViewModel;

namespace Welbetor.LS.ICM.AdjustmentTool.View
{
    /// <summary>
    /// 調整ツールのメインウィンドウ
    /// </summary>
    public partial class AdjustmentToolView : Window
    {
        /// <summary>
        /// Each item's view, made once from its DataTemplate with its view model as its own
        /// DataContext: leaving an item takes the view out of the window, and its DataContext
        /// stays the view model its handlers read.
        /// </summary>
        private readonly Dictionary<object, FrameworkElement> views = new Dictionary<object, FrameworkElement>();

        public AdjustmentToolView()
        {
            InitializeComponent();
        }

        private void Contents_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var viewModel = ((sender as ListBox).SelectedItem as AdjustmentContent)?.ViewModel;
            FrameworkElement view = null;
            if (viewModel != null && !this.views.TryGetValue(viewModel, out view))
            {
                view = (FrameworkElement)((DataTemplate)this.FindResource(new DataTemplateKey(viewModel.GetType()))).LoadContent();
                view.DataContext = viewModel;
                this.views[viewModel] = view;
            }
            this.ContentHost.Content = view;
        }
    }
}
