/*
 * Writes already formatted FCS byte arrays to disk and prepares an output folder for them. Write
 * replaces any existing file and WriteAppend adds to the end of one. Both pass the raw bytes
 * through with no length prefix or conversion, so a file built by Write followed by WriteAppend
 * calls is simply the arrays joined in call order.
 */
using System.IO;
using System.Windows;
using System.Linq;
using Welbetor.LS.ICM.Model.Models.Report.ICEFormat;
using System.Xml.Schema;
using System.Xml.XPath;

namespace Welbetor.LS.ICM.Model.Models.Report.FCS
{
    /// <summary>
    /// FCS形式ファイルジェネレータ
    /// </summary>
    public class FcsGenerator
    {
        /// <summary>
        /// ファイル書き込み
        /// </summary>
        /// <param name="fileName">フルパスファイル名</param>
        /// <param name="fcsDataSet">フォーマットされたデータ</param>
        public static void Write(string fileName, byte[] fcsDataSet)
        {
            // FileMode.Create truncates an existing file, so Write must come before any
            // WriteAppend for the same file or the appended bytes are lost. Disposing the writer
            // also closes the file stream.
            using (BinaryWriter writer = new BinaryWriter(File.Open(
                fileName, FileMode.Create)))
            {
                writer.Write(fcsDataSet);
            }
        }

        /// <summary>
        /// ファイル追記書き込み
        /// </summary>
        /// <param name="fileName">フルパスファイル名</param>
        /// <param name="fcsDataSet">フォーマットされたデータ</param>
        public static void WriteAppend(string fileName, byte[] fcsDataSet)
        {
            // FileMode.Append creates the file when it is absent, so WriteAppend alone can also
            // start a file.
            using (BinaryWriter writer = new BinaryWriter(File.Open(
                fileName, FileMode.Append)))
            {
                writer.Write(fcsDataSet);
            }
        }

        /// <summary>
        /// フォルダ作成
        /// </summary>
        /// <param name="fileName">ファイル名</param>
        /// <returns>フォルダ</returns>
        public static string CreateFolder(string fileName)
        {
            // Example: "C:\out\run1.fcs" gives "C:\out\FCS\run1". The extension is dropped, and
            // the separator is a hard-coded backslash.
            string file = Path.GetFileNameWithoutExtension(fileName);
            //ディレクトリ名を取得
            string folder = Path.GetDirectoryName(fileName);
            //ファイル名付きフォルダ名を取得
            folder = folder + @"\FCS\" + file;

            //フォルダがなかったら作る
            if (!Directory.Exists(folder))
            {
                // Directory.CreateDirectory also creates any missing parent, such as the FCS
                // level, and the existence check makes repeated calls harmless.
                Directory.CreateDirectory(folder);
            }

            return folder;
        }
    }
}
