/*
 * Dialog over a StitchParameterViewModel built from the given protocol provider and system
 * setting.
 */
using System.Windows;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
	/// <summary>
	/// StitchParameterWindow.xaml の相互作用ロジック
	/// </summary>
	public partial class StitchParameterWindow : Window
	{
		private StitchParameterViewModel _viewModel;
		public StitchParameterWindow(ProtocolProvider provider, SystemSetting systemSetting)
		{
			this.InitializeComponent();
			this._viewModel = new StitchParameterViewModel(provider, systemSetting);
			this.DataContext = this._viewModel;
		}

		/// <summary>
		/// OKボタン押下時のイベント
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void OKButton_Click(object sender, RoutedEventArgs e)
		{
			// The view model's values are applied before closing; the Close button and the title
			// bar close the window without calling SetParameter.
			this._viewModel.SetParameter();
			this.Close();
		}

		/// <summary>
		/// Closeボタン押下時のイベント
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void Close_Click(object sender, RoutedEventArgs e)
		{
			this.Close();
		}
	}
}
