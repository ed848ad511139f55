using System;

namespace Welbetor.LS.ICM.Analysis.DBManager
{
    /// <summary>
    /// The feature database a CellPathfinder analysis wrote for a cell search, opened as a
    /// FeatureDB, with the object (the cell search's link) and the gate the sampling targets are
    /// picked from.
    /// </summary>
    public class FeatureDBWithCPf : FeatureDB
    {
        /// <summary> The object (link name) the cell search picks its targets from </summary>
        public string TargetObject { get; set; }

        /// <summary> The gate the targets lie in </summary>
        public string TargetGate { get; set; }

        /// <summary>
        /// Opens the database as FeatureDB.Open does: a missing file and a failed connection
        /// each throw.
        /// </summary>
        public static new FeatureDBWithCPf Open(string path)
        {
            if (!System.IO.File.Exists(path))
            {
                throw new Exception("File not found.");
            }
            var fdb = new FeatureDBWithCPf();
            if (!fdb.FeatureDataBase.CheckConnect(path))
            {
                throw new Exception("Open database error.");
            }
            return fdb;
        }
    }
}
