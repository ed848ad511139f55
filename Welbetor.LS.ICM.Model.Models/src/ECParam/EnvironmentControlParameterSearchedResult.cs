/*
 * Pairs an environment control parameter found in a file with that file's info and a message.
 */
namespace Welbetor.LS.ICM.Model.Models.ECParam
{
    /// <summary>
    /// 検出されたパラメータと、元のファイルの情報
    /// </summary>
    public class EnvironmentControlParameterSearchedResult
    {
        public EnvironmentControlParameter Parameter { get; set; }
        public System.IO.FileInfo ResultFileInfo { get; set; }
        public string Message { get; set; }
    }
}
