namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// オートフォーカス結果データ
    /// </summary>
    public class AutoFocusData
    {
        /// <summary>
        /// The observe origin and the stage pulses start at 0 and IsReliable starts at true until
        /// they are set.
        /// </summary>
        public AutoFocusData()
        {
        }

        /// <summary>
        /// 観察原点を指す絶対位置。
        /// </summary>
        private decimal observeOrignAbs_mm;
        /// <summary>
        /// 観察原点
        /// </summary>
        public decimal ObserveOrignAbs_mm
        {
        	get => observeOrignAbs_mm;
        	set => observeOrignAbs_mm = value;
	    }

     /// <summary>
        /// AF試行結果。
        /// </summary>
        private int afGetResult;
        /// <summary>
        /// AF試行結果（K光学ユニットから通知された確定値）。
        /// </summary>
        public int AfGetResult
        {
        	get => afGetResult;
        	set => afGetResult = value;
	    }

        /// <summary>
        /// AF処理指定時の X軸パルス。
        /// </summary>
        private int stageX_Pulse;
        /// <summary>
        /// AF処理指定時の X軸パルス。
        /// </summary>
        public int StageX_Pulse
        {
        	get => stageX_Pulse;
        	set => stageX_Pulse = value;
	    }

        /// <summary>
        /// AF処理指定時の Y軸パルス。
        /// </summary>
        private int stageY_Pulse;
        /// <summary>
        /// AF処理指定時の Y軸パルス。
        /// </summary>
        public int StageY_Pulse
        {
        	get => stageY_Pulse;
        	set => stageY_Pulse = value;
	    }

        /// <summary>
        /// 信頼性情報（信頼できるなら true）
        /// </summary>
        private bool isReliable = true;
        /// <summary>
        /// 信頼性情報（信頼できるなら true）
        /// </summary>
        public bool IsReliable
        {
        	get => isReliable;
        	set => isReliable = value;
	    }

        /// <summary>
        /// “サンプリゴン液面”T光学ユニットの原点を指すインデックス。
        /// </summary>
        private int t_Index;
        /// <summary>
        /// “サンプリゴン液面”T光学ユニットの原点を指すインデックス。
        /// </summary>
        public int T_Index
        {
        	get => t_Index;
        	set => t_Index = value;
	    }
        /// <summary>
        /// ToString includes base.ToString(), so the type name follows the values.
        /// </summary>
        public override string ToString() => "AF=" + AfGetResult + " T_Index=" + T_Index + " X=" + StageX_Pulse + " Y=" + StageY_Pulse + "  IsReliable=" + IsReliable + ", " + base.ToString();

        public string ToMessageString()
        {
            // The Z value printed here is AfGetResult, not ObserveOrignAbs_mm.
            return "Z:" + AfGetResult + ", T" + T_Index + ", X:" + StageX_Pulse + ", Y:" + StageY_Pulse;
        }
    }
} // end Welbetor.LS.ICM.Model.Models
