using System.Windows;
using System.Windows.Controls;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.OperationWindowICM.Controls;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
	/// <summary>
	/// CellPathfinderFeatureTargetWindow.xaml の相互作用ロジック
	/// </summary>
	public partial class CellPathfinderFeatureTargetWindow : Window
	{
		/// <summary>
		/// コンストラクタ
		/// </summary>
		public CellPathfinderFeatureTargetWindow()
		{
			// コンポーネントの初期化
			InitializeComponent();

			// 表示制御
			this.linkPreview.linkNameControl.Visibility = Visibility.Collapsed;
		}

		/// <summary>
		/// OK選択ハンドラ
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void OKButton_Click(object sender, RoutedEventArgs e)
		{
			// Setting DialogResult requires the window to be opened with ShowDialog. Cancel leaves
			// it unset, so ShowDialog returns false.
			this.DialogResult = true;
			this.Close();
		}

		/// <summary>
		/// キャンセル選択ハンドラ
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void CancelButton_Click(object sender, RoutedEventArgs e)
		{
			this.Close();
		}
	}
}
