/*
 * Adds an empty public constructor to the partial wave-profile data class.
 */
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Model.Models;

namespace Welbetor.LS.ICM.Model.Models{


    /// <summary>
    /// 波形分類用プロファイルデータ
    /// </summary>
    public partial class AFWaveSampleData
    {
        public AFWaveSampleData()
        {
        }
    }
}
