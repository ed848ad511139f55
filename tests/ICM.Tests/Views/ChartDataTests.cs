/*
 * Builds a small FeatureDB of nucleus areas and checks that
 * FeatureDBInWellDataManaeger.GetObjectDataInWell reads every object of a well for one time point.
 * The result is cached until another time point is asked for. Each test instance owns a temporary
 * database file, which Dispose deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Welbetor.LS.ICM.Analysis.DBManager;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Views.InfragisticsView.Chart;
using Xunit;

namespace ICM.Tests.Views
{
    public class ChartDataTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance per test, so each test gets its own file and Dispose deletes
        /// only that one.
        /// </summary>
        private readonly string path = Path.Combine(Path.GetTempPath(), "icm-chartdata-" + Guid.NewGuid().ToString("N") + ".db");

        public void Dispose()
        {
            File.Delete(path);
        }

        /// <summary>
        /// Keys locating one image; area and Z index are fixed at 1, so only the well, time point
        /// and field vary.
        /// </summary>
        private static Dictionary<string, object> Place(int wellID, int timePoint, int field)
        {
            return new Dictionary<string, object>() { { "WellID", wellID }, { "TimePoint", timePoint }, { "FieldIndex", field }, { "AreaIndex", 1 }, { "ZIndex", 1 } };
        }

        private static void AddNuclei(FeatureDB db, int wellID, int timePoint, int field, params double[] areas)
        {
            // ObjectNumber runs from 1 to n, one object per area value.
            Assert.True(db.InsertData("NucleusObjectData", Place(wellID, timePoint, field), new Dictionary<string, Array>() { { "Area", areas }, { "ObjectNumber", Enumerable.Range(1, areas.Length).ToArray() } }).Result);
        }

        [Fact]
        public void ObjectsOfAWell_AreReadOncePerTimePoint()
        {
            // One object type, Nucleus, with an Area feature; Initialize builds the tables from
            // this protocol.
            var protocol = new AnalysisProtocol();
            protocol.ObjectDetectSettingList.Add(new ObjectDetectSetting() { Name = "Nucleus", Caption = "Nucleus" });
            protocol.FeatureSetting = new FeatureSetting();
            protocol.FeatureSetting.FeatureTargetList.Add(new FeatureTarget() { TargetNode = "Nucleus", FeatureType = "Area", Unit = "um2" });
            using (var db = FeatureDB.Create(path))
            {
                Assert.True(db.Initialize(protocol).Result);
                // The auto-set ID of well B3 ties the object rows to it.
                int wellID = (int)db.InsertWellInfo(1, 3, 2, "B3", 0, null, null).AutoSetID.Value;
                // Time point 1 gets three objects over fields 1 and 2; time point 2 gets one.
                AddNuclei(db, wellID, 1, 1, 60, 10);
                AddNuclei(db, wellID, 1, 2, 20);
                AddNuclei(db, wellID, 2, 1, 5);
                // The object table, as the thumbnail chart lists the tables it can show.
                TableInfo table = db.GetTableInfo().Single(item => item.OriginalType == EOriginalTableType.ObjectData);
                var manager = new FeatureDBInWellDataManaeger();

                // Time point 1 returns the three objects from fields 1 and 2, all tagged with the
                // well's ID.
                List<ObjectData> first = manager.GetObjectDataInWell(db, table, 2, 3, 1);
                Assert.Equal(new[] { 1, 1, 2 }, first.Select(item => item.FieldIndex).OrderBy(field => field));
                Assert.All(first, item => Assert.Equal((wellID, 1), (item.WellID, item.TimePoint)));

                // Within the time point the first reading is kept, even when the database grows.
                AddNuclei(db, wellID, 1, 3, 30);
                // The same list instance comes back without a reread, so the new field 3 object is
                // not seen.
                Assert.Same(first, manager.GetObjectDataInWell(db, table, 2, 3, 1));

                // Time point 2 reads anew and finds its single area of 5; going back to time point
                // 1 then rereads all four objects.
                Assert.Equal(5.0, (double)manager.GetObjectDataInWell(db, table, 2, 3, 2).Single().DataDic["Area"]);
                // Another time point dropped the old readings.
                Assert.Equal(4, manager.GetObjectDataInWell(db, table, 2, 3, 1).Count);
            }
        }
    }
}
