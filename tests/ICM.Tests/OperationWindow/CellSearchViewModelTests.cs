using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.Util;
using Xunit;
using CellPathfinderProtocol = Welbetor.LS.PFAnalysis.Model.AnalysisProtocol;

namespace ICM.Tests.OperationWindow
{
    /// <summary>
    /// The cell search setting of the measurement tab (PostprocessTab's CellSearchControl, DataContext
    /// PostprocessListViewModel.CellSearchViewModel) on the settings as the start loads them (folders named
    /// after this test assembly, emptied here). The list's load (UpdateProtocolList) ends by re-querying the
    /// start command through MainViewModel, and a pick's link and gate lookup (CellPathfinderFeatureTargetViewModel)
    /// holds a link view model of WPF types: neither loads under Mono, nor does the start's CanExecute. Here the
    /// view model takes the protocol's cell search as its Initialize does and the listed protocol's path as its
    /// SelectedProtocol setter hands it on.
    /// </summary>
    [Collection("Provider")]
    public class CellSearchViewModelTests : IDisposable
    {
        private readonly Assembly savedMainAssembly = VersionInfoCollecter.MainAssembly;
        private readonly string folder = Path.Combine(Path.GetTempPath(), "ICMTests_" + Guid.NewGuid().ToString("N"));

        public CellSearchViewModelTests()
        {
            VersionInfoCollecter.MainAssembly = typeof(CellSearchViewModelTests).Assembly;
            Directory.Delete(FolderUtil.GetSystemSettingFolder(true), true);
            Directory.Delete(FolderUtil.GetUserSettingFolder(), true);
        }

        public void Dispose()
        {
            VersionInfoCollecter.MainAssembly = this.savedMainAssembly;
            if (Directory.Exists(this.folder))
            {
                Directory.Delete(this.folder, true);
            }
        }

        [Fact]
        public void TheProtocolPickedForTheCellSearch_IsThePathItsStartReadsFromTheCurrentProtocol()
        {
            var model = new AppModel();
            model.LoadSettingFromFile();
            model.CreateDefaultExperiment(this.folder);
            MeasurementProtocol protocol = model.FillDefaultMeasurementSetting();
            model.OnMeasurementSettingUpdated(protocol);
            string file = Path.Combine(FolderUtil.GetUserAnalysisProtocol(), "CellSearch.xml");
            new CellPathfinderProtocol().Save(file);

            var cellSearch = new CellSearchViewModel { Source = model.Experiment.CurrentProtocol.PostProcessList.CellSearchPostProcess };
            var listed = new CellPathfinderProtocolViewModel { Source = model.PostprocessProvider.GetCPfProtocol().Single() };
            cellSearch.ProtocolPath = listed.PathData;

            // StartCellSearchCommand.CanExecute needs the name; its Execute finds the file by the path.
            var setting = (CellSearchPostProcess)protocol.PostProcessList.GetPostProcess(typeof(CellSearchPostProcess)).Single();
            Assert.Equal("CellSearch", setting.ProtocolPath.Name);
            Assert.Equal(file, CellPathfinderSetting.GetPath(setting.ProtocolPath));
            Assert.True(cellSearch.IsEnabledEdit);
            // The pick's link with no gate (all its objects, the view's Gate "All") may start.
            cellSearch.LinkName = "Cell";
            Assert.Equal(Tuple.Create(true, (string)null), model.PostprocessProvider.ValidationCellSearchPostProcess(setting));
        }
    }
}
