/*
 * Checks the stage model's store of auto-focus origins: results recorded at a stage position are
 * shared within an area and found again near a field for a time point. A field of a well is mapped
 * to its stage position, and results are carried over a lens change. Stage and Z scales are
 * static, so the constructor sets both to one micrometre per pulse and Dispose puts back the
 * values read before. A last test builds device models and drivers from a configuration and checks
 * the beams, the collars and one command on the emulated port.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Devices.DeviceManager;
using Welbetor.LS.ICM.Devices.DevicesCommunication;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Xunit;
using DeviceManagerCV1000 = Welbetor.LS.ICM.Devices.DeviceManager.DeviceManager;

namespace ICM.Tests.DeviceManager
{
    /// <summary>
    /// The stage model's auto-focus results, kept per stage area and looked up by time point,
    /// neighbourhood and objective lens; and the device models built from the configuration.
    /// </summary>
    [Collection("Provider")]
    public class StageModelTests : IDisposable
    {
        /// <summary>
        /// Field initialisers run before the constructor body, so these hold the static scales as
        /// they were before this test changed them.
        /// </summary>
        private readonly decimal stageMicronParPulse = FieldStageWrap.MicronParPulse;
        private readonly decimal zMicronParPulse = ZPositionMotorWrap.MicronParPulse;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test starts with an empty model.
        /// </summary>
        private readonly StageModel model = new StageModel();

        public StageModelTests()
        {
            // One pulse is one micrometre, so field positions are stage pulses; a stage area is
            // 50 pulses wide and the neighbour distances are 5000 and 1000 pulses.
            FieldStageWrap.MicronParPulse = 1m;
            ZPositionMotorWrap.MicronParPulse = 1m;
            this.model.AutoFocusRetry = AutoFocusRetryParameter.GenDefault();
            this.model.ObjectiveLens = ObjectiveLens.GenDefault_UPLSAPO10X2();
        }

        public void Dispose()
        {
            FieldStageWrap.MicronParPulse = this.stageMicronParPulse;
            ZPositionMotorWrap.MicronParPulse = this.zMicronParPulse;
        }

        /// <summary>
        /// The field is made current before the origin is recorded at it for time point tIndex.
        /// </summary>
        private void SetAF(decimal x, decimal y, decimal origin, int tIndex, bool isReliable)
        {
            var field = new Field { X = x, Y = y };
            this.model.CurrentField = field;
            this.model.SetAFOrigin(field, origin, 210000, tIndex, isReliable);
        }

        [Fact]
        public void AFResults_AreSharedWithinAnArea_AndTheNearestReliableOneOfTheTimePointIsFound()
        {
            SetAF(1000, 2000, 1.5m, 1, true);
            // 1020 lies in the same 50-pulse area as 1000 and gets its result; 1030 falls in an
            // area with none.
            Assert.Equal(1.5m, this.model.GetAFOrigin(new Field { X = 1020, Y = 2010 }));
            Assert.Null(this.model.GetAFOrigin(new Field { X = 1030, Y = 2000 }));

            // The unreliable result is nearer but is skipped.
            SetAF(3100, 2000, 1.7m, 1, false);
            // From (3000, 2000) the unreliable result at 3100 is 100 away, and the reliable one at
            // 1000 is 2000 away, inside the 5000 neighbour distance.
            var near = new Field { X = 3000, Y = 2000 };
            Assert.Equal(1.5m, this.model.GetNearFieldData(near, 1).ObserveOrignAbs_mm);
            // No result was recorded for time point 2.
            Assert.Null(this.model.GetNearFieldData(near, 2));
            // From 7000 the reliable result is 6000 away, past 5000, and the only nearer one is
            // unreliable.
            Assert.Null(this.model.GetNearFieldData(new Field { X = 7000, Y = 2000 }, 1));

            var data = this.model.GetNearFieldData(near, 1);
            // The allowed difference depends on the distance to the found result: 2000 pulses,
            // beyond 1000, gives 20; from 1500 the distance is 500, within 1000, which gives 10.
            Assert.Equal(20, this.model.GetNearAFDiff_Pulse(near, data));
            Assert.Equal(10, this.model.GetNearAFDiff_Pulse(new Field { X = 1500, Y = 2000 }, data));

            // A tolerance given for the lens replaces both general ones.
            this.model.AutoFocusRetry.NeighborDifferences.Add(new AutoFocusNeighborDifference
            {
                LensName = this.model.ObjectiveLens.ProductInformation.Name,
                Difference = 7,
            });
            // 7 now applies at either distance.
            Assert.Equal(7, this.model.GetNearAFDiff_Pulse(near, data));
        }

        [Fact]
        public void NearData_ForAFieldOfAnotherWell_IsLookedUpAtThatWellsStagePosition_AtAnyTimePoint()
        {
            // The offset is static; saving it lets the finally put it back.
            var wellCenter = FieldStageWrap.WellCenterOffset_mm;
            try
            {
                FieldStageWrap.WellCenterOffset_mm = new Welbetor.LS.ICM.Models.ModelData.Primitive.Coord();
                // Recorded at stage position (11000, 2000) for time point 3.
                SetAF(11000, 2000, 1.5m, 3, true);
                // Field (1000, 2000) of a well centred 10 mm to the right is that stage position.
                var well = new Well { CenterCoord = new Welbetor.LS.ICM.Models.ModelData.Primitive.Coord { X = 10m, Y = 0m } };
                // A well centre X of 10 mm is 10000 pulses at one micrometre each; adding field X
                // 1000 gives 11000. This overload takes no time point and still finds the result
                // of time point 3.
                Assert.Equal(1.5m, this.model.GetNearFieldData(well, new Field { X = 1000, Y = 2000 }).ObserveOrignAbs_mm);
                // A well at the origin maps the same field to stage (1000, 2000), where nothing
                // was recorded.
                Assert.Null(this.model.GetNearFieldData(new Well { CenterCoord = new Welbetor.LS.ICM.Models.ModelData.Primitive.Coord() }, new Field { X = 1000, Y = 2000 }));
                // This overload asks for time point 1 and so misses the result of time point 3.
                Assert.Null(this.model.GetNearFieldData(11000, 2000, 1));
            }
            finally
            {
                FieldStageWrap.WellCenterOffset_mm = wellCenter;
            }
        }

        [Fact]
        public void LensChange_CarriesTheResultsOver_OnlyFromALensOfFiveTimesOrMore()
        {
            var near = new Field { X = 1200, Y = 2000 };
            // With 10 passed on clearing, the copy keeps the result for lookups after the change;
            // with 4, below, it keeps nothing.
            this.model.CoordAFOffsetDicClear(10);
            SetAF(1000, 2000, 1.5m, 1, true);
            this.model.CoordAFOfssetDicCopy(20);
            // The copy empties the current store, and the result is found only through the
            // before-lens lookup, 200 pulses away.
            Assert.Empty(this.model.CoordAFOffsetDic);
            Assert.Equal(1.5m, this.model.GetNearFieldDataBeforeObjectiveLens(near).ObserveOrignAbs_mm);

            this.model.CoordAFOffsetDicClear(4);
            SetAF(1000, 2000, 1.5m, 1, true);
            this.model.CoordAFOfssetDicCopy(20);
            Assert.Null(this.model.GetNearFieldDataBeforeObjectiveLens(near));
        }

        [Fact]
        public void CV1000Models_KeepABeamPerLightSource_AndACollarPerMountedCollarMotor()
        {
            // Two lenses with collar channels 5 and 6 are added; only the first is marked mounted.
            var config = EquipmentConfiguration.GenDefaultCV1000();
            var collar = ObjectiveLens.GenDefault_UPLXAPO10X();
            collar.IsCorrectionCollarMounted = true;
            collar.CorrectionCollarPositionList = new CorrectionCollarPositionList { MotorChannelNumber = 5 };
            var unmounted = ObjectiveLens.GenDefault_UPLXAPO10X();
            unmounted.CorrectionCollarPositionList = new CorrectionCollarPositionList { MotorChannelNumber = 6 };
            config.ObjectiveLenses.Add(collar);
            config.ObjectiveLenses.Add(unmounted);

            var manager = (DeviceManagerCV1000)DeviceManagerFactory.Create(new EquipmentProvider { Config = config });
            manager.InitDeviceModelObjects(config);
            // One beam per light source, keyed by LightSourceIndex in configuration order.
            Assert.Equal(config.LightSourceList.Select(light => light.LightSourceIndex), manager.BeamModel.Beams.Keys);
            // Channel 6 of the unmounted lens gets no collar.
            Assert.Equal(new[] { 5 }, manager.CorrectionCollarModel.CorrectionCollars.Keys);

            // The CV1000 drivers speak its own commands.
            var remote = new RemoteDeviceSerial(TestSiteEmulatedSerialPort.ICM_MiscDeviceName, 57600);
            try
            {
                manager.CreateDeviceObjects(remote, true);
                manager.DeviceMSRevolver.SetPos(3);
                // Revolver position 3 goes out with channel 1 in the command string.
                Assert.Equal("MSREV_POS,1,3", remote.SentData);
                // The null argument, typed as IStageIncubator, picks the overload of GetObject.
                Assert.Same(manager.DeviceStageIncubator, manager.GetObject((IStageIncubator)null, null));
            }
            finally
            {
                remote.Close();
            }
        }
    }
}
