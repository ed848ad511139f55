/*
 * Drives CalibrationProtocolUpdater.Exec end to end on a temporary tree. Each test saves an
 * equipment configuration and protocol files under the in folder, then calls Exec with the in
 * folder, an out folder and the configuration path. It then checks the returned (success, message,
 * exception) tuple and loads the rewritten protocols from out. The constructor creates only the in
 * folder, leaving out for Exec to create, and Dispose deletes the whole tree. NewProtocol and
 * NewChannel build minimal protocols whose channels differ only in number, light source,
 * wavelength and filter name.
 */
using System;
using System.IO;
using System.Linq;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Xunit;
using Updater = Welbetor.LS.ICM.CalibrationProtocolUpdater.CalibrationProtocolUpdater;

namespace ICM.Tests.CalibrationProtocolUpdater
{
    /// <summary>
    /// CalibrationProtocolUpdater.Exec as the administration tool calls it: protocol files under a folder
    /// are rewritten for an equipment configuration into the output folder.
    /// </summary>
    public class CalibrationProtocolUpdaterTests : IDisposable
    {
        /// <summary>
        /// The GUID makes the root unique per test instance, so tests never share files.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "ICMTests_" + Guid.NewGuid().ToString("N"));

        public CalibrationProtocolUpdaterTests()
        {
            Directory.CreateDirectory(Path.Combine(this.folder, "in"));
        }

        private string BaseFolder => Path.Combine(this.folder, "in");

        private string OutputFolder => Path.Combine(this.folder, "out");

        /// <summary>
        /// The configuration sits in the root, beside in and out, rather than inside the base
        /// folder that Exec scans.
        /// </summary>
        private string ConfigPath => Path.Combine(this.folder, EquipmentConfiguration.File_Name);

        public void Dispose()
        {
            Directory.Delete(this.folder, true);
        }

        [Fact]
        public void Exec_RewritesEveryProtocolOfTheTreeForTheConfiguration()
        {
            // Lasers 405 (1), 488 (2), 561 (3), 640 (4); two filters share 600 nm.
            var config = EquipmentConfiguration.GenDefault();
            // These filters are added to the default configuration; together with BP525/50 from
            // GenDefault, they give the wheel positions 1, 2 and 3 checked below.
            config.EmissionFilters.Add(new EmissionFilter { Name = "BP450/50", WaveLength = 450, FilterWheelPosition = 2 });
            config.EmissionFilters.Add(new EmissionFilter { Name = "BP600/50", WaveLength = 600, FilterWheelPosition = 4 });
            // It has the same wavelength as BP600/50 but a lower wheel position, 3 against 4, so
            // this is the filter picked for the 640 nm channel.
            config.EmissionFilters.Add(new EmissionFilter { Name = "BP600/37", WaveLength = 600, FilterWheelPosition = 3 });
            config.Save(this.ConfigPath);

            // Channel 2 uses light source 9, which the configuration lacks. Channel 3 keeps
            // BP450/50 because the configuration has that filter, even though its laser is 561 nm.
            // Channels 1 and 4 carry the unknown filter Old.
            var top = NewProtocol(
                NewChannel(1, 2, 488, "Old"),
                NewChannel(2, 9, 700, "BP525/50"),
                NewChannel(3, 3, 561, "BP450/50"),
                NewChannel(4, 4, 640, "Old"));
            // The environment setting has no CO2 parameters, so the rewrite has to add one; it is
            // checked below as present, with DoCo2Control false.
            top.MeasurementTarget = new MeasurementTarget { EnvironmentSetting = new EnvironmentSetting() };
            // The rewrite raises this to 4.0.
            top.StructVersion = "3.0";
            top.Save(Path.Combine(this.BaseFolder, "Top.xml"));

            // The output mirrors the folder tree: sub holds a protocol, and empty holds nothing
            // yet must still appear in out.
            Directory.CreateDirectory(Path.Combine(this.BaseFolder, "sub"));
            Directory.CreateDirectory(Path.Combine(this.BaseFolder, "empty"));
            // Light sources 7 and 8 are both unknown to the default configuration, which has 1 to
            // 4; the distinct power and exposure show which values survive the rewrite.
            var unknown = NewChannel(5, 7, 730, "Old");
            unknown.LightSource.Power = 30M;
            unknown.LightSource.Exposure = 200M;
            NewProtocol(unknown, NewChannel(6, 8, 750, "Old")).Save(Path.Combine(this.BaseFolder, "sub", "Sub.xml"));
            // This file cannot be loaded as a protocol, so it is skipped, not copied, and does not
            // fail the run.
            File.WriteAllText(Path.Combine(this.BaseFolder, "broken.xml"), "not a protocol");

            var result = new Updater().Exec(this.BaseFolder, this.OutputFolder, this.ConfigPath);

            // Tuples compare by value, so the flag, the message and the null exception are checked
            // together.
            Assert.Equal(Tuple.Create(true, "Completed", (Exception)null), result);
            Assert.False(File.Exists(Path.Combine(this.OutputFolder, "broken.xml")));
            Assert.True(Directory.Exists(Path.Combine(this.OutputFolder, "empty")));

            // The unknown light source 9 is dropped and the rest renumbered; a filter the
            // configuration knows is kept, others are chosen by the light source's wavelength
            // (488 -> 525, 640 -> the lowest wheel position at 600, the largest wavelength).
            var rewritten = MeasurementProtocol.Load(Path.Combine(this.OutputFolder, "Top.xml"));
            Assert.Equal("4.0", rewritten.StructVersion);
            // After renumbering, the names follow Ch{number}_{wavelength}nm_{filter}.
            Assert.Equal(
                new[] { "Ch1_488nm_BP525/50", "Ch2_561nm_BP450/50", "Ch3_640nm_BP600/37" },
                rewritten.ImagingProtocol.ChannelList.Select(ch => ch.Name));
            Assert.Equal(new[] { 1, 2, 3 }, rewritten.ImagingProtocol.ChannelList.Select(ch => ch.Number));
            Assert.Equal(new int?[] { 1, 2, 3 }, rewritten.ImagingProtocol.ChannelList.Select(ch => ch.Emission.FilterWheelPosition));
            Co2ControlParameter co2 = rewritten.MeasurementTarget.EnvironmentSetting.Co2ControlParameter;
            Assert.NotNull(co2);
            Assert.False(co2.DoCo2Control);

            // No light source is known: the first channel stays, on the first configured light
            // source with its own power and exposure, and gets a filter by wavelength (405 -> 450).
            var sub = MeasurementProtocol.Load(Path.Combine(this.OutputFolder, "sub", "Sub.xml"));
            Channel kept = Assert.Single(sub.ImagingProtocol.ChannelList);
            // 405 nm is the wavelength of light source 1, and it replaces the channel's own 730 nm
            // in the name.
            Assert.Equal("Ch1_405nm_BP450/50", kept.Name);
            Assert.Equal(1, kept.LightSource.LightSourceIndex);
            Assert.Equal(30M, kept.LightSource.Power);
            Assert.Equal(200M, kept.LightSource.Exposure);
            // NewProtocol sets no MeasurementTarget, and the rewrite adds none.
            Assert.Null(sub.MeasurementTarget);
        }

