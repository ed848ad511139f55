/*
 * Tests the environment control parameter: saving and reloading it through its XML schema,
 * searching a folder for valid files, picking a controller, selecting the default temperature
 * table and ranking formulas. Most tests start from Sample. It takes the default parameter's
 * single table, marks a chamber as mounted with temperature control on, and adds an SSR channel-1
 * calculator holding a specific formula and a catch-all formula. It also adds one estimator and a
 * CO2 expression. Files go to a fresh temp folder from NewDir, so no two tests share a path. The
 * constructor resets the static schema state before each test.
 */
using System;
using System.IO;
using System.Linq;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Models.ECParam;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Xunit;

namespace ICM.Tests.Model
{
    public class EnvironmentControlParameterTests
    {
        public EnvironmentControlParameterTests()
        {
            // The schema ships next to the assemblies; the test host is not the startup folder.
            EnvironmentControlSchemaBase.XmlSchemaSetFileInfo = new FileInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, EnvironmentControlSchemaBase.File_Name));
            // The cached schema set is static, so clearing it here alongside the path gives every
            // test the same starting state.
            EnvironmentControlSchemaBase.XmlSchemaSet = null;
        }

        /// <summary>
        /// A new GUID-named folder per call keeps the saved files of one test apart from every
        /// other test.
        /// </summary>
        private static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "icm-ec-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Single() requires the default parameter to carry exactly one temperature table, or it
        /// throws.
        /// </summary>
        private static EnvironmentControlParameter Sample(int attachment)
        {
            var param = EnvironmentControlParameter.GenDefault();
            param.AttachmentType = attachment;
            var table = param.TemperatureTableList.Single();
            table.IsChamberMounted = true;
            table.IsTemperatureControlEnabled.Value = true;
            // The first formula matches only water immersion with water supply on and gas flow
            // from 0 to 20. The second sets no conditions and serves as the fallback in
            // FormulaPriority.
            table.TargetTemperatureCalculatorList.Add(new TargetTemperatureCalculator
            {
                DeviceType = EPIDControlDeviceType.SSR, Ch = 1,
                TemperatureFormulaList =
                {
                    new TemperatureFormula { TemperatureRangeLow_degree = 20, TemperatureRangeHigh_degree = 45, Expression = "x => 1.5 * x - 10", LensImmersion = ImmersionType.Water, IsWaterSupplyEnbabled = true, GasflowRangeLow_mlPerMin = 0, GasflowRangeHigh_mlPerMin = 20 },
                    new TemperatureFormula { TemperatureRangeLow_degree = 20, TemperatureRangeHigh_degree = 45, Expression = "x => x" },
                }
            });
            table.SampleTemperatureEstimatorList.Add(new SampleTemperatureEstimator { DeviceType = EPIDControlDeviceType.SSR, Ch = 1, VaryTemperature_degree = 2M });
            // At t = 37 the factor is (273.15 + 37) / 310.15 = 1, so c = 5 gives back 5.0, as the
            // first test checks.
            table.CO2ConcentrationFormula.ControlExpression = "(t, c) => c * (273.15 + t) / 310.15";
            return param;
        }

        [Fact]
        public void SaveThenLoad_CompilesTheFormulas_AndCaptionsTheMountedChamber_ThroughTheSchema()
        {
            // The sub folder does not exist yet, so this also shows that Save creates the missing
            // directory.
            string path = Path.Combine(NewDir(), "sub", "EnvironmentControlParameter.xml");
            EnvironmentControlParameterIO.Save(Sample(3), path);

            var loaded = EnvironmentControlParameterIO.Load(path);
            // The selected table and its compiled formulas are read only after SetDefaultParameter
            // has run.
            loaded.SetDefaultParameter();

            Assert.Equal("Chamber Temperature", loaded.ChamberTemperature_degree.Attribute.Caption);
            Assert.Equal("Chamber :", loaded.CurrentTemperatureCaption);
            // The first formula at 37 degrees gives 1.5 × 37 − 10 = 45.5.
            Assert.Equal(45.5, loaded.SelectedTemperatureTable.TemperatureFormulaQuerys[0].Formula.ExpressionFunc(37.0), 6);
            Assert.Equal(5.0, loaded.SelectedTemperatureTable.CO2ConcentrationFormula.ControlExpressionFunc(37.0, 5.0), 6);
        }

        [Fact]
        public void SaveThenLoad_KeepsATableMadeWithTheConstructor_WhoseEstimatorListWasNeverRead()
        {
            var param = Sample(0);
            // This table's estimator list is never touched in code. After the round trip it loads
            // as an empty list, not null, next to the Sample table's one estimator.
            param.TemperatureTableList.Add(new EnvironmentTable { TemperatureControllerBoard = TemperatureControlBoard.GenDefault(), IsStageIncubationEnabled = true, Description = "stage" });
            string path = Path.Combine(NewDir(), "EnvironmentControlParameter.xml");

            EnvironmentControlParameterIO.Save(param, path);

            var loaded = EnvironmentControlParameterIO.Load(path);
            Assert.Equal(new[] { 1, 0 }, loaded.TemperatureTableList.Select(t => t.SampleTemperatureEstimatorList.Count));
            Assert.Equal("stage", loaded.TemperatureTableList[1].Description);
        }

        [Fact]
        public void Save_RefusesAParameterTheSchemaRejects_AndWritesNothing()
        {
            var param = Sample(0);
            // A parameter with no tables fails schema validation. Save throws, and no file is left
            // at the path.
            param.TemperatureTableList.Clear();
            string path = Path.Combine(NewDir(), "bad.xml");

            Assert.ThrowsAny<Exception>(() => EnvironmentControlParameterIO.Save(param, path));
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void SearchAll_ReturnsTheValidFiles_AndTheComparersPickByCoverAndAttachment()
        {
            string dir = NewDir();
            EnvironmentControlParameterIO.Save(Sample(1), Path.Combine(dir, "a1.xml"));
            EnvironmentControlParameterIO.Save(Sample(2), Path.Combine(dir, "a2.xml"));
            // A file holding only the root element is skipped by SearchAll, while the two valid
            // files are returned.
            File.WriteAllText(Path.Combine(dir, "broken.xml"), "<EnvironmentControlParameter/>");

            var found = EnvironmentControlParameterIO.SearchAll(dir);

            Assert.Equal(new[] { "a1.xml", "a2.xml" }, found.Select(r => Path.GetFileName(r.Parameter.FilePath)).OrderBy(n => n));
            var target = new EnvironmentControlParameter { CoverType = ECoverType.BlueWhite, AttachmentType = 2, EnvironmentControlTableType = 1 };
            // Only a2.xml was saved with attachment 2, and the second comparer picks out that one
            // file.
            Assert.Equal("a2.xml", found.Where(r => new EnvironmentControlParameterAbstractComparer2().Equals(target, r.Parameter)).Single().ResultFileInfo.Name);
            // Neither saved file matches the first comparer with a CQ1 cover and attachment 2.
            Assert.DoesNotContain(found, r => new EnvironmentControlParameterAbstractComparer1().Equals(new EnvironmentControlParameter { CoverType = ECoverType.CQ1, AttachmentType = 2 }, r.Parameter));
            // A folder that does not exist gives an empty result rather than an exception.
            Assert.Empty(EnvironmentControlParameterIO.SearchAll(Path.Combine(dir, "none")));
        }

        [Fact]
        public void GetController_TwoReleasedTablesOfTheHighestType_FallsBackToTheDefaultWithAWarning()
        {
            string dir = NewDir();
            // Both files carry attachment 2 and table type 2, so they qualify equally for the
            // request.
            foreach (string name in new[] { "a.xml", "b.xml" })
            {
                var param = Sample(2);
                param.EnvironmentControlTableType = 2;
                EnvironmentControlParameterIO.Save(param, Path.Combine(dir, name));
            }
            var provider = new EnvironmentControllerProvidor { WorkingDirectory = new DirectoryInfo(dir) };

            var result = provider.GetController(new EnvironmentControllerGetterArgments { CoverType = ECoverType.BlueWhite, AttachmentType = 2, EnvironmentControlTableType = 3 });

            Assert.True(result.HasWarning);
            Assert.Equal("Warning: Internal default parameter has been selected.", result.Message);
            // The internal default shows up as attachment type −1, and the result carries the
            // warning text checked above.
            Assert.Equal(-1, result.Controller.Parameter.AttachmentType);
        }

        [Fact]
        public void SetDefaultParameter_SelectsTheTableWithoutStageIncubation()
        {
            var param = Sample(0);
            var stage = new EnvironmentTable { IsStageIncubationEnabled = true, Description = "stage" };
            // The stage-incubation table sits first, so the selection must skip past it to the
            // Sample table.
            param.TemperatureTableList.Insert(0, stage);
            param.TemperatureTableList[1].IsStageIncubationEnabled = false;

            param.SetDefaultParameter();

            Assert.NotSame(stage, param.SelectedTemperatureTable);
            // With the Sample table's flag set to null and a default-constructed table added, the
            // selection throws InvalidOperationException.
            param.TemperatureTableList[1].IsStageIncubationEnabled = null;
            param.TemperatureTableList.Add(new EnvironmentTable());
            Assert.Throws<InvalidOperationException>(() => param.SetDefaultParameter());
        }

        [Fact]
        public void FormulaPriority_PrefersTheMostSpecificMatch_AndTheGasFlowRangeIsHalfOpen()
        {
            var queries = Sample(0).TemperatureTableList.Single().TemperatureFormulaQuerys;
            var specific = queries[0].Formula;
            var wildcard = queries[1].Formula;

            // A gas flow of 19.9 lies inside 0 to 20 and gives priority 1. Exactly 20 is outside,
            // because the high end is excluded.
            Assert.Equal(1, specific.GetPriority(ImmersionType.Water, true, 19.9M));
            Assert.Null(specific.GetPriority(ImmersionType.Water, true, 20M));
            // Oil immersion fails the specific formula's water condition, so it does not match at
            // all.
            Assert.Null(specific.GetPriority(ImmersionType.Oil, true, 10M));
            // The catch-all formula matches any immersion, supply and flow, at the lowest priority
            // of 3.
            Assert.Equal(3, wildcard.GetPriority(ImmersionType.Oil, false, 50M));
            Assert.Equal(-1.0M, new SampleTemperatureEstimator { VaryTemperature_degree = 2M }.AddTargetTempEstimateValue(37M, 36.5M));
            Assert.Equal(2, new SampleTemperatureEstimator().GetPriority(ImmersionType.Dry));
        }
    }
}
