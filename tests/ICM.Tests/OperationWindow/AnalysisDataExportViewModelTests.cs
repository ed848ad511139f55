using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ICM.Tests.FrameWorkService;
using Welbetor.LS.ICM.Analysis.DBManager;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Xunit;

namespace ICM.Tests.OperationWindow
{
    /// <summary>
    /// The analysis menu's CSV export (MainCommands.MakeCSVCommand) of a past measurement's feature
    /// database: well B3 analysed at two time points, three objects at the first and one at the
    /// second. The command's export (MakeCSVCommandModel.Export) writes the objects' CSV files, then
    /// the statistics CSV; it cannot run under Mono: the objects' half (SaveObjectCSVFile) names
    /// MainViewModel for the viewer's time point, whose ViewerViewModel holds a PresentationFramework
    /// window, and so do the folder dialog and the progress window. The statistics half runs here,
    /// with the selected well handed in as the well table hands it.
    /// </summary>
    [Collection("Provider")]
    public class AnalysisDataExportViewModelTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "ICMTests_" + Guid.NewGuid().ToString("N"));
        private readonly Measurement measurement;
        private readonly AnalysisDataExportViewModel export;

        public AnalysisDataExportViewModelTests(ProviderFixture fixture)
        {
            AnalysisProtocol analysis = AnalysisProtocolProvider.GetDefaultAnalysisProtocol(1);
            analysis.DoAnalyze = true;
            analysis.FeatureSetting.FeatureTargetList.Add(new FeatureTarget { TargetNode = "Object1", FeatureType = "Area", Unit = "um2" });
            this.measurement = new Measurement { GetExperimentFolderPath = () => this.folder };
            var protocol = new MeasurementProtocol { ImagingProtocol = new ImagingProtocol(), AnalysisProtocol = analysis };
            this.measurement.Protocol.MeasurementProtocol = protocol;
            this.measurement.Protocol.Analysis.SetProtocol(protocol);
            this.measurement.RecordingItems.SetImagingItems(this.folder, "M1", EFolderDividingMethod.None);
            this.measurement.RecordingItems.SetAnalysisItems(Path.Combine(this.folder, "M1"), Path.Combine("Analyses", "Analysis_1"), usingReportFolder: true);
            this.measurement.MeasurementContext = new MeasurementContext { LastTimePoint = 2 };

            FeatureDB db = this.measurement.RecordingItems.FeatureDataBase;
            Assert.True(db.Initialize(analysis).Result);
            int wellID = (int)db.InsertWellInfo(1, 3, 2, "B3", 0, "HeLa", null).AutoSetID.Value;
            this.Insert(db, wellID, 1, 60, 10, 20);
            this.Insert(db, wellID, 2, 5);

            this.export = new AnalysisDataExportViewModel
            {
                Measurement = this.measurement,
                GetWellkeys_SingleSelectedWell = timePoint => new WellKey { Row = 2, Column = 3, TimePoint = timePoint },
            };
        }

        private void Insert(FeatureDB db, int wellID, int timePoint, params double[] areas)
        {
            var place = new Dictionary<string, object> { { "WellID", wellID }, { "TimePoint", timePoint }, { "FieldIndex", 1 }, { "AreaIndex", 1 }, { "ZIndex", 1 } };
            Assert.True(db.InsertData("Object1ObjectData", place, new Dictionary<string, Array> { { "Area", areas }, { "ObjectNumber", Enumerable.Range(1, areas.Length).ToArray() } }).Result);
            Assert.True(db.CalcTimeSTAData(1, 3, 2, timePoint, new DateTimeOffset(2026, 1, timePoint, 0, 0, 0, TimeSpan.Zero), 0).Result);
        }

        public void Dispose()
        {
            this.measurement.RecordingItems.ResetAnalysisItem();
            Directory.Delete(this.folder, true);
        }

        [Fact]
        public void TheStatisticsCSV_HoldsTheWellAtEachAnalysedTimePoint_AndACancelStopsIt()
        {
            string report = this.measurement.RecordingItems.ReportFolder;
            Directory.CreateDirectory(report);

            Assert.True(this.export.SaveSTACSVFile(report, CancellationToken.None));

            string[] statistics = File.ReadAllLines(Path.Combine(report, "[M1]Statistics.csv"));
            List<string> columns = statistics[0].Split(',').ToList();
            Assert.Equal(new[] { "Row", "Column" }, columns.Take(2));
            // Count, mean and median of each feature; the other statistics are left out.
            Assert.DoesNotContain(columns, column => column.Contains("Max") || column.Contains("StandardDeviation"));
            int count = columns.FindIndex(column => column.Contains("Count"));
            Assert.Equal(new[] { "2,3", "2,3" }, statistics.Skip(1).Select(line => string.Join(",", line.Split(',').Take(2))));
            Assert.Equal(new[] { "3", "1" }, statistics.Skip(1).Select(line => line.Split(',')[count]));

            // The progress window's cancel stops the export at its first row.
            var cancelled = new CancellationTokenSource();
            cancelled.Cancel();
            Assert.Throws<OperationCanceledException>(() => this.export.SaveSTACSVFile(report, cancelled.Token));
        }
    }
}
