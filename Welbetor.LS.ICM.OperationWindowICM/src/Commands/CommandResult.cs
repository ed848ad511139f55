/*
 * Records the last command outcome as a result kind plus a message. Reset restores Success with an
 * empty message, and UpdateResult overwrites both values.
 */
namespace Welbetor.LS.ICM.OperationWindowICM.Commands
{
    /// <summary>
    /// コマンド実行結果の種類。Success から始まり、失敗や警告で上書きされる。
    /// </summary>
    public enum CommandResultType
    {
        Success,
        Warning,
        Error,
    }

    /// <summary>
    /// コマンドの最後の実行結果(外部制御が問い合わせる)
    /// </summary>
    public class CommandResult
    {
        public CommandResultType Result { get; private set; } = CommandResultType.Success;

        public string Message { get; private set; } = string.Empty;

        /// <summary>失敗(Error)でないか</summary>
        public bool IsSuccess => Result != CommandResultType.Error;

        /// <summary>実行前に成功の状態に戻す。</summary>
        public void Reset()
        {
            Result = CommandResultType.Success;
            Message = string.Empty;
        }

        public void UpdateResult(CommandResultType result, string message)
        {
            Result = result;
            // A null message is stored as an empty string, so Message is never null.
            Message = message ?? string.Empty;
        }
    }
}
