namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// ピーク情報です。
    /// </summary>
    public class PeakInfo
    {
        public PeakInfo()
        {
        }

        /// <summary>
        /// This constructor leaves N at 0.
        /// </summary>
        public PeakInfo(int p, int i)
        {
            this.P = p;
            this.I = i;
        }

        /// <summary>
        /// ピーク番号
        /// </summary>
        public int N { get; set; }

        /// <summary>
        /// ピーク座標
        /// </summary>
        public int P { get; set; }

        /// <summary>
        /// ピーク強度
        /// </summary>
        public int I { get; set; }

        /// <summary>
        /// ピーク強度 相対値
        /// </summary>
        public float IR { get; set; }

        /// <summary>
        /// 波形上のピーク検出レベル
        /// </summary>
        public EPeakLevel PeakLevel { get; set; }

        /// <summary>
        /// ピーク解析結果の絶対位置
        /// </summary>
        public int Ix { get; set; }

        /// <summary>
        /// 相対位置　最下なら0で始めて、相対関係で持ちたい。あとで。。。
        /// </summary>
        public int PosRel { get; set; }

        /// <summary>
        /// 液面
        /// </summary>
        public ESurface Surface { get; set; }

        public override string ToString() => "N" + N + " P" + P + " I" + I +  " PosIx" + Ix + " PRel" + PosRel + " IR" + IR;

        /// <summary>
        /// Produces C# initializer text with a trailing comma, for pasting into a list of peaks.
        /// </summary>
        public string ToConstructString()
        {
            // IR is written with six decimals and an f suffix so the text compiles as a float
            // literal.
            string ret = string.Format("N = {0}, P = {1, 5}, I = {2, 5}, Ix = {3}, IR = {4:F6}f, PosRel = {5, 5}", N, P, I, Ix, IR, PosRel);
            return "new PeakInfo{ " + ret + "},";
        }
    }
}
