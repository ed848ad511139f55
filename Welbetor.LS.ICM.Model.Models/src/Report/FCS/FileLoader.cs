/*
 * Reads a comma-delimited UTF-8 file with TextFieldParser into a DataTable of string columns. The
 * first record supplies the column names, and every later record becomes one row.
 */
using System.Data;
using System.Text;
using System.Threading;
using Microsoft.VisualBasic.FileIO;


namespace Welbetor.LS.ICM.Model.Models.Report.FCS
{
    /// <summary>
    /// CSVファイルを読み込むためのクラス
    /// </summary>
    public class FileLoader
    {
        /// <summary>
        /// CSVファイルを読み込んでDataTableにして返す
        /// </summary>
        /// <param name="fileName">ファイル名</param>
        /// <param name="ct">キャンセルトークン</param>
        /// <returns>DataTable</returns>
        public static DataTable CsvLoad(string fileName, CancellationToken ct)
        {
            var loadData = new DataTable("LoadData");
            // The using block disposes the parser, closing the file, even when cancellation throws
            // partway through the read.
            var parser = new TextFieldParser(fileName, Encoding.UTF8);
            using (parser)
            {
                parser.TextFieldType = FieldType.Delimited;
                parser.SetDelimiters(",");

                while (!parser.EndOfData)
                {
                    // 1行ずつ取り出している
                    if (ct.IsCancellationRequested)
                    {
                        ct.ThrowIfCancellationRequested();
                    }

                    string[] fields = parser.ReadFields();

                    // 1行目でcsvカラム名を取得し、DataColumnを作る
                    if (loadData.Columns.Count == 0)
                    {
                        foreach (string f in fields)
                        {
                            loadData.Columns.Add(f);
                        }
                        continue;
                    }

                    // 行データを作る
                    DataRow r = loadData.NewRow();
                    // Cells are copied by column count. A record with fewer fields than the header
                    // throws IndexOutOfRangeException, and extra fields are dropped.
                    for (int i = 0; i < loadData.Columns.Count; i++)
                    {
                        r[i] = fields[i];
                    }

                    loadData.Rows.Add(r);
                }
            }
            // An empty file gives a table with no columns and no rows.
            return loadData;
        }
    }
}
