namespace Welbetor.LS.ICM.Models.ModelData.Data
{
    /// <summary>プログレスの値</summary>
    public class ProgressValue
    {
        /// <summary> ステータス </summary>
        private string status;

        /// <summary> 副ステータス </summary>
        private string subStatus;

        /// <summary> 総ジョブ数 </summary>
        private int? maxJobCount;

        /// <summary> 完了ジョブ数 </summary>
        private int? completedJobCount;

        /// <summary> 経過時間 </summary>
        private decimal? elapsedTime;

        /// <summary> 経過時間単位 </summary>
        private string elapsedUnit;

        /// <summary> 残り時間 </summary>
        private decimal? remainingTime;

        /// <summary> 残り時間単位 </summary>
        private string remainingUnit;

        /// <summary> ジョブメッセージ表示可否 </summary>
        private bool? jobMessageVisibility;
        
        /// <summary> ジョブメッセージ </summary>
        private string jobMessage;

        /// <summary> 画像保存可否 </summary>
        private bool? retainImageVisibility;

        /// <summary> 画像保存 </summary>
        private string retainImage;

        /// <summary>
        /// Gets or sets the ステータス.
        /// </summary>
        public string Status
        {
            // Display values for progress. Null means the item is not reported.
            get
            {
                return this.status;
            }

            set
            {
                this.status = value;
            }
        }

        /// <summary>
        /// Gets or sets the 副ステータス.
        /// </summary>
        public string SubStatus
        {
            get
            {
                return this.subStatus;
            }

            set
            {
                this.subStatus = value;
            }
        }

        /// <summary>
        /// Gets or sets the 総ジョブ数.
        /// </summary>
        public int? MaxJobCount
        {
            get
            {
                // Total and completed counts can be null independently, so check both before
                // working out a ratio.
                return this.maxJobCount;
            }

            set
            {
                this.maxJobCount = value;
            }
        }

        /// <summary>
        /// Gets or sets the 完了ジョブ数.
        /// </summary>
        public int? CompletedJobCount
        {
            get
            {
                return this.completedJobCount;
            }

            set
            {
                this.completedJobCount = value;
            }
        }

        /// <summary>
        /// Gets or sets the 経過時間.
        /// </summary>
        public decimal? ElapsedTime
        {
            get
            {
                // The time values carry no unit of their own. Read them with ElapsedUnit and
                // RemainingUnit.
                return this.elapsedTime;
            }

            set
            {
                this.elapsedTime = value;
            }
        }

        /// <summary>
        /// Gets or sets the 経過時間単位.
        /// </summary>
        public string ElapsedUnit
        {
            get
            {
                return this.elapsedUnit;
            }

            set
            {
                this.elapsedUnit = value;
            }
        }

        /// <summary>
        /// Gets or sets the 残り時間.
        /// </summary>
        public decimal? RemainingTime
        {
            get
            {
                return this.remainingTime;
            }

            set
            {
                this.remainingTime = value;
            }
        }

        /// <summary>
        /// Gets or sets the 残り時間単位.
        /// </summary>
        public string RemainingUnit
        {
            get
            {
                return this.remainingUnit;
            }

            set
            {
                this.remainingUnit = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether ジョブメッセージ表示可否を含む JobMessageVisibility
        /// </summary>
        public bool? JobMessageVisibility
        {
            get
            {
                // Null means no visibility has been set, which is separate from false.
                return this.jobMessageVisibility;
            }

            set
            {
                this.jobMessageVisibility = value;
            }
        }

        /// <summary>
        /// Gets or sets the ジョブメッセージ.
        /// </summary>
        public string JobMessage
        {
            get
            {
                return this.jobMessage;
            }

            set
            {
                this.jobMessage = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether 画像保存可否を含む RetainImageVisibility
        /// </summary>
        public bool? RetainImageVisibility
        {
            get
            {
                // Null means not set.
                return this.retainImageVisibility;
            }

            set
            {
                this.retainImageVisibility = value;
            }
        }

        /// <summary>
        /// Gets or sets the 画像保存.
        /// </summary>
        public string RetainImage
        {
            get
            {
                return this.retainImage;
            }

            set
            {
                this.retainImage = value;
            }
        }
    }
}
