using System.Linq;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// 撮像するウェルの中での、ウェルの位置(画像の W)
    /// </summary>
    public partial class ImagingProtocol
    {
        /// <summary>
        /// 列 column・行 row のウェルが撮像するウェルの何番目か(1 始まり)。撮像しないウェルなら null。
        /// </summary>
        public int? GetWellIndex(int column, int row)
        {
            return GetWellIndex(well => well.Column == column && well.Row == row);
        }

        /// <summary>
        /// 番号 wellNumber のウェルが撮像するウェルの何番目か(1 始まり)。撮像しないウェルなら null。
        /// </summary>
        public int? GetWellIndex(int wellNumber)
        {
            return GetWellIndex(well => well.Number == wellNumber);
        }

        private int? GetWellIndex(System.Func<Well, bool> match)
        {
            var index = this.EnabledWells.FindIndex(well => match(well));
            return index < 0 ? (int?)null : index + 1;
        }
    }
}
