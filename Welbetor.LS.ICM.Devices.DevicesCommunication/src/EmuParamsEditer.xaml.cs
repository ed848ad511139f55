/*
 * Opens a window bound to the emulator's view model and saves its command table when Save is
 * clicked.
 */
using System.Windows;

namespace Welbetor.LS.ICM.Devices.DevicesCommunication
{
  /// <summary>
  /// 通信エミュレーターのパラメータ編集画面。
  /// </summary>
  public partial class EmuParamsEditer : Window
  {
    private readonly EmurateParamsViewModel viewModel;

    public EmuParamsEditer(IEmurateParamsViewModelAccessable emurateParams)
    {
      InitializeComponent();
      // The cast throws InvalidCastException if the accessor is not an EmurateParamsViewModel.
      viewModel = (EmurateParamsViewModel)emurateParams;
      DataContext = viewModel;
    }

    // コマンド表を保存する。
    private void Save_Click(object sender, RoutedEventArgs e)
    {
      EmuCommandsMaker.SaveEmuCommands(viewModel.Model);
    }
  }
}
