using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Welbetor.LS.ICM.Analysis.DBManager;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Models.Report.ICEFormat;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Xunit;

namespace ICM.Tests.Model
{
    /// <summary>
    /// The ICE export of an analysed measurement, as the export command runs it: ICMReader reads
    /// the measurement's protocol, results and feature database, ICEWriter writes the ICE document
    /// and the per-field feature values.
    /// </summary>
    public class ICEXporterTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "icm-ice-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            Directory.Delete(this.root, true);
        }

        [Fact]
        public void TwoFieldsOfOneWell_AreExported_WithTheirObjectsFeatureValues()
        {
            string analysis = Path.Combine(this.root, "M1", "Analysis", "A1");
            // ICMReader finds the measurement folder and its images at "..\.." and "..\..\Image"
            // from the analysis folder; under Mono these Windows paths are folder names.
            string measurement = Path.Combine(analysis, @"..\..");
            Directory.CreateDirectory(measurement);
            Directory.CreateDirectory(Path.Combine(analysis, @"..\..\Image"));
            Directory.CreateDirectory(Path.Combine(analysis, "Region"));
            // The result files as the recording writes them (MeasurementResultMaker): one channel of 64 x 48 pixels, one time point.
            new ImagingResult { ChannelInfoList = { new ChannelInfo { Ch = 1, PixelWidth = 64, PixelHeight = 48 } } }.Save(Path.Combine(measurement, "ImagingResult.xml"));
            new AnalysisResult().Save(Path.Combine(analysis, "AnalysisResult.xml"));

            var detect = new AnalysisProtocol();
            detect.ObjectDetectSettingList.Add(new ObjectDetectSetting { Name = "Nucleus", Caption = "Nucleus", ReferenceChannel = 1 });
            detect.FeatureSetting = new FeatureSetting();
            detect.FeatureSetting.FeatureTargetList.Add(new FeatureTarget { TargetNode = "Nucleus", FeatureType = "Area", Unit = "um2" });
            var well = new Well { Number = 1, Row = 2, Column = 3, Areas = { new Area { Fields = { new Field { X = 0, Y = 0 }, new Field { X = 100, Y = 0 } } } } };
            new MeasurementProtocol
            {
                ImagingProtocol = new ImagingProtocol { ChannelList = new ChannelList { new Channel { Number = 1, Name = "Ch1" } }, Wells = new Wells { well } },
                AnalysisProtocol = detect,
            }.Save(Path.Combine(analysis, "MeasurementProtocol.xml"));

            using (var db = FeatureDB.Create(Path.Combine(analysis, "Feature.fdb")))
            {
                Assert.True(db.Initialize(detect).Result);
                int wellID = (int)db.InsertWellInfo(1, 3, 2, "B3", 0, null, null).AutoSetID.Value;
                foreach (var field in new[] { Tuple.Create(1, new[] { 60.0, 10.0 }), Tuple.Create(2, new[] { 20.0 }) })
                {
                    var place = new Dictionary<string, object> { { "WellID", wellID }, { "TimePoint", 1 }, { "FieldIndex", field.Item1 }, { "AreaIndex", 1 }, { "ZIndex", 1 } };
                    Assert.True(db.InsertData("NucleusObjectData", place, new Dictionary<string, Array> { { "Area", field.Item2 } }).Result);
                }
            }

            var parameter = new ICEXParameter
            {
                ExperimentFolderPath = this.root,
                RecordingItems = new RecordingItems { FolderName = "M1", AnalysisRelativePath = Path.Combine("Analysis", "A1") },
                OutputFolderPath = Path.Combine(this.root, "out"),
                SubFolderPrefix = "Plate",
                WholePlateFilePrefix = "",
            };
            parameter.AddTargetWell(2, 3);
            var progress = new List<double>();
            Directory.CreateDirectory(parameter.OutputFolderPath);

            ICEXporter.Run(parameter, CancellationToken.None, p => progress.Add(p.rate));

            string ice = Assert.Single(Directory.GetDirectories(Path.Combine(parameter.OutputFolderPath, "ICE")));
            XElement document = XElement.Load(Assert.Single(Directory.GetFiles(ice, "DataDirectoryFile*")));
            XNamespace iceNs = ICEWriter.NS;
            Assert.Equal(2, document.Descendants(iceNs + ICEWriter.TAG_WELL).Elements(iceNs + ICEWriter.TAG_DATASET).Count());
            // Field 1's values: the areas in object order, then each object's classification and
            // association.
            string[] bins = Directory.GetFiles(Path.Combine(ice, "Data"));
            Assert.Equal(2, bins.Length);
            using (var reader = new BinaryReader(File.OpenRead(bins.Single(b => b.Contains("F0001")))))
            {
                Assert.Equal(60.0, reader.ReadDouble());
                Assert.Equal(10.0, reader.ReadDouble());
                Assert.Equal(2 * 8 + 2 * 4 + 2 * 4, reader.BaseStream.Length);
            }
            Assert.Equal(1.0, progress.Last(), 3);
        }
    }
}
