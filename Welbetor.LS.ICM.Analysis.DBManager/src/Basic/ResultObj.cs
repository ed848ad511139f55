using System;

namespace Welbetor.LS.ICM.Analysis.DBManager
{
    /// <summary>
    /// データベース操作の処理結果
    /// </summary>
    public class ResultObj
    {
        /// <summary>
        /// FeatureDBが破棄済みで操作できないときの結果
        /// </summary>
        public static ResultObj NothingFeatureDB => new ResultObj()
        {
            Result = false,
            Exception = new ObjectDisposedException("FeatureDB"),
            ReturnTime = DateTimeOffset.Now,
        };

        /// <summary>
        /// 処理が成功したか
        /// </summary>
        public bool Result { get; set; }

        /// <summary>
        /// 失敗時の例外
        /// </summary>
        public Exception Exception { get; set; }

        /// <summary>
        /// 処理終了日時
        /// </summary>
        public DateTimeOffset ReturnTime { get; set; }

        /// <summary>
        /// 挿入で自動採番されたID
        /// </summary>
        public long? AutoSetID { get; set; }
    }
}
