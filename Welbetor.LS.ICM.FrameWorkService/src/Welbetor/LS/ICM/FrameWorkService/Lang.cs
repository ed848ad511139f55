namespace Welbetor.LS.ICM.FrameWorkService
{
    /// <summary>
    /// アラーム定義の表示言語
    /// </summary>
    public class Lang
    {
        /// <summary>
        /// 言語コード("en" など)
        /// </summary>
        public string ShortName { get; set; }

        /// <summary>
        /// 言語の表示名
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 表示名を返す
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}
