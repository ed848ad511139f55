using System.Collections.Generic;
using GalaSoft.MvvmLight.Command;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Xunit;

namespace ICM.Tests.OperationWindow
{
    /// <summary>
    /// The protocol list's Load and Delete buttons: MVVM Light's RelayCommand is not re-queried by
    /// WPF, so they become enabled only when picking a protocol raises their CanExecuteChanged.
    /// </summary>
    public class ProtocolLoadViewModelTests
    {
        [Fact]
        public void PickingAProtocol_RequeriesLoadAndDelete()
        {
            var list = new MeasurementProtocolLoadViewModel();
            RelayCommand<ProtocolFileInfo> load = list.LoadProtocolFileCommand;
            var delete = (RelayCommand<ProtocolFileInfo>)list.DeleteProtocolFileCommand;
            var raised = new List<string>();
            load.CanExecuteChanged += (sender, e) => raised.Add("Load");
            delete.CanExecuteChanged += (sender, e) => raised.Add("Delete");
            Assert.False(load.CanExecute(null));

            list.SelectedProtocol = new ProtocolFileInfo { Name = "p1" };

            Assert.Equal(new[] { "Load", "Delete" }, raised);
        }
    }
}
