/*
 * Wraps a string value together with analysis-object information: the string view model handles
 * the value, and ObjectType is read from the information. The base parameterless constructor runs
 * first, so a null val keeps the base's placeholder value.
 */
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// 分析対象
    /// </summary>
    public class AnalysisObjectValueInfoViewModel : StringValueDataViewModel
    {
        /// <summary>
        /// 分析対象の情報
        /// </summary>
        public AnalysisObjectValueInfo Inf { get; private set; }

        /// <summary>
        /// 分析対象のタイプ
        /// </summary>
        public Welbetor.LS.ICM.Models.ModelData.Primitive.EAnalysisObjectType ObjectType
        {
            get { return Inf.ObjectType; }
        }

        /// <summary>
        /// 分析対象の文字列＋情報を実体とするインスタンスのコンストラクタ
        /// </summary>
        /// <param name="val"></param>
        /// <param name="inf"></param>
        public AnalysisObjectValueInfoViewModel(ValueData<string> val, AnalysisObjectValueInfo inf)
        {
            if (val != null)
                this.val = val;
            // A null inf leaves Inf unset, so ObjectType can only be read when a non-null inf was
            // passed here.
            if (inf != null)
                Inf = inf;
        }
    }
}
