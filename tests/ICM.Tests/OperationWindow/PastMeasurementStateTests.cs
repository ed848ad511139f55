using System.Collections.Generic;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.ViewModels;
using Xunit;

namespace ICM.Tests.OperationWindow
{
    /// <summary>
    /// The state of a saved measurement shown in the viewer (HDD), which the acquired-data list's
    /// opener sets through MainViewModel.ChangeProtocolMode on the measurement context. Mono can load
    /// neither the opener (MeasurementListViewModel: its GetMainPanel is a Func of the WPF MainPanel)
    /// nor make the view models that read the state (MainViewModel's MenuCommands holds WPF windows,
    /// MeasurementViewModel and WellAnalysisSelecterViewModel hold WPF types): the test sets the
    /// context's state as ChangeProtocolMode does and checks what those readers compare it with.
    /// </summary>
    public class PastMeasurementStateTests
    {
        [Fact]
        public void ASavedMeasurementsState_IsTheHistoryTheWellSelectionReads_AndKeepsItsNameHDD()
        {
            var context = new MeasurementContextViewModel(new MeasurementContext());
            var changes = new List<EProtocolStatus>();
            context.ProtocolStatus.SatusChanged += (sender, e) => changes.Add(e.NewValue);

            context.ProtocolStatus.Status = EProtocolStatus.HDD;
            // The analysis tab's well selection offers "all wells" and "clear" in the History state: the same one.
            context.ProtocolStatus.Status = EProtocolStatus.History;

            Assert.Equal(EProtocolStatus.History, Assert.Single(changes));
            // The mode MeasurementViewModel shows for it (EProtocolStatus.HDD.ToString()).
            Assert.Equal("HDD", context.ProtocolStatus.Status.ToString());
        }
    }
}
