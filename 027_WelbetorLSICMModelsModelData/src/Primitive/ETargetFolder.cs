namespace Welbetor.LS.ICM.Models.ModelData.Primitive
{
    /// <summary>
    /// パス(<see cref="PathData"/>)の基準フォルダ
    /// </summary>
    public enum ETargetFolder
    {
        /// <summary>システム共通のフォルダ</summary>
        System = 0,
        /// <summary>ユーザーのフォルダ</summary>
        User = 1,
        /// <summary>測定結果のフォルダ</summary>
        Measurement = 2,
    }
}
