/*
 * Describes a gate analysis as an ordered list of gates, each splitting a named input population
 * into named output populations. Quadrant and rectangle scatter-plot gates are subclasses of the
 * plain gate setting. GetGateNameList gives the population names that a gate can take as input.
 */
using System.Collections.Generic;
using System.Linq;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// ゲート解析プロトコル(集団をゲートで分けていく設定)
    /// </summary>
    public class GateAnalysisProtocol
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "GateAnalysisProtocol";

        /// <summary>ゲートの設定(追加した順)</summary>
        public List<GateSetting> GateSettingList { get; set; } = new List<GateSetting>();

        /// <summary>
        /// ゲートの入力にできる集団名の一覧: "ALL" と、各ゲートの出力名を設定順に並べたもの
        /// </summary>
        public List<string> GetGateNameList()
        {
            // "ALL" always comes first, then each gate's output names in list order; e.g. gates
            // with outputs [Q1, Q2] and [P] give [ALL, Q1, Q2, P], and duplicate names are kept.
            return new[] { "ALL" }.Concat(this.GateSettingList.SelectMany(setting => setting.OutputNames)).ToList();
        }
    }

    /// <summary>
    /// ゲートの設定(入力の集団を出力の集団に分ける)
    /// </summary>
    public class GateSetting
    {
        /// <summary>ゲート名</summary>
        public string Name { get; set; }

        /// <summary>入力の集団名</summary>
        public string InputName { get; set; }

        /// <summary>出力の集団名</summary>
        public List<string> OutputNames { get; set; } = new List<string>();
    }

    /// <summary>
    /// 散布図の4分割ゲート(X、Yのしきい値で4つの集団に分ける)
    /// </summary>
    public class QuadScatterGateSetting : GateSetting
    {
        /// <summary>X軸の特徴量のパス</summary>
        public string XMemberPath { get; set; }

        /// <summary>Y軸の特徴量のパス</summary>
        public string YMemberPath { get; set; }

        /// <summary>X軸のしきい値</summary>
        public decimal XValue { get; set; }

        /// <summary>Y軸のしきい値</summary>
        public decimal YValue { get; set; }
    }

    /// <summary>
    /// 散布図の矩形ゲート
    /// </summary>
    public class RectScatterGateSetting : GateSetting
    {
    }
}
