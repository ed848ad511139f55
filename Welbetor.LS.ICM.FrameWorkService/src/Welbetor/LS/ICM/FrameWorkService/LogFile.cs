/*
 * Wraps one append-only UTF-8 text file, without a byte order mark, written one record per line
 * with AutoFlush on. A non-null writer is the only open state, and FilePath follows it.
 */
using System.IO;
using System.Text;

namespace Welbetor.LS.ICM.FrameWorkService
{
    /// <summary>
    /// レコードを1行ずつ追記するログファイル。
    /// </summary>
    public class LogFile
    {
        /// <summary>
        /// 書き込み先
        /// </summary>
        private StreamWriter writer;

        /// <summary>
        /// 書き込み可能な状態か否か
        /// </summary>
        public bool IsOpen { get { return writer != null; } }

        /// <summary>
        /// 開いているファイルのパス
        /// </summary>
        public string FilePath { get; private set; }

        /// <summary>
        /// 指定したファイルを追記用に開く。開いているファイルは閉じる。
        /// </summary>
        /// <param name="path">ファイルのパス</param>
        public void Open(string path)
        {
            // Closing first means that reopening, as on a day change, disposes the previous
            // writer; if the new stream then fails, the object stays closed with a null FilePath.
            Close();
            // Append creates the file when it is missing, and ReadWrite sharing lets others open
            // the file while it is being written.
            FileStream stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
            FilePath = path;
        }

        /// <summary>
        /// レコードを1行書き込む。
        /// </summary>
        /// <param name="record">レコード</param>
        public void Write(string record)
        {
            // Requires an open file, since writer is null otherwise; LogManager checks IsOpen
            // before every call.
            writer.WriteLine(record);
        }

        /// <summary>
        /// ファイルを閉じる。
        /// </summary>
        public void Close()
        {
            if (writer != null)
            {
                writer.Dispose();
                writer = null;
            }
            FilePath = null;
        }
    }
}
