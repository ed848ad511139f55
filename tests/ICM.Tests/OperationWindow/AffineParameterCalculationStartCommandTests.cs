/*
 * Checks that the affine calculation command picks its base channel by emission filter name for
 * both the auto-select and manual methods. A one-well imaging protocol with two confocal channels
 * goes into a ProtocolProvider, reached through a stub provider and an alias object. The private
 * GetBaseChannel is invoked by reflection, while the constructor and Dispose move the current
 * directory into a temporary folder and back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.Commands;
using Xunit;

namespace ICM.Tests.OperationWindow
{
    public class AffineParameterCalculationStartCommandTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "ICMTests_" + Guid.NewGuid().ToString("N"));
        private readonly string current = Environment.CurrentDirectory;

        private class Protocol : ITargetObjectProvider<ProtocolProvider>
        {
            /// <summary>
            /// The stub hands back this one provider whatever type or indicator is asked for.
            /// </summary>
            public ProtocolProvider Provider = new ProtocolProvider();

            public ProtocolProvider GetObject(ProtocolProvider type, object indicator) => this.Provider;
        }

        public AffineParameterCalculationStartCommandTests()
        {
            // The command's calibration log folder, C:\CQ1ShareSetting\CalibrationLog, lies off Windows in the current folder.
            Environment.CurrentDirectory = Directory.CreateDirectory(this.folder).FullName;
        }

        public void Dispose()
        {
            // The original directory is restored before the folder is deleted, since the process
            // cannot delete its own current directory.
            Environment.CurrentDirectory = this.current;
            Directory.Delete(this.folder, true);
        }

        [Fact]
        public void TheWindowsBaseMethods_FindTheBaseChannelByTheBaseEmission()
        {
            var imaging = new ImagingProtocol();
            imaging.Wells.Add(new Well { Number = 1, Row = 1, Column = 1, Areas = { new Area { Fields = { new Field() } } } });
            foreach (string emission in new[] { "BP525/50", "BP617/73" })
            {
                imaging.ChannelList.Add(new Channel { Number = imaging.ChannelList.Count + 1, IsEnabled = true, Method = MethodType.ConfocalFluorescence, Emission = new EmissionFilterSetting { Name = emission } });
            }
            var protocol = new Protocol();
            protocol.Provider.SetProtocol(new MeasurementProtocol { ImagingProtocol = imaging }, null);
            var command = new AffineParameterCalculationStartCommand { MeasurementSettingArias = new AliasObject<ProtocolProvider> { TargetObjectProvider = protocol } };
            // GetBaseChannel is non-public, so it is found by reflection with instance binding
            // flags; its first argument is passed as null.
            MethodInfo getBaseChannel = typeof(AffineParameterCalculationStartCommand).GetMethod("GetBaseChannel", BindingFlags.NonPublic | BindingFlags.Instance);

            foreach (MethodType method in new[] { MethodType.AutoSelect, MethodType.Manual })
            {
                var baseChannel = (Channel)getBaseChannel.Invoke(command, new object[] { null, method, "BP617/73" });
                // The second channel carries the requested emission, so number 2 is expected; a
                // null result would give a null Number and fail the assertion.
                Assert.Equal(2, baseChannel?.Number);
            }
        }
    }
}
