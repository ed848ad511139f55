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
        /// <summary>参照するファイルと同じフォルダ(測定結果の中の試料容器など)</summary>
        CurrentFolder = 3,
        /// <summary>利用者が定義した試料容器のフォルダ</summary>
        UserDefinedContainer = 4,
        /// <summary>今の版の既定定義のフォルダ</summary>
        CurrentVersion = 5,
    }
}
