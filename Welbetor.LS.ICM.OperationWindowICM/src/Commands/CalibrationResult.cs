/*
 * Holds the outcome of one calibration step (type, lens, channel, status, and optional messages
 * and exception) and renders it two ways. ToString gives a detailed log line and ShortInfo gives a
 * space-joined summary. Status stays Unknown until a caller sets it.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Welbetor.LS.ICM.OperationWindowICM.Commands
{
    public class CalibrationResult
    {
        public enum EResultPattern
        {
            Unknown,
            Skip,
            OK,
            Cancel,
            Error
        }

        public CalibrationResult()
        {
            Status = EResultPattern.Unknown;
        }

        public string CalibrationType { get; set; }

        public string LensInfo { get; set; }

        public string ChannelInfo { get; set; }

        public Exception Exception { get; set; }

        public List<string> Messages { get; set; }

        public EResultPattern Status { get; set; }

        public override string ToString()
        {
            var result = new StringBuilder();
            // Null strings concatenate as empty, so missing parts leave only their labels.
            result.Append("CalibrationType: " + CalibrationType + " Objective Lens: " + LensInfo + " LightSource: " + ChannelInfo + " Result: " + Status.ToString());
            if (Messages != null)
            {
                result.Append(" Message: ");
                foreach (var str in Messages)
                {
                    // Each message ends with a newline, so any Exception text starts on a new line
                    // after the last message.
                    result.AppendLine(str);
                }
            }
            if (Exception != null)
            {
                result.Append(" Exception: " + Exception.Message);
            }
            result.Append(Environment.NewLine);
            return result.ToString();
        }

        public string ShortInfo()
        {
            List<string> values = new List<string>();
            values.Add(CalibrationType);
            values.Add(LensInfo);
            values.Add(ChannelInfo);
            values.Add(Status.ToString());
            string temp = string.Empty;
            const char space = ' ';
            foreach (var value in values)
            {
                // Example: "Focus", null, "Ch1", OK builds "Focus  Ch1 OK " with the double space
                // kept, because a null value still adds its separator.
                temp += value + space;
            }
            // Strips only the trailing separator, giving "Focus  Ch1 OK" in the example.
            temp = temp.TrimEnd(space);
            return temp;
        }
    }
}
