/*
 * Opens a window bound to the ICM emulator's view model and saves its ICM parameters when Save is
 * clicked.
 */
using System.Windows;

namespace Welbetor.LS.ICM.Devices.DevicesCommunication
{
  /// <summary>
  /// ICM 通信エミュレーターのパラメータ編集画面。
  /// </summary>
  public partial class ICMEmuParamsEditer : Window
  {
    private readonly ICMEmurateParamsViewModel viewModel;

    public ICMEmuParamsEditer(IEmurateParamsViewModelAccessable emurateParams)
    {
      InitializeComponent();
      // The cast throws InvalidCastException if the accessor is not an ICMEmurateParamsViewModel.
      viewModel = (ICMEmurateParamsViewModel)emurateParams;
      DataContext = viewModel;
    }

    // コマンド表を保存する。
    private void Save_Click(object sender, RoutedEventArgs e)
    {
      ICMEmuCommandsMaker.SaveEmuCommands(viewModel.Model);
    }
  }
}
