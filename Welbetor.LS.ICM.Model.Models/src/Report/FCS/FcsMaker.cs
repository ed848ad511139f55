/*
 * Converts every CSV file in a source folder into FCS 3.0 files, one per distinct well ID in each
 * CSV. CsvToFcs loads each file into a DataTable through FileLoader and passes it to Convert3.
 * Convert3 finds the time column and the zero-position column, groups rows by well ID, and packs
 * the time value plus every column after the zero column as 32-bit floats. The header and text are
 * built twice. The first pass, with empty offset keywords, fixes the text length; the offsets are
 * then computed including their own digits, and both segments are rebuilt before writing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Welbetor.LS.ICM.Model.Models.Report;

namespace Welbetor.LS.ICM.Model.Models.Report.FCS
{
    /// <summary>
    /// CSVからフローサイトメトリーファイル(.fcs)を生成するクラス。
    /// </summary>
    public class FcsMaker
    {
        /// <summary>
        /// プログレス通知
        /// </summary>
        public Action<int, int> ProgressChanged { get; set; }

        /// <summary>
        /// csvファイルからフローサイトメトリーファイルを生成する
        /// </summary>
        /// <param name="feature">生成するパラメーター</param>
        public bool CsvToFcs(Paramter feature)
        {
            // Only the top level of the folder is searched. With no CSV files the loop is skipped
            // and the method still returns true.
            string[] files = Directory.GetFiles(feature.SourcePath, "*.csv");
            foreach (string fileName in files)
            {
                // Prefix is overwritten for each source file on the shared Paramter instance, so
                // each output file name starts with the name of the CSV it came from.
                feature.Prefix = Path.GetFileNameWithoutExtension(fileName);

                DataTable loadData = FileLoader.CsvLoad(fileName, feature.CancelToken);

                // フローサイトメイン ファイル作成
                Convert3(loadData, feature);
            }
            // True is the only return value. Failures and cancellation reach the caller as
            // exceptions, and files written before that point stay on disk.
            return true;
        }

        private void Convert3(DataTable loadData, Paramter param)
        {
            // 出力先フォルダ
            string outfilepass = param.OutputFolderPath;

            // int.MinValue marks a column not yet found. If either index stays unset, the later
            // row indexing that uses it throws.
            int tmpindex_time = int.MinValue;
            int tmpindex_zero = int.MinValue;
            // The scan stops at the first column whose name contains ZeroPosition. The time
            // column, matched by exact name, is therefore found only if it lies at or before that
            // column, and the zero column's own values are never written.
            for (int i = 0; i < loadData.Columns.Count; i++)
            {
                // キャンセル時
                if (param.CancelToken.IsCancellationRequested)
                {
                    // ThrowIfCancellationRequested raises OperationCanceledException, which ends
                    // the whole conversion, not just the current file.
                    param.CancelToken.ThrowIfCancellationRequested();
                }

                // TimeとZeroのある列名のインデックス番号を取得する
                if (loadData.Columns[i].ColumnName.Equals(param.TimePoint))
                {
                    tmpindex_time = i;
                }
                if (loadData.Columns[i].ColumnName.Contains(param.ZeroPosition))
                {
                    tmpindex_zero = i;
                    break;
                }
            }

            // Holds the distinct well IDs in order of first appearance. Each becomes one output
            // file, and their count is the progress total.
            List<string> wellNameList = new List<string>();
            foreach (DataRow row in loadData.Rows)
            {
                // キャンセル時
                if (param.CancelToken.IsCancellationRequested)
                {
                    param.CancelToken.ThrowIfCancellationRequested();
                }

                // A name the table lacks gives null from the column indexer, and the method then
                // returns with nothing written for this CSV. A table with no rows never reaches
                // this check and also writes nothing.
                DataColumn wellIdColumn = loadData.Columns[param.WellID];
                if (wellIdColumn == null)
                {
                    return;
                }

                string wellId = row[wellIdColumn.Ordinal].ToString();
                if (!wellNameList.Contains(wellId))
                {
                    wellNameList.Add(wellId);
                }
            }

            for (int cnt = 0; cnt < wellNameList.Count; cnt++)
            {
                // キャンセル時
                if (param.CancelToken.IsCancellationRequested)
                {
                    param.CancelToken.ThrowIfCancellationRequested();
                }
                Byte[] fcsHeaderPack = null;
                Byte[] fcsTextPack = null;
                Byte[] fcsDataPack = null;
                // The analysis segment is eight ASCII zero characters appended after the data; the
                // header's analysis offsets stay zero.
                Byte[] fcsAnalysisPack = new Byte[8] { 0x30, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30 };    // "00000000"

                // csvのWell毎にFcschsファイルを作成
                var loadDataWhere = from DataRow element in loadData.AsEnumerable()
                                    where element.ItemArray[loadData.Columns[param.WellID].Ordinal].ToString() == wellNameList[cnt]
                                    select element.ItemArray;

                // 変数の初期化
                int tmpZeropsitionStartNum = loadDataWhere.First().Count() - tmpindex_zero - 1;        // ゼロポジション位置の開始番号
                // loadDataWhere is a deferred query, so First above, this Count and the foreach
                // below each rescan every table row. tmpZeropsitionStartNum counts the columns
                // after the zero column: with 10 columns and the zero column at index 3 it is 10 -
                // 3 - 1 = 6, giving 7 parameters once time is added.
                int pointcountnum = loadDataWhere.Count();      // well内の点数

                FcsDataSet Fcsdataset = new FcsDataSet();
                Fcsdataset.Analysis = new FcsAnalysis();
                Fcsdataset.Analysis.FAnalysisDataList = new List<float>();
                Fcsdataset.Data = new FcsData();
                Fcsdataset.Data.FDataList = new List<float>();

                // フローサイトメイン データ値設定
                foreach (var row in loadDataWhere)
                {
                    // キャンセル時
                    if (param.CancelToken.IsCancellationRequested)
                    {
                        param.CancelToken.ThrowIfCancellationRequested();
                    }

                    // Each event is stored as its time value followed by the columns after the
                    // zero column, so FDataList holds $PAR floats per row, row after row.
                    // Convert.ToSingle parses the cell text with the current culture and throws on
                    // non-numeric cells.
                    Fcsdataset.Data.FDataList.Add(Convert.ToSingle(row[tmpindex_time]));
                    for (int index = 0; index < tmpZeropsitionStartNum; index++)
                    {
                        Fcsdataset.Data.FDataList.Add(Convert.ToSingle(row[index + tmpindex_zero + 1]));
                    }
                }
                // Each float takes four bytes. BitConverter writes them in the machine's byte
                // order, and $BYTEORD below declares 1,2,3,4.
                fcsDataPack = new Byte[Fcsdataset.Data.FDataList.Count * 4];
                for (int index = 0; index < Fcsdataset.Data.FDataList.Count; index++)
                {
                    // キャンセル時
                    if (param.CancelToken.IsCancellationRequested)
                    {
                        param.CancelToken.ThrowIfCancellationRequested();
                    }

                    byte[] wkbuff = System.BitConverter.GetBytes(Fcsdataset.Data.FDataList[index]);

                    for (int j = 0; j < 4; j++)
                    {
                        fcsDataPack[index * 4 + j] = wkbuff[j];
                    }
                }

                // Header「固定長：58」作成
                /////////////////////////////////
                FcsHeader fcsheader = new FcsHeader();
                // In this first-pass header only the length is used, to compute BEGINSTEXT and the
                // offsets. Version (6) plus spaces (4) plus six 8-wide fields (48) gives the fixed
                // 58 characters, and the 198 blanks bring the header to 256 bytes, where the text
                // segment starts.
                fcsheader.Version = "FCS3.0";
                fcsheader.Space = "    ";
                fcsheader.TextFirst = string.Format("{0, 8}", "256");
                fcsheader.TextLast = string.Format("{0, 8}", "0");
                fcsheader.DataFirst = string.Format("{0, 8}", "0");
                fcsheader.DataLast = string.Format("{0, 8}", "0");
                fcsheader.AnalysisFirst = "       0";
                fcsheader.AnalysisLast = "       0";
                fcsheader.Footer = string.Format("{0, 198}", " ");

                StringBuilder sbFcsHeader = new StringBuilder();
                sbFcsHeader.Append(fcsheader.Version);
                sbFcsHeader.Append(fcsheader.Space);
                sbFcsHeader.Append(fcsheader.TextFirst);
                sbFcsHeader.Append(fcsheader.TextLast);
                sbFcsHeader.Append(fcsheader.DataFirst);
                sbFcsHeader.Append(fcsheader.DataLast);
                sbFcsHeader.Append(fcsheader.AnalysisFirst);
                sbFcsHeader.Append(fcsheader.AnalysisLast);
                sbFcsHeader.Append(fcsheader.Footer);

                fcsHeaderPack = System.Text.Encoding.ASCII.GetBytes(sbFcsHeader.ToString());

                // Text構造作成
                /////////////////////////////////
                FcsText fcstext = new FcsText();
                // Keywords are written as backslash-delimited pairs. In this first pass ENDSTEXT,
                // BEGINDATA and ENDDATA have empty values, so the text length can be measured
                // before those numbers are known.
                fcstext.Creator = "\\Creator\\" + param.Creator;
                fcstext.Fil = "\\$FIL\\" + wellNameList[cnt] + ".fcs";
                fcstext.BeginAnalysis = "\\$BEGINANALYSIS\\0";
                fcstext.EndAnalysis = "\\$ENDANALYSIS\\0";
                fcstext.BeginsText = "\\$BEGINSTEXT\\" + fcsHeaderPack.Length.ToString();
                fcstext.EndsText = "\\$ENDSTEXT\\";
                fcstext.BeginData = "\\$BEGINDATA\\";
                fcstext.EndData = "\\$ENDDATA\\";
                // $TOT is the number of rows for this well, and $PAR is the time column plus the
                // columns after the zero column.
                fcstext.Tot = "\\$TOT\\" + pointcountnum.ToString();
                fcstext.Par = "\\$PAR\\" + (tmpZeropsitionStartNum + 1).ToString();
                fcstext.Mode = "\\$MODE\\L";
                fcstext.ByteOrd = "\\$BYTEORD\\1,2,3,4";
                fcstext.DataType = "\\$DATATYPE\\F";
                fcstext.NextData = "\\$NEXTDATA\\0";
                fcstext.ParamsList = new List<Parameters>();
                // Parameter 1 is always the time column, and its range value differs from the one
                // given to every other parameter.
                fcstext.ParamsList.Add(new Parameters
                {
                    PnB = "\\$P1B\\32",
                    PnE = "\\$P1E\\0,0",
                    PnN = "\\$P1N\\" + loadData.Columns[tmpindex_time].ColumnName,
                    PnR = "\\$P1R\\262144"
                });
                // Parameters 2 onward take their names from the columns after the zero column,
                // numbered in column order.
                for (int index = 0; index < tmpZeropsitionStartNum; index++)
                {
                    fcstext.ParamsList.Add(new Parameters
                    {
                        PnB = "\\$P" + (index + 2).ToString() + "B\\32",
                        PnE = "\\$P" + (index + 2).ToString() + "E\\0,0",
                        PnN = "\\$P" + (index + 2).ToString() + "N\\" + loadData.Columns[tmpindex_zero + index + 1].ColumnName,
                        PnR = "\\$P" + (index + 2).ToString() + "R\\268435456"
                    });
                }
                fcstext.Footer = "\\";

                StringBuilder sbTexts = new StringBuilder();
                sbTexts.Append(fcstext.Creator);
                sbTexts.Append(fcstext.Fil);
                sbTexts.Append(fcstext.BeginAnalysis);
                sbTexts.Append(fcstext.EndAnalysis);
                sbTexts.Append(fcstext.BeginsText);
                sbTexts.Append(fcstext.EndsText);
                sbTexts.Append(fcstext.BeginData);
                sbTexts.Append(fcstext.EndData);
                sbTexts.Append(fcstext.Tot);
                sbTexts.Append(fcstext.Par);
                sbTexts.Append(fcstext.Mode);
                sbTexts.Append(fcstext.ByteOrd);
                sbTexts.Append(fcstext.DataType);
                sbTexts.Append(fcstext.NextData);
                for (int index = 0; index < fcstext.ParamsList.Count; index++)
                {
                    sbTexts.Append(fcstext.ParamsList[index].PnB);
                    sbTexts.Append(fcstext.ParamsList[index].PnE);
                    sbTexts.Append(fcstext.ParamsList[index].PnN);
                    sbTexts.Append(fcstext.ParamsList[index].PnR);
                }
                sbTexts.Append(fcstext.Footer);

                // ASCII encoding turns non-ASCII characters in the creator or column names into
                // '?', one byte each, so the byte length still equals the string length used for
                // the offsets.
                fcsTextPack = System.Text.Encoding.ASCII.GetBytes(sbTexts.ToString());


                // Header2「固定長：58」作成
                /////////////////////////////////
                int HeaderDigits;
                int TextLastPos;
                int DataFirstPos;
                int DataFirstDigits;
                int DataLastPos;
                int DataLastDigits;
                int EndsTextValue;
                int BeginDataValue;
                int EndDataValue;
                int EndsTextCarry;
                int BeginDataCarry;
                // The offsets are written into the text segment they locate, so each number's
                // digit count lengthens the text. This adds the expected digits to the empty
                // first-pass length, then adds a carry for any digits the final numbers gain beyond
                // that estimate.
                HeaderDigits = fcsHeaderPack.Length.ToString().Length;
                // These are the segment positions as they would be if the text kept its first-pass
                // length.
                TextLastPos = fcsHeaderPack.Length + fcsTextPack.Length - 1;
                DataFirstPos = fcsHeaderPack.Length + fcsTextPack.Length;
                DataFirstDigits = DataFirstPos.ToString().Length;
                DataLastPos = fcsHeaderPack.Length + fcsTextPack.Length + fcsDataPack.Length - 1;
                DataLastDigits = DataLastPos.ToString().Length;
                EndsTextValue = TextLastPos + HeaderDigits + DataFirstDigits + DataLastDigits;
                BeginDataValue = DataFirstPos + HeaderDigits + DataFirstDigits + DataLastDigits;
                EndDataValue = DataLastPos + HeaderDigits + DataFirstDigits + DataLastDigits;
                // The carry is the extra digits the three offsets need beyond the first estimate,
                // found by repeating the count until it no longer changes.
                int addedDigits = HeaderDigits + DataFirstDigits + DataLastDigits;
                int prevDigits;
                // Example: a 256-byte header, 740 bytes of first-pass text and 4000 data bytes
                // give 995, 996 and 4995, with an estimate of 3 + 3 + 4 = 10. Adding 10 gives
                // 1005, 1006 and 5005, which is 12 digits. Adding 12 gives 1007, 1008 and 5007,
                // still 12 digits, so the carry is 2.
                do
                {
                    prevDigits = addedDigits;
                    addedDigits = (TextLastPos + prevDigits).ToString().Length + (DataFirstPos + prevDigits).ToString().Length + (DataLastPos + prevDigits).ToString().Length;
                } while (addedDigits != prevDigits);
                EndsTextCarry = addedDigits - (HeaderDigits + DataFirstDigits + DataLastDigits);
                BeginDataCarry = EndsTextCarry;

                Fcsdataset.Text = new FcsText();
                Fcsdataset.Text.Creator = fcstext.Creator;
                Fcsdataset.Text.Fil = fcstext.Fil;
                Fcsdataset.Text.BeginAnalysis = fcstext.BeginAnalysis;
                Fcsdataset.Text.EndAnalysis = fcstext.EndAnalysis;
                Fcsdataset.Text.BeginsText = "\\$BEGINSTEXT\\" + fcsHeaderPack.Length.ToString();
                // Each final offset equals its first-pass position plus all digits added to the
                // text. With the carry, the rebuilt text ends exactly at ENDSTEXT and the data
                // spans BEGINDATA to ENDDATA.
                Fcsdataset.Text.EndsText = "\\$ENDSTEXT\\" + (EndsTextValue + EndsTextCarry).ToString();
                Fcsdataset.Text.BeginData = "\\$BEGINDATA\\" + (BeginDataValue + BeginDataCarry).ToString();
                Fcsdataset.Text.EndData = "\\$ENDDATA\\" + (EndDataValue + BeginDataCarry).ToString();
                Fcsdataset.Text.Tot = fcstext.Tot;
                Fcsdataset.Text.Par = fcstext.Par;
                Fcsdataset.Text.Mode = fcstext.Mode;
                Fcsdataset.Text.ByteOrd = fcstext.ByteOrd;
                Fcsdataset.Text.DataType = fcstext.DataType;
                Fcsdataset.Text.NextData = fcstext.NextData;
                // The parameter list object is shared with the first-pass text, not rebuilt.
                Fcsdataset.Text.ParamsList = fcstext.ParamsList;
                Fcsdataset.Text.Footer = fcstext.Footer;

                StringBuilder sbTexts2 = new StringBuilder();
                sbTexts2.Append(Fcsdataset.Text.Creator);
                sbTexts2.Append(Fcsdataset.Text.Fil);
                sbTexts2.Append(Fcsdataset.Text.BeginAnalysis);
                sbTexts2.Append(Fcsdataset.Text.EndAnalysis);
                sbTexts2.Append(Fcsdataset.Text.BeginsText);
                sbTexts2.Append(Fcsdataset.Text.EndsText);
                sbTexts2.Append(Fcsdataset.Text.BeginData);
                sbTexts2.Append(Fcsdataset.Text.EndData);
                sbTexts2.Append(Fcsdataset.Text.Tot);
                sbTexts2.Append(Fcsdataset.Text.Par);
                sbTexts2.Append(Fcsdataset.Text.Mode);
                sbTexts2.Append(Fcsdataset.Text.ByteOrd);
                sbTexts2.Append(Fcsdataset.Text.DataType);
                sbTexts2.Append(Fcsdataset.Text.NextData);
                for (int index = 0; index < Fcsdataset.Text.ParamsList.Count; index++)
                {
                    sbTexts2.Append(Fcsdataset.Text.ParamsList[index].PnB);
                    sbTexts2.Append(Fcsdataset.Text.ParamsList[index].PnE);
                    sbTexts2.Append(Fcsdataset.Text.ParamsList[index].PnN);
                    sbTexts2.Append(Fcsdataset.Text.ParamsList[index].PnR);
                }
                sbTexts2.Append(Fcsdataset.Text.Footer);

                // The rebuilt text replaces the first-pass bytes, and its length is what the final
                // header offsets use.
                fcsTextPack = System.Text.Encoding.ASCII.GetBytes(sbTexts2.ToString());


                Fcsdataset.Header = new FcsHeader();
                Fcsdataset.Header.Version = "FCS3.0";
                Fcsdataset.Header.Space = "    ";
                // In the final header each offset is right-aligned in eight characters, so the
                // header stays 256 bytes only while every offset has at most eight digits.
                Fcsdataset.Header.TextFirst = string.Format("{0, 8}", fcsHeaderPack.Length);
                Fcsdataset.Header.TextLast = string.Format("{0, 8}", fcsHeaderPack.Length + fcsTextPack.Length - 1);
                Fcsdataset.Header.DataFirst = string.Format("{0, 8}", fcsHeaderPack.Length + fcsTextPack.Length);
                Fcsdataset.Header.DataLast = string.Format("{0, 8}", fcsHeaderPack.Length + fcsTextPack.Length + fcsDataPack.Length - 1);
                Fcsdataset.Header.AnalysisFirst = "       0";
                Fcsdataset.Header.AnalysisLast = "       0";
                Fcsdataset.Header.Footer = string.Format("{0, 198}", " ");

                StringBuilder sbFcsHeader2 = new StringBuilder();
                sbFcsHeader2.Append(Fcsdataset.Header.Version);
                sbFcsHeader2.Append(Fcsdataset.Header.Space);
                sbFcsHeader2.Append(Fcsdataset.Header.TextFirst);
                sbFcsHeader2.Append(Fcsdataset.Header.TextLast);
                sbFcsHeader2.Append(Fcsdataset.Header.DataFirst);
                sbFcsHeader2.Append(Fcsdataset.Header.DataLast);
                sbFcsHeader2.Append(Fcsdataset.Header.AnalysisFirst);
                sbFcsHeader2.Append(Fcsdataset.Header.AnalysisLast);
                sbFcsHeader2.Append(Fcsdataset.Header.Footer);

                fcsHeaderPack = System.Text.Encoding.ASCII.GetBytes(sbFcsHeader2.ToString());
                // The output name is Prefix + "_Well_" + the well ID as a four-digit number; for
                // example, well "7" from plate.csv gives plate_Well_0007.fcs. Convert.ToInt32
                // throws on a non-numeric well ID, while $FIL keeps the raw ID.
                string filename = Path.Combine(outfilepass, param.Prefix + "_Well_" + string.Format("{0:D4}", Convert.ToInt32(wellNameList[cnt])) + ".fcs");

                // Segments go out in the order header, text, data, analysis, which is the order
                // the header offsets assume. After the four writes, ProgressChanged is invoked
                // without a null check, so it must be set before CsvToFcs runs; its count restarts
                // for each CSV.
                FcsGenerator.Write(filename, fcsHeaderPack);
                FcsGenerator.WriteAppend(filename, fcsTextPack);
                FcsGenerator.WriteAppend(filename, fcsDataPack);
                FcsGenerator.WriteAppend(filename, fcsAnalysisPack);

                // プログレスイベント
                ProgressChanged.Invoke(cnt + 1, wellNameList.Count);
            }
        }

        /// <summary>
        /// 生成するパラメーター
        /// </summary>
        public class Paramter
        {
            /// <summary>
            /// 出力先のパス
            /// </summary>
            public string OutputFolderPath;

            /// <summary>
            /// ソースとなるフォルダパス
            /// </summary>
            public string SourcePath;

            /// <summary>
            /// プレフィックス
            /// </summary>
            public string Prefix;

            /// <summary>
            /// Time Pointの指定
            /// </summary>
            public string TimePoint;

            /// <summary>
            /// Zero Positionの指定 
            /// </summary>
            public string ZeroPosition;

            /// <summary>
            /// The Well ID Columnの指定 
            /// </summary>
            public string WellID;

            /// <summary>
            /// クリエイター名 
            /// </summary>
            public string Creator;

            /// <summary>
            /// キャンセルトークン 
            /// </summary>
            public CancellationToken CancelToken;
        }





    }
}
