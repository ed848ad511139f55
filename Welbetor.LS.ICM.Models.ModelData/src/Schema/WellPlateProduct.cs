using System;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// ウェルプレートの製品情報(製品 ID とウェルの行数・列数)
    /// </summary>
    [Serializable]
    public class WellPlateProduct
    {
        /// <summary> 製品 ID </summary>
        public string ProductID { get; set; }

        /// <summary> 列数 </summary>
        public int Columns { get; set; }

        /// <summary> 行数 </summary>
        public int Rows { get; set; }
    }
}
