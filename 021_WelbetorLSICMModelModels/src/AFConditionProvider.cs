using System;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// AF の条件(対物レンズごとの AF パラメータ)を装置構成の読込み元から受け取って提供する。
    /// EquipmentProvider が AFParamList を設定した時に、その一覧とレンズ別パラメータの取得方法が設定される。
    /// </summary>
    public static class AFConditionProvider
    {
        /// <summary>AF パラメータの一覧</summary>
        public static AutoFocusParameterList AFParamList { get; set; }

        /// <summary>
        /// 対物レンズ、ピーク番号、長レンジか、底面検出か、試料容器からピークのパラメータを得る
        /// </summary>
        public static Func<ObjectiveLens, int, bool, bool, SampleContainer, AutoFocusPeakParameter> GetAutoFocusParameterOfLensFunc { get; set; }
    }
}