        [Fact]
        public void Exec_ErrorPathsReturnTheirMessageAndNoException()
        {
            var config = EquipmentConfiguration.GenDefault();
            config.Save(this.ConfigPath);

            // The base folder is checked first, so out is never created.
            var missing = new Updater().Exec(Path.Combine(this.folder, "none"), this.OutputFolder, this.ConfigPath);
            Assert.Equal(Tuple.Create(false, "Base folder not found", (Exception)null), missing);
            Assert.False(Directory.Exists(this.OutputFolder));

            File.WriteAllText(Path.Combine(this.BaseFolder, "broken.xml"), "not a protocol");
            // The only file is not a protocol, so the run is treated as having no protocol at all.
            var noProtocol = new Updater().Exec(this.BaseFolder, this.OutputFolder, this.ConfigPath);
            Assert.Equal(Tuple.Create(false, "No protocol file", (Exception)null), noProtocol);

            NewProtocol(NewChannel(1, 2, 488, "BP525/50")).Save(Path.Combine(this.BaseFolder, "Top.xml"));
            // With no light sources, no channel can be mapped.
            config.LightSourceList.Clear();
            config.Save(this.ConfigPath);
            var noLight = new Updater().Exec(this.BaseFolder, this.OutputFolder, this.ConfigPath);
            Assert.Equal(Tuple.Create(false, "There is no light source", (Exception)null), noLight);
            // GetFiles would throw on a missing folder, so this time out was created, but no
            // protocol was written into it.
            Assert.Empty(Directory.GetFiles(this.OutputFolder));
        }

        [Fact]
        public void Exec_AProtocolThatCannotBeSaved_FailsTheRunAndTheOthersAreStillSaved()
        {
            EquipmentConfiguration.GenDefault().Save(this.ConfigPath);
            NewProtocol(NewChannel(1, 2, 488, "BP525/50")).Save(Path.Combine(this.BaseFolder, "A.xml"));
            NewProtocol(NewChannel(1, 2, 488, "BP525/50")).Save(Path.Combine(this.BaseFolder, "B.xml"));
            // A folder stands where A.xml is to be written.
            Directory.CreateDirectory(Path.Combine(this.OutputFolder, "A.xml"));

            var result = new Updater().Exec(this.BaseFolder, this.OutputFolder, this.ConfigPath);

            // The save error is returned rather than thrown, and its message becomes the result
            // message.
            Assert.False(result.Item1);
            Assert.NotNull(result.Item3);
            Assert.Equal(result.Item3.Message, result.Item2);
            Assert.Equal("4.0", MeasurementProtocol.Load(Path.Combine(this.OutputFolder, "B.xml")).StructVersion);
        }

        /// <summary>
        /// Wraps the channels in an imaging protocol only, so MeasurementTarget stays null.
        /// </summary>
        private static MeasurementProtocol NewProtocol(params Channel[] channels)
        {
            var list = new ChannelList();
            list.AddRange(channels);
            return new MeasurementProtocol { ImagingProtocol = new ImagingProtocol { ChannelList = list } };
        }

        /// <summary>
        /// Power is 10 and exposure 100 unless changed afterwards. The light source name is the
        /// wavelength followed by nm, and the emission carries only a filter name, leaving its
        /// wheel position to the configuration.
        /// </summary>
        private static Channel NewChannel(int number, int lightSourceIndex, int waveLength, string emission)
        {
            return new Channel
            {
                Number = number,
                LightSource = new LightSourceParameter { LightSourceIndex = lightSourceIndex, Name = waveLength + "nm", WaveLength = waveLength, Power = 10M, Exposure = 100M },
                Emission = new EmissionFilterSetting { Name = emission },
            };
        }
    }
}
