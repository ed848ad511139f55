/*
 * Plain data holders with no logic of their own. FcsDataSet groups one FcsHeader, FcsText, FcsData
 * and FcsAnalysis. Every header and text field is kept as a string, so the code that fills or
 * reads them must format and parse any numeric or offset value itself.
 */
using System.Collections.Generic;

namespace Welbetor.LS.ICM.Model.Models.Report.FCS
{
    public class FcsDataSet
    {
        public FcsHeader Header { get; set; }
        public FcsText Text { get; set; }
        public FcsData Data { get; set; }
        public FcsAnalysis Analysis { get; set; }
    }

    /// <summary>
    /// FCSファイルヘッダ
    /// </summary>
    public class FcsHeader
    {
        public string Version { get; set; }
        public string Space { get; set; }
        public string TextFirst { get; set; }
        public string TextLast { get; set; }
        public string DataFirst { get; set; }
        public string DataLast { get; set; }
        public string AnalysisFirst { get; set; }
        public string AnalysisLast { get; set; }
        public string Footer { get; set; }
    }

    public class FcsText
    {
        public string Creator { get; set; }
        public string Fil { get; set; }
        public string BeginAnalysis { get; set; }
        public string EndAnalysis { get; set; }
        public string BeginsText { get; set; }
        public string EndsText { get; set; }
        public string BeginData { get; set; }
        public string EndData { get; set; }
        public string NextData { get; set; }
        public string Mode { get; set; }
        public string DataType { get; set; }
        public string ByteOrd { get; set; }
        public string Tot { get; set; }
        public string Par { get; set; }
        /// <summary>
        /// One entry per parameter. Nothing here ties the list's count to Par, so code that fills
        /// both must keep them in agreement.
        /// </summary>
        public List<Parameters> ParamsList { get; set; }
        public string Footer { get; set; }
    }

    public class Parameters
    {
        public string PnB { get; set; }
        public string PnE { get; set; }
        public string PnN { get; set; }
        public string PnR { get; set; }
    }

    /// <summary>
    /// データセット
    /// </summary>
    public class FcsData
    {
        /// <summary>
        /// Two separate lists for double and float values. Neither is filled from or converted to
        /// the other here, and each stays null until it is set.
        /// </summary>
        public List<double> DataList { get; set; }
        public List<float> FDataList { get; set; }
    }

    /// <summary>
    /// アナリシス情報
    /// </summary>
    public class FcsAnalysis
    {
        /// <summary>
        /// Same double/float split as FcsData. Both lists start as null.
        /// </summary>
        public List<double> AnalysisDataList { get; set; }
        public List<float> FAnalysisDataList { get; set; }
    }
}
