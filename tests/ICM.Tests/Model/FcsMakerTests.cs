/*
 * Tests the conversion of a plate CSV into one FCS 3.0 file per well, and the CSV loader beneath
 * it. The first test reads back the 58-byte header, where the text and data offsets are
 * 8-character fields at positions 10, 18, 26 and 34. It checks these offsets against the keywords
 * in the text segment, then decodes the events as 4-byte floats. The second test uses enough
 * events that the data end offset gains a digit. The last covers column names taken from the first
 * non-blank line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Welbetor.LS.ICM.Model.Models.Report.FCS;
using Xunit;

namespace ICM.Tests.Model
{
    public class FcsMakerTests
    {
        private static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "icm-fcs-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Splitting on the backslash gives key and value in turn. A trailing key with no value is
        /// dropped by the i + 1 bound.
        /// </summary>
        private static Dictionary<string, string> Keywords(string text)
        {
            // FCS text segment: \key\value\key\value...\
            var parts = text.Trim('\\').Split('\\');
            var map = new Dictionary<string, string>();
            for (int i = 0; i + 1 < parts.Length; i += 2) map[parts[i]] = parts[i + 1];
            return map;
        }

        [Fact]
        public void CsvToFcs_WritesOneFcsFilePerWell_WhoseHeaderAndTextLocateTheEvents()
        {
            string src = NewDir(), dst = NewDir();
            File.WriteAllText(Path.Combine(src, "plate.csv"),
                "WellID,TimePoint,ZeroPosition,Area,Intensity\n" +
                "1,0,0,10.5,200\n" +
                "1,1,0,11.5,210\n" +
                "2,0,0,20,300\n");
            var progress = new List<Tuple<int, int>>();
            // ProgressChanged receives the 1-based well index and the total number of wells.
            var maker = new FcsMaker { ProgressChanged = (i, n) => progress.Add(Tuple.Create(i, n)) };

            // The CSV's numbers are read in the current culture; a fixed one here.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                Assert.True(maker.CsvToFcs(new FcsMaker.Paramter
                {
                    SourcePath = src, OutputFolderPath = dst, TimePoint = "TimePoint", ZeroPosition = "ZeroPosition",
                    WellID = "WellID", Creator = "ICM"
                }));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }

            // One progress call per well: wells 1 and 2, out of 2.
            Assert.Equal(new[] { Tuple.Create(1, 2), Tuple.Create(2, 2) }, progress);
            byte[] bytes = File.ReadAllBytes(Path.Combine(dst, "plate_Well_0001.fcs"));
            // An FCS 3.0 header is 6 version bytes, 4 spaces, then six 8-character offset fields:
            // 6 + 4 + 6 × 8 = 58.
            string header = Encoding.ASCII.GetString(bytes, 0, 58);
            Assert.StartsWith("FCS3.0", header);
            int textFirst = int.Parse(header.Substring(10, 8)), textLast = int.Parse(header.Substring(18, 8));
            int dataFirst = int.Parse(header.Substring(26, 8)), dataLast = int.Parse(header.Substring(34, 8));

            // Segment offsets are inclusive at both ends, hence last − first + 1 bytes.
            var kw = Keywords(Encoding.ASCII.GetString(bytes, textFirst, textLast - textFirst + 1));
            Assert.Equal(textFirst.ToString(), kw["$BEGINSTEXT"]);
            Assert.Equal(textLast.ToString(), kw["$ENDSTEXT"]);
            Assert.Equal(dataFirst.ToString(), kw["$BEGINDATA"]);
            Assert.Equal(dataLast.ToString(), kw["$ENDDATA"]);
            // Well 1 has two rows, so two events. The well ID and zero position columns are not
            // parameters, which leaves three.
            Assert.Equal("2", kw["$TOT"]);
            Assert.Equal("3", kw["$PAR"]);
            Assert.Equal(new[] { "TimePoint", "Area", "Intensity" }, new[] { kw["$P1N"], kw["$P2N"], kw["$P3N"] });

            // Events in list mode: time, then every column after the zero position.
            var values = Enumerable.Range(0, (dataLast - dataFirst + 1) / 4).Select(i => BitConverter.ToSingle(bytes, dataFirst + i * 4));
            Assert.Equal(new[] { 0f, 10.5f, 200f, 1f, 11.5f, 210f }, values);
            // The eight ASCII zeros after the data fill the CRC field that ends an FCS 3.0 file.
            Assert.Equal("00000000", Encoding.ASCII.GetString(bytes, dataLast + 1, bytes.Length - dataLast - 1));
            Assert.True(File.Exists(Path.Combine(dst, "plate_Well_0002.fcs")));
        }

        [Fact]
        public void CsvToFcs_AWellWhoseEndDataGainsADigit_WritesTextOffsetsThatMatchTheHeader()
        {
            // 61 events of two parameters: the first-pass data end is three digits, the final
            // one four.
            string src = NewDir(), dst = NewDir();
            var csv = new StringBuilder("WellID,TimePoint,ZeroPosition,Area\n");
            for (int i = 0; i < 61; i++) csv.Append("1," + i + ",0," + (100 + i) + "\n");
            File.WriteAllText(Path.Combine(src, "plate.csv"), csv.ToString());

            Assert.True(new FcsMaker { ProgressChanged = (i, n) => { } }.CsvToFcs(new FcsMaker.Paramter
            {
                SourcePath = src, OutputFolderPath = dst, TimePoint = "TimePoint", ZeroPosition = "ZeroPosition",
                WellID = "WellID", Creator = "ICM"
            }));

            byte[] bytes = File.ReadAllBytes(Path.Combine(dst, "plate_Well_0001.fcs"));
            string header = Encoding.ASCII.GetString(bytes, 0, 58);
            int textFirst = int.Parse(header.Substring(10, 8)), textLast = int.Parse(header.Substring(18, 8));
            int dataFirst = int.Parse(header.Substring(26, 8)), dataLast = int.Parse(header.Substring(34, 8));
            var kw = Keywords(Encoding.ASCII.GetString(bytes, textFirst, textLast - textFirst + 1));
            // These keywords must still equal the header after the wider data end changes the
            // length of the text segment.
            Assert.Equal(textLast.ToString(), kw["$ENDSTEXT"]);
            Assert.Equal(dataFirst.ToString(), kw["$BEGINDATA"]);
            Assert.Equal(dataLast.ToString(), kw["$ENDDATA"]);
            // 61 events × 2 floats × 4 bytes = 488 data bytes.
            Assert.Equal(61 * 2 * 4, dataLast - dataFirst + 1);
            // The last float is the final row's Area, 100 + 60 = 160, stored in the last 4 bytes
            // of the data.
            Assert.Equal(160f, BitConverter.ToSingle(bytes, dataLast - 3));
        }

        [Fact]
        public void CsvLoad_TakesTheColumnNamesFromTheFirstLine_AfterABlankLineOrWithoutRows()
        {
            string dir = NewDir();
            string blankFirst = Path.Combine(dir, "blank.csv"), headerOnly = Path.Combine(dir, "header.csv");
            File.WriteAllText(blankFirst, "\nWellID,Area\n1,2\n");
            File.WriteAllText(headerOnly, "WellID,Area\n");

            // The leading blank line is skipped, so the header line supplies the column names.
            var table = FileLoader.CsvLoad(blankFirst, CancellationToken.None);
            Assert.Equal(new[] { "WellID", "Area" }, table.Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName));
            // Cell values come back as strings, not parsed numbers.
            Assert.Equal(new object[] { "1", "2" }, Assert.Single(table.Rows.Cast<System.Data.DataRow>()).ItemArray);

            // A file holding only a header still yields the columns, with no rows.
            table = FileLoader.CsvLoad(headerOnly, CancellationToken.None);
            Assert.Equal(new[] { "WellID", "Area" }, table.Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName));
            Assert.Empty(table.Rows);
        }
    }
}
