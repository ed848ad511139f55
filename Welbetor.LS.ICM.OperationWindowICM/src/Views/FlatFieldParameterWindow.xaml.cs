using System.Windows;
using System.Windows.Controls;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
	/// <summary>
	/// FlatFieldParameterWindow.xaml の相互作用ロジック
	/// </summary>
	public partial class FlatFieldParameterWindow : Window
	{
		private FlatFieldParameterViewModel _viewModel;

		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="setting"></param>
		/// <param name="equipment"></param>
		/// <param name="protocol"></param>
		/// <param name="lens"></param>
		public FlatFieldParameterWindow(
			SettingProvider setting,
			EquipmentProvider equipment,
			ProtocolProvider protocol,
			ObjectiveLens lens)
		{
			// コンポーネントの初期化
			InitializeComponent();
			// The view model gets a delegate so it can write the bead density text straight into
			// the control.
			this._viewModel = new FlatFieldParameterViewModel(setting, equipment, protocol, lens)
			{
				SetDensityOfFluorescentBeadsValue = this.SetDensityOfFluorescentBeadsValueText
			};

			// データバインド
			this.DataContext = this._viewModel;
		}

		/// <summary>
		/// This touches a WPF control, so it must run on the UI thread.
		/// </summary>
		public void SetDensityOfFluorescentBeadsValueText(string text)
		{
			DensityOfFluorescentBeadsValueText.Text = text;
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

		/// <summary>
		/// ボタン押下時のイベント
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void Button_Click(object sender, RoutedEventArgs e)
		{
			// This button only closes; nothing is applied here.
			this.Close();
		}
	}
}
