/*
 * A recording-start command that exposes its last CommandResult and an ExitRecording event for the
 * end of recording.
 */
using System;
using System.Windows.Input;

namespace Welbetor.LS.ICM.OperationWindowICM.Commands
{
    /// <summary>記録開始コマンド: 実行結果と記録終了の通知を持つ。</summary>
    public interface IStartRecordingCommand : ICommand
    {
        event Action ExitRecording;

        CommandResult ResultAtLast { get; }
    }
}
