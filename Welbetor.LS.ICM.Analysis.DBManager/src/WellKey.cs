namespace Welbetor.LS.ICM.Analysis.DBManager
{
    /// <summary>
    /// ウェルと撮像位置を指すキー
    /// </summary>
    public class WellKey
    {
        /// <summary>ロウ</summary>
        public int Row { get; set; }
        /// <summary>カラム</summary>
        public int Column { get; set; }
        /// <summary>フィールド</summary>
        public int Field { get; set; }
        /// <summary>タイムポイント</summary>
        public int TimePoint { get; set; }
        /// <summary>Z</summary>
        public int Z { get; set; }
    }
}
