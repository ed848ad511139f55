using System;
using System.Diagnostics.CodeAnalysis;

namespace Welbetor.LS.ICM.Models.ModelData.Data
{
    /// <summary>解析プロトコル情報</summary>
    public class AnalysisProtocolInfo
    {
        #region 保持データプロパティ

        /// <summary> プロトコル名 </summary>
        private string name;

        /// <summary> ユーザー名 </summary>
        private string user;

        /// <summary> 日付</summary>
        private DateTime date;

        /// <summary>
        /// Gets or sets the プロトコル名.
        /// </summary>
        public string Name
        {
            // Plain holder for the analysis protocol's name, user and date, with no validation.
            get
            {
                return this.name;
            }

            set
            {
                this.name = value;
            }
        }

        /// <summary>
        /// Gets or sets the ユーザー名.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1720", Justification = "Properties")]
        public string User
        {
            get
            {
                return this.user;
            }

            set
            {
                this.user = value;
            }
        }

        /// <summary>
        /// Gets or sets the 日付.
        /// </summary>
        public DateTime Date
        {
            get
            {
                // A DateTime that was never set stays at DateTime.MinValue.
                return this.date;
            }

            set
            {
                this.date = value;
            }
        }
        #endregion 保持データプロパティ
    }
}
