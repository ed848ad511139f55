/*
 * Round-trips a feature database through a temporary file. One test creates and fills the
 * database, closes it, then reopens it to read back objects, column metadata, per-time-point
 * statistics and the stored database info. The other test links objects and removes those whose
 * link points nowhere. NucleusProtocol gives the layout that Initialize builds, and Place gives
 * the position columns that key each InsertData row. Each step checks the Result flag before the
 * next step relies on it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Welbetor.LS.ICM.Analysis.DBManager;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Xunit;

namespace ICM.Tests.Analysis
{
    public class FeatureDBTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID keeps each test's file apart, because xUnit makes a new instance for every
        /// test; Dispose deletes the file afterwards.
        /// </summary>
        private readonly string path = Path.Combine(Path.GetTempPath(), "icm-featuredb-" + Guid.NewGuid().ToString("N") + ".db");

        public void Dispose()
        {
            File.Delete(path);
        }

        /// <summary>
        /// Declares one detected object, Nucleus, with an Area feature in um2; the tests rely on
        /// Initialize turning this into the NucleusObjectData table, and on the unit coming back
        /// through GetColumnInfo.
        /// </summary>
        private static AnalysisProtocol NucleusProtocol()
        {
            var protocol = new AnalysisProtocol();
            protocol.ObjectDetectSettingList.Add(new ObjectDetectSetting() { Name = "Nucleus", Caption = "Nucleus" });
            protocol.FeatureSetting = new FeatureSetting();
            protocol.FeatureSetting.FeatureTargetList.Add(new FeatureTarget() { TargetNode = "Nucleus", FeatureType = "Area", Unit = "um2" });
            return protocol;
        }

        /// <summary>
        /// Only well and time point vary; field, area and Z index stay at 1, so rows of different
        /// time points differ just in TimePoint.
        /// </summary>
        private static Dictionary<string, object> Place(int wellID, int timePoint)
        {
            return new Dictionary<string, object>() { { "WellID", wellID }, { "TimePoint", timePoint }, { "FieldIndex", 1 }, { "AreaIndex", 1 }, { "ZIndex", 1 } };
        }

        [Fact]
        public void FeatureDatabase_IsCreatedFilledAndReadBackFromTheFile()
        {
            using (var db = FeatureDB.Create(path))
            {
                var init = db.Initialize(NucleusProtocol());
                Assert.True(init.Result, init.Exception?.ToString());
                var well = db.InsertWellInfo(1, 3, 2, "B3", 0, "HeLa", null);
                Assert.True(well.Result);
                // AutoSetID holds the key the well insert generated, and .Value throws if none was
                // set; the object rows below are tied to this key.
                int wellID = (int)well.AutoSetID.Value;
                Assert.True(db.InsertData("NucleusObjectData", Place(wellID, 1), new Dictionary<string, Array>() { { "Area", new double[] { 60, 10, 20 } }, { "ObjectNumber", new[] { 1, 2, 3 } } }).Result);
                // Time point 2 holds one object of area 5; the statistics read back are for time
                // point 1 and count 3 objects, so this object stays out of them.
                Assert.True(db.InsertData("NucleusObjectData", Place(wellID, 2), new Dictionary<string, Array>() { { "Area", new double[] { 5 } }, { "ObjectNumber", new[] { 1 } } }).Result);
                Assert.True(db.CalcTimeSTAData(1, 3, 2, 1, new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero), 0).Result);
                // A second calculation replaces the statistics of the same well and time point.
                Assert.True(db.CalcTimeSTAData(1, 3, 2, 1, new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero), 0).Result);
                Assert.True(db.SetFeatureDBInfo(new DBInfo() { DBVersion = DBInfo.FeatureDBVersion, ProtocolName = "nuclei" }).Result);
            }

            using (var db = FeatureDB.Open(path))
            {
                var objects = db.SelectObjectInWell("Nucleus", 1, 3, 2, 1, null);
                // The objects come back in no set order of area, so they are sorted before
                // comparing with 10, 20, 60.
                Assert.Equal(new[] { 10.0, 20.0, 60.0 }, objects.Select(item => (double)item.DataDic["Area"]).OrderBy(area => area));

                // ObjectNumber is also a column, yet with true only Area comes back, and it
                // carries the unit from the protocol.
                var feature = db.GetColumnInfo("NucleusObjectData", true).Single();
                Assert.Equal("Area", feature.Name);
                Assert.Equal("um2", feature.Unit);

                // Single shows that the second CalcTimeSTAData left one row rather than two; the
                // row's date is checked against the second call's date below.
                var statistics = db.SelectTimeSTAData(1, 3, 2).Single();
                Assert.Equal(1, statistics.TimePoint);
                Assert.Equal(3, statistics.DataDic["Nucleus_Count"]);
                // Areas 60, 10 and 20: the statistics the charts read.
                Func<string, double> statistic = function => Convert.ToDouble(statistics.DataDic["Nucleus_Area_" + function]);
                Assert.Equal(30.0, statistic("Average"), 9);
                Assert.Equal(20.0, statistic("Median"), 9);
                // This is the sample standard deviation: the deviations from 30 are 30, -20 and
                // -10, their squares sum to 1400, and 1400 divided by n-1 = 2 gives 700.
                Assert.Equal(Math.Sqrt(700), statistic("StandardDeviation"), 9);
                Assert.Equal(10.0, statistic("Min"), 9);
                Assert.Equal(60.0, statistic("Max"), 9);
                Assert.Equal(90.0, statistic("Sum"), 9);
                // The cell name given to InsertWellInfo is joined onto the statistics row.
                Assert.Equal("HeLa", statistics.WellInfo.CellName);
                Assert.Equal(new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero), statistics.DateTime);

                var info = db.GetFeatureDBInfo();
                Assert.Equal(DBInfo.FeatureDBVersion, info.DBVersion);
                Assert.Equal("nuclei", info.ProtocolName);
            }
        }

        [Fact]
        public void ObjectsWithoutLinks_AreRemovedWithTheirLinkRows()
        {
            var protocol = NucleusProtocol();
            // Defines a Cell link rooted on Nucleus; the test relies on this producing the
            // CellObjectData and CellLinkData tables.
            protocol.ObjectLinkSetting = new ObjectLinkSetting() { Name = "Cell", Caption = "Cell", Root = new RootLinkSetting() { Name = "Nucleus", TrgetNode = "Nucleus" } };
            using (var db = FeatureDB.Create(path))
            {
                Assert.True(db.Initialize(protocol).Result);
                int wellID = (int)db.InsertWellInfo(1, 1, 1, "A1", 0, null, null).AutoSetID.Value;
                Assert.True(db.InsertData("CellObjectData", Place(wellID, 1), new Dictionary<string, Array>() { { "ID", new long[] { 1, 2 } }, { "ObjectNumber", new[] { 1, 2 } } }).Result);
                // Link rows carry no position, hence the null; cell 2's NucleusID of -1 is the
                // missing link, while cell 1 points at nucleus 5.
                Assert.True(db.InsertData("CellLinkData", null, new Dictionary<string, Array>() { { "ID", new long[] { 1, 2 } }, { "NucleusID", new long[] { 5, -1 } } }).Result);

                // Removes cell 2 together with its link row, leaving only cell 1.
                Assert.True(db.RemoveNoLinkObjectOfFeatureDB(wellID, 1, 1).Result);
                // Nothing is left to remove: that is no failure.
                Assert.True(db.RemoveNoLinkObjectOfFeatureDB(wellID, 1, 1).Result);

                // The trailing true brings the link columns into DataDic, which is why NucleusID
                // can be read below.
                var cell = db.SelectObjectInWell("Cell", 1, 1, 1, 1, null, true).Single();
                Assert.Equal(1L, cell.ID);
                Assert.Equal(5L, cell.DataDic["NucleusID"]);
                Assert.Equal("CellLinkData", db.GetLinkInfo().Single().ObjectLinkTableName);
            }
        }
    }
}
