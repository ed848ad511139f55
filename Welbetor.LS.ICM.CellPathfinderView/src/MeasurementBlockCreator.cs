using System.Collections.Generic;
using System.Linq;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using AnalysisProtocol = Welbetor.LS.PFAnalysis.Model.AnalysisProtocol;

namespace Welbetor.LS.ICM.CellPathfinderView
{
    /// <summary>
    /// Makes what a CellPathfinder protocol reads from a measurement.
    /// </summary>
    public static class MeasurementBlockCreator
    {
        /// <summary>
        /// The channels the measurement offers CellPathfinder, by the names it reads them by: the
        /// imaged channels of the measurement protocol ("Ch" and the number), those taken with a
        /// lamp method through the confocal unit marked with confocalPathSuffix. The channels
        /// themselves say how they are taken, so the equipment and the protocol change nothing.
        /// </summary>
        public static List<string> CreateCpfChannelList(MeasurementProtocol measurementProtocol, EquipmentConfiguration equipment, AnalysisProtocol protocol, string confocalPathSuffix)
        {
            if (measurementProtocol?.ImagingProtocol == null)
            {
                return new List<string>();
            }
            return measurementProtocol.ImagingProtocol.ChannelList
                .Where(channel => channel.IsEnabled)
                .Select(channel => "Ch" + channel.Number + (channel.IsConfocalPathWithLampMethod() ? " " + confocalPathSuffix : string.Empty))
                .ToList();
        }
    }
}
