using Welbetor.LS.ICM.Models.ModelData.Primitive;

namespace Welbetor.LS.ICM.Models.ModelData.Data
{
    /// <summary>
    /// A CellPathfinder analysis protocol found on disk: its path and the folder it was found in.
    /// </summary>
    public class CellPathfinderProtocolInfo
    {
        public PathData ProtocolPath { get; set; }

        public string FolderInfo { get; set; }
    }
}
