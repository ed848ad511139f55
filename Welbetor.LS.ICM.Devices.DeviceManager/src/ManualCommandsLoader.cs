/*
 * Parses a UTF-8 text file into a list of commands and a set of name/value settings. For each
 * line, everything from the comment mark onward is dropped and the rest is trimmed. Lines
 * containing the variable mark become settings, and other non-empty lines become commands.
 * ReadBoolItem and ReadDoubleItem look in the settings from the most recent load, so
 * LoadCommandsFromTextFile must run first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Welbetor.LS.ICM.Devices.DeviceManager
{
    public class ManualCommandsLoader
    {
        private List<Tuple<string, string>> variables;

      public static readonly string DefCommentMark = "//";
      public static readonly string DefVariableMark = "#";

        private string commentMark = DefCommentMark;
        private string variableMark = DefVariableMark;

        public List<string> LoadCommandsFromTextFile(string fileName)
        {
            List<string> lines = new List<string>();
            // Settings are replaced on each load. Until the first load this list is null, and the
            // Read methods would throw.
            variables = new List<Tuple<string, string>>();
            if (File.Exists(fileName))
            {
                using (StreamReader sr = new StreamReader(fileName, Encoding.UTF8))
                {
                    while (!sr.EndOfStream)
                    {
                        string line = sr.ReadLine();
                        // A command that itself contains "//" is cut at that point.
                        int commentIndex = line.IndexOf(CommentMark);
                        if (commentIndex >= 0)
                        {
                            line = line.Substring(0, commentIndex);
                        }
                        line = line.Trim();
                        if (line.IndexOf(VariableMark) >= 0)
                        {
                            // The split uses '#' and '=' whatever VariableMark is, and only
                            // three-part results are kept. "#Interval_min = 2" gives "",
                            // "Interval_min ", " 2", so the name is Interval_min and the value is
                            // 2. "x#a=1" is stored as a=1. "#a=b=c" has four parts and is dropped.
                            string[] cols = line.Split('#', '=');
                            if (cols.Length == (1 + 2))
                            {
                                string name = cols[1].Trim();
                                string value = cols[2].Trim();
                                variables.Add(new Tuple<string, string>(name, value));
                            }
                        }
                        else if (line.Length > 0)
                        {
                            lines.Add(line);
                        }
                    }
                }
            }
            return lines;
        }

        public bool? ReadBoolItem(string name)
        {
            bool? retval = null;
            // Names are compared case-sensitively. A name stored twice makes SingleOrDefault
            // throw. A missing name or a value that does not parse returns null.
            Tuple<string, string> var = variables.SingleOrDefault(ip => ip.Item1 == name);
            bool boolValue;
            if (var != null && Boolean.TryParse(var.Item2, out boolValue))
            {
                retval = boolValue;
            }
            return retval;
        }

        /// <summary>
        /// Uses the same lookup as ReadBoolItem. With AllowThousands, "1,000" reads as 1000.
        /// </summary>
        public double? ReadDoubleItem(string name)
        {
            double? retval = null;
            Tuple<string, string> var = variables.SingleOrDefault(ip => ip.Item1 == name);
            double doubleValue;
            // Parsed with the invariant culture, so the decimal separator is always a dot.
            if (var != null && Double.TryParse(var.Item2, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out doubleValue))
            {
                retval = doubleValue;
            }
            return retval;
        }

        /// <summary>
        /// A new mark takes effect only on the next load.
        /// </summary>
        public string CommentMark
        {
            get { return commentMark; }
            set { commentMark = value; }
        }

        public string VariableMark
        {
            get { return variableMark; }
            set { variableMark = value; }
        }
    }
}
