namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// ハンドリング装置(セルサンプラー)に載せる容器の種類
    /// </summary>
    public enum EHandlingSampleContainerType
    {
        /// <summary>96 本のチップホルダー</summary>
        TipHolder96,
        /// <summary>48 本のチップホルダー</summary>
        TipHolder48,
    }
}
